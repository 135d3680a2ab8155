/*
 * Declares a data-access contract covering managers, staff, products and contacts; most members
 * are commands returning a bool, while GetManager, GetStaff, GetManagersList and GetAllStaff are
 * lookups returning entities.
 */
using Common;
using Common.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;

namespace MongoProject
{
    public interface IDBHelper
    {
        public bool CreateManager(Manager manager);
        public bool UpdateManager(Manager manager);
        public IEnumerable<ManagerId> GetManagersList();
        public bool AddProduct(Product product);
        public bool RemoveProduct(Guid product);
        public bool AddContact(Contact contact);
        public bool AddContacts(IEnumerable<Contact> contacts);
        public bool RemoveContact(Guid contactid);
        public bool UpdateProduct(Product product);
        /// <summary>
        /// Deactivating a manager takes the whole Manager object, whereas staff activation and
        /// deactivation take only a Guid.
        /// </summary>
        public bool DeActivateManager(Manager staff);
        public Manager GetManager(Guid id);
        public bool AssignProductToManager(Product Product);
        /// <summary>
        /// Unlike assignment, removal passes only the product's Guid, so no manager identifier
        /// reaches this call.
        /// </summary>
        public bool RemoveProductToManager(Guid ProductId);
        public bool AssignStaffToManager(Guid StaffId);
        public bool RemoveStaffToManager(Guid StaffId);
        public bool AddStaff(Staff staff);
        public bool DeActivateStaff(Guid staff);
        public bool ActivateStaff(Guid staff);
        public bool AssignContacts(IEnumerable<Contact> contacts);
        public bool AssignProducts(IEnumerable<Product> products);
        public IEnumerable<Staff> GetAllStaff(string name);
        public Staff GetStaff(Guid id);
    }
}
