// Stand-in for a MongoDB server, for running and testing this library where no MongoDB can be had.
// Speaks just the part of the wire protocol that MongoDB.Driver uses for EpochRepository and
// UserService: the handshake and monitoring (legacy isMaster over OP_QUERY, hello/isMaster/ping over
// OP_MSG) as a standalone server, and insert, find, update (replacement, upsert) and delete over
// OP_MSG. Documents are kept in memory per database and collection; filters support plain field
// equality and $ne. Any other command is answered with ok: 0 and an errmsg naming it.
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

public class MongoStandIn
{
    const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    readonly TcpListener _listener;
    readonly Dictionary<string, List<BsonDocument>> _collections = new();
    int _requestId;

    public MongoStandIn(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static async Task Main(string[] args)
    {
        var server = new MongoStandIn(args.Length > 0 ? int.Parse(args[0]) : 27017);
        server.Start();
        Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Port}");
        await Task.Delay(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    async Task Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        try
        {
            while (true)
            {
                var header = new byte[16];
                await stream.ReadExactlyAsync(header);
                var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                await stream.ReadExactlyAsync(body);
                var requestId = BitConverter.ToInt32(header, 4);
                var opCode = BitConverter.ToInt32(header, 12);
                byte[] reply;
                if (opCode == OpQuery)
                {
                    // flags, collection name as a C string, skip, return count, then the command; the reply is
                    // flags, cursor id, start and count before the one document
                    var pos = Array.IndexOf(body, (byte)0, 4) + 9;
                    var answer = Run(ReadDocument(body, ref pos));
                    reply = Frame(OpReply, requestId, [.. new byte[16], .. BitConverter.GetBytes(1), .. answer.ToBson()]);
                }
                else if (opCode == OpMsg)
                {
                    reply = Frame(OpMsg, requestId, [.. new byte[5], .. Run(ReadMessage(body)).ToBson()]);
                }
                else
                {
                    return;
                }
                await stream.WriteAsync(reply);
            }
        }
        catch (EndOfStreamException)
        {
        }
        catch (IOException)
        {
        }
    }

    byte[] Frame(int opCode, int responseTo, byte[] body)
    {
        return [.. BitConverter.GetBytes(body.Length + 16), .. BitConverter.GetBytes(Interlocked.Increment(ref _requestId)),
            .. BitConverter.GetBytes(responseTo), .. BitConverter.GetBytes(opCode), .. body];
    }

    static BsonDocument ReadDocument(byte[] body, ref int pos)
    {
        var length = BitConverter.ToInt32(body, pos);
        var document = BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(pos, length).ToArray());
        pos += length;
        return document;
    }

    // Kind 0 is the command; each kind 1 section adds an array of documents under its identifier.
    static BsonDocument ReadMessage(byte[] body)
    {
        var end = (BitConverter.ToInt32(body, 0) & 1) == 1 ? body.Length - 4 : body.Length;
        var pos = 4;
        var command = new BsonDocument();
        var sequences = new BsonDocument();
        while (pos < end)
        {
            if (body[pos++] == 0)
            {
                command = ReadDocument(body, ref pos);
                continue;
            }
            var sectionEnd = pos + BitConverter.ToInt32(body, pos);
            var nameEnd = Array.IndexOf(body, (byte)0, pos + 4);
            var name = System.Text.Encoding.UTF8.GetString(body, pos + 4, nameEnd - pos - 4);
            var documents = new BsonArray();
            for (pos = nameEnd + 1; pos < sectionEnd;)
            {
                documents.Add(ReadDocument(body, ref pos));
            }
            sequences[name] = documents;
        }
        return command.Merge(sequences);
    }

    BsonDocument Run(BsonDocument command)
    {
        var name = command.GetElement(0).Name;
        var ok = new BsonDocument("ok", 1.0);
        lock (_collections)
        try
        {
            switch (name.ToLowerInvariant())
            {
                case "ismaster":
                case "hello":
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 },
                        { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                        { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "connectionId", 1 },
                    }.Merge(ok);
                case "ping":
                    return ok;
                case "insert":
                    return Insert(Collection(command), command["documents"].AsBsonArray).Merge(ok);
                case "find":
                    var limit = command.GetValue("limit", 0).ToInt32();
                    var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                    var found = Collection(command).Where(d => Matches(d, filter));
                    var batch = new BsonArray(limit > 0 ? found.Take(limit) : found);
                    return new BsonDocument("cursor", new BsonDocument
                    {
                        { "firstBatch", batch }, { "id", 0L }, { "ns", Namespace(command) },
                    }).Merge(ok);
                case "update":
                    return Update(Collection(command), command["updates"].AsBsonArray).Merge(ok);
                case "delete":
                    return Delete(Collection(command), command["deletes"].AsBsonArray).Merge(ok);
                default:
                    throw new NotSupportedException($"no such command: '{name}'");
            }
        }
        catch (Exception ex)
        {
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", ex.Message }, { "code", 59 } };
        }
    }

    static string Namespace(BsonDocument command) => $"{command["$db"]}.{command[0]}";

    List<BsonDocument> Collection(BsonDocument command)
    {
        var key = Namespace(command);
        if (!_collections.TryGetValue(key, out var documents))
        {
            _collections[key] = documents = new List<BsonDocument>();
        }
        return documents;
    }

    static BsonDocument Insert(List<BsonDocument> collection, BsonArray documents)
    {
        var errors = new BsonArray();
        var n = 0;
        for (var i = 0; i < documents.Count; i++)
        {
            var document = documents[i].AsBsonDocument;
            if (!document.Contains("_id"))
            {
                document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            }
            if (collection.Any(d => d["_id"].Equals(document["_id"])))
            {
                errors.Add(new BsonDocument
                {
                    { "index", i }, { "code", 11000 },
                    { "errmsg", $"E11000 duplicate key error dup key: {{ _id: {document["_id"]} }}" },
                });
                continue;
            }
            collection.Add(document);
            n++;
        }
        var result = new BsonDocument("n", n);
        return errors.Count > 0 ? result.Add("writeErrors", errors) : result;
    }

    static BsonDocument Update(List<BsonDocument> collection, BsonArray updates)
    {
        int n = 0, modified = 0;
        var upserted = new BsonArray();
        for (var i = 0; i < updates.Count; i++)
        {
            var update = updates[i].AsBsonDocument;
            var filter = update["q"].AsBsonDocument;
            var replacement = update["u"].AsBsonDocument;
            var index = collection.FindIndex(d => Matches(d, filter));
            if (index >= 0)
            {
                replacement.Set("_id", collection[index]["_id"]);
                if (!collection[index].Equals(replacement))
                {
                    modified++;
                }
                collection[index] = replacement;
                n++;
            }
            else if (update.GetValue("upsert", false).ToBoolean())
            {
                if (!replacement.Contains("_id"))
                {
                    replacement.InsertAt(0, new BsonElement("_id", filter.GetValue("_id", ObjectId.GenerateNewId())));
                }
                var id = replacement["_id"];
                collection.Add(replacement);
                upserted.Add(new BsonDocument { { "index", i }, { "_id", id } });
                n++;
            }
        }
        var result = new BsonDocument { { "n", n }, { "nModified", modified } };
        return upserted.Count > 0 ? result.Add("upserted", upserted) : result;
    }

    static BsonDocument Delete(List<BsonDocument> collection, BsonArray deletes)
    {
        var n = 0;
        foreach (var delete in deletes.Select(d => d.AsBsonDocument))
        {
            var matching = collection.Where(d => Matches(d, delete["q"].AsBsonDocument)).ToList();
            foreach (var document in delete["limit"].ToInt32() == 1 ? matching.Take(1) : matching)
            {
                collection.Remove(document);
                n++;
            }
        }
        return new BsonDocument("n", n);
    }

    static bool Matches(BsonDocument document, BsonDocument filter)
    {
        return filter.All(condition =>
        {
            var value = document.GetValue(condition.Name, BsonNull.Value);
            if (condition.Value is BsonDocument ops && ops.ElementCount > 0 && ops.GetElement(0).Name.StartsWith('$'))
            {
                return ops.All(op => op.Name == "$ne" ? !value.Equals(op.Value)
                    : op.Name == "$eq" ? value.Equals(op.Value)
                    : throw new NotSupportedException($"filter operator {op.Name}"));
            }
            return value.Equals(condition.Value);
        });
    }
}
