// Stand-in for SQL-DMO's SQL Server Agent objects (SQLDMO.JobServer, jobs, steps, schedules), written from the
// calls in src/; views on the instance's Jobs in the stand-in server's state.
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SQLDMO;

public class JobServer
{
    internal Session s;
    internal JobServer(Session s) { this.s = s; }
    public Jobs Jobs => new(new Node(s, "Jobs"));

    /// <summary>
    /// Empty in this stub: every property reads the state on each access, so there is nothing to
    /// reload, whereas SQL-DMO's Refresh re-reads the object's properties from the server.
    /// </summary>
    public void Refresh() { }

    public Job GetJobByID(string jobId, bool refresh)
    {
        string k = new Node(s, "Jobs").Keys().FirstOrDefault(x => AgentJobs.SameId(x, jobId));
        return new Job(new Node(s, "Jobs", k ?? throw new ArgumentException("Job " + jobId + " was not found.")));
    }
}

public class Jobs : IEnumerable
{
    internal Node n;
    internal Jobs(Node n) { this.n = n; }

    public Job Item(string name)
    {
        JProperty j = ((JObject)n.Get()).Properties()
            .FirstOrDefault(x => string.Equals((string)x.Value["Name"], name, StringComparison.OrdinalIgnoreCase));
        return new Job(n.Sub(j?.Name ?? throw new ArgumentException("Job '" + name + "' was not found.")));
    }

    public void Refresh(bool releaseMemberObjects) { }

    public IEnumerator GetEnumerator() => n.Each().Select(x => new Job(x)).GetEnumerator();
}

public class Job
{
    internal Node n;
    internal Job(Node n) { this.n = n; }
    /// <summary>
    /// Read-only in this stub, while SQL-DMO's Job also lets the category be set.
    /// </summary>
    public string Category => n.G<string>();
    public JobSchedules JobSchedules => new(n.S());
    public JobSteps JobSteps => new(n.S());

    public string Name
    {
        get => n.G<string>();
        set
        {
            string id = (string)n.Path[1];
            if (((JObject)new Node(n.Session, "Jobs").Get()).Properties().Any(x => !AgentJobs.SameId(x.Name, id)
                && string.Equals((string)x.Value["Name"], value, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("A job named '" + value + "' already exists.");
            }
            n.P(value);
        }
    }

    public void Remove() => n.Remove();

    /// <summary>
    /// Both do nothing here, because each property setter writes to the state at once; in SQL-DMO,
    /// changes made after BeginAlter are held and sent to the server together by DoAlter.
    /// </summary>
    public void BeginAlter() { }
    public void DoAlter() { }
}

public class JobSchedules
{
    internal Node n;
    internal JobSchedules(Node n) { this.n = n; }
    public JobSchedule Item(string name) => new(n.Item(name));
}

public class JobSchedule
{
    internal Node n;
    internal JobSchedule(Node n) { this.n = n; }
    public Schedule Schedule => new(n.S());
}

public class Schedule
{
    internal Node n;
    internal Schedule(Node n) { this.n = n; }
    public SQLDMO_FREQUENCY_TYPE FrequencyType { get => n.G<SQLDMO_FREQUENCY_TYPE>(); set => n.P(value); }
    public int FrequencyInterval { get => n.G<int>(); set => n.P(value); }
    public SQLDMO_FREQSUB_TYPE FrequencySubDay { get => n.G<SQLDMO_FREQSUB_TYPE>(); set => n.P(value); }
    public int FrequencySubDayInterval { get => n.G<int>(); set => n.P(value); }
    public int ActiveStartDate { get => n.G<int>(); set => n.P(value); }
    public int ActiveStartTimeOfDay { get => n.G<int>(); set => n.P(value); }

    /// <summary>
    /// Does nothing in this stub, since the setters above write straight to the state, unlike
    /// SQL-DMO, where DoAlter submits the schedule changes to the server.
    /// </summary>
    public void DoAlter() { }

    // Daily, once a day, from today at midnight.
    internal static JObject Default() => new JObject
    {
        ["FrequencyType"] = 4, ["FrequencyInterval"] = 1, ["FrequencySubDay"] = 1, ["FrequencySubDayInterval"] = 0,
        ["ActiveStartDate"] = int.Parse(DateTime.Now.ToString("yyyyMMdd")), ["ActiveStartTimeOfDay"] = 0
    };
}

// Steps are kept ordered by StepID (1..n); adding a step at an id moves that step and the later ones up by one.
public class JobSteps
{
    internal Node n;
    internal JobSteps(Node n) { this.n = n; }

    public void Add(JobStep step)
    {
        var a = (JArray)n.Get().DeepClone();
        int id = step.StepID < 1 || step.StepID > a.Count ? a.Count + 1 : step.StepID;
        foreach (JToken t in a)
        {
            foreach (string k in new[] { "StepID", "OnSuccessStep", "OnFailStep" })
            {
                int v = (int?)t[k] ?? 0;
                if (v >= id)
                {
                    t[k] = v + 1;
                }
            }
        }
        var st = (JObject)step.n.Get().DeepClone();
        st["StepID"] = id;
        a.Insert(id - 1, st);
        n.Set(new object[0], a);
        step.n.Bind(n, id - 1);
    }

    public JobStep ItemByID(int stepId)
    {
        var a = (JArray)n.Get();
        int i = a.ToList().FindIndex(t => (int)t["StepID"] == stepId);
        return new JobStep(i < 0 ? throw new ArgumentException("Job step " + stepId + " was not found.") : n.Sub(i));
    }
}

public class JobStep
{
    internal Node n;
    internal JobStep(Node n) { this.n = n; }
    public int StepID { get => n.G<int>(); set => n.P(value); }
    public string Name { get => n.G<string>(); set => n.P(value); }
    public string Command { get => n.G<string>(); set => n.P(value); }
    public SQLDMO_JOBSTEPACTION_TYPE OnSuccessAction { get => n.G<SQLDMO_JOBSTEPACTION_TYPE>(); set => n.P(value); }
    public SQLDMO_JOBSTEPACTION_TYPE OnFailAction { get => n.G<SQLDMO_JOBSTEPACTION_TYPE>(); set => n.P(value); }
    public int OnFailStep { get => n.G<int>(); set => n.P(value); }
    public int RetryAttempts { get => n.G<int>(); set => n.P(value); }

    /// <summary>
    /// As on Job, these do nothing and each property set takes effect at once.
    /// </summary>
    public void BeginAlter() { }
    public void DoAlter() { }
}

public class JobStepClass : JobStep
{
    public JobStepClass() : base(Node.Of(AgentJobs.Step(0, null, null, "TSQL", 1, 2))) { }
}

// The agent jobs that publications and subscriptions get on their publisher's instance.
internal static class AgentJobs
{
    internal static bool SameId(string a, string b) =>
        string.Equals(a.Trim('{', '}'), (b ?? "").Trim('{', '}'), StringComparison.OrdinalIgnoreCase);

    internal static JObject Step(int id, string name, string command, string subSystem, int onSuccess, int onFail) => new JObject
    {
        ["StepID"] = id, ["Name"] = name, ["Command"] = command, ["SubSystem"] = subSystem, ["OnSuccessAction"] = onSuccess,
        ["OnSuccessStep"] = 0, ["OnFailAction"] = onFail, ["OnFailStep"] = 0, ["RetryAttempts"] = 0
    };

    // Adds a snapshot (subscriber null) or merge agent job; returns its id.
    internal static string Add(Session s, string db, string pub, string subscriber, string subscriberDb, JToken schedule)
    {
        bool merge = subscriber != null;
        string agent = merge ? "Merge" : "Snapshot", inst = s.Instance;
        string args = "-Publisher [" + inst + "] -PublisherDB [" + db + "] -Publication [" + pub + "]"
            + (merge ? " -Subscriber [" + subscriber + "] -SubscriberDB [" + subscriberDb + "]" : "");
        var job = new JObject
        {
            ["JobID"] = null, ["Name"] = null, ["Category"] = "REPL-" + agent,
            ["Description"] = agent + " agent of publication " + pub + (merge ? " for " + subscriber + ":" + subscriberDb : ""),
            ["Kind"] = agent.ToLowerInvariant(), ["PublisherDB"] = db, ["Publication"] = pub,
            ["Subscriber"] = subscriber, ["SubscriberDB"] = subscriberDb,
            ["JobSteps"] = new JArray(Step(1, agent + " Agent startup message.", "-- " + agent + " agent startup", "TSQL", 3, 3),
                Step(2, "Run agent.", args, agent.ToUpperInvariant(), 3, 3),
                Step(3, "Detect nonlogged agent shutdown.", "-- detect a nonlogged " + agent + " agent shutdown", "TSQL", 1, 2)),
            ["JobSchedules"] = new JObject
            {
                ["Replication agent schedule."] = new JObject { ["Name"] = "Replication agent schedule.", ["Schedule"] = schedule }
            },
            ["Runs"] = 0, ["LastRunOutcome"] = null
        };
        return s.AddJob(inst + "-" + db + "-" + pub + (merge ? "-" + subscriber : ""), job);
    }
}
