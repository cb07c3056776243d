/*
 * Runs the setup's global mode, and its distributor check, in a fresh test environment and then
 * reads the instance's state back as JSON trees to check the history database, the distributor,
 * the agent profile, the merge publication, its jobs and the RegionId column defaults. Each test
 * makes its own clsTestEnvironment in a using block, so every test starts from its own environment
 * and disposes it at the end. Succeeds is used where the run must pass, and Run where the exit
 * code 1 and the printed error are checked instead.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SPCreateDB.Tests
{
    public class GlobalServerTests
    {
        private const string GLOBAL = clsTestEnvironment.GLOBAL;

        /// <summary>
        /// Checks the default constraint on a table's RegionId column: its name is DF_ plus the
        /// table name plus _RegionId, and its text is the region number in parentheses, so Employee
        /// in region 1 gives DF_Employee_RegionId with text (1).
        /// </summary>
        private static void AssertRegionDefault(JToken table, int nRegionId)
        {
            Assert.Equal("DF_" + (string)table["Name"] + "_RegionId", (string)table["Columns"]["RegionId"]["DRIDefault"]["Name"]);
            Assert.Equal("(" + nRegionId + ")", (string)table["Columns"]["RegionId"]["DRIDefault"]["Text"]);
        }

        /// <summary>
        /// Points Main Path at a folder of the test's own that holds only the history articles file.
        /// </summary>
        private static void UseDataWithoutArticles(clsTestEnvironment env)
        {
            // The old data folder is kept so the history articles file can be copied out of it;
            // the new folder then holds no sparticles.xml, which the failure tests rely on.
            string strData = env.MainPath;
            env.MainPath = Path.Combine(env.Folder, "Data");
            Directory.CreateDirectory(env.MainPath);
            File.Copy(Path.Combine(strData, "sphistoryarticles.xml"), Path.Combine(env.MainPath, "sphistoryarticles.xml"));
        }

        [Fact]
        public void GlobalSetupBuildsHistoryDistributorPublicationAndDefaults()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                env.Succeeds("global", clsTestEnvironment.GlobalSettings);
                Assert.Contains("Completed", env.Output);

                JToken server = env.Instance(GLOBAL);
                JToken history = server["Databases"]["SecurePerfectGlobalHistory"];
                // Assert.Equal on the property names also checks their order, so AlarmHistory must
                // be created before AccessHistory.
                Assert.Equal(new[] { "AlarmHistory", "AccessHistory" }, ((JObject)history["Tables"]).Properties().Select(p => p.Name));
                JToken alarms = history["Tables"]["AlarmHistory"];
                Assert.Equal(4, ((JObject)alarms["Columns"]).Count);
                Assert.True((bool)alarms["Columns"]["AlarmHistoryId"]["Identity"]);
                Assert.Equal(new[] { "AlarmHistoryId" }, alarms["Keys"]["PK_AlarmHistory"]["KeyColumns"].Select(c => (string)c));
                Assert.Contains("INSERT INTO [SecurePerfectHistory].[dbo].[AlarmHistory] (AlarmHistoryId, EventTime, Description, RegionId)",
                    (string)alarms["Triggers"]["tr_AlarmHistory"]["Text"]);
                // The log file name carries no stray quote.
                Assert.EndsWith("SecurePerfectGlobalHistory_log.ldf", (string)history["LogFiles"][0]["PhysicalName"]);
                Assert.Contains("db_owner", history["Users"]["application"]["Roles"].Select(r => (string)r));

                JToken distributor = server["Replication"]["Distributor"];
                Assert.True((bool)distributor["DistributorInstalled"]);
                Assert.NotNull(distributor["DistributionDatabases"]["SecurePerfectDistributor"]);
                Assert.Equal("SecurePerfectDistributor", (string)distributor["DistributionPublishers"][GLOBAL]["DistributionDatabase"]);

                // Single fails unless exactly one agent profile exists.
                JToken profile = ((JObject)server["Replication"]["AgentProfiles"]).Properties().Single().Value;
                Assert.Equal("Secure Perfect Profile", (string)profile["Name"]);
                Assert.Equal(6, ((JObject)profile["Parameters"]).Properties().Count(p => (string)p.Value == "300"));

                JToken publication = server["Databases"]["SecurePerfect"]["MergePublications"]["SPPublication"];
                JToken articles = publication["MergeArticles"];
                Assert.Equal(5, ((JObject)articles).Count);
                Assert.True((bool)articles["Employee"]["AutoIdentityRange"]);
                Assert.Equal("100000", (string)articles["Employee"]["SubscriberIdentityRangeSize"]);
                Assert.False((bool)articles["Region"]["AutoIdentityRange"]);
                // SnapshotStatus 2 is the value Agent.Run leaves once every step has run without
                // being cancelled, so the snapshot agent has already run during the setup.
                Assert.Equal(2, (int)publication["SnapshotStatus"]);

                AssertRegionDefault(env.Table(GLOBAL, "SecurePerfect", "Employee"), 1);
                AssertRegionDefault(env.Table(GLOBAL, "SecurePerfectHistory", "AccessHistory"), 1);
                // The hosting-region column gets the same region default as the RegionId columns,
                // but under another column name, so only its text is checked.
                JToken hosting = env.Table(GLOBAL, "SecurePerfect", "ClientTable")["Columns"]["CurrentlyHostingRegionId"]["DRIDefault"];
                Assert.Equal("(1)", (string)hosting["Text"]);
            }
        }

        [Fact]
        public void GlobalSetupOnSqlServer2005AddsArticlesAndRunsTheSnapshotJob()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                // With SQLServer05=true the Badge article is checked for a publisher identity
                // range size instead of the subscriber size checked on Employee above.
                env.Succeeds("global", clsTestEnvironment.GlobalSettings, "SQLServer05=true");

                JToken server = env.Instance(GLOBAL);
                JToken publication = server["Databases"]["SecurePerfect"]["MergePublications"]["SPPublication"];
                Assert.Equal(5, ((JObject)publication["MergeArticles"]).Count);
                Assert.Equal("100000", (string)publication["MergeArticles"]["Badge"]["PublisherIdentityRangeSize"]);
                JToken job = server["Jobs"][(string)publication["SnapshotJobID"]];
                Assert.Equal("REPL-Snapshot", (string)job["Category"]);
                // Runs of 1 means the snapshot job finished exactly one run, as Agent's Finish
                // counts it on the job node.
                Assert.Equal(1, (int)job["Runs"]);
                Assert.Equal(2, (int)publication["SnapshotStatus"]);
                AssertRegionDefault(env.Table(GLOBAL, "SecurePerfect", "Badge"), 1);
            }
        }

        [Fact]
        public void DistributorCheckAnswersFalseBeforeTheSetupAndTrueAfterIt()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                // The check runs before and after a global setup on the same instance, so one
                // instance answers False and then True.
                env.Succeeds("distributor", clsTestEnvironment.GlobalSettings);
                Assert.Contains("IsDistributor: False", env.Output);
                env.Succeeds("global", clsTestEnvironment.GlobalSettings);
                env.Succeeds("distributor", clsTestEnvironment.GlobalSettings);
                Assert.Contains("IsDistributor: True", env.Output);
            }
        }

        [Fact]
        public void ServiceRunningAsLocalSystemRefusesTheJob()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                // Each line maps a service name to the account it runs under; the database service
                // runs as LocalSystem here.
                env.ServiceAccounts = Path.Combine(env.Folder, "services.txt");
                File.WriteAllText(env.ServiceAccounts, "MSSQL$SPSQL=LocalSystem\nSQLAgent$SPSQL=CORP\\sqlagent\n");

                // Exit code 1 with the distributor still not installed shows the setup stops at
                // the account check, before the distributor is installed.
                Assert.Equal(1, env.Run("global", clsTestEnvironment.GlobalSettings));
                Assert.Contains("MSSQL$SPSQL is running under the LocalSystem account", env.Output);
                Assert.False((bool)env.Instance(GLOBAL)["Replication"]["Distributor"]["DistributorInstalled"]);
            }
        }

        [Fact]
        public void MissingArticleFileStopsTheSetup()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                UseDataWithoutArticles(env);

                // The publication exists with no articles after the failure, so it is created
                // before the article file is read.
                Assert.Equal(1, env.Run("global", clsTestEnvironment.GlobalSettings));
                Assert.Contains("Could not find file: sparticles.xml", env.Output);
                Assert.Empty((JObject)env.Instance(GLOBAL)["Databases"]["SecurePerfect"]["MergePublications"]["SPPublication"]["MergeArticles"]);
            }
        }

        [Fact]
        public void ArticleWhoseTableIsMissingStopsTheSetup()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                UseDataWithoutArticles(env);
                // The middle article names a table that does not exist; Region, before it, is
                // kept, and Badge, after it, is never added, so the setup stops at the first
                // missing table without undoing earlier articles.
                File.WriteAllText(Path.Combine(env.MainPath, "sparticles.xml"), "<articles><article><index>0</index><name>Region</name></article>"
                    + "<article><index>0</index><name>NoSuchTable</name></article><article><index>0</index><name>Badge</name></article></articles>");

                Assert.Equal(1, env.Run("global", clsTestEnvironment.GlobalSettings));
                Assert.Contains("Unable to create Publication/Articles.", env.Output);
                JToken articles = env.Instance(GLOBAL)["Databases"]["SecurePerfect"]["MergePublications"]["SPPublication"]["MergeArticles"];
                Assert.Equal(new[] { "Region" }, ((JObject)articles).Properties().Select(p => p.Name));
            }
        }

        [Fact]
        public void SecondRunRemovesAndRecreatesTheDistributor()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                env.Succeeds("global", clsTestEnvironment.GlobalSettings);
                env.Succeeds("global", clsTestEnvironment.GlobalSettings);

                string strLog = File.ReadAllText(env.LogFile);
                Assert.Contains("Successfully Removed SecurePerfectDistributor distribution database", strLog);
                JToken server = env.Instance(GLOBAL);
                Assert.True((bool)server["AgentRunning"]);
                Assert.True((bool)server["Replication"]["Distributor"]["DistributorInstalled"]);
                Assert.Equal(5, ((JObject)server["Databases"]["SecurePerfect"]["MergePublications"]["SPPublication"]["MergeArticles"]).Count);
                // Jobs holds one entry after two runs, so the second run does not leave the first
                // run's job beside its own.
                Assert.Single(((JObject)server["Jobs"]).Properties());
            }
        }
    }
}
