// Stand-in for the MongoDB server, not MongoDB itself: keeps its databases in memory and answers,
// over the wire protocol, only what MongoDB.Driver sends for MongoHelper's calls.
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MongoStub
{
    public static class Server
    {
        private static readonly Dictionary<string, List<BsonDocument>> collections = new();

        public static void Main(string[] args)
        {
            Console.WriteLine("Stand-in MongoDB server on 127.0.0.1:" + Start(args.Length > 0 ? int.Parse(args[0]) : 27017));
            Thread.Sleep(Timeout.Infinite);
        }

        // Listens on 127.0.0.1 (port 0 takes a free one) and returns the port.
        public static int Start(int port)
        {
            TcpListener listener = new(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    NetworkStream stream = listener.AcceptTcpClient().GetStream();
                    new Thread(() => Serve(stream)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Serve(NetworkStream stream)
        {
            BinaryReader reader = new(stream);
            BinaryWriter writer = new(stream);
            try
            {
                while (true)
                {
                    int length = reader.ReadInt32();
                    int requestId = reader.ReadInt32();
                    reader.ReadInt32();
                    int opCode = reader.ReadInt32();
                    BinaryReader message = new(new MemoryStream(reader.ReadBytes(length - 16)));
                    BsonDocument command = null;
                    if (opCode == 2004)
                    {
                        // OP_QUERY: flags, collection name, skip and count, then the command.
                        message.ReadInt32();
                        ReadCString(message);
                        message.ReadInt64();
                        command = ReadDocument(message);
                    }
                    else
                    {
                        // OP_MSG: flags, then a body (kind 0) and document sequences (kind 1).
                        long end = message.BaseStream.Length - (message.ReadInt32() & 1) * 4;
                        List<BsonElement> sequences = new();
                        while (message.BaseStream.Position < end)
                        {
                            if (message.ReadByte() == 0)
                            {
                                command = ReadDocument(message);
                                continue;
                            }
                            long sectionEnd = message.BaseStream.Position + message.ReadInt32();
                            BsonElement sequence = new(ReadCString(message), new BsonArray());
                            while (message.BaseStream.Position < sectionEnd)
                            {
                                sequence.Value.AsBsonArray.Add(ReadDocument(message));
                            }
                            sequences.Add(sequence);
                        }
                        command.AddRange(sequences);
                    }
                    byte[] reply;
                    lock (collections)
                    {
                        reply = Run(command).ToBson();
                    }
                    writer.Write(reply.Length + (opCode == 2004 ? 36 : 21));
                    writer.Write(requestId);
                    writer.Write(requestId);
                    writer.Write(opCode == 2004 ? 1 : 2013);
                    // OP_REPLY: flags, cursor id, starting from, one document; OP_MSG: flags, a body.
                    writer.Write(new byte[opCode == 2004 ? 16 : 5]);
                    if (opCode == 2004)
                    {
                        writer.Write(1);
                    }
                    writer.Write(reply);
                    writer.Flush();
                }
            }
            catch (IOException)
            {
            }
        }

        private static string ReadCString(BinaryReader reader)
        {
            List<byte> bytes = new();
            for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte())
            {
                bytes.Add(b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static BsonDocument ReadDocument(BinaryReader reader)
        {
            int size = reader.ReadInt32();
            reader.BaseStream.Position -= 4;
            return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(size));
        }

        private static BsonDocument Run(BsonDocument command)
        {
            string name = command.GetElement(0).Name;
            try
            {
                switch (name)
                {
                    case "hello":
                    case "isMaster":
                    case "ismaster":
                        return new BsonDocument { { "ismaster", true }, { "helloOk", true }, { "maxWireVersion", 21 }, { "minWireVersion", 0 }, { "ok", 1 } };
                    case "endSessions":
                    case "killCursors":
                    case "ping":
                        return new BsonDocument("ok", 1);
                }
                string ns = command.GetValue("$db", "admin") + "." + command[0];
                if (name == "drop")
                {
                    collections.Remove(ns);
                    return new BsonDocument("ok", 1);
                }
                if (name is not ("insert" or "find" or "update" or "delete"))
                {
                    throw new NotSupportedException("no such command: '" + name + "'");
                }
                if (!collections.TryGetValue(ns, out List<BsonDocument> docs))
                {
                    collections[ns] = docs = new();
                }
                switch (name)
                {
                    case "insert":
                        return Insert(docs, command["documents"].AsBsonArray);
                    case "find":
                        // Every match goes back in a single first batch with cursor id 0, and
                        // sort, skip and projection are ignored, while MongoDB batches results and
                        // applies those options.
                        BsonArray found = new(Select(docs, command.GetValue("filter", new BsonDocument()).AsBsonDocument, command.GetValue("limit", 0).ToInt32()));
                        return new BsonDocument { { "cursor", new BsonDocument { { "firstBatch", found }, { "id", 0L }, { "ns", ns } } }, { "ok", 1 } };
                    case "update":
                        return Update(docs, command["updates"].AsBsonArray);
                }
                int n = 0;
                foreach (BsonValue delete in command["deletes"].AsBsonArray)
                {
                    List<BsonDocument> hits = Select(docs, delete["q"].AsBsonDocument, delete["limit"].ToInt32());
                    hits.ForEach(d => docs.Remove(d));
                    n += hits.Count;
                }
                return new BsonDocument { { "n", n }, { "ok", 1 } };
            }
            catch (Exception e)
            {
                // Any failure answers code 59 with the exception's message; MongoDB gives each
                // kind of error its own code and uses 59 only for an unknown command.
                return new BsonDocument { { "ok", 0 }, { "errmsg", e.Message }, { "code", 59 } };
            }
        }

        private static BsonDocument Insert(List<BsonDocument> docs, BsonArray added)
        {
            for (int i = 0; i < added.Count; i++)
            {
                BsonDocument doc = added[i].AsBsonDocument;
                if (!doc.Contains("_id"))
                {
                    doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                }
                if (docs.Any(d => d["_id"].Equals(doc["_id"])))
                {
                    BsonDocument error = new() { { "index", i }, { "code", 11000 }, { "errmsg", "E11000 duplicate key error: _id " + doc["_id"] } };
                    return new BsonDocument { { "n", i }, { "writeErrors", new BsonArray { error } }, { "ok", 1 } };
                }
                docs.Add(doc);
            }
            return new BsonDocument { { "n", added.Count }, { "ok", 1 } };
        }

        private static BsonDocument Update(List<BsonDocument> docs, BsonArray updates)
        {
            int n = 0;
            int modified = 0;
            foreach (BsonDocument update in updates)
            {
                BsonDocument change = update["u"].AsBsonDocument;
                bool set = change.GetElement(0).Name.StartsWith("$");
                List<BsonDocument> hits = Select(docs, update["q"].AsBsonDocument, update.GetValue("multi", false).AsBoolean ? 0 : 1);
                foreach (BsonDocument doc in hits)
                {
                    BsonDocument before = doc.DeepClone().AsBsonDocument;
                    if (set)
                    {
                        // Only $set is applied; any other update operator, such as $inc or $push,
                        // fails the whole command here, while MongoDB supports them.
                        doc.Merge(change["$set"].AsBsonDocument, true);
                    }
                    else
                    {
                        doc.Clear();
                        doc.Add("_id", before["_id"]).AddRange(change.Where(e => e.Name != "_id"));
                    }
                    modified += doc.Equals(before) ? 0 : 1;
                }
                n += hits.Count;
                // Upserts insert only replacement documents; an unmatched upsert with $set inserts
                // nothing here, while MongoDB inserts a document built from the filter and the
                // $set fields.
                if (hits.Count == 0 && update.GetValue("upsert", false).AsBoolean && !set)
                {
                    Insert(docs, new BsonArray { change });
                    n++;
                }
            }
            return new BsonDocument { { "n", n }, { "nModified", modified }, { "ok", 1 } };
        }

        // At most limit (0: all) of the documents that match filter.
        private static List<BsonDocument> Select(List<BsonDocument> docs, BsonDocument filter, int limit)
        {
            return docs.Where(d => Matches(d, filter)).Take(limit > 0 ? limit : int.MaxValue).ToList();
        }

        private static bool Matches(BsonDocument doc, BsonDocument filter)
        {
            // Only $and and plain equality are understood, so operators such as $in, $or or $ne
            // fail the command, while MongoDB supports them. A missing field or a path through an
            // array yields null, so {field: null} does not match a document lacking the field, as
            // it does in MongoDB.
            return filter.All(e => e.Name == "$and"
                ? e.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument))
                : e.Name.StartsWith("$") ? throw new NotSupportedException("unknown operator: " + e.Name)
                : Equal(e.Name.Split('.').Aggregate((BsonValue)doc, (v, part) => (v as BsonDocument)?.GetValue(part, null)), e.Value));
        }

        // An array matches when one of its elements does, a regular expression matches a string.
        private static bool Equal(BsonValue value, BsonValue wanted)
        {
            if (value is BsonArray array && array.Any(v => Equal(v, wanted)))
            {
                return true;
            }
            if (wanted is BsonRegularExpression regex)
            {
                return value is BsonString && regex.ToRegex().IsMatch(value.AsString);
            }
            return wanted.Equals(value);
        }
    }
}
