// Stand-in plumbing for SQL-DMO and the replication agent controls: a logged-in connection to the stand-in
// server and views on its state tree, reached with the stand-in server's sp_stub_state RPC (stubs/sqlserver/server.py).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SQLDMO;

// One login to one instance; every state path is relative to that instance's node.
internal sealed class Session
{
    private SqlConnection cn;

    internal Session(string server, string login, string password, bool trusted, string database)
    {
        var b = new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database, Pooling = false, IntegratedSecurity = trusted };
        if (!trusted)
        {
            b.UserID = login;
            b.Password = password;
        }
        cn = new SqlConnection(b.ConnectionString);
        cn.Open();
    }

    internal void Close()
    {
        lock (this)
        {
            cn.Close();
        }
    }

    internal JToken Call(string op, IEnumerable<object> path, JToken value = null)
    {
        lock (this)
        {
            using (var cmd = new SqlCommand("sp_stub_state", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@op", SqlDbType.NVarChar, 20).Value = op;
                cmd.Parameters.Add("@path", SqlDbType.NVarChar, -1).Value = new JArray(path.ToArray()).ToString(Formatting.None);
                cmd.Parameters.Add("@value", SqlDbType.NVarChar, -1).Value = value == null ? (object)DBNull.Value : value.ToString(Formatting.None);
                using (var r = new JsonTextReader(new StringReader(cmd.ExecuteScalar() as string ?? "null")))
                {
                    r.DateParseHandling = DateParseHandling.None;
                    return JToken.ReadFrom(r);
                }
            }
        }
    }

    internal string Instance => (string)Call("instance", new object[0]);

    // Runs a T-SQL batch; info messages (PRINT, severity <= 10) are appended to messages.
    internal void Execute(string sql, List<string> messages)
    {
        lock (this)
        {
            SqlInfoMessageEventHandler h = (o, e) => messages?.Add(e.Message);
            cn.InfoMessage += h;
            try
            {
                using (var cmd = new SqlCommand(sql, cn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read() || r.NextResult()) { }
                }
            }
            finally
            {
                cn.InfoMessage -= h;
            }
        }
    }

    // Adds a job under Jobs named <baseName>-<n> with the smallest free n; returns its id.
    internal string AddJob(string baseName, JObject job)
    {
        var names = new HashSet<string>(((JObject)Call("get", new object[] { "Jobs" })).Properties()
            .Select(p => (string)p.Value["Name"]), StringComparer.OrdinalIgnoreCase);
        int n = 1;
        while (names.Contains(baseName + "-" + n))
        {
            n++;
        }
        string id = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        job["JobID"] = id;
        job["Name"] = baseName + "-" + n;
        Call("set", new object[] { "Jobs", id }, job);
        return id;
    }

    internal void RemoveJob(string id)
    {
        string k = id == null ? null : new Node(this, "Jobs").Find(id);
        if (k != null)
        {
            Call("remove", new object[] { "Jobs", k });
        }
    }
}

// A place in a state tree: on the server (attached) or in a local tree of an object made with new.
// A sub-object's node follows its parent's, so re-binding an added object moves all of its views.
internal sealed class Node
{
    private Session s;
    private JToken local;
    private Node up;
    private object[] rel;

    private const string Detached = "The object has not been added to a collection of a connected server.";

    internal Node(Session s, params object[] path)
    {
        this.s = s;
        rel = path;
    }

    internal Node(Node up, params object[] rel)
    {
        this.up = up;
        this.rel = rel;
    }

    // A detached object: key/value pairs of its initial tree.
    internal static Node New(params object[] kv)
    {
        var o = new JObject();
        for (int i = 0; i < kv.Length; i += 2)
        {
            o[(string)kv[i]] = Token(kv[i + 1]);
        }
        return Of(o);
    }

    internal static Node Of(JObject o) => new Node((Session)null) { local = o };

    internal static JToken Token(object v) => v == null ? JValue.CreateNull() : v as JToken ?? JToken.FromObject(v);

    internal Node Sub(params object[] r) => new Node(this, r);

    internal Node S([CallerMemberName] string k = null) => Sub(k);

    internal void Bind(Node parent, params object[] r)
    {
        s = null;
        local = null;
        up = parent;
        rel = r;
    }

    private Session Resolve(List<object> path, out JToken root)
    {
        Session ss = s;
        root = local;
        if (up != null)
        {
            ss = up.Resolve(path, out root);
        }
        path.AddRange(rel);
        return ss;
    }

    internal Session Session => Resolve(new List<object>(), out _) ?? throw new InvalidOperationException(Detached);

    internal bool Attached => Resolve(new List<object>(), out _) != null;

    internal List<object> Path
    {
        get
        {
            var p = new List<object>();
            Resolve(p, out _);
            return p;
        }
    }

    // A detached tree is only read, listed and has properties set (by name) before it is added.
    private JToken Run(string op, object[] sub, JToken value = null)
    {
        var p = new List<object>();
        Session ss = Resolve(p, out JToken t);
        p.AddRange(sub);
        if (ss != null)
        {
            return ss.Call(op, p, value);
        }
        if (op == "remove")
        {
            throw new InvalidOperationException(Detached);
        }
        int n = p.Count - (op == "set" ? 1 : 0);
        for (int i = 0; i < n; i++)
        {
            t = (p[i] is int ? t[p[i]] : ((JObject)t).GetValue((string)p[i], StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("'" + p[i] + "' was not found.");
        }
        if (op == "keys")
        {
            return new JArray(((JObject)t).Properties().Select(x => x.Name));
        }
        if (op == "set")
        {
            JProperty old = ((JObject)t).Property((string)p[n], StringComparison.OrdinalIgnoreCase);
            if (old != null) old.Value = value; else ((JObject)t)[(string)p[n]] = value;
        }
        return t;
    }

    internal JToken Get(params object[] sub) => Run("get", sub);

    internal void Set(object[] sub, object v) => Run("set", sub, Token(v));

    internal void Remove(params object[] sub) => Run("remove", sub);

    internal List<string> Keys() => Run("keys", new object[0]).Select(x => (string)x).ToList();

    internal T G<T>([CallerMemberName] string k = null)
    {
        JToken t = Get(k);
        return t.Type == JTokenType.Null ? default(T) : t.ToObject<T>();
    }

    internal void P(object v, [CallerMemberName] string k = null) => Set(new object[] { k }, v);

    // Collections keyed by name: the stored spelling of a key (case-insensitive), or null.
    internal string Find(string name) =>
        Keys().FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));

    internal Node Item(string name) =>
        Sub(Find(name) ?? throw new ArgumentException("'" + name + "' was not found in the collection."));

    internal IEnumerable<Node> Each() => Keys().Select(k => Sub(k)).ToList();

    // Writes a new object's whole tree under this dict at name; the object becomes a view there.
    internal void Add(Node child, string name, Action<JObject> fix = null)
    {
        if (Find(name) != null)
        {
            throw new ArgumentException("'" + name + "' already exists.");
        }
        var t = (JObject)child.Get().DeepClone();
        fix?.Invoke(t);
        Set(new object[] { name }, t);
        child.Bind(this, name);
    }

    // Appends a new object's tree to this list.
    internal void Append(Node child)
    {
        var a = (JArray)Get().DeepClone();
        a.Add(child.Get().DeepClone());
        Set(new object[0], a);
        child.Bind(this, a.Count - 1);
    }

    internal int Count => ((JArray)Get()).Count;
}

// The snapshot and merge controls' run: the same status the server's agent jobs leave.
internal static class Agent
{
    // The node at path, or a clear error when it is missing.
    internal static Node Open(Session s, object[] path, string what)
    {
        try
        {
            var n = new Node(s, path);
            n.Get();
            return n;
        }
        catch (SqlException e)
        {
            throw new InvalidOperationException(what + " was not found on the Publisher.", e);
        }
    }

    internal static void Run(Node n, string kind, string jobKey, string[] steps, Func<string, int, bool> cancel)
    {
        Session s = n.Session;
        string job = n.G<string>(jobKey);
        for (int i = 0; i < steps.Length; i++)
        {
            n.P(i == 0 ? 1 : 3, kind + "Status");
            if (cancel(steps[i], i * 100 / steps.Length))
            {
                n.P(6, kind + "Status");
                Finish(s, job, "Failed");
                throw new OperationCanceledException("The " + kind.ToLowerInvariant() + " agent run was cancelled.");
            }
        }
        n.P(2, kind + "Status");
        n.P(n.G<int>(kind + "Runs") + 1, kind + "Runs");
        Finish(s, job, "Succeeded");
        cancel("The " + kind.ToLowerInvariant() + " agent run completed successfully.", 100);
    }

    private static void Finish(Session s, string job, string outcome)
    {
        var j = new Node(s, "Jobs");
        if (job != null && j.Find(job) != null)
        {
            j = j.Sub(j.Find(job));
            j.P(j.G<int>("Runs") + 1, "Runs");
            j.P(outcome, "LastRunOutcome");
        }
    }
}
