/*
 * Stores users, managers, staff, products and contacts in a MongoDB database, with login passwords
 * kept as salted PBKDF2 hashes. Master collections hold one document per entity, and each manager
 * or staff member also has their own collections named from their id plus "_Products", "_Contacts"
 * or "_Staffs". Product and contact documents carry an Ids list naming the owners whose
 * collections hold a copy, and update, delete and assign methods walk that list to keep the copies
 * in step with the master. Most methods catch exceptions and report failure as false or null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using Common.Models;
using Common.MongoT;
using System.Threading.Tasks;
using Common.Models.ForAPI;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using System.Security.Cryptography;

namespace MongoProject
{
    public class MongoHelper : IMongoHelper
    {
        /// <summary>
        /// Every method opens its collections from this one handle by name on each call, so a
        /// per-owner collection comes into being on its first insert.
        /// </summary>
        private IMongoDatabase db;
        public MongoHelper(MongoDBConfig config)
        {
            // TryRegisterSerializer does nothing if a Guid serializer is already registered, so
            // building a second helper does not throw.
            BsonSerializer.TryRegisterSerializer(new GuidSerializer(GuidRepresentation.Standard));
            MongoClient client = new(config.ConnectionString);
            db = client.GetDatabase(config.Database);

            IMongoCollection<User> users = db.GetCollection<User>("Users");
            // Any exception from the admin insert is swallowed, so construction succeeds whether
            // or not the document was stored.
            try
            {
                users.InsertOne(new User()
                {
                    UserName = "Admin",
                    Password = Hash(config.AdminPassword),
                    UserType = userType.ADMIN
                });
            }
            catch (Exception)
            {
            }
        }
        
        public User GetUser(string uname, string pass)
        {
            IMongoCollection<User> users = db.GetCollection<User>("Users");
            // A missing user name gives null here, which makes the method return null before any
            // hashing.
            User res = users.Find(u => u.UserName == uname).FirstOrDefault();
            // The stored value is "salt:hash", so the part before the first colon is the salt; the
            // given password is hashed again with it and the two full strings are compared.
            return res != null && res.Password == Hash(pass, res.Password.Split(':')[0]) ? res : null;
        }

        private static string Hash(string pass, string salt = null)
        {
            // A null salt means a new password: 16 random bytes become a 24-character Base64 salt,
            // and Base64 never contains ':' so the later Split in GetUser finds it intact.
            salt ??= Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            // 100000 SHA-256 iterations give 32 bytes, which is 44 Base64 characters, so a fresh
            // stored value is 24 + 1 + 44 = 69 characters.
            return salt + ":" + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(pass, Convert.FromBase64String(salt), 100000, HashAlgorithmName.SHA256, 32));
        }
        public async Task<bool> InsertProduct(Product product)
        {
            IMongoCollection<Product> productColl = db.GetCollection<Product>("Products");
            await productColl.InsertOneAsync(product);

            return true;
        }

        public List<ManagerId> GetManagers()
        {
            IMongoCollection<ManagerId> managerDetails = db.GetCollection<ManagerId>("ManagersDetail");
            return managerDetails.Find(new BsonDocument()).ToList();
        }

        public Manager GetManager(Guid managerid)
        {
            try
            {
                IMongoCollection<Manager> manager = db.GetCollection<Manager>("Managers");
                return manager.Find(man => man.ManagerId == managerid).FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool AddStaff(UserCred staffcred)
        {
            IMongoCollection<Staff> staffs = db.GetCollection<Staff>("Staffs");
            IMongoCollection<UserCred> users = db.GetCollection<UserCred>("Users");
            // The caller's object is changed in place, so after this call staffcred.Password holds
            // the hash, not the plain text.
            staffcred.Password = Hash(staffcred.Password);
            users.InsertOne(staffcred);
            Staff staff = new()
            {
                StaffDetails = new AuthenticatedUser(staffcred, userType.STAFF),
                StaffId = staffcred.UserId,
                AssignedContactsTable = staffcred.UserId + "_Contacts",
                AssignedProductsTable = staffcred.UserId + "_Products"
            };
            // Nothing here catches exceptions, so a failed insert reaches the caller, and the
            // Users insert before it stays in place.
            staffs.InsertOne(staff);

            return true;
        }

        public List<Staff> GetAllStaff(string name)
        {
            IMongoCollection<Staff> staff = db.GetCollection<Staff>("Staffs");
            // Both sides are lower-cased, so "ann" matches "Anna"; inactive staff are left out.
            return staff.Find(s => s.StaffDetails.UserName.ToLower().Contains(name.ToLower()) && s.IsStaffActive == true).ToList();
        }

        public List<Staff> GetAllUnAssignedStaff(string name)
        {
            IMongoCollection<Staff> staff = db.GetCollection<Staff>("Staffs");
            // This match is case-sensitive, and a staff member counts as unassigned only while
            // AssignedTo has type NONE.
            return staff.Find(s => s.StaffDetails.UserName.Contains(name) && s.IsStaffActive == true &&  s.AssignedTo.UserType == userType.NONE).ToList();
        }

        public bool CreateManager(UserCred managerCred)
        {
            try
            {
                IMongoCollection<UserCred> users = db.GetCollection<UserCred>("Users");
                // The caller's password is replaced by its hash before anything is written.
                managerCred.Password = Hash(managerCred.Password);
                users.InsertOne(managerCred);

                IMongoCollection<ManagerId> managerDetails = db.GetCollection<ManagerId>("ManagersDetail");
                IMongoCollection<Manager> managers = db.GetCollection<Manager>("Managers");
                // The same details object is stored in both ManagersDetail and Managers, so
                // UpdateManager has to rewrite both.
                AuthenticatedUser authenticatedUser = new(managerCred, userType.MANAGER);

                ManagerId managerId = new ()
                {
                    Id = managerCred.UserId,
                    Manager = authenticatedUser
                };
                managerDetails.InsertOne(managerId);
                Manager manager = new ()
                {
                    ManagerId = managerCred.UserId,
                    ManagerDetails = authenticatedUser,
                    AssignedContactsTable = managerCred.UserId + "_Contacts",
                    AssignedProductsTable = managerCred.UserId + "_Products",
                    AssignedStaffsTable = managerCred.UserId + "_Staffs"
                };
                managers.InsertOne(manager);

                return true;
            }
            catch (Exception)
            {
                
            }
            // An exception at any step lands here, and writes made before it stay in place.
            return false;
        }

        public IEnumerable<ManagerId> GetManagersList(string key)
        {
            try
            { 
            IMongoCollection <ManagerId> managerDetails = db.GetCollection<ManagerId>("ManagersDetail");
            return managerDetails.Find(m => m.Manager.UserName.ToLower().Contains(key.ToLower())).ToList();
            }
            catch (Exception )
            {

                // Callers get null on failure, not an empty list.
                return null;
            }
        }

        public bool AddProduct(Product product)
        {
            try
            {
                IMongoCollection<Product> products = db.GetCollection<Product>("Products");
                products.InsertOne(product);
                return true;
            }
            catch (Exception )
            {

                return false;
            }
        }

        public bool AddContact(Contact contact)
        {
            try
            {
                IMongoCollection<Contact> contacts = db.GetCollection<Contact>("Contacts");
                contacts.InsertOne(contact);
                return true;
            }
            catch (Exception )
            {

            }
            return false;
        }

        public bool AssignProductToManager(AddRemoveProduct data)
        {
            try
            {
                IMongoCollection<Product> managerProducts = db.GetCollection<Product>(data.id + "_Products");
                IMongoCollection<Product> products = db.GetCollection<Product>("Products");

                for(int i = 0; i < data.Products.Count; i++)
                {
                    // The manager id is added to the caller's list, so the master document and the
                    // copy in the manager's collection both end up with it: Ids ["s1"] with
                    // manager "m1" becomes ["s1","m1"].
                    data.Products[i].Ids.Add(data.id);
                    var upd = Builders<Product>.Update.Set(p => p.Ids, data.Products[i].Ids);
                    // The lambda reads i when UpdateOne runs, which happens inside this iteration,
                    // so it matches the current product.
                    products.UpdateOne(p => p.ProductId == data.Products[i].ProductId, upd);
                    managerProducts.InsertOne(data.Products[i]);
                }
                return true;
            }
            catch (Exception )
            {
            }
            return false;
        }

        public bool RemoveProductToManager(AddRemoveProduct data)
        {
            try
            {
                // The manager id leaves the list first, so it is absent from the Ids written back
                // at the end.
                data.Product.Ids.RemoveAll(d => d == data.id);
                IMongoCollection<Product> products = db.GetCollection<Product>("Products");

                IMongoCollection<Product> managerProducts = db.GetCollection<Product>(data.id + "_Products");
                managerProducts.DeleteOne(p => p.ProductId == data.Product.ProductId);

                // Only active staff under this manager are checked, so copies held by inactive
                // staff are left in their collections and their ids stay in the list.
                List<Staff> staffs = db.GetCollection<Staff>(data.id + "_Staffs").Find(s => s.IsStaffActive == true).ToList();
                for(int i = 0; i < staffs.Count; i++)
                {
                    // Example: Ids ["s1","s2"] after the manager is removed, with s1 active under
                    // this manager and s2 not, deletes s1's copy and leaves ["s2"].
                    if(data.Product.Ids.Contains(staffs[i].StaffId.ToString()))
                    {
                        IMongoCollection<Product> staffProducts = db.GetCollection<Product>(staffs[i].StaffId.ToString() + "_Products");
                        staffProducts.DeleteOne(p => p.ProductId == data.Product.ProductId);
                        data.Product.Ids.Remove(staffs[i].StaffId.ToString());
                    }
                }
                var upd = Builders<Product>.Update.Set(p => p.Ids, data.Product.Ids);
                // The master keeps only the owners that still hold a copy.
                products.UpdateOne(p => p.ProductId == data.Product.ProductId, upd);

                return true;
            }
            catch (Exception )
            {
            }
            return false;
        }

        public bool AssignStaffToManager(List<Staff> staff, string Table, AuthenticatedUser manager)
        {
            try
            {
                // Table is the manager's staff collection, such as "<managerId>_Staffs".
                IMongoCollection<Staff> managerStaffs = db.GetCollection<Staff>(Table);
                IMongoCollection<Staff> staffs = db.GetCollection<Staff>("Staffs");
                var upd = Builders<Staff>.Update.Set(p => p.AssignedTo, manager);

                for(int i = 0; i < staff.Count; i++)
                {
                    staffs.UpdateOne(s => s.StaffId == staff[i].StaffId, upd);
                    // The in-memory copies are set too, so the documents inserted below already
                    // name their manager.
                    staff[i].AssignedTo = manager;
                }

                managerStaffs.InsertMany(staff);
                return true;
            }
            catch (Exception )
            {
            }
            return false;
        }

        public bool RemoveStaffToManager(Staff staff)
        {
            try
            {
                // A fresh details object with type NONE marks the staff member as unassigned,
                // which GetAllUnAssignedStaff and DeleteStaff check.
                AuthenticatedUser au = new();
                au.UserType = userType.NONE;
                IMongoCollection<Staff> staffs = db.GetCollection<Staff>("Staffs");
                Staff stored = staffs.Find(s => s.StaffId == staff.StaffId).FirstOrDefault();
                if (stored == null)
                {
                    return false;
                }
                // The manager's collection is found from the stored document, not from the
                // caller's copy.
                IMongoCollection<Staff> managerStaffs = db.GetCollection<Staff>(stored.AssignedTo.uid + "_Staffs");
                var upd = Builders<Staff>.Update.Set(p => p.AssignedTo, au);
                staffs.UpdateOne(s => s.StaffId == stored.StaffId, upd);
                managerStaffs.DeleteOne(s => s.StaffId == stored.StaffId);
                // Dropping the staff member's own collections discards everything that was
                // assigned to them through the manager.
                db.DropCollection(stored.AssignedProductsTable);
                db.DropCollection(stored.AssignedContactsTable);

                return true;
            }
            catch (Exception )
            {
            }
            return false;
        }

        public List<Product> GetProducts(string key)
        {
            IMongoCollection<Product> products = db.GetCollection<Product>("Products");
            // Case-insensitive name match; an empty key matches every product.
            return products.Find(p => p.Name.ToLower().Contains(key.ToLower())).ToList();
        }
        public bool DeleteProduct(Product product)
        {
            IMongoCollection<Product> products = db.GetCollection<Product>("Products");
            DeleteResult res  = products.DeleteOne(p => p.ProductId == product.ProductId);
            // The caller's Ids list decides which copies are removed, and a failure on one
            // collection does not stop the rest.
            for(int i = 0; i < product.Ids.Count; i++)
            {
                IMongoCollection<Product> tableProducts = db.GetCollection<Product>(product.Ids[i] + "_Products");
                try
                {
                    tableProducts.DeleteOne(p => p.ProductId == product.ProductId);
                }
                catch (Exception )
                {

                }
            }
            // Only acknowledgement is checked, so deleting a product id that no longer exists
            // still returns true.
            if(res.IsAcknowledged)
            {
                return true;
            }
            return false;
        }

        public List<Contact> GetAllContacts()
        {
            IMongoCollection<Contact> contacts = db.GetCollection<Contact>("Contacts");
            return contacts.Find(new BsonDocument()).ToList();
        }

        public List<Staff> GetManagersStaff(string TableName)
        {
            IMongoCollection<Staff> managerStaff = db.GetCollection<Staff>(TableName);
          // Only active staff are returned from the given collection.
          return  managerStaff.Find(s => s.IsStaffActive == true).ToList();
        }

        public bool DeleteStaff(Guid id)
        {
            try
            {
                IMongoCollection<Staff> staffs = db.GetCollection<Staff>("Staffs");
                // A missing id leaves s null, the delete below changes nothing, and the first use
                // of s throws, which returns false.
                Staff s = staffs.Find(s => s.StaffId == id).FirstOrDefault();
                staffs.DeleteOne(s => s.StaffId == id);
                db.DropCollection(s.AssignedProductsTable);
                db.DropCollection(s.AssignedContactsTable);
                // Only an assigned staff member has an entry in a manager's collection to remove.
                if (s.AssignedTo.UserType != userType.NONE)
                {
                    IMongoCollection<Staff> managerStaffs = db.GetCollection<Staff>(s.AssignedTo.uid + "_Staffs");
                    managerStaffs.DeleteOne(s => s.StaffId == id);
                }
                return true;
            }
            catch (Exception )
            {
            }
            return false;
        }

        public List<Product> GetManagerProducts(string tableName)
        {
            try
            {
                IMongoCollection<Product> products = db.GetCollection<Product>(tableName);
                return products.Find(new BsonDocument()).ToList();
            }
            catch (Exception)
            {

                return null;
            }
        }

        public bool UpdateManager(Manager manager)
        {
            try
            {
                // The whole document is replaced, then its details are copied into ManagersDetail
                // so that both collections match.
                db.GetCollection<Manager>("Managers").ReplaceOne(m => m.ManagerId == manager.ManagerId, manager);
                var upd = Builders<ManagerId>.Update.Set(m => m.Manager, manager.ManagerDetails);
                db.GetCollection<ManagerId>("ManagersDetail").UpdateOne(m => m.Id == manager.ManagerId, upd);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool DeActivateManager(Manager manager)
        {
            try
            {
                // Only the flag in Managers changes; ManagersDetail keeps its entry, so
                // GetManagers still lists this manager.
                var upd = Builders<Manager>.Update.Set(m => m.IsManagerActive, false);
                db.GetCollection<Manager>("Managers").UpdateOne(m => m.ManagerId == manager.ManagerId, upd);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public Staff GetStaff(Guid id)
        {
            try
            {
                return db.GetCollection<Staff>("Staffs").Find(s => s.StaffId == id).FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool DeActivateStaff(Guid staff)
        {
            // Both wrappers share SetStaffActive and differ only in the flag value.
            return SetStaffActive(staff, false);
        }

        public bool ActivateStaff(Guid staff)
        {
            return SetStaffActive(staff, true);
        }

        private bool SetStaffActive(Guid id, bool active)
        {
            try
            {
                IMongoCollection<Staff> staffs = db.GetCollection<Staff>("Staffs");
                Staff s = staffs.Find(s => s.StaffId == id).FirstOrDefault();
                // One update definition serves both the master document and the copy in the
                // manager's collection, so the two flags stay equal.
                var upd = Builders<Staff>.Update.Set(p => p.IsStaffActive, active);
                staffs.UpdateOne(s => s.StaffId == id, upd);
                // If no staff matched, s is null and this line throws after the no-op update, so
                // the result is false.
                if (s.AssignedTo.UserType != userType.NONE)
                {
                    db.GetCollection<Staff>(s.AssignedTo.uid + "_Staffs").UpdateOne(s => s.StaffId == id, upd);
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool AddContacts(IEnumerable<Contact> contacts)
        {
            try
            {
                db.GetCollection<Contact>("Contacts").InsertMany(contacts);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool RemoveContact(Guid contactid)
        {
            try
            {
                IMongoCollection<Contact> contacts = db.GetCollection<Contact>("Contacts");
                Contact contact = contacts.Find(c => c.ContactId == contactid).FirstOrDefault();
                contacts.DeleteOne(c => c.ContactId == contactid);
                // The stored contact's Ids decide which owner collections lose their copy; a
                // missing contact makes this throw and the result false.
                foreach (string id in contact.Ids)
                {
                    db.GetCollection<Contact>(id + "_Contacts").DeleteOne(c => c.ContactId == contactid);
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool UpdateProduct(Product product)
        {
            try
            {
                // ReplaceOne without upsert changes only collections that already hold the
                // product, so an id in the list whose collection lacks a copy gains nothing.
                db.GetCollection<Product>("Products").ReplaceOne(p => p.ProductId == product.ProductId, product);
                foreach (string id in product.Ids)
                {
                    db.GetCollection<Product>(id + "_Products").ReplaceOne(p => p.ProductId == product.ProductId, product);
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool RemoveProduct(Guid product)
        {
            try
            {
                Product stored = db.GetCollection<Product>("Products").Find(p => p.ProductId == product).FirstOrDefault();
                // Loading the stored product first means DeleteProduct walks the database's Ids,
                // not a caller's; an unknown id returns false.
                return stored != null && DeleteProduct(stored);
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool AssignProducts(IEnumerable<Product> products)
        {
            return Assign(products, "Products", p => p.ProductId, p => p.Ids);
        }

        public bool AssignContacts(IEnumerable<Contact> contacts)
        {
            return Assign(contacts, "Contacts", c => c.ContactId, c => c.Ids);
        }

        /// <summary>
        /// Stores each item's Ids on its entry in the table and puts the item, once, into the
        /// "<id>_" table of each of those ids.
        /// </summary>
        private bool Assign<T>(IEnumerable<T> items, string table, Func<T, Guid> key, Func<T, List<string>> ids)
        {
            // T must map its key field to "_id" and have a field named "Ids", because the filter
            // and update below use those names as strings.
            try
            {
                foreach (T item in items)
                {
                    FilterDefinition<T> match = Builders<T>.Filter.Eq("_id", key(item));
                    // The master entry takes the item's list as given, so an id left out is
                    // dropped from the master but keeps any copy it already had.
                    db.GetCollection<T>(table).UpdateOne(match, Builders<T>.Update.Set("Ids", ids(item)));
                    foreach (string id in ids(item))
                    {
                        // Upsert inserts the first time and replaces after that, so assigning the
                        // same item twice still leaves one copy; id "m1" with table "Products"
                        // writes to "m1_Products".
                        db.GetCollection<T>(id + "_" + table).ReplaceOne(match, item, new ReplaceOptions { IsUpsert = true });
                    }
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
