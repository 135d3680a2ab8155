/*
 * Exercises MongoHelper against the in-memory server from Server.Start, which is started once on a
 * free port and shared by every test. Each test class instance gets its own random database, so
 * tests see no one else's data. The constructor builds a fresh helper per instance. Cred,
 * NewManager and NewStaff create records and read them back, and Table reads a collection straight
 * through the driver to check what was stored, including per-id collections named like
 * "a_Products" and "a_Contacts".
 */
using Common.Models;
using Common.Models.ForAPI;
using Common.MongoT;
using MongoDB.Driver;
using MongoStub;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace MongoProject.Tests
{
    public class MongoHelperTests
    {
        /// <summary>
        /// A static initializer, so Server.Start runs once when the class is first used, and port 0
        /// lets the listener pick any free port.
        /// </summary>
        private static readonly string ConnectionString = "mongodb://127.0.0.1:" + Server.Start(0);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test works in its own database.
        /// </summary>
        private readonly string database = Guid.NewGuid().ToString("N");
        private readonly MongoHelper helper;

        public MongoHelperTests()
        {
            helper = new(new MongoDBConfig { ConnectionString = ConnectionString, Database = database });
        }

        private static UserCred Cred(string name, userType type)
        {
            // Passwords follow the name, as in "mia" signing in with "mia-pass", which the sign-in
            // tests rely on.
            return new() { UserId = Guid.NewGuid(), UserName = name, Password = name + "-pass", UserType = type };
        }

        private List<T> Table<T>(string name)
        {
            // A new client on each call, bypassing the helper; the empty filter returns every
            // document.
            return new MongoClient(ConnectionString).GetDatabase(database).GetCollection<T>(name).Find(FilterDefinition<T>.Empty).ToList();
        }

        private Manager NewManager(string name)
        {
            UserCred cred = Cred(name, userType.MANAGER);
            Assert.True(helper.CreateManager(cred));
            return helper.GetManager(cred.UserId);
        }

        private Staff NewStaff(string name)
        {
            UserCred cred = Cred(name, userType.STAFF);
            Assert.True(helper.AddStaff(cred));
            return helper.GetStaff(cred.UserId);
        }

        [Fact]
        public void StartAndSignIn()
        {
            NewManager("mia");
            NewStaff("sam");
            Assert.Equal(userType.ADMIN, helper.GetUser("Admin", "pass").UserType);
            Assert.Equal(userType.MANAGER, helper.GetUser("mia", "mia-pass").UserType);
            Assert.Equal(userType.STAFF, helper.GetUser("sam", "sam-pass").UserType);
            // The stored password is expected to differ from the plain one.
            Assert.NotEqual("sam-pass", helper.GetUser("sam", "sam-pass").Password);
            // A second database with AdminPassword "pw" is expected to get its own admin, who
            // signs in with that password.
            Assert.NotNull(new MongoHelper(new MongoDBConfig { ConnectionString = ConnectionString, Database = database + "2", AdminPassword = "pw" }).GetUser("Admin", "pw"));
        }

        [Fact]
        public void SignInRefusesWrongPasswordAndSeedsAdminOnce()
        {
            // Building a second helper on the same database must not seed another admin, so Users
            // holds just that one document.
            new MongoHelper(new MongoDBConfig { ConnectionString = ConnectionString, Database = database });
            Assert.Null(helper.GetUser("Admin", "wrong"));
            Assert.Single(Table<User>("Users"));
            Assert.NotNull(NewManager("mia"));
            // A second manager under a taken user name is expected to be refused.
            Assert.False(helper.CreateManager(Cred("mia", userType.MANAGER)));
        }

        [Fact]
        public void Managers()
        {
            Manager manager = NewManager("Mark Twain");
            Assert.Single(helper.GetManagers());
            // Search is expected to match part of the name regardless of case: "twa" finds "Mark
            // Twain".
            Assert.Single(helper.GetManagersList("twa"));
            manager.ManagerDetails.UserName = "Marcus";
            Assert.True(helper.UpdateManager(manager));
            Assert.Equal("Marcus", helper.GetManager(manager.ManagerId).ManagerDetails.UserName);
            Assert.Equal("Marcus", Assert.Single(helper.GetManagersList("marc")).Manager.UserName);
            Assert.True(helper.DeActivateManager(manager));
            Assert.False(helper.GetManager(manager.ManagerId).IsManagerActive);
        }

        [Fact]
        public async Task Products()
        {
            Product pen = new() { Name = "Red Pen" };
            Product ink = new() { Name = "Ink" };
            Assert.True(helper.AddProduct(pen));
            Assert.True(await helper.InsertProduct(ink));
            Assert.Single(helper.GetProducts("pen"));
            // Tagging both products with "t" means AssignProducts is expected to place them in the
            // "t_Products" collection read below.
            pen.Ids.Add("t");
            ink.Ids.Add("t");
            helper.AssignProducts(new[] { pen, ink });
            pen.Name = "Green Pen";
            Assert.True(helper.UpdateProduct(pen));
            Assert.Single(helper.GetProducts("green"));
            // The copy there is expected to carry the new name, so UpdateProduct must reach
            // assigned copies too.
            Assert.Contains(helper.GetManagerProducts("t_Products"), p => p.Name == "Green Pen");
            Assert.True(helper.DeleteProduct(pen));
            Assert.True(helper.RemoveProduct(ink.ProductId));
            // An empty search term is expected to list every product, so both deletions must have
            // removed them.
            Assert.Empty(helper.GetProducts(""));
            Assert.Empty(helper.GetManagerProducts("t_Products"));
        }

        [Fact]
        public void ManagersProducts()
        {
            Manager manager = NewManager("mia");
            Staff staff = NewStaff("sam");
            Product pen = new() { Name = "Pen" };
            Product ink = new() { Name = "Ink" };
            helper.AddProduct(pen);
            helper.AddProduct(ink);
            string id = manager.ManagerId.ToString();
            Assert.True(helper.AssignProductToManager(new AddRemoveProduct { id = id, Products = new() { pen, ink } }));
            Assert.Equal(2, helper.GetManagerProducts(manager.AssignedProductsTable).Count);
            // Assignment is expected to record the manager's id string as the product's only id.
            Assert.Equal(new[] { id }, helper.GetProducts("pen")[0].Ids);
            helper.AssignStaffToManager(new() { staff }, manager.AssignedStaffsTable, manager.ManagerDetails);
            pen.Ids.Add(staff.StaffId.ToString());
            // The staff id is added and the pen reassigned before its removal from the manager;
            // afterwards the staff's product collection is expected to be empty as well.
            helper.AssignProducts(new[] { pen });
            Assert.True(helper.RemoveProductToManager(new AddRemoveProduct { id = id, Product = pen }));
            Assert.Equal("Ink", Assert.Single(helper.GetManagerProducts(manager.AssignedProductsTable)).Name);
            Assert.Empty(helper.GetManagerProducts(staff.AssignedProductsTable));
            Assert.DoesNotContain(id, helper.GetProducts("pen")[0].Ids);
        }

        [Fact]
        public void AssignProductsAndContactsToTheirIds()
        {
            Product pen = new() { Name = "Pen" };
            Contact contact = new();
            helper.AddProduct(pen);
            helper.AddContact(contact);
            pen.Ids = new() { "a", "b" };
            contact.Ids = new() { "a" };
            // Assigning twice checks that repeating it adds no second copy to any per-id
            // collection and leaves Ids unchanged.
            for (int i = 0; i < 2; i++)
            {
                Assert.True(helper.AssignProducts(new[] { pen }));
                Assert.True(helper.AssignContacts(new[] { contact }));
            }
            Assert.Single(helper.GetManagerProducts("a_Products"));
            Assert.Single(helper.GetManagerProducts("b_Products"));
            Assert.Equal(pen.Ids, helper.GetProducts("pen")[0].Ids);
            // Contacts are expected to land in a collection named after each id plus "_Contacts".
            Assert.Equal(contact.ContactId, Assert.Single(Table<Contact>("a_Contacts")).ContactId);
            Assert.Equal(contact.Ids, helper.GetAllContacts()[0].Ids);
        }

        [Fact]
        public void Contacts()
        {
            Contact kept = new();
            Contact removed = new() { Ids = new() { "s" } };
            Assert.True(helper.AddContact(new Contact()));
            Assert.True(helper.AddContacts(new[] { kept, removed }));
            helper.AssignContacts(new[] { removed });
            // Three: the contact added alone, plus kept and removed.
            Assert.Equal(3, helper.GetAllContacts().Count);
            Assert.True(helper.RemoveContact(removed.ContactId));
            Assert.Equal(2, helper.GetAllContacts().Count);
            // Removing a contact is expected to drop its copy from the collection of each id it
            // was assigned to.
            Assert.Empty(Table<Contact>("s_Contacts"));
        }

        [Fact]
        public void Staff()
        {
            Staff staff = NewStaff("Sue Smith");
            Manager manager = NewManager("mia");
            Assert.Single(helper.GetAllStaff("sue"));
            Assert.True(helper.DeActivateStaff(staff.StaffId));
            // Deactivated staff are expected to drop out of both searches until reactivated.
            Assert.Empty(helper.GetAllStaff("sue"));
            Assert.Empty(helper.GetAllUnAssignedStaff("Sue"));
            Assert.True(helper.ActivateStaff(staff.StaffId));
            Assert.Single(helper.GetAllUnAssignedStaff("Sue"));
            helper.AssignStaffToManager(new() { staff }, manager.AssignedStaffsTable, manager.ManagerDetails);
            helper.DeActivateStaff(staff.StaffId);
            // Though still assigned, deactivated staff are expected to be left out of the
            // manager's list and to return once reactivated.
            Assert.Empty(helper.GetManagersStaff(manager.AssignedStaffsTable));
            helper.ActivateStaff(staff.StaffId);
            Assert.Single(helper.GetManagersStaff(manager.AssignedStaffsTable));
            Assert.True(helper.DeleteStaff(staff.StaffId));
            Assert.Null(helper.GetStaff(staff.StaffId));
            // Deleting is expected to also remove the copy held in the manager's staff collection.
            Assert.Empty(Table<Staff>(manager.AssignedStaffsTable));
        }

        [Fact]
        public void ManagersStaff()
        {
            Manager manager = NewManager("mia");
            Staff staff = NewStaff("sam");
            Assert.True(helper.AssignStaffToManager(new() { staff }, manager.AssignedStaffsTable, manager.ManagerDetails));
            Assert.Single(helper.GetManagersStaff(manager.AssignedStaffsTable));
            // Assigned staff are expected to drop out of the unassigned search, and to return
            // after removal from the manager.
            Assert.Empty(helper.GetAllUnAssignedStaff("sam"));
            Assert.True(helper.RemoveStaffToManager(staff));
            Assert.Empty(helper.GetManagersStaff(manager.AssignedStaffsTable));
            Assert.Single(helper.GetAllUnAssignedStaff("sam"));
        }

        [Fact]
        public void UnknownIdsGiveFalse()
        {
            // Ids that match nothing are expected to give false rather than throw.
            Assert.False(helper.DeleteStaff(Guid.NewGuid()));
            Assert.False(helper.RemoveStaffToManager(new Staff { StaffId = Guid.NewGuid() }));
            Assert.False(helper.RemoveProduct(Guid.NewGuid()));
        }
    }
}
