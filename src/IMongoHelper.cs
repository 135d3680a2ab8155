/*
 * Declares a contract for credential lookup, account creation from UserCred, product and contact
 * management, and manager–staff assignment, where a manager's staff and products are addressed
 * through a table-name string rather than an id.
 */
using Common.Models;
using Common.Models.ForAPI;
using System;
using System.Collections.Generic;

namespace MongoProject
{

    public interface IMongoHelper
    {

        /// <summary>
        /// Takes a user identifier and a plain password string together and returns a User.
        /// </summary>
        User GetUser(string id, String pass);
        bool CreateManager(UserCred managerCred);
        bool UpdateManager(Manager manager);
        IEnumerable<ManagerId> GetManagersList(string key);
        bool AddProduct(Product product);
        List<Product> GetProducts(string key);
        bool DeleteProduct(Product product);
        bool RemoveProduct(Guid product);
        bool AddContact(Contact contact);
        List<Contact> GetAllContacts();
        bool AddContacts(IEnumerable<Contact> contacts);
        bool RemoveContact(Guid contactid);
        bool UpdateProduct(Product product);
        bool DeActivateManager(Manager manager);
        Manager GetManager(Guid id);
        bool AssignProductToManager(AddRemoveProduct data);
        bool RemoveProductToManager(AddRemoveProduct data);
        /// <summary>
        /// Assigns a batch of staff using a table name and the authenticated manager, while
        /// RemoveStaffToManager below takes a single Staff with neither.
        /// </summary>
        bool AssignStaffToManager(List<Staff> staff, String Table, AuthenticatedUser manager);
        bool RemoveStaffToManager(Staff staff);
        bool AddStaff(UserCred staff);
        bool DeActivateStaff(Guid staff);
        bool ActivateStaff(Guid staff);
        bool AssignContacts(IEnumerable<Contact> contacts);
        bool AssignProducts(IEnumerable<Product> products);
        List<Staff> GetAllStaff(string name);
        Staff GetStaff(Guid id);
        List<Staff> GetAllUnAssignedStaff(string name);
        List<Staff> GetManagersStaff(String TableName);
        bool DeleteStaff(Guid id);
        List<Product> GetManagerProducts(String tableName);
    }
}
