/*
 * Records kept in MongoDB collections. A Manager or Staff holds the names of separate collections
 * for its contacts, products and staff instead of embedding them. A Product or Contact lists in
 * Ids the ids it is assigned to.
 */
using Common.Models.ForAPI;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

namespace Common.Models
{
    /// <summary>
    /// The driver stores enums as integers by default, so reordering these members changes what
    /// stored users mean.
    /// </summary>
    public enum userType
    {
        ADMIN,
        MANAGER,
        STAFF,
        NONE
    }

    /// <summary>
    /// Fields beyond these three are dropped on read instead of raising a deserialization error.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class User
    {
        [BsonId]
        public string UserName { get; set; }
        public string Password { get; set; }
        public userType UserType { get; set; }
    }

    public class ManagerId
    {
        public Guid Id { get; set; }
        public AuthenticatedUser Manager { get; set; }
    }

    public class Manager
    {
        [BsonId]
        public Guid ManagerId { get; set; }
        public AuthenticatedUser ManagerDetails { get; set; }
        public string AssignedContactsTable { get; set; }
        public string AssignedProductsTable { get; set; }
        public string AssignedStaffsTable { get; set; }
        public bool IsManagerActive { get; set; } = true;
    }

    public class Staff
    {
        [BsonId]
        public Guid StaffId { get; set; }
        public AuthenticatedUser StaffDetails { get; set; }
        public string AssignedContactsTable { get; set; }
        public string AssignedProductsTable { get; set; }
        public bool IsStaffActive { get; set; } = true;
        /// <summary>
        /// Starts as a NONE-typed user with an empty Guid rather than null, so a new record reads
        /// as unassigned.
        /// </summary>
        public AuthenticatedUser AssignedTo { get; set; } = new() { UserType = userType.NONE };
    }

    public class Product
    {
        [BsonId]
        public Guid ProductId { get; set; }
        public string Name { get; set; }
        public List<string> Ids { get; set; } = new();
    }

    public class Contact
    {
        [BsonId]
        public Guid ContactId { get; set; }
        public List<string> Ids { get; set; } = new();
    }
}
