// Stand-in for the SQL Server 2000 snapshot agent control (SQLINITXLib): runs a publication's snapshot agent
// against the stand-in server's state, reporting progress through Status.
using System;
using System.Linq;
using SQLDMO;

namespace SQLINITXLib;

public enum STATUS_RETURN_CODE { SUCCESS = 0, CANCEL = 1 }
public enum SECURITY_TYPE { DB_AUTHENTICATION = 0, NT_AUTHENTICATION = 1 }
public delegate STATUS_RETURN_CODE SnapshotStatusEventHandler(string Message, int Percent);

public class SQLSnapshotClass
{
    private Session pub;
    public string Publisher { get; set; }
    public string PublisherDatabase { get; set; }
    public string Publication { get; set; }
    public string PublisherLogin { get; set; }
    public string PublisherPassword { get; set; }
    public SECURITY_TYPE PublisherSecurityMode { get; set; }
    public string Distributor { get; set; }
    public string DistributorLogin { get; set; }
    public string DistributorPassword { get; set; }
    public SECURITY_TYPE DistributorSecurityMode { get; set; }
    public event SnapshotStatusEventHandler Status;

    /// <summary>
    /// Only the publisher session is opened, and the Distributor settings are never read, while the
    /// real snapshot agent also connects to the distributor.
    /// </summary>
    public void Initialize()
    {
        pub = new Session(Publisher, PublisherLogin, PublisherPassword, PublisherSecurityMode == SECURITY_TYPE.NT_AUTHENTICATION, PublisherDatabase);
    }

    // Sets SnapshotStatus STARTED, IN_PROGRESS, then SUCCEEDED (or FAILED when a handler answers CANCEL).
    public void Run()
    {
        if (pub == null)
        {
            throw new InvalidOperationException("Initialize must be called before Run.");
        }
        object[] path = { "Databases", PublisherDatabase, "MergePublications", Publication };
        Node n = Agent.Open(pub, path, "Publication '" + Publication + "' of database '" + PublisherDatabase + "'");
        var articles = n.Sub("MergeArticles").Keys();
        var steps = new[] { "Starting agent.", "Connecting to Publisher '" + Publisher + "'." }
            .Concat(articles.Select(a => "Generating schema script and bulk copy file for article '" + a + "'."))
            .Concat(new[] { "A snapshot of " + articles.Count + " article(s) was generated." }).ToArray();
        Agent.Run(n, "Snapshot", "SnapshotJobID", steps, Raise);
    }

    public void Terminate()
    {
        pub?.Close();
        pub = null;
    }

    private bool Raise(string message, int percent) =>
        Status != null && Status.GetInvocationList().Cast<SnapshotStatusEventHandler>()
            .Select(h => h(message, percent)).ToList().Contains(STATUS_RETURN_CODE.CANCEL);
}
