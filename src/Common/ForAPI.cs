/*
 * Shapes passed to the helper: a login with its id, the signed-in identity built from it, and a
 * request naming a target id with one or several products.
 */
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

namespace Common.Models.ForAPI
{
    public class UserCred
    {
        public Guid UserId { get; set; }
        /// <summary>
        /// The name, not UserId, becomes the _id when stored, so two creds with one name clash.
        /// </summary>
        [BsonId]
        public string UserName { get; set; }
        public string Password { get; set; }
        public userType UserType { get; set; }
    }

    public class AuthenticatedUser
    {
        public Guid uid { get; set; }
        public string UserName { get; set; }
        public userType UserType { get; set; }

        public AuthenticatedUser()
        {
        }

        public AuthenticatedUser(UserCred user, userType type)
        {
            uid = user.UserId;
            UserName = user.UserName;
            UserType = type;
        }
    }

    public class AddRemoveProduct
    {
        public string id { get; set; }
        public List<Product> Products { get; set; }
        public Product Product { get; set; }
    }
}
