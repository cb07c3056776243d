/*
 * Drives the setup's regional and default modes and checks what they leave on the global and
 * regional instances: registered subscribers, merge subscriptions and their agent jobs with mutex
 * steps, history publications filtered by region, parameter counters and RegionId defaults. Tests
 * that need a publisher run the global mode first in the same environment. One helper finds jobs
 * by name, and another writes the alias counters straight through SQL so the counter rules can be
 * exercised.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SPCreateDB.Tests
{
    public class RegionalServerTests
    {
        private const string GLOBAL = clsTestEnvironment.GLOBAL;
        private const string REGION_ONE = clsTestEnvironment.REGION_ONE;
        private const string REGION_TWO = clsTestEnvironment.REGION_TWO;

        /// <summary>
        /// Jobs are keyed by id, so a job is found by its Name; Single fails when no job, or more
        /// than one, has that exact case-sensitive name.
        /// </summary>
        private static JToken Job(JToken server, string strName)
        {
            return ((JObject)server["Jobs"]).Properties().Select(p => p.Value).Single(j => (string)j["Name"] == strName);
        }

        [Fact]
        public void RegionalSetupSubscribesTheRegionWithItsMutexJobAndHistory()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                env.Succeeds("global", clsTestEnvironment.GlobalSettings);
                env.Succeeds("regional", clsTestEnvironment.RegionOneSettings);
                Assert.Contains("Completed", env.Output);

                JToken global = env.Instance(GLOBAL);
                Assert.NotNull(global["Replication"]["RegisteredSubscribers"][REGION_ONE]);
                // A merge subscription is keyed by subscriber instance and subscriber database
                // joined by a colon.
                JToken subscription = global["Databases"]["SecurePerfect"]["MergePublications"]["SPPublication"]["MergeSubscriptions"][REGION_ONE + ":SecurePerfect"];
                Assert.Equal(2, (int)subscription["MergeStatus"]);

                // The lock step goes in as step 2 and the unlock step as step 4 around the agent's run step.
                JToken job = Job(global, REGION_ONE + "-SPPublication");
                Assert.Equal((string)subscription["MergeJobID"], (string)job["JobID"]);
                JArray steps = (JArray)job["JobSteps"];
                Assert.Equal(new[] { "Merge Agent startup message.", "Check Database Mutex - Lock", "Run agent.", "Check Database Mutex - Unlock",
                    "Detect nonlogged agent shutdown." }, steps.Select(s => (string)s["Name"]));
                // Step ids must equal the list positions, so inserting the mutex steps shifts the
                // later ids.
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, steps.Select(s => (int)s["StepID"]));
                Assert.Equal("EXEC SecurePerfect..usp_North_East_Mutex 1 -- lock", (string)steps[1]["Command"]);
                // OnFailStep names step 5, the shutdown-detection step, as the lock step's failure
                // target.
                Assert.Equal(5, (int)steps[1]["OnFailStep"]);
                Assert.Equal(4, (int)steps[1]["OnFailAction"]);
                Assert.Equal(3, (int)steps[2]["OnSuccessAction"]);
                // Three Region rows stagger the schedule to 00:03:00.
                Assert.Equal(300, (int)job["JobSchedules"]["Replication agent schedule."]["Schedule"]["ActiveStartTimeOfDay"]);
                Assert.Contains("WITH ENCRYPTION", (string)global["Databases"]["SecurePerfect"]["Procedures"]["usp_North_East_Mutex"]["Text"]);

                JToken parameters = env.Table(REGION_ONE, "SecurePerfect", "ParameterTable")["Rows"][0];
                Assert.Equal(new[] { 1500, 700, 4200 }, new[] { (int)parameters["Alias"], (int)parameters["ManualAlias"], (int)parameters["UniqueEmpNum"] });
                Assert.Equal("(2)", (string)env.Table(REGION_ONE, "SecurePerfect", "Employee")["Columns"]["RegionId"]["DRIDefault"]["Text"]);
                Assert.Equal("(2)", (string)env.Table(REGION_ONE, "SecurePerfectHistory", "AlarmHistory")["Columns"]["RegionId"]["DRIDefault"]["Text"]);

                // The history publication name ends with the region's address, giving one
                // publication per region, and each article is filtered to that region's RegionId.
                JToken history = global["Databases"]["SecurePerfectGlobalHistory"]["MergePublications"]["SPHistoryPublication_127.0.0.3"];
                Assert.Equal("RegionId = 2", (string)history["MergeArticles"]["AccessHistory"]["SubsetFilterClause"]);
                Assert.Equal(2, (int)history["SnapshotStatus"]);
                Assert.Equal(2, (int)history["MergeSubscriptions"][REGION_ONE + ":SecurePerfectHistory"]["MergeStatus"]);
            }
        }

        /// <summary>
        /// Overwrites Alias and ManualAlias on every ParameterTable row of the instance's
        /// SecurePerfect database; DBNull.Value stores NULL.
        /// </summary>
        private static void SetAliasCounters(string strInstance, object oAlias, object oManualAlias)
        {
            // Unpooled: a pooled connection would outlive this test's server and fail the next test that shares its string.
            using (SqlConnection cn = new SqlConnection("Data Source=" + strInstance + ";Initial Catalog=SecurePerfect;User ID=sa;Password=SaPassw0rd;Pooling=false"))
            {
                SqlCommand cmd = new SqlCommand("UPDATE ParameterTable SET Alias = @alias, ManualAlias = @manualalias", cn);
                cmd.Parameters.AddWithValue("@alias", oAlias);
                cmd.Parameters.AddWithValue("@manualalias", oManualAlias);
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void UnreadableGlobalAliasCountersKeepTheRegionsOwn()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                env.Succeeds("global", clsTestEnvironment.GlobalSettings);
                // A NULL Alias makes the global counters unreadable, even though ManualAlias is
                // still set there.
                SetAliasCounters(GLOBAL, DBNull.Value, 700);
                SetAliasCounters(REGION_ONE, 25, 9);
                env.Succeeds("regional", clsTestEnvironment.RegionOneSettings);

                JToken parameters = env.Table(REGION_ONE, "SecurePerfect", "ParameterTable")["Rows"][0];
                // The region keeps both of its own values, 25 and 9, and does not take the global
                // ManualAlias of 700 alone.
                Assert.Equal(new[] { 25, 9 }, new[] { (int)parameters["Alias"], (int)parameters["ManualAlias"] });
            }
        }

        [Fact]
        public void TwoRegionsOnSqlServer2005GetTheirOwnSubscriptionsJobsAndMutex()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                env.Succeeds("global", clsTestEnvironment.GlobalSettings, "SQLServer05=true");
                env.Succeeds("regional", clsTestEnvironment.RegionOneSettings, "SQLServer05=true");
                env.Succeeds("regional", clsTestEnvironment.RegionTwoSettings, "SQLServer05=true");

                JToken global = env.Instance(GLOBAL);
                JToken database = global["Databases"]["SecurePerfect"];
                foreach (string strRegion in new[] { REGION_ONE, REGION_TWO })
                {
                    Assert.Equal(1, (int)Job(global, strRegion + "-SPPublication")["Runs"]);
                    // The history job name uses only the part of the instance name before any
                    // backslash, matching the history publication's suffix.
                    Assert.Equal(1, (int)Job(global, strRegion + "-SPHistoryPublication_" + strRegion.Split('\\')[0])["Runs"]);
                }
                // One publication carries two subscriptions, one per region, and each region gets
                // its own mutex procedure.
                Assert.Equal(2, ((JObject)database["MergePublications"]["SPPublication"]["MergeSubscriptions"]).Count);
                Assert.NotNull(database["Procedures"]["usp_North_East_Mutex"]);
                Assert.NotNull(database["Procedures"]["usp_South_Mutex"]);
                Assert.Equal("RegionId = 3", (string)global["Databases"]["SecurePerfectGlobalHistory"]["MergePublications"]["SPHistoryPublication_127.0.0.4"]["MergeArticles"]["AlarmHistory"]["SubsetFilterClause"]);
                Assert.Equal("(3)", (string)env.Table(REGION_TWO, "SecurePerfect", "Badge")["Columns"]["RegionId"]["DRIDefault"]["Text"]);
            }
        }

        [Fact]
        public void UnreachableGlobalServerFailsTheRegionalSetup()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                // A wrong remote password keeps the region from logging in to the global server,
                // which has no global setup here either; the region must be left with no jobs.
                Assert.Equal(1, env.Run("regional", clsTestEnvironment.RegionOneSettings, "RemotePassword=wrong"));
                Assert.Contains("Unable to create Subscriber or Subscription. Could not connect to Server.", env.Output);
                Assert.Empty((JObject)env.Instance(REGION_ONE)["Jobs"]);
            }
        }

        [Fact]
        public void DefaultServerSetsRegionDefaultsInEachDatabase()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                // Default mode takes its instance, replication option and region id directly as
                // settings.
                env.Succeeds("default", new[] { "InstanceName=" + REGION_TWO, "ReplicationOption=SERVER", "RegionID=3" });

                Assert.Equal("(3)", (string)env.Table(REGION_TWO, "SecurePerfect", "Department")["Columns"]["RegionId"]["DRIDefault"]["Text"]);
                Assert.Equal("(3)", (string)env.Table(REGION_TWO, "SecurePerfectHistory", "AccessHistory")["Columns"]["RegionId"]["DRIDefault"]["Text"]);
                // The global instance's Department table has no named RegionId default, so default
                // mode changes only the instance it is given.
                Assert.Null((string)env.Table(GLOBAL, "SecurePerfect", "Department")["Columns"]["RegionId"]["DRIDefault"]["Name"]);
            }
        }
    }
}
