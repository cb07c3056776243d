// Stand-in for SQL-DMO's replication objects (SQLDMO.Replication: distributor, publisher, merge publications,
// articles and subscriptions), written from the calls in src/; views on the stand-in server's state.
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SQLDMO;

public class Replication
{
    internal Session s;
    internal Replication(Session s) { this.s = s; }
    public Distributor Distributor => new(s);
    public Publisher Publisher => new(new Node(s, "Replication", "RegisteredSubscribers"));
    public ReplicationDatabases ReplicationDatabases => new(new Node(s, "Databases"));
}

public class Distributor
{
    internal Session s;
    internal Node n;
    internal Distributor(Session s) { this.s = s; n = new Node(s, "Replication", "Distributor"); }
    public bool DistributorInstalled => n.G<bool>();
    /// <summary>
    /// Only mirrors DistributorInstalled in this stub, whereas SQL-DMO also checks that the
    /// distributor can be reached.
    /// </summary>
    public bool DistributorAvailable => DistributorInstalled;
    public bool IsDistributionPublisher => DistributorInstalled && n.Sub("DistributionPublishers").Keys().Count > 0;
    public string DistributionServer { get => n.G<string>(); set => n.P(value); }
    public DistributionDatabases DistributionDatabases => new(n.S());
    public DistributionPublishers DistributionPublishers => new(n.S());
    /// <summary>
    /// Only stores the password in the state, while SQL-DMO sets the password of the
    /// distributor_admin login on the server.
    /// </summary>
    public void SetUpDistributorPassword(string password) => n.P(password, "DistributorPassword");
    /// <summary>
    /// Only sets the installed flag in the state, whereas SQL-DMO configures the server as a
    /// distributor.
    /// </summary>
    public void Install() => n.P(true, "DistributorInstalled");

    // Drops the distribution databases, publishers, registered subscribers and every merge publication with its jobs.
    public void Uninstall()
    {
        foreach (Node db in new Node(s, "Databases").Each())
        {
            Node pubs = db.Sub("MergePublications");
            foreach (JProperty p in ((JObject)pubs.Get()).Properties())
            {
                _MergePublication.DropJobs(s, p.Value);
            }
            pubs.Set(new object[0], new JObject());
        }
        n.P(new JObject(), "DistributionDatabases");
        n.P(new JObject(), "DistributionPublishers");
        new Node(s, "Replication").P(new JObject(), "RegisteredSubscribers");
        n.P(null, "DistributionServer");
        n.P(null, "DistributorPassword");
        n.P(false, "DistributorInstalled");
    }
}

public class DistributionDatabases : IEnumerable
{
    internal Node n;
    internal DistributionDatabases(Node n) { this.n = n; }
    /// <summary>
    /// Only records the entry in the state; SQL-DMO creates the distribution database on the
    /// server.
    /// </summary>
    public void Add(DistributionDatabase d) => n.Add(d.n, d.Name);
    public IEnumerator GetEnumerator() => n.Each().Select(x => new DistributionDatabase(x)).GetEnumerator();
}

public class DistributionDatabase
{
    internal Node n;
    internal DistributionDatabase(Node n) { this.n = n; }

    public DistributionDatabase() : this(Node.New("Name", null, "StandardLogin", null, "StandardPassword", null,
        "DataFolder", null, "LogFolder", null)) { }

    public string Name { get => n.G<string>(); set => n.P(value); }
    public string StandardLogin { get => n.G<string>(); set => n.P(value); }
    public string StandardPassword { get => n.G<string>(); set => n.P(value); }
    public string DataFolder { get => n.G<string>(); set => n.P(value); }
    public string LogFolder { get => n.G<string>(); set => n.P(value); }
}

public class DistributionPublishers
{
    internal Node n;
    internal DistributionPublishers(Node n) { this.n = n; }
    public DistributionPublisher Item(string name) => new(n.Item(name));
    public void Add(DistributionPublisher p) => n.Add(p.n, p.Name);
}

public class DistributionPublisher
{
    internal Node n;
    internal DistributionPublisher(Node n) { this.n = n; }

    public DistributionPublisher() : this(Node.New("Name", null, "DistributionDatabase", null, "DistributionWorkingDirectory", null,
        "TrustedDistributorConnection", true, "PublisherSecurity", ReplicationSecurity.Default())) { }

    public string Name { get => n.G<string>(); set => n.P(value); }
    public string DistributionDatabase { get => n.G<string>(); set => n.P(value); }
    public string DistributionWorkingDirectory { get => n.G<string>(); set => n.P(value); }
    public bool TrustedDistributorConnection { get => n.G<bool>(); set => n.P(value); }
    public ReplicationSecurity PublisherSecurity => new(n.S());
}

public class ReplicationSecurity
{
    internal Node n;
    internal ReplicationSecurity(Node n) { this.n = n; }
    public SQLDMO_REPLSECURITY_TYPE SecurityMode { get => n.G<SQLDMO_REPLSECURITY_TYPE>(); set => n.P(value); }
    public string StandardLogin { get => n.G<string>(); set => n.P(value); }
    public string StandardPassword { get => n.G<string>(); set => n.P(value); }
    internal static JObject Default() => new JObject { ["SecurityMode"] = 0, ["StandardLogin"] = null, ["StandardPassword"] = null };
}

public class Publisher
{
    internal Node n;
    internal Publisher(Node n) { this.n = n; }
    public RegisteredSubscribers RegisteredSubscribers => new(n);
}

public class RegisteredSubscribers : IEnumerable
{
    internal Node n;
    internal RegisteredSubscribers(Node n) { this.n = n; }
    public RegisteredSubscriber Item(string name) => new(n.Item(name));
    public void Add(RegisteredSubscriber r) => n.Add(r.n, r.Name);
    public IEnumerator GetEnumerator() => n.Each().Select(x => new RegisteredSubscriber(x)).GetEnumerator();
}

public class RegisteredSubscriber
{
    internal Node n;
    internal RegisteredSubscriber(Node n) { this.n = n; }

    public RegisteredSubscriber() : this(Node.New("Name", null, "Description", null, "DefaultMergeSchedule", Schedule.Default(),
        "ReplicationSecurity", ReplicationSecurity.Default())) { }

    public string Name { get => n.G<string>(); set => n.P(value); }
    public string Description { get => n.G<string>(); set => n.P(value); }
    public Schedule DefaultMergeSchedule => new(n.S());
    public ReplicationSecurity ReplicationSecurity => new(n.S());
    public void Remove() => n.Remove();

    /// <summary>
    /// These do nothing here; each setter writes to the state at once rather than waiting for
    /// DoAlter as in SQL-DMO.
    /// </summary>
    public void BeginAlter() { }
    public void DoAlter() { }
}

public class ReplicationDatabases : IEnumerable
{
    internal Node n;
    internal ReplicationDatabases(Node n) { this.n = n; }
    public ReplicationDatabase Item(string name) => new(n.Item(name));
    public IEnumerator GetEnumerator() => n.Each().Select(x => new ReplicationDatabase(x)).GetEnumerator();
}

public class ReplicationDatabase
{
    internal Node n;
    internal ReplicationDatabase(Node n) { this.n = n; }
    public bool EnableMergePublishing { get => n.G<bool>(); set => n.P(value); }
    public MergePublications MergePublications => new(n.S());
}

// Adding a publication also adds its snapshot agent job.
public class MergePublications : IEnumerable
{
    internal Node n;
    internal MergePublications(Node n) { this.n = n; }
    public _MergePublication Item(string name) => new MergePublication(n.Item(name));

    public void Add(MergePublication p)
    {
        n.Add(p.n, p.Name, t => { t["SnapshotStatus"] = 0; t["SnapshotRuns"] = 0; });
        p.n.P(AgentJobs.Add(n.Session, (string)n.Path[1], p.Name, null, null, Schedule.Default()), "SnapshotJobID");
    }

    public IEnumerator GetEnumerator() => n.Each().Select(x => new MergePublication(x)).GetEnumerator();
}

public class _MergePublication
{
    internal Node n;
    internal _MergePublication(Node n) { this.n = n; }
    public string Name { get => n.G<string>(); set => n.P(value); }
    public string Description { get => n.G<string>(); set => n.P(value); }
    public SQLDMO_PUBATTRIB_TYPE PublicationAttributes { get => n.G<SQLDMO_PUBATTRIB_TYPE>(); set => n.P(value); }
    public bool KeepPartitionChanges { get => n.G<bool>(); set => n.P(value); }
    public MergeArticles MergeArticles => new(n.S());
    public MergeSubscriptions MergeSubscriptions => new(n.S());

    // Removes the publication with its snapshot job and its subscriptions' merge jobs.
    public void Remove()
    {
        DropJobs(n.Session, n.Get());
        n.Remove();
    }

    internal static void DropJobs(Session s, JToken pub)
    {
        s.RemoveJob((string)pub["SnapshotJobID"]);
        foreach (JProperty sub in ((JObject)pub["MergeSubscriptions"]).Properties())
        {
            s.RemoveJob((string)sub.Value["MergeJobID"]);
        }
    }
}

public class MergePublication : _MergePublication
{
    internal MergePublication(Node n) : base(n) { }

    public MergePublication() : base(Node.New("Name", null, "Description", null, "PublicationAttributes", 0,
        "KeepPartitionChanges", false, "SnapshotJobID", null, "SnapshotStatus", 0, "SnapshotRuns", 0,
        "MergeArticles", new JObject(), "MergeSubscriptions", new JObject())) { }
}

public class MergeArticles
{
    internal Node n;
    internal MergeArticles(Node n) { this.n = n; }

    // The source table must exist in the publication's database.
    public void Add(MergeArticle a)
    {
        if (n.Attached && new Node(n.Session, "Databases", n.Path[1], "Tables").Find(a.SourceObjectName) == null)
        {
            throw new ArgumentException("Table '" + a.SourceObjectName + "' does not exist in database '" + n.Path[1] + "'.");
        }
        n.Add(a.n, a.Name);
    }
}

public class MergeArticle
{
    internal Node n;

    public MergeArticle()
    {
        n = Node.New("Name", null, "Description", null, "SourceObjectName", null, "SourceObjectOwner", "dbo",
            "ColumnTracking", false, "AutoIdentityRange", false, "IdentityRangeThreshold", 0, "PublisherIdentityRangeSize", null,
            "SubscriberIdentityRangeSize", null, "SubsetFilterClause", null, "PreCreationMethod", 1, "CreationScriptOptions", 0);
    }

    public string Name { get => n.G<string>(); set => n.P(value); }
    public string Description { get => n.G<string>(); set => n.P(value); }
    public string SourceObjectName { get => n.G<string>(); set => n.P(value); }
    public string SourceObjectOwner { get => n.G<string>(); set => n.P(value); }
    public bool ColumnTracking { get => n.G<bool>(); set => n.P(value); }
    public bool AutoIdentityRange { get => n.G<bool>(); set => n.P(value); }
    public int IdentityRangeThreshold { get => n.G<int>(); set => n.P(value); }
    public string PublisherIdentityRangeSize { get => n.G<string>(); set => n.P(value); }
    public string SubscriberIdentityRangeSize { get => n.G<string>(); set => n.P(value); }
    public string SubsetFilterClause { get => n.G<string>(); set => n.P(value); }
    public SQLDMO_PREARTICLE_TYPE PreCreationMethod { get => n.G<SQLDMO_PREARTICLE_TYPE>(); set => n.P(value); }
    public SQLDMO_CREATIONSCRIPT_TYPE CreationScriptOptions { get => n.G<SQLDMO_CREATIONSCRIPT_TYPE>(); set => n.P(value); }
}

// Subscriptions are keyed <Subscriber>:<SubscriptionDB>; adding one also adds its merge agent job.
public class MergeSubscriptions : IEnumerable
{
    internal Node n;
    internal MergeSubscriptions(Node n) { this.n = n; }

    public void Add(MergeSubscription m)
    {
        n.Add(m.n, m.Subscriber + ":" + m.SubscriptionDB, t => { t["MergeStatus"] = 0; t["MergeRuns"] = 0; });
        var p = n.Path;
        m.n.P(AgentJobs.Add(n.Session, (string)p[1], (string)p[3], m.Subscriber, m.SubscriptionDB, m.n.Get("MergeSchedule")), "MergeJobID");
    }

    public IEnumerator GetEnumerator() => n.Each().Select(x => new MergeSubscription(x)).GetEnumerator();
}

public class MergeSubscription
{
    internal Node n;
    internal MergeSubscription(Node n) { this.n = n; }

    public MergeSubscription() : this(Node.New("Subscriber", null, "SubscriptionDB", null, "Description", null, "MergeJobID", null,
        "MergeSchedule", Schedule.Default(), "MergeStatus", 0, "MergeRuns", 0)) { }

    public string Subscriber { get => n.G<string>(); set => n.P(value); }
    public string SubscriptionDB { get => n.G<string>(); set => n.P(value); }
    public string Description { get => n.G<string>(); set => n.P(value); }
    public string MergeJobID => n.G<string>();
    public Schedule MergeSchedule => new(n.S());
}
