// Stand-in for a MongoDB server. In memory, on 127.0.0.1, it answers the MongoDB wire protocol
// (OP_QUERY handshake, OP_MSG after it) for the commands this library's driver calls send:
// hello/isMaster, ping, create, createIndexes (unique indexes enforced), insert, find, update,
// findAndModify, distinct, and multi-document transactions (commitTransaction, abortTransaction).
// Filters are equalities on top-level fields (also under $and). Anything else: CommandNotFound.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

public sealed class MongoStandInServer : IDisposable
{
    private const int OpReply = 1;
    private const int OpQuery = 2004;
    private const int OpMsg = 2013;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Collection> _collections = new();
    private readonly Dictionary<string, Transaction> _transactions = new();
    private int _nextRequestId;

    public MongoStandInServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public int Port { get; }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            byte[] header = new byte[16];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(header, _stop.Token);
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    int requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                    int opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                    byte[] body = new byte[length - 16];
                    await stream.ReadExactlyAsync(body, _stop.Token);
                    byte[] reply = opCode switch
                    {
                        OpQuery => ReplyToQuery(body, requestId),
                        OpMsg => ReplyToMsg(body, requestId),
                        _ => throw new InvalidDataException($"unsupported opcode {opCode}"),
                    };
                    await stream.WriteAsync(reply, _stop.Token);
                }
            }
            catch (Exception ex) when (ex is IOException or EndOfStreamException or OperationCanceledException
                or InvalidDataException or ObjectDisposedException)
            {
                // The client went away, the server stopped, or the message was not one this stand-in reads.
            }
        }
    }

    // OP_QUERY: flags, full collection name, skip, return count, query document.
    private byte[] ReplyToQuery(byte[] body, int requestId)
    {
        int offset = 4;
        while (body[offset] != 0)
        {
            offset++;
        }
        offset += 1 + 8;
        BsonDocument response = Execute(ReadDocument(body, ref offset));
        byte[] document = response.ToBson();
        byte[] reply = new byte[36 + document.Length];
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(32), 1); // numberReturned; flags, cursor id, start stay 0
        document.CopyTo(reply, 36);
        return Frame(reply, requestId, OpReply);
    }

    // OP_MSG: flags, then a kind-0 body and kind-1 document sequences merged into the command.
    private byte[] ReplyToMsg(byte[] body, int requestId)
    {
        bool checksum = (BinaryPrimitives.ReadUInt32LittleEndian(body) & 1) != 0;
        int end = body.Length - (checksum ? 4 : 0);
        int offset = 4;
        BsonDocument command = new();
        var sequences = new List<BsonElement>();
        while (offset < end)
        {
            byte kind = body[offset++];
            if (kind == 0)
            {
                command = ReadDocument(body, ref offset);
                continue;
            }
            int sectionEnd = offset + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(offset));
            offset += 4;
            int nameStart = offset;
            while (body[offset] != 0)
            {
                offset++;
            }
            string name = System.Text.Encoding.UTF8.GetString(body, nameStart, offset - nameStart);
            offset++;
            var documents = new BsonArray();
            while (offset < sectionEnd)
            {
                documents.Add(ReadDocument(body, ref offset));
            }
            sequences.Add(new BsonElement(name, documents));
        }
        foreach (BsonElement sequence in sequences)
        {
            command[sequence.Name] = sequence.Value;
        }
        byte[] document = Execute(command).ToBson();
        byte[] reply = new byte[16 + 5 + document.Length];
        document.CopyTo(reply, 21); // flags 0, section kind 0
        return Frame(reply, requestId, OpMsg);
    }

    private static BsonDocument ReadDocument(byte[] buffer, ref int offset)
    {
        int length = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset));
        BsonDocument document = BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(offset, length).ToArray());
        offset += length;
        return document;
    }

    private byte[] Frame(byte[] message, int responseTo, int opCode)
    {
        BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref _nextRequestId));
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
        return message;
    }

    private BsonDocument Execute(BsonDocument command)
    {
        string name = command.GetElement(0).Name;
        string ns = command.GetValue("$db", "admin").AsString + "." + command[0];
        lock (_gate)
        {
            try
            {
                return name switch
                {
                    "hello" or "isMaster" or "ismaster" => Hello(),
                    "ping" => new BsonDocument("ok", 1),
                    "create" => Create(ns),
                    "createIndexes" => CreateIndexes(command, ns),
                    "insert" => Insert(command, ns),
                    "find" => Find(command, ns),
                    "update" => Update(command, ns),
                    "findAndModify" => FindAndModify(command, ns),
                    "distinct" => Distinct(command, ns),
                    "commitTransaction" => EndTransaction(command, commit: true),
                    "abortTransaction" => EndTransaction(command, commit: false),
                    _ => throw new CommandError(59, "CommandNotFound", $"no such command: '{name}'"),
                };
            }
            catch (CommandError error)
            {
                return Failure(error);
            }
        }
    }

    private static BsonDocument Hello() => new()
    {
        { "ismaster", true },
        { "isWritablePrimary", true },
        { "setName", "standin" },
        { "logicalSessionTimeoutMinutes", 30 },
        { "minWireVersion", 0 },
        { "maxWireVersion", 17 },
        { "ok", 1 },
    };

    private BsonDocument Create(string ns)
    {
        if (!_collections.TryAdd(ns, new Collection()))
        {
            throw new CommandError(48, "NamespaceExists", $"Collection {ns} already exists.");
        }
        return new BsonDocument("ok", 1);
    }

    /// <summary>
    /// This stub records a unique index without checking stored documents, whereas MongoDB refuses
    /// to build one when existing documents already repeat the key. Non-unique indexes are accepted
    /// and not kept.
    /// </summary>
    private BsonDocument CreateIndexes(BsonDocument command, string ns)
    {
        Collection collection = View(command, ns, write: true).Collection;
        foreach (BsonDocument index in command["indexes"].AsBsonArray.Cast<BsonDocument>())
        {
            string[] keys = index["key"].AsBsonDocument.Names.ToArray();
            bool known = keys is ["_id"] || collection.UniqueKeys.Any(k => k.SequenceEqual(keys));
            if (index.GetValue("unique", false).ToBoolean() && !known)
            {
                collection.UniqueKeys.Add(keys);
            }
        }
        return new BsonDocument("ok", 1);
    }

    /// <summary>
    /// The ordered option is ignored: the first failing document ends the batch, while MongoDB with
    /// ordered false goes on to the remaining documents and reports each error.
    /// </summary>
    private BsonDocument Insert(BsonDocument command, string ns)
    {
        (Collection collection, List<BsonDocument> documents) = View(command, ns, write: true);
        var writeErrors = new BsonArray();
        int inserted = 0;
        foreach (BsonDocument document in command["documents"].AsBsonArray.Cast<BsonDocument>())
        {
            try
            {
                Add(collection, documents, document);
            }
            catch (CommandError error)
            {
                writeErrors.Add(WriteError(inserted, error));
                break;
            }
            inserted++;
        }
        return WriteResult(inserted, writeErrors);
    }

    /// <summary>
    /// All matching documents come back in firstBatch with cursor id 0, and skip and batchSize are
    /// ignored; MongoDB applies skip and may leave a cursor open for getMore.
    /// </summary>
    private BsonDocument Find(BsonDocument command, string ns)
    {
        IEnumerable<BsonDocument> found = Sorted(
            View(command, ns, write: false).Documents.Where(d => Matches(d, command.GetValue("filter", new BsonDocument()).AsBsonDocument)),
            command.GetValue("sort", new BsonDocument()).AsBsonDocument);
        if (command.GetValue("limit", 0).ToInt32() is > 0 and int limit)
        {
            found = found.Take(limit);
        }
        BsonDocument projection = command.GetValue("projection", new BsonDocument()).AsBsonDocument;
        var batch = new BsonArray(found.Select(d => Project(d, projection)));
        var cursor = new BsonDocument { { "firstBatch", batch }, { "id", 0L }, { "ns", ns } };
        return new BsonDocument { { "cursor", cursor }, { "ok", 1 } };
    }

    /// <summary>
    /// Like Insert, this stops at the first error whatever ordered says, unlike MongoDB with
    /// ordered false.
    /// </summary>
    private BsonDocument Update(BsonDocument command, string ns)
    {
        (Collection collection, List<BsonDocument> documents) = View(command, ns, write: true);
        var writeErrors = new BsonArray();
        var upserted = new BsonArray();
        int matched = 0, modified = 0, index = 0;
        try
        {
            for (; index < command["updates"].AsBsonArray.Count; index++)
            {
                BsonDocument statement = command["updates"][index].AsBsonDocument;
                BsonDocument filter = statement["q"].AsBsonDocument;
                BsonDocument update = statement["u"].AsBsonDocument;
                List<BsonDocument> targets = documents.Where(d => Matches(d, filter)).ToList();
                if (!statement.GetValue("multi", false).ToBoolean())
                {
                    targets = targets.Take(1).ToList();
                }
                foreach (BsonDocument target in targets)
                {
                    BsonDocument changed = Modify(collection, documents, target, update);
                    matched++;
                    modified += changed.Equals(target) ? 0 : 1;
                }
                if (targets.Count == 0 && statement.GetValue("upsert", false).ToBoolean())
                {
                    BsonDocument created = Upsert(collection, documents, filter, update);
                    upserted.Add(new BsonDocument { { "index", index }, { "_id", created["_id"] } });
                    matched++;
                }
            }
        }
        catch (CommandError error)
        {
            writeErrors.Add(WriteError(index, error));
        }
        BsonDocument result = WriteResult(matched, writeErrors);
        result["nModified"] = modified;
        if (upserted.Count > 0)
        {
            result["upserted"] = upserted;
        }
        return result;
    }

    private BsonDocument FindAndModify(BsonDocument command, string ns)
    {
        (Collection collection, List<BsonDocument> documents) = View(command, ns, write: true);
        BsonDocument filter = command.GetValue("query", new BsonDocument()).AsBsonDocument;
        BsonDocument update = command["update"].AsBsonDocument;
        bool returnNew = command.GetValue("new", false).ToBoolean();
        BsonDocument? target = Sorted(documents.Where(d => Matches(d, filter)),
            command.GetValue("sort", new BsonDocument()).AsBsonDocument).FirstOrDefault();
        var lastError = new BsonDocument { { "n", 1 }, { "updatedExisting", target is not null } };
        BsonValue value;
        if (target is not null)
        {
            BsonDocument changed = Modify(collection, documents, target, update);
            value = returnNew ? changed : target;
        }
        else if (command.GetValue("upsert", false).ToBoolean())
        {
            BsonDocument created = Upsert(collection, documents, filter, update);
            lastError["upserted"] = created["_id"];
            value = returnNew ? created : BsonNull.Value;
        }
        else
        {
            lastError["n"] = 0;
            value = BsonNull.Value;
        }
        return new BsonDocument { { "lastErrorObject", lastError }, { "value", value }, { "ok", 1 } };
    }

    /// <summary>
    /// An array-valued field counts as one value here, whereas MongoDB's distinct returns each
    /// element of the array.
    /// </summary>
    private BsonDocument Distinct(BsonDocument command, string ns)
    {
        string key = command["key"].AsString;
        BsonDocument filter = command.GetValue("query", new BsonDocument()).AsBsonDocument;
        var values = new List<BsonValue>();
        foreach (BsonDocument document in View(command, ns, write: false).Documents.Where(d => Matches(d, filter)))
        {
            if (document.TryGetValue(key, out BsonValue value) && !values.Any(v => v.CompareTo(value) == 0))
            {
                values.Add(value);
            }
        }
        return new BsonDocument { { "values", new BsonArray(values) }, { "ok", 1 } };
    }

    // A transaction's writes go to copies of the collections it touches; commit swaps the copies in
    // unless another writer changed one of those collections since the copy was taken.
    private BsonDocument EndTransaction(BsonDocument command, bool commit)
    {
        // A commit or abort for a session with no open transaction answers ok here, where MongoDB
        // answers NoSuchTransaction. Conflicts surface only at commit, and a collection that was
        // only read inside the transaction also fails the commit if it was written meanwhile.
        // MongoDB reports write conflicts at the conflicting write and does not fail a read-only
        // transaction this way.
        string session = command["lsid"]["id"].ToString()!;
        if (_transactions.Remove(session, out Transaction? transaction) && commit)
        {
            if (transaction.Copies.Any(c => _collections[c.Key].Version != c.Value.BaseVersion))
            {
                throw new CommandError(112, "WriteConflict", "write conflict during commit");
            }
            foreach ((string ns, (List<BsonDocument> documents, long _)) in transaction.Copies)
            {
                _collections[ns].Documents = documents;
                _collections[ns].Version++;
            }
        }
        return new BsonDocument("ok", 1);
    }

    private (Collection Collection, List<BsonDocument> Documents) View(BsonDocument command, string ns, bool write)
    {
        if (!_collections.TryGetValue(ns, out Collection? collection))
        {
            collection = new Collection();
            if (write || command.Contains("autocommit"))
            {
                _collections[ns] = collection;
            }
        }
        if (!command.Contains("autocommit") || command["autocommit"].ToBoolean())
        {
            if (write)
            {
                collection.Version++;
            }
            return (collection, collection.Documents);
        }
        string session = command["lsid"]["id"].ToString()!;
        long number = command["txnNumber"].ToInt64();
        if (!_transactions.TryGetValue(session, out Transaction? transaction) || transaction.Number != number)
        {
            _transactions[session] = transaction = new Transaction(number);
        }
        if (!transaction.Copies.TryGetValue(ns, out var copy))
        {
            copy = (collection.Documents.Select(d => d.DeepClone().AsBsonDocument).ToList(), collection.Version);
            transaction.Copies[ns] = copy;
        }
        return (collection, copy.Documents);
    }

    private static BsonDocument Upsert(Collection collection, List<BsonDocument> documents, BsonDocument filter, BsonDocument update)
    {
        // Operator conditions such as $and are dropped from the seed, so equality fields inside
        // $and do not reach the upserted document, unlike in MongoDB.
        var seed = new BsonDocument(filter.Where(e => !e.Name.StartsWith('$')));
        return Add(collection, documents, Apply(seed, update, inserting: true));
    }

    private static BsonDocument Add(Collection collection, List<BsonDocument> documents, BsonDocument document)
    {
        if (!document.Contains("_id"))
        {
            document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
        }
        CheckUnique(collection, documents, document, replacing: null);
        documents.Add(document);
        return document;
    }

    private static BsonDocument Modify(Collection collection, List<BsonDocument> documents, BsonDocument target, BsonDocument update)
    {
        BsonDocument changed = Apply(target, update, inserting: false);
        CheckUnique(collection, documents, changed, replacing: target);
        documents[documents.IndexOf(target)] = changed;
        return changed;
    }

    // A replacement document keeps the _id; $set, $setOnInsert (on insert only) and $inc change fields.
    private static BsonDocument Apply(BsonDocument document, BsonDocument update, bool inserting)
    {
        if (!update.Names.Any(n => n.StartsWith('$')))
        {
            BsonDocument replacement = update.DeepClone().AsBsonDocument;
            if (!replacement.Contains("_id") && document.Contains("_id"))
            {
                replacement.InsertAt(0, new BsonElement("_id", document["_id"]));
            }
            return replacement;
        }
        BsonDocument result = document.DeepClone().AsBsonDocument;
        foreach (BsonElement operation in update)
        {
            foreach (BsonElement field in operation.Value.AsBsonDocument)
            {
                switch (operation.Name)
                {
                    case "$set":
                    case "$setOnInsert" when inserting:
                        result[field.Name] = field.Value;
                        break;
                    case "$setOnInsert":
                        break;
                    case "$inc":
                        result[field.Name] = Add(result.GetValue(field.Name, 0), field.Value);
                        break;
                    default:
                        throw new CommandError(9, "FailedToParse", $"unsupported update operator {operation.Name}");
                }
            }
        }
        return result;
    }

    private static BsonValue Add(BsonValue left, BsonValue right) =>
        left.IsDouble || right.IsDouble ? left.ToDouble() + right.ToDouble()
        : left.IsInt64 || right.IsInt64 ? left.ToInt64() + right.ToInt64()
        : (BsonValue)(left.ToInt32() + right.ToInt32());

    private static void CheckUnique(Collection collection, List<BsonDocument> documents, BsonDocument candidate, BsonDocument? replacing)
    {
        foreach (string[] keys in collection.UniqueKeys.Prepend(["_id"]))
        {
            if (documents.Any(other => !ReferenceEquals(other, replacing)
                && keys.All(k => other.GetValue(k, BsonNull.Value).CompareTo(candidate.GetValue(k, BsonNull.Value)) == 0)))
            {
                throw new CommandError(11000, "DuplicateKey",
                    $"E11000 duplicate key error index: {string.Join("_1_", keys)}_1");
            }
        }
    }

    /// <summary>
    /// A filter value here equals only the whole field value: {tags: "a"} does not match tags ["a",
    /// "b"], which MongoDB would match.
    /// </summary>
    private static bool Matches(BsonDocument document, BsonDocument filter) => filter.All(condition =>
        condition.Name == "$and"
            ? condition.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument))
            : document.GetValue(condition.Name, BsonNull.Value).CompareTo(condition.Value) == 0);

    private static IEnumerable<BsonDocument> Sorted(IEnumerable<BsonDocument> documents, BsonDocument sort) =>
        sort.ElementCount == 0 ? documents : documents.Order(Comparer<BsonDocument>.Create((a, b) =>
            sort.Select(key => a.GetValue(key.Name, BsonNull.Value).CompareTo(b.GetValue(key.Name, BsonNull.Value))
                * (key.Value.ToInt32() < 0 ? -1 : 1)).FirstOrDefault(c => c != 0)));

    // Inclusion projection: the named fields, and _id unless it is set to 0.
    private static BsonDocument Project(BsonDocument document, BsonDocument projection)
    {
        if (projection.ElementCount == 0)
        {
            return document;
        }
        var result = new BsonDocument();
        foreach (BsonElement element in document)
        {
            if (projection.GetValue(element.Name, element.Name == "_id").ToBoolean())
            {
                result.Add(element);
            }
        }
        return result;
    }

    private static BsonDocument WriteResult(int n, BsonArray writeErrors)
    {
        var result = new BsonDocument { { "n", n }, { "ok", 1 } };
        if (writeErrors.Count > 0)
        {
            result["writeErrors"] = writeErrors;
        }
        return result;
    }

    private static BsonDocument WriteError(int index, CommandError error) =>
        new() { { "index", index }, { "code", error.Code }, { "errmsg", error.Message } };

    private static BsonDocument Failure(CommandError error) => new()
    {
        { "ok", 0 }, { "errmsg", error.Message }, { "code", error.Code }, { "codeName", error.CodeName },
    };

    private sealed class Collection
    {
        public List<BsonDocument> Documents { get; set; } = [];
        public List<string[]> UniqueKeys { get; } = [];
        public long Version { get; set; }
    }

    private sealed class Transaction(long number)
    {
        public long Number { get; } = number;
        public Dictionary<string, (List<BsonDocument> Documents, long BaseVersion)> Copies { get; } = new();
    }

    private sealed class CommandError(int code, string codeName, string message) : Exception(message)
    {
        public int Code { get; } = code;
        public string CodeName { get; } = codeName;
    }
}
