using Common.Models;
using Common.Models.ForAPI;
using Common.MongoT;
using MongoProject;
using System;
using System.Collections.Generic;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            MongoHelper helper = new(new MongoDBConfig
            {
                ConnectionString = args.Length > 0 ? args[0] : "mongodb://127.0.0.1:27017",
                Database = "Example_" + Guid.NewGuid().ToString("N")
            });
            // No AdminPassword is set in the config above, so the MongoDBConfig default "pass" is
            // the one that signs in.
            User admin = helper.GetUser("Admin", "pass");
            Console.WriteLine("Signed in as " + admin.UserName + " (" + admin.UserType + ")");

            UserCred managerCred = new() { UserId = Guid.NewGuid(), UserName = "maria", Password = "m-pass", UserType = userType.MANAGER };
            UserCred staffCred = new() { UserId = Guid.NewGuid(), UserName = "sam", Password = "s-pass", UserType = userType.STAFF };
            helper.CreateManager(managerCred);
            helper.AddStaff(staffCred);
            // Fetched once before the assignments; only its table names and details are used
            // afterwards.
            Manager manager = helper.GetManager(managerCred.UserId);

            Product pen = new() { ProductId = Guid.NewGuid(), Name = "Pen" };
            Product ink = new() { ProductId = Guid.NewGuid(), Name = "Ink" };
            helper.AddProduct(pen);
            helper.AddProduct(ink);
            helper.AssignProductToManager(new AddRemoveProduct { id = managerCred.UserId.ToString(), Products = new() { pen, ink } });
            helper.AssignStaffToManager(new List<Staff> { helper.GetStaff(staffCred.UserId) }, manager.AssignedStaffsTable, manager.ManagerDetails);

            foreach (Product product in helper.GetManagerProducts(manager.AssignedProductsTable))
            {
                Console.WriteLine(manager.ManagerDetails.UserName + "'s product: " + product.Name);
            }
            foreach (Staff staff in helper.GetManagersStaff(manager.AssignedStaffsTable))
            {
                Console.WriteLine(manager.ManagerDetails.UserName + "'s staff: " + staff.StaffDetails.UserName);
            }
        }
    }
}
