/*
 * Connection settings; AdminPassword falls back to "pass" when unset.
 */
namespace Common.MongoT
{
    public class MongoDBConfig
    {
        public string ConnectionString { get; set; }
        public string Database { get; set; }
        public string AdminPassword { get; set; } = "pass";
    }
}
