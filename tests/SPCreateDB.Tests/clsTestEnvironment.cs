/*
 * Gives each test its own environment: a Python SQL server script started from a seed, keeping its
 * state file in a fresh temp folder, and helpers that launch run.sh jobs and read the resulting
 * state. The constructor blocks until the server prints ready. Start, Wait, Run and Succeeds run
 * jobs with the folder's log and registry and the stubs' paths. State, Instance and Table parse
 * state.json again on every access. Dispose stops the server and deletes the folder, and tests in
 * the assembly run one at a time.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SPCreateDB.Tests
{
    /// <summary>
    /// A fresh stand-in server from the seed, in its own folder, and the program started as the README starts it.
    /// </summary>
    public class clsTestEnvironment : IDisposable
    {
        public const string GLOBAL = "127.0.0.2\\SPSQL";
        public const string REGION_ONE = "127.0.0.3\\SPSQL";
        public const string REGION_TWO = "127.0.0.4\\SPSQL";
        /// <summary>
        /// The regional settings below point RemoteInstanceName at this instance.
        /// </summary>
        public static readonly string[] GlobalSettings = { "InstanceName=" + GLOBAL, "ReplicationOption=SERVER", "RegionID=1" };
        public static readonly string[] RegionOneSettings = RegionSettings(REGION_ONE, 2, "North-East");
        public static readonly string[] RegionTwoSettings = RegionSettings(REGION_TWO, 3, "South");

        /// <summary>
        /// The server process, kept so Dispose can stop it.
        /// </summary>
        private Process m_pServer;
        public readonly string Root;
        public readonly string Folder;
        public string ServiceAccounts;
        public string MainPath;

        public clsTestEnvironment()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until one holds run.sh, and takes that
            // folder as the root for all other paths.
            while (!File.Exists(Path.Combine(Root, "run.sh")))
            {
                Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            }
            // A GUID name gives each environment its own folder for state, log and registry.
            Folder = Path.Combine(Path.GetTempPath(), "spcreatedb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            ServiceAccounts = Path.Combine(Root, "stubs", "services.txt");
            MainPath = Path.Combine(Root, "src", "bin", "Debug", "net48", "Data");

            ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "sqlserver", "server.py") + "\" --seed \""
                + Path.Combine(Root, "stubs", "sqlserver", "seed.json") + "\" --state \"" + StateFile + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            m_pServer = Process.Start(psi);
            string strLine;
            // Blocks on the server's output until a line reads ready; a null line means the output
            // closed first, which the assertion reports.
            while ((strLine = m_pServer.StandardOutput.ReadLine()) != null && strLine.Trim() != "ready")
            {
            }
            Assert.True(strLine != null, "The stand-in server did not start.");
        }

        public string StateFile
        {
            get { return Path.Combine(Folder, "state.json"); }
        }

        public string LogFile
        {
            get { return Path.Combine(Folder, "SPCreateDB.log"); }
        }

        public static string[] RegionSettings(string strInstance, int nRegionId, string strRegionName)
        {
            // Regional job settings: the region's own instance, the global instance as remote with
            // the sa login, CLIENT replication, and the region's id and name.
            return new string[] { "InstanceName=" + strInstance, "RemoteInstanceName=" + GLOBAL, "RemoteUserName=sa", "RemotePassword=SaPassw0rd",
                "ReplicationOption=CLIENT", "RegionID=" + nRegionId, "RegionName=" + strRegionName };
        }

        /// <summary>
        /// Starts run.sh JOB with the settings; Wait gives its exit code and keeps what it printed in Output.
        /// </summary>
        public Process Start(string strJob, string[] strSettings, params string[] strMore)
        {
            StringBuilder args = new StringBuilder("\"" + Path.Combine(Root, "run.sh") + "\" " + strJob + " \"LogFile=" + LogFile + "\"");
            foreach (string s in strSettings.Concat(strMore))
            {
                args.Append(" \"" + s + "\"");
            }
            ProcessStartInfo psi = new ProcessStartInfo("bash", args.ToString());
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            // Points the Mono registry into the test folder, so registry values a job writes stay
            // with this environment and are deleted with it.
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            psi.EnvironmentVariables["SP_SERVICE_ACCOUNTS"] = ServiceAccounts;
            psi.EnvironmentVariables["SP_MAIN_PATH"] = MainPath;
            return Process.Start(psi);
        }

        public int Wait(Process p)
        {
            using (p)
            {
                // Reads the output to the end before waiting, so a full pipe cannot block the
                // child; ReadToEnd returns once the program closes stdout.
                Output = p.StandardOutput.ReadToEnd();
                // 600000 ms gives the job ten minutes.
                Assert.True(p.WaitForExit(600000), "The program did not end.");
                return p.ExitCode;
            }
        }

        public int Run(string strJob, string[] strSettings, params string[] strMore)
        {
            return Wait(Start(strJob, strSettings, strMore));
        }

        /// <summary>
        /// Runs the job and fails with what it printed and logged unless it completed.
        /// </summary>
        public void Succeeds(string strJob, string[] strSettings, params string[] strMore)
        {
            int nExitCode = Run(strJob, strSettings, strMore);
            // The failure message joins the printed output and the log file, if one was written.
            Assert.True(nExitCode == 0, strJob + " ended with " + nExitCode + ": " + Output + (File.Exists(LogFile) ? File.ReadAllText(LogFile) : ""));
        }

        public string Output { get; private set; }

        public JObject State
        {
            // Parsed anew on each access, so reads see the server's latest writes but each one
            // costs a full parse; keep the JToken if several reads must agree.
            get { return JObject.Parse(File.ReadAllText(StateFile)); }
        }

        public JToken Instance(string strInstance)
        {
            return State["Instances"][strInstance];
        }

        public JToken Table(string strInstance, string strDatabase, string strTable)
        {
            return Instance(strInstance)["Databases"][strDatabase]["Tables"][strTable];
        }

        /// <summary>
        /// Changes a seed row the way an operator would, through T-SQL on the global server.
        /// </summary>
        public void SetRegionConnect(int nRegionId, string strConnect)
        {
            // Connects through SqlClient to the global instance with the same sa login the
            // regional settings use.
            using (SqlConnection cn = new SqlConnection("Data Source=" + GLOBAL + ";Initial Catalog=SecurePerfect;User ID=sa;Password=SaPassw0rd"))
            {
                // Values go in as parameters; a region id with no row changes nothing.
                SqlCommand cmd = new SqlCommand("UPDATE Region SET Connect = @connect WHERE Id = @id", cn);
                cmd.Parameters.AddWithValue("@connect", strConnect);
                cmd.Parameters.AddWithValue("@id", nRegionId);
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // Kills the server only if it is still running, then waits so the process is gone
            // before its folder is deleted.
            if (!m_pServer.HasExited)
            {
                m_pServer.Kill();
            }
            m_pServer.WaitForExit();
            // Deletes the state, log and registry along with the folder.
            Directory.Delete(Folder, true);
        }
    }
}
