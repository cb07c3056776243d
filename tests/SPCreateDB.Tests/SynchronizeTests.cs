/*
 * Runs the program's global, regional, synchronize and recreate jobs end to end in a per-test
 * environment, then checks their effects by reading the server's JSON state. Each test builds a
 * clsTestEnvironment and runs jobs through Succeeds or Run in a set order. It then inspects
 * instances with Instance and Table. The private helpers hold repeated setup and state checks. The
 * window test starts a job without waiting, watches the state until a given step is reached, and
 * then sends an X11 close request to the program's window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SPCreateDB.Tests
{
    public class SynchronizeTests
    {
        private const string GLOBAL = clsTestEnvironment.GLOBAL;
        private const string REGION_ONE = clsTestEnvironment.REGION_ONE;
        private const string REGION_TWO = clsTestEnvironment.REGION_TWO;
        /// <summary>
        /// Password a synchronized region's application login is expected to hold; the failure test
        /// checks that regions keep their own keys instead.
        /// </summary>
        private const string CONVERSION_PASSWORD = "<conversion-password>";
        /// <summary>
        /// Settings for the recreate job: the global instance with ReplicationOption CONVERT_SERVER
        /// instead of the SERVER used in GlobalSettings.
        /// </summary>
        private static readonly string[] ConvertSettings = { "InstanceName=" + GLOBAL, "ReplicationOption=CONVERT_SERVER", "RegionID=1" };

        /// <summary>
        /// Runs the global job before the regional ones, whose settings name the global instance as
        /// remote, and passes strSqlServer05 on to all three jobs.
        /// </summary>
        private static void SetUpGlobalAndRegions(clsTestEnvironment env, string strSqlServer05)
        {
            env.Succeeds("global", clsTestEnvironment.GlobalSettings, strSqlServer05);
            env.Succeeds("regional", clsTestEnvironment.RegionOneSettings, strSqlServer05);
            env.Succeeds("regional", clsTestEnvironment.RegionTwoSettings, strSqlServer05);
        }

        private static string Password(clsTestEnvironment env, string strInstance)
        {
            // Read fresh from the state file on each call, so it reflects the last job that ran.
            return (string)env.Instance(strInstance)["Logins"]["application"]["Password"];
        }

        /// <summary>
        /// Checks that synchronize took replication down on the global server: no distributor, no
        /// registered subscribers, no merge publications in either database, and no indexes left on
        /// Employee.
        /// </summary>
        private static void AssertReplicationRemoved(clsTestEnvironment env)
        {
            JToken global = env.Instance(GLOBAL);
            Assert.False((bool)global["Replication"]["Distributor"]["DistributorInstalled"]);
            Assert.Empty((JObject)global["Replication"]["RegisteredSubscribers"]);
            Assert.Empty((JObject)global["Databases"]["SecurePerfect"]["MergePublications"]);
            Assert.Empty((JObject)global["Databases"]["SecurePerfectGlobalHistory"]["MergePublications"]);
            Assert.Empty((JObject)global["Databases"]["SecurePerfect"]["Tables"]["Employee"]["Indexes"]);
        }

        /// <summary>
        /// Checks what recreate rebuilds for one region: its password back to strKey, its
        /// subscriptions to both publications, its history publication filtered to nRegionId, its
        /// replication login, and the Employee foreign key and RegionId default on the region
        /// itself.
        /// </summary>
        private static void AssertRegionRebuilt(clsTestEnvironment env, string strRegion, string strKey, int nRegionId)
        {
            Assert.Equal(strKey, Password(env, strRegion));
            JToken global = env.Instance(GLOBAL);
            Assert.Equal(2, (int)global["Databases"]["SecurePerfect"]["MergePublications"]["SPPublication"]["MergeSubscriptions"][strRegion + ":SecurePerfect"]["MergeStatus"]);
            string strHost = strRegion.Split('\\')[0];
            JToken history = global["Databases"]["SecurePerfectGlobalHistory"]["MergePublications"]["SPHistoryPublication_" + strHost];
            // For region id 2 the filter clause must read exactly RegionId = 2.
            Assert.Equal("RegionId = " + nRegionId, (string)history["MergeArticles"]["AlarmHistory"]["SubsetFilterClause"]);
            Assert.Equal(2, (int)history["MergeSubscriptions"][strRegion + ":SecurePerfectHistory"]["MergeStatus"]);
            JToken security = global["Replication"]["RegisteredSubscribers"][strRegion]["ReplicationSecurity"];
            Assert.Equal(new[] { "application", strKey }, new[] { (string)security["StandardLogin"], (string)security["StandardPassword"] });
            Assert.Equal(3, (int)env.Table(strRegion, "SecurePerfect", "Employee")["Keys"]["FK_Employee_Department"]["Type"]);
            // The default text is stored with parentheses, so region 2 expects (2).
            Assert.Equal("(" + nRegionId + ")", (string)env.Table(strRegion, "SecurePerfect", "Employee")["Columns"]["RegionId"]["DRIDefault"]["Text"]);
        }

        [Fact]
        public void SynchronizeMergesEachConnectedRegionAndRemovesReplication()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                SetUpGlobalAndRegions(env, "SQLServer05=false");
                env.Succeeds("synchronize", clsTestEnvironment.GlobalSettings);

                foreach (string strRegion in new[] { REGION_ONE, REGION_TWO })
                {
                    // Each connected region's password is changed to the conversion password, and
                    // its history backup procedure runs exactly once.
                    Assert.Equal(CONVERSION_PASSWORD, Password(env, strRegion));
                    Assert.Equal(1, (int)env.Instance(strRegion)["Databases"]["SecurePerfectHistory"]["Procedures"]["usp_BackupData"]["ExecCount"]);
                }
                string strLog = File.ReadAllText(env.LogFile);
                Assert.DoesNotContain("Unable to Start Merge Agent", strLog);
                AssertReplicationRemoved(env);
            }
        }

        [Fact]
        public void FailedPasswordChangePutsPasswordsBackAndLeavesDisconnectedRegionsAlone()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                env.Succeeds("global", clsTestEnvironment.GlobalSettings);
                env.Succeeds("regional", clsTestEnvironment.RegionOneSettings);
                // Region 3 is the id in RegionTwoSettings; marking it disconnected means
                // synchronize must leave that region untouched.
                env.SetRegionConnect(3, "Disconnected");
                // Region 4 has no server and no key, so its password cannot be changed.
                env.SetRegionConnect(4, "Connected");

                // A failed synchronize exits with 1 and prints this message.
                Assert.Equal(1, env.Run("synchronize", clsTestEnvironment.GlobalSettings));
                Assert.Contains("Unable to syncronize regional databases.", env.Output);
                // Region one holds its own key again, so the password set during the run was put
                // back; disconnected region two keeps its key, and its backup procedure never ran.
                Assert.Equal("NorthEastKey2", Password(env, REGION_ONE));
                Assert.Equal("SouthKey3", Password(env, REGION_TWO));
                Assert.Equal(0, (int)env.Instance(REGION_TWO)["Databases"]["SecurePerfectHistory"]["Procedures"]["usp_BackupData"]["ExecCount"]);
                // The distributor is still installed, so replication was not removed after the
                // failure.
                Assert.True((bool)env.Instance(GLOBAL)["Replication"]["Distributor"]["DistributorInstalled"]);
            }
        }

        [Fact]
        public void RecreateResubscribesEachRegisteredRegion()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                SetUpGlobalAndRegions(env, "SQLServer05=false");
                env.Succeeds("synchronize", clsTestEnvironment.GlobalSettings);
                // Recreate runs on the state that synchronize left, with replication already
                // removed.
                env.Succeeds("recreate", ConvertSettings);

                AssertRegionRebuilt(env, REGION_ONE, "NorthEastKey2", 2);
                AssertRegionRebuilt(env, REGION_TWO, "SouthKey3", 3);
                JToken global = env.Instance(GLOBAL);
                Assert.Equal(2, (int)global["Databases"]["SecurePerfect"]["MergePublications"]["SPPublication"]["SnapshotStatus"]);
                // Region 4 has no key: it is not registered, so it is skipped.
                Assert.DoesNotContain(((JObject)global["Jobs"]).Properties(), p => ((string)p.Value["Name"]).StartsWith("127.0.0.5"));
                // Only the two regions set up here end up registered.
                Assert.Equal(2, ((JObject)global["Replication"]["RegisteredSubscribers"]).Count);
            }
        }

        [Fact]
        public void SynchronizeAndRecreateOnSqlServer2005()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                SetUpGlobalAndRegions(env, "SQLServer05=true");
                // The same flow as the other tests, with SQLServer05=true on every job, and then
                // recreate runs on the result.
                env.Succeeds("synchronize", clsTestEnvironment.GlobalSettings, "SQLServer05=true");
                Assert.Equal(CONVERSION_PASSWORD, Password(env, REGION_TWO));
                Assert.Equal(1, (int)env.Instance(REGION_ONE)["Databases"]["SecurePerfectHistory"]["Procedures"]["usp_BackupData"]["ExecCount"]);
                AssertReplicationRemoved(env);

                env.Succeeds("recreate", ConvertSettings, "SQLServer05=true");
                AssertRegionRebuilt(env, REGION_ONE, "NorthEastKey2", 2);
                AssertRegionRebuilt(env, REGION_TWO, "SouthKey3", 3);
            }
        }

        #region Closing the window
        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr display);
        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")]
        private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] xevent);
        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Asks the window to close as a window manager does, with a WM_DELETE_WINDOW client message.
        /// </summary>
        private static void CloseWindow(string strTitle)
        {
            // xdotool prints one decimal window id per line for each window whose name matches;
            // the loop below sends a close request to every id.
            Process search = Process.Start(new ProcessStartInfo("xdotool", "search --name \"" + strTitle + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string[] ids = search.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // A null name opens the display given by the DISPLAY variable, so an X server must be
            // running.
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            foreach (string id in ids)
            {
                // 24 longs cover the 192-byte XEvent union on a 64-bit platform; the slots follow
                // the XClientMessageEvent field order: type, serial, send_event, display, window,
                // message_type, format, then data.
                long[] xevent = new long[24];
                xevent[0] = 33;
                xevent[2] = 1;
                xevent[3] = (long)display;
                xevent[4] = long.Parse(id);
                xevent[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false);
                // Format 32 makes the data read as longs, so slot 7 holds the WM_DELETE_WINDOW
                // atom as the first data item.
                xevent[6] = 32;
                xevent[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
                // With no propagation and an empty event mask, the event goes straight to the
                // client that owns the window.
                XSendEvent(display, new IntPtr(long.Parse(id)), false, IntPtr.Zero, xevent);
            }
            XCloseDisplay(display);
            // The check comes after the display is closed, so a missing window fails the test
            // without leaving the connection open.
            Assert.NotEmpty(ids);
        }
        #endregion

        [Fact]
        public void ClosingTheWindowStopsTheJobAtItsNextStep()
        {
            using (clsTestEnvironment env = new clsTestEnvironment())
            {
                // Start returns at once, so the window can be closed while the job is still
                // running.
                Process program = env.Start("global", clsTestEnvironment.GlobalSettings, "SQLServer05=true");
                // The 2005 snapshot step waits ten seconds before it polls; the window is closed then.
                JToken articles = null;
                // Polls every half second until SPPublication exists and has at least five merge
                // articles; the ?. covers the states before the publication is created.
                while (articles == null || ((JObject)articles).Count < 5)
                {
                    Thread.Sleep(500);
                    articles = env.Instance(GLOBAL)["Databases"]["SecurePerfect"]["MergePublications"]["SPPublication"]?["MergeArticles"];
                }
                CloseWindow("SPCreateDB - global");

                // Closing the window makes the job exit with 1 and print Cancelled. Employee's
                // RegionId default having no name shows the later steps did not run.
                Assert.Equal(1, env.Wait(program));
                Assert.Contains("Cancelled", env.Output);
                Assert.Null((string)env.Table(GLOBAL, "SecurePerfect", "Employee")["Columns"]["RegionId"]["DRIDefault"]["Name"]);
            }
        }
    }
}
