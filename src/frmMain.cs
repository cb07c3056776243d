using System;
using System.Drawing;
using System.Windows.Forms;

namespace SPCreateDB
{
    /// <summary>
    /// Runs one replication job and shows its steps; the job's completion or error event ends the program.
    /// </summary>
    public class frmMain : Form
    {
        private Label m_lblProcessing;
        private ProgressBar m_pbDatabase;
        private Label m_lblWorker = new Label();
        private ProgressBar m_pbWorker = new ProgressBar();
        private Timer m_tmrProgress = new Timer();
        private clsDatabaseReplication m_cReplication = new clsDatabaseReplication();
        private clsUtility m_cUtility;
        private string m_strJob;
        private bool m_bRunning = false;

        public frmMain(string strJob, clsDatabase cDatabase, clsUtility cUtility, string strRegionName, string[] strDatabase)
        {
            m_strJob = strJob;
            m_cUtility = cUtility;
            Text = "SPCreateDB - " + strJob;
            ClientSize = new Size(420, 90);
            m_lblProcessing = new Label();
            m_lblProcessing.SetBounds(12, 12, 396, 30);
            m_pbDatabase = new ProgressBar();
            m_pbDatabase.SetBounds(12, 50, 396, 23);
            Controls.Add(m_lblProcessing);
            Controls.Add(m_pbDatabase);

            // The workers set these never-shown controls, which only store the values; under Mono a worker's
            // call on a shown control races the window's repaint, so the window's own timer copies them.
            m_cReplication.Initialize(cDatabase, cUtility, m_pbWorker, m_lblWorker, strDatabase);
            m_tmrProgress.Interval = 100;
            m_tmrProgress.Tick += new EventHandler(OnProgressTick);
            m_cReplication.RegionName = strRegionName;
            m_cReplication.MessageAlert += new UserMessageEvent(OnMessageAlert);
            m_cReplication.GlobalMessageAlert += new UserMessageEvent(OnGlobalMessageAlert);
            m_cReplication.SynchronizeAlert += new UserMessageEvent(OnSynchronizeAlert);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            m_bRunning = true;
            m_tmrProgress.Start();
            switch (m_strJob)
            {
                case "global":
                    m_cReplication.ConnectWithDMO();
                    m_cReplication.CreateGlobalServer();
                    break;
                case "regional":
                    m_cReplication.ConnectWithDMO();
                    m_cReplication.CreateRegionalServer();
                    break;
                case "default":
                    m_cReplication.CreateDefaultServer();
                    break;
                case "recreate":
                    m_cReplication.ConnectWithDMO();
                    m_cReplication.RecreateGlobalServer();
                    break;
                case "synchronize":
                    m_cReplication.ConnectWithDMO();
                    m_cReplication.SynchronizeGlobalRegions();
                    break;
                case "distributor":
                    EndJob(0, "IsDistributor: " + m_cReplication.IsDistributor(null));
                    break;
                default:
                    EndJob(1, "Unknown job '" + m_strJob + "'. Use global, regional, default, recreate, synchronize or distributor.");
                    break;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (m_bRunning)
            {
                m_tmrProgress.Stop();
                m_lblProcessing.Text = "Cancelling...";
                m_cReplication.TerminateAllThreads();
                EndJob(1, "Cancelled: the window was closed while the job ran.");
            }
            base.OnFormClosing(e);
        }

        private void OnProgressTick(object sender, EventArgs e)
        {
            int nMinimum = m_pbWorker.Minimum;
            int nMaximum = m_pbWorker.Maximum;
            m_pbDatabase.Minimum = nMinimum;
            m_pbDatabase.Maximum = nMaximum;
            // A worker may change the range between these reads.
            m_pbDatabase.Value = Math.Max(nMinimum, Math.Min(nMaximum, m_pbWorker.Value));
            m_pbDatabase.Visible = m_pbWorker.Visible;
            m_lblProcessing.Text = m_lblWorker.Text;
            m_lblProcessing.Visible = m_lblWorker.Visible;
        }

        private void OnMessageAlert(object sender, clsMessageEventArgs args)
        {
            if (args.ErrorStatus)
            {
                EndJob(1, "Error: " + args.ErrorMessage);
            }
            else
            {
                EndJob(0, "Completed: " + m_strJob);
            }
        }

        private void OnGlobalMessageAlert(object sender, clsMessageEventArgs args)
        {
            m_cUtility.WriteFile("Global server recreated.");
        }

        private void OnSynchronizeAlert(object sender, clsMessageEventArgs args)
        {
            EndJob(0, "Completed: " + m_strJob);
        }

        /// <summary>
        /// The events arrive on worker threads, and an error may be followed by more work on them, so the
        /// worker waits here while the window's own thread ends the process: under Mono an exit from a worker
        /// races the window's paints and the finalizing of its controls.
        /// </summary>
        private void EndJob(int nExitCode, string strResult)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(delegate { EndJob(nExitCode, strResult); }));
                return;
            }
            m_bRunning = false;
            m_cUtility.WriteFile(strResult);
            Console.WriteLine(strResult);
            Environment.Exit(nExitCode);
        }
    }
}
