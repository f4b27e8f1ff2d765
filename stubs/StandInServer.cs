// A stand-in for a MongoDB server, for the tests and the example only: no MongoDB server can be
// installed here. It speaks just the part of the wire protocol that MongoDB.Driver sends for this
// library's calls, as a one-member replica set primary, and keeps documents in memory.
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

using Store = Dictionary<string, List<BsonDocument>>;

/// <summary>Listens on 127.0.0.1; the port 0 lets the OS pick one.</summary>
public sealed class StandInServer : IDisposable
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

    private readonly TcpListener _listener;
    private readonly List<TcpClient> _clients = new();
    private readonly object _lock = new();

    /// <summary>Open transactions by session id: each works on its own copy of the store.</summary>
    private readonly Dictionary<BsonValue, Store> _transactions = new();
    private Store _store = new();
    private int _connectionId;

    public StandInServer(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public int Port { get; }

    public string ConnectionString => $"mongodb://127.0.0.1:{Port}";

    public static void Main(string[] args)
    {
        using var server = new StandInServer(args.Length > 0 ? int.Parse(args[0]) : 27017);
        Console.WriteLine(server.ConnectionString);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Stops listening and closes the open connections too.</summary>
    public void Dispose()
    {
        _listener.Stop();
        lock (_clients)
        {
            _clients.ForEach(client => client.Close());
        }
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                lock (_clients)
                {
                    _clients.Add(client);
                }

                _ = ServeAsync(client, Interlocked.Increment(ref _connectionId));
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // Stopped.
        }
    }

    private async Task ServeAsync(TcpClient client, int connectionId)
    {
        try
        {
            var stream = client.GetStream();
            var header = new byte[16];
            while (true)
            {
                await stream.ReadExactlyAsync(header).ConfigureAwait(false);
                var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                await stream.ReadExactlyAsync(body).ConfigureAwait(false);
                var requestId = BitConverter.ToInt32(header, 4);
                byte[] answer;
                if (BitConverter.ToInt32(header, 12) == OpQuery)
                {
                    // flags, collection name, skip and limit come before the command.
                    var start = Array.IndexOf(body, (byte)0, 4) + 9;
                    var reply = Run(BsonSerializer.Deserialize<BsonDocument>(body[start..]), connectionId);
                    answer = Frame(requestId, OpReply, [.. new byte[16], 1, 0, 0, 0], reply);
                }
                else
                {
                    answer = Frame(requestId, OpMsg, new byte[5], Run(ReadMessage(body), connectionId));
                }

                await stream.WriteAsync(answer).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException)
        {
            client.Close();
        }
    }

    /// <summary>The command of an OP_MSG, with each document sequence put in as an array.</summary>
    private static BsonDocument ReadMessage(byte[] body)
    {
        var command = new BsonDocument();
        var sequences = new List<(string Name, BsonArray Documents)>();
        for (var pos = 4; pos < body.Length;)
        {
            var kind = body[pos++];
            var size = BitConverter.ToInt32(body, pos);
            if (kind == 0)
            {
                command = BsonSerializer.Deserialize<BsonDocument>(body[pos..(pos + size)]);
            }
            else
            {
                var nameEnd = Array.IndexOf(body, (byte)0, pos + 4);
                var documents = new BsonArray();
                for (var at = nameEnd + 1; at < pos + size;)
                {
                    var length = BitConverter.ToInt32(body, at);
                    documents.Add(BsonSerializer.Deserialize<BsonDocument>(body[at..(at + length)]));
                    at += length;
                }

                sequences.Add((Encoding.UTF8.GetString(body, pos + 4, nameEnd - pos - 4), documents));
            }

            pos += size;
        }

        sequences.ForEach(sequence => command[sequence.Name] = sequence.Documents);
        return command;
    }

    private static byte[] Frame(int responseTo, int opCode, byte[] prefix, BsonDocument reply)
    {
        var bson = reply.ToBson();
        using var buffer = new MemoryStream();
        using var writer = new BinaryWriter(buffer);
        writer.Write(16 + prefix.Length + bson.Length);
        writer.Write(0);
        writer.Write(responseTo);
        writer.Write(opCode);
        writer.Write(prefix);
        writer.Write(bson);
        return buffer.ToArray();
    }

    private BsonDocument Run(BsonDocument command, int connectionId)
    {
        var name = command.GetElement(0).Name;
        var ns = $"{command.GetValue("$db", "admin")}.{command[0]}";
        lock (_lock)
        {
            var session = command.GetValue("lsid", new BsonDocument()).AsBsonDocument.GetValue("id", BsonNull.Value);
            if (command.GetValue("startTransaction", false).AsBoolean)
            {
                // A transaction works on a copy of the whole store, and commit swaps that copy in.
                // Writes made outside the transaction in the meantime are therefore lost, whereas
                // a real server keeps them or reports a write conflict.
                _transactions[session] = _store.ToDictionary(pair => pair.Key, pair => pair.Value.ToList());
            }

            var store = command.GetValue("autocommit", true).AsBoolean ? _store : _transactions.GetValueOrDefault(session, _store);
            var documents = store.GetValueOrDefault(ns) ?? new List<BsonDocument>();

            switch (name)
            {
                case "hello" or "isMaster" or "ismaster":
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                        { "setName", "rs0" }, { "hosts", new BsonArray { $"127.0.0.1:{Port}" } },
                        { "logicalSessionTimeoutMinutes", 30 }, { "minWireVersion", 0 }, { "maxWireVersion", 21 },
                        { "connectionId", connectionId }, { "ok", 1 },
                    };
                case "find":
                    var limit = command.GetValue("limit", 0).ToInt32();
                    // Filters match only on equal top-level fields; query operators, which a real
                    // server evaluates, are compared here as plain values.
                    var found = documents.Where(document => Matches(document, command["filter"].AsBsonDocument));
                    // All matches come back in the first batch with cursor id 0, so the driver
                    // never asks for more; a real server splits large results into batches.
                    return Ok(new BsonElement("cursor", new BsonDocument
                    {
                        { "firstBatch", new BsonArray(limit > 0 ? found.Take(limit) : found) }, { "id", 0L }, { "ns", ns },
                    }));
                case "insert":
                    var inserts = command["documents"].AsBsonArray;
                    store[ns] = documents;
                    for (var index = 0; index < inserts.Count; index++)
                    {
                        if (documents.Any(document => document["_id"].Equals(inserts[index]["_id"])))
                        {
                            return Ok(new BsonElement("n", index), new BsonElement("writeErrors", new BsonArray
                            {
                                new BsonDocument { { "index", index }, { "code", 11000 }, { "errmsg", $"E11000 duplicate key error collection: {ns}" } },
                            }));
                        }

                        documents.Add(inserts[index].AsBsonDocument);
                    }

                    return Ok(new BsonElement("n", inserts.Count));
                case "update":
                    int matched = 0, modified = 0;
                    foreach (var update in command["updates"].AsBsonArray)
                    {
                        // Each update replaces only the first matching document with u as a whole.
                        // Unlike a real server, it ignores multi, upsert and update operators.
                        var at = documents.FindIndex(document => Matches(document, update["q"].AsBsonDocument));
                        if (at >= 0)
                        {
                            matched++;
                            modified += documents[at].Equals(update["u"]) ? 0 : 1;
                            documents[at] = update["u"].AsBsonDocument;
                        }
                    }

                    return Ok(new BsonElement("n", matched), new BsonElement("nModified", modified));
                case "delete":
                    var deleted = 0;
                    foreach (var delete in command["deletes"].AsBsonArray)
                    {
                        // Only the first match is removed, even when the delete's limit is 0,
                        // where a real server removes every match.
                        var at = documents.FindIndex(document => Matches(document, delete["q"].AsBsonDocument));
                        if (at >= 0)
                        {
                            documents.RemoveAt(at);
                            deleted++;
                        }
                    }

                    return Ok(new BsonElement("n", deleted));
                case "commitTransaction":
                    // A transaction already finished is not there any more: committing it again is ok.
                    _store = _transactions.Remove(session, out var committed) ? committed : _store;
                    return Ok();
                case "abortTransaction":
                    _transactions.Remove(session);
                    return Ok();
                default:
                    return new BsonDocument { { "ok", 0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 } };
            }
        }
    }

    private static bool Matches(BsonDocument document, BsonDocument filter) =>
        filter.All(field => document.TryGetValue(field.Name, out var value) && value.Equals(field.Value));

    private static BsonDocument Ok(params BsonElement[] elements) => new BsonDocument(elements.AsEnumerable()).Add("ok", 1);
}
