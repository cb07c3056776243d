// Stand-in for the SQL Server 2000 merge agent control (SQLMERGXLib): runs the merge agent of a push
// subscription against the stand-in server's state, reporting progress through Status.
using System;
using System.Linq;
using SQLDMO;

namespace SQLMERGXLib;

public enum STATUS_RETURN_CODE { SUCCESS = 0, CANCEL = 1 }
public enum SECURITY_TYPE { DB_AUTHENTICATION = 0, NT_AUTHENTICATION = 1 }
public enum SUBSCRIPTION_TYPE { PUSH = 0, PULL = 1, ANONYMOUS = 2 }
public delegate STATUS_RETURN_CODE MergeStatusEventHandler(string Message, int Percent);

public class SQLMergeClass
{
    private Session pub, sub;
    public string Publisher { get; set; }
    public string PublisherDatabase { get; set; }
    public string Publication { get; set; }
    public string PublisherLogin { get; set; }
    public string PublisherPassword { get; set; }
    public SECURITY_TYPE PublisherSecurityMode { get; set; }
    public string Subscriber { get; set; }
    public string SubscriberDatabase { get; set; }
    public string SubscriberLogin { get; set; }
    public string SubscriberPassword { get; set; }
    public SECURITY_TYPE SubscriberSecurityMode { get; set; }
    public SUBSCRIPTION_TYPE SubscriptionType { get; set; }
    public string Distributor { get; set; }
    public string DistributorLogin { get; set; }
    public string DistributorPassword { get; set; }
    public SECURITY_TYPE DistributorSecurityMode { get; set; }
    public event MergeStatusEventHandler Status;

    public void Initialize()
    {
        pub = new Session(Publisher, PublisherLogin, PublisherPassword, PublisherSecurityMode == SECURITY_TYPE.NT_AUTHENTICATION, PublisherDatabase);
        // The subscriber session is opened, but Run works on the publisher's state only, and
        // SubscriptionType and the Distributor settings are never read; the real merge agent
        // connects to the publisher, the subscriber and the distributor.
        sub = new Session(Subscriber, SubscriberLogin, SubscriberPassword, SubscriberSecurityMode == SECURITY_TYPE.NT_AUTHENTICATION, SubscriberDatabase);
    }

    // Sets the subscription's MergeStatus STARTED, IN_PROGRESS, then SUCCEEDED (or FAILED when a handler answers CANCEL).
    public void Run()
    {
        if (pub == null)
        {
            throw new InvalidOperationException("Initialize must be called before Run.");
        }
        object[] path = { "Databases", PublisherDatabase, "MergePublications", Publication, "MergeSubscriptions", Subscriber + ":" + SubscriberDatabase };
        var steps = new[]
        {
            "Starting agent.", "Connecting to Publisher '" + Publisher + "'.", "Connecting to Subscriber '" + Subscriber + "'.",
            "Uploading data changes to the Publisher.", "Downloading data changes to the Subscriber.", "Merging the last changes."
        };
        Node n = Agent.Open(pub, path, "Subscription '" + Subscriber + ":" + SubscriberDatabase + "' of publication '" + Publication + "'");
        Agent.Run(n, "Merge", "MergeJobID", steps, Raise);
    }

    public void Terminate()
    {
        pub?.Close();
        sub?.Close();
        pub = sub = null;
    }

    private bool Raise(string message, int percent) =>
        Status != null && Status.GetInvocationList().Cast<MergeStatusEventHandler>()
            .Select(h => h(message, percent)).ToList().Contains(STATUS_RETURN_CODE.CANCEL);
}
