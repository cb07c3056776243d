/*
 * Builds and removes SQL Server merge replication between a global server and regional servers
 * through SQL-DMO, and prepares the history databases and RegionId defaults that go with it. Each
 * public entry method subscribes one step handler to ThreadAlert and raises it once. The handler
 * uses m_nThreadIndex to pick a step and starts a worker thread for it; the worker raises
 * ThreadAlert again on success, while a failure calls SendErrorMessage, which raises MessageAlert
 * and ends the chain. The workers share the lazily opened m_sqlServer and m_sqlRemoteServer
 * connections and the local and remote credentials in m_cDatabase, which DatabaseSwitch exchanges
 * whenever a region must act as the local side. m_bAlert keeps workers called inside a larger step
 * from advancing the chain, m_bTerminateThreads and m_bThreadEnded coordinate cancellation, and
 * bSQLServer05 selects between the SQL Server 2000 and 2005 variants.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SQLDMO;
using SQLINITXLib;
using SQLMERGXLib;

namespace SPCreateDB
{
    public partial class clsDatabaseReplication : clsBase
    {
        #region  Enumerations
        /// <summary>
        /// Steps of the default sequence, in the order OnDefaultThreadIndexChange runs them. The
        /// handler casts m_nThreadIndex to this type, so a member's position is its step number,
        /// and inserting a member shifts every later step.
        /// </summary>
        private enum enumDefaultThread
        {
            DEFAULT_REGION_ID = 0,
            SEND_COMPLETION_MESSAGE
        }

        /// <summary>
        /// Steps of the global sequence run by OnGlobalThreadIndexChange. CreateGlobalServer does
        /// not reset m_nThreadIndex, so on a fresh instance the run starts at GE_HISTORY_TABLES
        /// (0). It continues with DISTRIBUTOR, PUBLISHER, AGENT_PROFILE, ARTICLES, AGENT and
        /// DEFAULT_REGION_ID, then sends the completion message. The order of the members is the
        /// order of the work.
        /// </summary>
        private enum enumGlobalThread
        {
            GE_HISTORY_TABLES = 0,
            DISTRIBUTOR,
            PUBLISHER,
            AGENT_PROFILE,
            ARTICLES,
            AGENT,
            DEFAULT_REGION_ID,
            SEND_COMPLETION_MESSAGE
        }
        private enum enumPublicationTypes
        {
            TRANSACTIONAL = 0,
            SNAPSHOT = 1,
            MERGE = 2
        }
        /// <summary>
        /// Records whether the regional 'application' passwords are currently switched.
        /// SynchronizeRegions sets SET; RebuildRegionalSubscriptions and
        /// ResetRegionalPasswordToOriginal set RESET. SendErrorMessage restores the original
        /// passwords only while the state is SET.
        /// </summary>
        private enum enumRegionalPasswordState
        {
            // Changes state depending on what process is running
            UNCHANGED,
            SET,
            RESET
        }
        /// <summary>
        /// Steps of the regional sequence. CreateRegionalServer sets m_nThreadIndex to 1 before the
        /// first alert, so that path begins at SUBSCRIPTION. The AGENT step, which also prepares
        /// the progress bar, runs only when the index is still 0. After SUBSCRIPTION come
        /// MERGE_AGENT, DEFAULT_REGION_ID, the four history steps and the completion message.
        /// </summary>
        private enum enumRegionalThread
        {
            AGENT = 0,
            SUBSCRIPTION,
            MERGE_AGENT,
            DEFAULT_REGION_ID,
            HISTORY_ARTICLES,
            HISTORY_SUBSCRIPTION,
            HISTORY_AGENT,
            HISTORY_MERGE_AGENT,
            SEND_COMPLETION_MESSAGE
        }
        /// <summary>
        /// Steps of the recreate sequence run by OnRecreateGlobalThreadIndexChange after
        /// RecreateGlobalServer. SUBSCRIPTION rebuilds every registered region inside one worker,
        /// and the completion step raises both GlobalMessageAlert and MessageAlert.
        /// </summary>
        private enum enumRecreateGlobalThread
        {
            DISTRIBUTOR = 0,
            PUBLISHER,
            ARTICLES,
            AGENT,
            SUBSCRIPTION,
            SEND_COMPLETION_MESSAGE
        }
        /// <summary>
        /// Agent states cast directly from the integer 'status' column returned by the monitor
        /// procedures, so each member must keep the integer it stands for. The status handlers keep
        /// polling while the value is STARTED or IN_PROGRESS and return any other value.
        /// </summary>
        private enum enumAgentStatusCodes
        {
            NONE = 0,
            STARTED,
            SUCCEEDED,
            IN_PROGRESS,
            IDLE,
            RETRYING,
            FAILED
        }
        #endregion
        /// <summary>
        /// Step counter shared by every sequence handler. Each handler reads it, post-increments
        /// it, and uses the old value to pick the step. Only CreateRegionalServer (sets 1) and the
        /// last synchronize step (sets 0) assign it; the other sequences start from whatever value
        /// it holds.
        /// </summary>
        private int m_nThreadIndex = 0;
        /// <summary>
        /// Most recent worker thread. Each step replaces it with a new thread that is never joined;
        /// the chain advances only when that worker raises ThreadAlert.
        /// </summary>
        private Thread m_Thread;
        /// <summary>
        /// Local SQL-DMO connection, created on first use by ConnectWithDMO and kept until
        /// DisconnectDMO or an explicit null assignment. ConnectWithDMO connects only when this
        /// field is null, so changing the local credentials in m_cDatabase has no effect on DMO
        /// work until it is cleared.
        /// </summary>
        private SQLServer m_sqlServer = null;
        /// <summary>
        /// Remote SQL-DMO connection with the same lifecycle as m_sqlServer. ConnectRemoteWithDMO
        /// opens it with the Remote* credentials of m_cDatabase.
        /// </summary>
        private SQLServer m_sqlRemoteServer = null;
        /// <summary>
        /// Name given to the distribution database. It is also the database prefix used to call the
        /// replication monitor procedures, as in DISTRIBUTOR_NAME +
        /// "..sp_replmonitorhelppublication".
        /// </summary>
        private string DISTRIBUTOR_NAME = "SecurePerfectDistributor";
        private string PUBLICATION_NAME = "SPPublication";
        /// <summary>
        /// Initial history publication name, built from the machine name. SetHistoryPublicationName
        /// overwrites it from the instance name before the regional and rebuild paths use it. Later
        /// job names and publication lookups all follow the overwritten value.
        /// </summary>
        private string PUBLICATION_NAME_HISTORY = "SPHistoryPublication_" + System.Environment.MachineName;
        private string SUBSCRIBER_DESCRIPTION = "SP Subscriber";
        private string SUBSCRIPTION_DESCRIPTION = "SP Subscription";
        private string SUBSCRIPTION_DESCRIPTION_HISTORY = "SP History Subscription for" + System.Environment.MachineName;
        private string LOCAL_SYSTEM = "LocalSystem";
        /// <summary>
        /// Service names that CheckServiceAccount verifies before the replication sequences start.
        /// MSSQL$SPSQL and SQLAgent$SPSQL are the database and agent services of the SPSQL named
        /// instance. The rebuild and synchronize code append the same SPSQL suffix to region host
        /// names.
        /// </summary>
        private string MSSQL_SERVICE = "MSSQL$SPSQL";
        private string SQL_AGENT_SERVICE = "SQLAgent$SPSQL";
        /// <summary>
        /// Job category that AlterSnapShotJobSchedule requires, together with a name prefix, before
        /// it touches a job's schedule.
        /// </summary>
        private string REPL_SNAPSHOT = "REPL-Snapshot";
        /// <summary>
        /// Name of the job schedule that AlterSnapShotJobSchedule and AddJobTask look up on
        /// replication jobs. A job without a schedule of exactly this name makes those lookups
        /// throw.
        /// </summary>
        private string JOB_SCHEDULE_ITEM = "Replication agent schedule.";
        private string SECUREPERFECTHISTORY = "SecurePerfectHistory";
        private string GE_SECUREPERFECTHISTORY = "SecurePerfectGlobalHistory";
        /// <summary>
        /// Column name that marks a table for a region default. UpdateDefaultRegion compares it
        /// case-insensitively and builds constraint names DF_&lt;table&gt;_RegionId from it.
        /// </summary>
        private string REGIONID = "RegionId";
        private string AGENT_PROFILE = "Secure Perfect Profile";
        /// <summary>
        /// Temporary password given to each region's 'application' login while SynchronizeRegions
        /// or RebuildRegionalSubscriptions works on that region. The code switches between this
        /// value and the key decoded from the region's LicenseNumber.
        /// </summary>
        protected string REGIONAL_CONVERSION_PASSWORD = "<conversion-password>";
        /// <summary>
        /// Script files run through OpenScriptFile around CreateSubscription during the rebuild.
        /// Foreign keys are dropped before the region's subscription is created and its merge agent
        /// started, and are added again afterwards.
        /// </summary>
        private string REMOVE_FOREIGN_KEY_FILE = "SPEE61DropFK.sql";
        private string ADD_FOREIGN_KEY_FILE = "SPEE61FKey.sql";
        /// <summary>
        /// Schedule values. EVERY_ONE_DAY is the FrequencyInterval of the daily schedules; the
        /// five- and thirty-minute values are FrequencySubDayInterval amounts under the minute
        /// sub-day unit.
        /// </summary>
        private int EVERY_ONE_DAY = 1;
        private int EVERY_FIVE_MINUTES = 5;
        private int EVERY_THIRTY_MINUTES = 30;
        //local copy path for snapshot files
        private string REPLICATION_DATA_PATH = "\\\\" + System.Environment.MachineName + "\\Replication";
        /// <summary>
        /// Article list files looked up under the registry Main Path. Each row gives a table name;
        /// rows of ARTICLES_FILE also carry an index flag and, when that flag is 1, identity range
        /// values.
        /// </summary>
        private string ARTICLES_FILE = "sparticles.xml";
        private string HISTORY_ARTICLES_FILE = "sphistoryarticles.xml";
        /// <summary>
        /// Set only by TerminateAllThreads. Step handlers check it before starting the next step,
        /// the agent status callbacks answer CANCEL, and several worker catch blocks skip their
        /// error dialogs while it is set.
        /// </summary>
        private bool m_bTerminateThreads = false;
        /// <summary>
        /// True while no sequence is running. The first step of each sequence clears it.
        /// Completion, SendErrorMessage, a terminated handler or a terminated history snapshot sets
        /// it again, and TerminateAllThreads waits for it.
        /// </summary>
        private bool m_bThreadEnded = true;
        private string m_strMergeJobId = "";
        /// <summary>
        /// When false, workers called inside a larger step neither raise ThreadAlert nor show
        /// errors, so one pipeline step can call several workers without each of them advancing the
        /// chain. RecreateGlobalServer and SynchronizeGlobalRegions clear it.
        /// StartHistoryMergeAgentSQL2005 clears it only around its nested SetDefaultRegion call and
        /// then restores it.
        /// </summary>
        private bool m_bAlert = true;
        private enumRegionalPasswordState m_RegionalPswdChanged = enumRegionalPasswordState.UNCHANGED;

        public clsConvertDatabase m_cConvertDatabase;

        /// <summary>
        /// Raised with ErrorStatus set by SendErrorMessage and with default arguments by each
        /// completion step. Invoking it with no subscriber throws NullReferenceException, which
        /// SendErrorMessage catches and the step handlers' catch blocks log.
        /// </summary>
        public event UserMessageEvent MessageAlert = null;      // Error for everything
        public event UserMessageEvent GlobalMessageAlert = null;  // Global Server Completion
        public event UserMessageEvent SynchronizeAlert = null;  // Synchronize Completion
        /// <summary>
        /// Step-advance signal. Entry methods subscribe one step handler and raise it once, and
        /// each worker raises it on success, so the handler runs on that worker's thread to start
        /// the next step. Raising it with no subscriber throws NullReferenceException.
        /// </summary>
        public event DMOThreadEvent ThreadAlert = null;

        public string StartingVersion;

        /// <summary>
        /// Native helper bound by its exported entry point. CheckServiceAccount passes a service
        /// name, compares the string written back through Account with LOCAL_SYSTEM, and ignores
        /// the boolean result.
        /// </summary>
        [DllImport("Helpers.DLL", SetLastError = true, CharSet = CharSet.Unicode,
            EntryPoint = "?GetServiceAccount@@YAHPAGAAPAG@Z")]
        public static extern bool GetServiceAccount(string ServiceName, ref string Account);
        #region DMO Thread-Handling
        /// <summary>
        /// Leaves both connections null; nothing connects until a worker calls ConnectWithDMO or
        /// ConnectRemoteWithDMO.
        /// </summary>
        public clsDatabaseReplication()
        {
            m_sqlServer = null;
            m_sqlRemoteServer = null;
        }

        /// <summary>
        /// Returns false when the named service logs on as LocalSystem (an exact, case-sensitive
        /// match) or when the native call throws, for example when Helpers.DLL cannot be loaded. If
        /// the call fails without throwing, Account keeps its empty value and the check passes.
        /// Every entry method except CreateDefaultServer checks both the database service and the
        /// agent service before starting.
        /// </summary>
        public bool CheckServiceAccount(string strServiceName)
        {
            bool bResponse = true;
            string strAccount = "";
            try
            {
                GetServiceAccount(strServiceName, ref strAccount);
                if (strAccount.Equals(LOCAL_SYSTEM))
                {
                    string strMsg = "Your SQL Services for " + strServiceName + " is running under the " + LOCAL_SYSTEM + " account. " +
                        "Please change your service account to log-in under a domain user account with administrative privileges.";
                    SendErrorMessage(strMsg);
                    m_cUtility.WriteFile(strMsg);
                    bResponse = false;
                }
            }
            catch (Exception e)
            {
                m_cUtility.WriteFile("Error: " + e.Message);
                bResponse = false;
            }
            return bResponse;
        }

        // Accessors to SQL-DMO Objects for external use
        // Connection will only be used for initial creation 
        // or synchronizing databases - which is a global server operation.

        public SQLServer RemoteSqlServer
        {
            // Null until ConnectRemoteWithDMO succeeds, and null again after a successful
            // DisconnectDMO.
            get
            {
                return m_sqlRemoteServer;
            }
        }

        public SQLServer SqlServer
        {
            get
            {
                return m_sqlServer;
            }
        }

        /// <summary>
        /// Opens the local connection once and reuses it. When m_sqlServer is already set, the
        /// method returns true without checking that the connection is still open. Each new
        /// connection also resets m_cDatabase.Database to SECUREPERFECT. Every DMO worker calls
        /// this first and either stops or reports an error when it returns false.
        /// </summary>
        public bool ConnectWithDMO()
        {
            try
            {
                // Connect to the Distribution Server
                if (m_sqlServer == null)
                {
                    m_cDatabase.Database = SECUREPERFECT;
                    m_sqlServer = new SQLServer();
                    m_sqlServer.Connect(m_cDatabase.InstanceName, m_cDatabase.UserName, m_cDatabase.Password);
                }
            }
            catch (System.Exception)
            {
                m_cUtility.WriteFile("Error: Could not connect to Instance using DMO.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same pattern as ConnectWithDMO, against RemoteInstanceName with the remote credentials.
        /// Callers that need both servers chain the two calls with ||, so the remote connect is
        /// skipped when the local one fails.
        /// </summary>
        public bool ConnectRemoteWithDMO()
        {
            try
            {
                // Connect to the Publisher Server
                if (m_sqlRemoteServer == null)
                {
                    m_cDatabase.Database = SECUREPERFECT;
                    m_sqlRemoteServer = new SQLServer();
                    m_sqlRemoteServer.Connect(m_cDatabase.RemoteInstanceName, m_cDatabase.RemoteUserName, m_cDatabase.RemotePassword);
                }
            }
            catch (System.Exception)
            {
                m_cUtility.WriteFile("Error: Could not connect to remote Instance using DMO.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Disconnects the local and remote connections in separate try blocks, so a failure on one
        /// still lets the other close. Each field is set to null only after its own DisConnect call
        /// succeeds.
        /// </summary>
        public void DisconnectDMO()
        {
            try
            {
                if (m_sqlServer != null)
                {
                    m_sqlServer.DisConnect();
                    m_sqlServer = null;
                }
            }
            catch (System.Exception)
            {
                m_cUtility.WriteFile("Error: Could not disconnect from Instance using DMO.");
            }
            if (m_sqlRemoteServer != null)
            {
                try
                {
                    m_sqlRemoteServer.DisConnect();
                    m_sqlRemoteServer = null;
                }
                catch (System.Exception)
                {
                    m_cUtility.WriteFile("Error: Could not disconnect from remote Instance using DMO.");
                }
            }
        }

        /// <summary>
        /// Uninstalls the whole distributor of the local server, not only the DISTRIBUTOR_NAME
        /// database. Returns false when the connection or the uninstall fails. Errors are logged
        /// rather than thrown, so CreateDistributor and RemoveAll learn of a failure only through
        /// the return value.
        /// </summary>
        protected bool RemoveDistributor()
        {
            bool bResponse = true;
            try
            {
                if (!ConnectWithDMO())
                {
                    SendErrorMessage("Unable to remove Distributor and/or Distributor database. Could not connect to Server.");
                    return false;
                }

                Distributor distributor = m_sqlServer.Replication.Distributor;

                // The SQL Server Agent is stopped during the uninstall and started again
                // afterwards, even if it was stopped before or the uninstall fails.
                StartStopSQLAGENT("stop");
                try
                {
                    distributor.Uninstall();
                }
                finally
                {
                    StartStopSQLAGENT("start");
                }
            }
            catch (System.Exception e)
            {
                bResponse = false;
                m_cUtility.WriteFile("Unable to remove SecurePerfect from the Distributor. May not be able to delete the Database. " + e.Message);
            }
            return bResponse;
        }

        /// <summary>
        /// Removes every merge publication in every replication database of the local server, not
        /// only PUBLICATION_NAME. A failure on one publication is logged and the loop continues;
        /// the result is false if any single removal failed. When the connection cannot be made,
        /// the loops are skipped and true is returned.
        /// </summary>
        protected bool RemovePublicationArticles()
        {
            bool bGlobalResponse = true;

            try
            {
                if (ConnectWithDMO())
                {
                    foreach (ReplicationDatabase rpdb in m_sqlServer.Replication.ReplicationDatabases)
                    {
                        foreach (MergePublication mPub in rpdb.MergePublications)
                        {
                            try
                            {
                                mPub.Remove();
                            }
                            catch (System.Exception e)
                            {
                                bGlobalResponse = false;
                                m_cUtility.WriteFile("Error removing Secure Perfect Global Database server publications. " + e.Message);
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                bGlobalResponse = false;
                m_cUtility.WriteFile("Unable to remove Publication Articles. May not be able to delete the Database.");
            }
            return bGlobalResponse;
        }

        /// <summary>
        /// Removes every subscriber registered with the local publisher. Each failure is logged
        /// with the subscriber's description and the loop continues; the result is false if any
        /// removal failed. It reads through the SqlServer property, which returns the same
        /// m_sqlServer connection.
        /// </summary>
        protected bool RemoveSubscriber()
        {
            bool bGlobalResponse = true;
            try
            {
                if (ConnectWithDMO())
                {
                    foreach (RegisteredSubscriber rSub in SqlServer.Replication.Publisher.RegisteredSubscribers)
                    {
                        try
                        {
                            rSub.Remove();
                        }
                        catch (System.Exception e)
                        {
                            bGlobalResponse = false;
                            m_cUtility.WriteFile("Error: Unable to remove Subscriber. " + rSub.Description + " ERROR: " + e.Message);
                        }
                    }
                }

            }
            catch (System.Exception e)
            {
                bGlobalResponse = false;
                m_cUtility.WriteFile("Error: Unable to remove Subscriber. " + e.Message);
            }
            return bGlobalResponse;
        }
        #endregion

        #region DMO Thread Methods
        /// <summary>
        /// Creates the distribution database and installs the distributor on the local server, then
        /// raises ThreadAlert. An existing distribution database named DISTRIBUTOR_NAME is not
        /// reused: RemoveDistributor uninstalls the whole distributor and the code falls through to
        /// a fresh build. Any failure ends in a single SendErrorMessage call, which stops the
        /// sequence.
        /// </summary>
        private void CreateDistributor()
        {
            bool bFound = false;
            bool bSuccessfull = true;
            try
            {
                if (!ConnectWithDMO())
                {
                    SendErrorMessage("Unable to create Distributor and/or Distributor database. Could not connect to Server.");
                    return;
                }

                Distributor distributor = m_sqlServer.Replication.Distributor;
                // DistributorInstalled is read before any change is made. When it is false, the
                // loop is skipped and only the creation paths below run.
                if (distributor.DistributorInstalled == true)
                {
                    foreach (DistributionDatabase distributionDatabase in distributor.DistributionDatabases)
                    {
                        // The name match uses CompareTo, which is case-sensitive. bFound is set
                        // and cleared around the removal, so it stays true only if an exception
                        // interrupts the logging between them. RemoveDistributor reports failure
                        // through its return value, which is ignored here.
                        if (distributionDatabase.Name.CompareTo(DISTRIBUTOR_NAME) == 0)
                        {
                            try
                            {
                                m_cUtility.WriteFile("Found existing " + DISTRIBUTOR_NAME + " distribution database on Global Database server.");
                                bFound = true;
                                m_cUtility.WriteFile("Removing " + DISTRIBUTOR_NAME + " distribution database on Global Database server.");
                                RemoveDistributor();
                                bFound = false;
                                m_cUtility.WriteFile("Successfully Removed " + DISTRIBUTOR_NAME + " distribution database on Global Database server.");
                            }
                            catch (System.Exception e)
                            {
                                m_cUtility.WriteFile("ERROR: Removing " + DISTRIBUTOR_NAME + " distribution database. " + e.Message);
                            }
                        }
                    }

                }
                if (!bFound)
                {
                    // The distribution database is configured with the local SQL login and
                    // password taken from m_cDatabase.
                    DistributionDatabase distdb = new DistributionDatabase();
                    distdb.Name = DISTRIBUTOR_NAME;
                    distdb.StandardLogin = m_cDatabase.UserName;
                    distdb.StandardPassword = m_cDatabase.Password;

                    // Explicit data and log folders are set only on a cluster; otherwise the
                    // folders are left unset on the DMO object.
                    if (IsCluster())
                    {
                        distdb.LogFolder = m_cDatabase.DatabaseLogPath;
                        distdb.DataFolder = m_cDatabase.DatabasePath;
                    }
                    try
                    {
                        distributor.DistributionDatabases.Add(distdb);
                        m_cUtility.WriteFile("Successfully created a distributor database");
                    }
                    catch (System.Exception e)
                    {
                        m_cUtility.PrintApplicationError("Caught an exception trying to create a distributor " + e.Message, MessageBoxButtons.OK);
                        bSuccessfull = false;
                    }
                }

                // DistributorInstalled is read again here, after a possible uninstall above. A
                // distributor removed earlier in this call is therefore installed again, with the
                // local instance as its distribution server.
                if (!distributor.DistributorInstalled)
                {
                    try
                    {
                        distributor.SetUpDistributorPassword(m_cDatabase.Password);
                        distributor.DistributionServer = m_cDatabase.InstanceName;
                        distributor.Install();
                        m_cUtility.WriteFile("Successfully created distributor.");
                    }
                    catch (System.Exception e)
                    {
                        m_cUtility.WriteFile("Caught an exception trying to create a Distributor. " + e.Message);
                        bSuccessfull = false;
                    }
                }
                // ThreadAlert starts the next step only when both the database add and the install
                // succeeded; a false flag falls through to SendErrorMessage instead.
                if (bSuccessfull)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.PrintApplicationError("Caught an exception trying to create a distributor " + e.Message, MessageBoxButtons.OK);
                bSuccessfull = false;
            }
            if (!bSuccessfull)
            {
                SendErrorMessage("Unable to create Distributor and/or Distributor database.");
            }
        }

        /// <summary>
        /// Registers the local instance as a distribution publisher, then raises ThreadAlert.
        /// Existence is tested with Item, which throws when the publisher is absent. An existing
        /// publisher is left unchanged and the chain advances at once. A new publisher uses
        /// DISTRIBUTOR_NAME and REPLICATION_DATA_PATH, and reaches the distributor with the local
        /// SQL login instead of a trusted connection.
        /// </summary>
        private void CreatePublisher()
        {
            bool bFound = false;
            bool bGlobalResponse = true;
            try
            {
                if (!ConnectWithDMO())
                {
                    SendErrorMessage("Unable to create Publisher. Could not connect to Server.");
                    return;
                }
                try
                {
                    m_sqlServer.Replication.Distributor.DistributionPublishers.Item(m_cDatabase.InstanceName);
                    bFound = true;
                    m_cUtility.WriteFile("Publisher already exists; We will not attempt to create one.");
                    // When the publisher already exists, the alert is raised here and bFound skips
                    // the creation block below.
                    ThreadAlert(this, new EventArgs());
                }
                catch (System.Exception)
                {
                    m_cUtility.WriteFile("Publisher does not exist; Attempting to create one. ");
                }
                if (!bFound)
                {
                    try
                    {
                        DistributionPublisher publisher = new DistributionPublisher();
                        publisher.Name = m_cDatabase.InstanceName;
                        publisher.DistributionDatabase = DISTRIBUTOR_NAME;
                        publisher.DistributionWorkingDirectory = REPLICATION_DATA_PATH;
                        publisher.TrustedDistributorConnection = false;

                        publisher.PublisherSecurity.SecurityMode = SQLDMO_REPLSECURITY_TYPE.SQLDMOReplSec_Normal;
                        publisher.PublisherSecurity.StandardLogin = m_cDatabase.UserName;
                        publisher.PublisherSecurity.StandardPassword = m_cDatabase.Password;

                        Distributor distributor = SqlServer.Replication.Distributor;
                        distributor.DistributionPublishers.Add(publisher);

                        ThreadAlert(this, new EventArgs());
                    }
                    catch (System.Exception e)
                    {
                        m_cUtility.PrintApplicationError("Caught an exception trying to create a Publisher. " + e.Message, MessageBoxButtons.OK);
                        bGlobalResponse = false;
                    }
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.PrintApplicationError("Caught an exception trying to Connect to the Server " + e.Message, MessageBoxButtons.OK);
                bGlobalResponse = false;
            }
            if (!bGlobalResponse)
            {
                SendErrorMessage("Unable to create Publisher.");
            }
        }

        /// <summary>
        /// bSQLServer05 selects CreatePublicationArticlesSQL2005; otherwise the DMO-based
        /// CreatePublicationArticlesSQL2000 below runs. Either one serves as the ARTICLES step of
        /// the global and recreate sequences.
        /// </summary>
        private void CreatePublicationArticles()
        {
            if (m_cDatabase.bSQLServer05)
            {
                CreatePublicationArticlesSQL2005();
            }
            else
            {
                CreatePublicationArticlesSQL2000();
            }
        }

        /// <summary>
        /// Creates the merge publication PUBLICATION_NAME in the local SECUREPERFECT database and
        /// adds one article per row of ARTICLES_FILE. The file path comes from the registry Main
        /// Path, with a trailing backslash ensured. If the value is missing, the
        /// ArgumentNullException is reported but execution continues, and the bare file name is
        /// then checked relative to the current directory. The publication is added before the file
        /// check, so a missing file leaves it without articles.
        /// </summary>
        private void CreatePublicationArticlesSQL2000()
        {
            bool bGlobalResponse = true;
            try
            {
                if (!ConnectWithDMO())
                {
                    SendErrorMessage("Unable to create Publication/Articles. Could not connect to Server.");
                    return;
                }

                clsRegistry reg = new clsRegistry();
                reg.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
                reg.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
                string path = reg.Read("Main Path");

                try
                {
                    if (!path.EndsWith("\\"))
                        path += "\\";
                }
                catch (System.ArgumentNullException ane)
                {
                    m_cUtility.WriteFile("Unable to create Publication/Articles. " + ane.Message);
                    SendErrorMessage("Unable to create Publication/Articles. " + ane.Message);
                }

                path += ARTICLES_FILE;


                MergePublication mPub = new MergePublication();
                mPub.Name = PUBLICATION_NAME;
                mPub.Description = "Merge publication of SecurePerfect database from Publisher " + m_cDatabase.InstanceName;
                mPub.PublicationAttributes = SQLDMO_PUBATTRIB_TYPE.SQLDMOPubAttrib_AllowPush;
                mPub.KeepPartitionChanges = true;

                // VerifyDatabase returns the database name as it exists on the server, trying a
                // trailing-space spelling second. Merge publishing is enabled on that database
                // before the publication is added to it.
                ReplicationDatabase pdb = SqlServer.Replication.ReplicationDatabases.Item(VerifyDatabase(m_cDatabase.Database, m_sqlServer));
                pdb.EnableMergePublishing = true;
                pdb.MergePublications.Add(mPub);
                // Start publishing articles
                if (!System.IO.File.Exists(path))
                {
                    m_cUtility.WriteFile("Unable to create Publication/Articles. Could not find file: " + ARTICLES_FILE);
                    SendErrorMessage("Unable to create Publication/Articles. Could not find file: " + ARTICLES_FILE);
                    return;
                }
                XmlDataDocument xmlD = RetrieveXML(path);
                // Rows from every table of the loaded XML data set are processed. A failing
                // article sets the result to false and breaks out of the current table's rows
                // only, so later tables are still processed.
                for (int tableCount = 0; tableCount < xmlD.DataSet.Tables.Count; tableCount++)
                {
                    DataRowCollection rows = xmlD.DataSet.Tables[tableCount].Rows;

                    foreach (DataRow row in rows)
                    {
                        long range = 0;
                        int threshold = 0, index;
                        string name;

                        index = Convert.ToInt32(row["index"]);
                        name = row["name"].ToString();

                        try
                        {
                            MergeArticle mArticle = new MergeArticle();
                            mArticle.AutoIdentityRange = false;

                            // An index value of 1 marks an article whose identity values are split
                            // into ranges. With range 10000 and threshold 80 in the row, publisher
                            // and subscriber both get range size "10000" and
                            // IdentityRangeThreshold becomes 80. Other index values leave
                            // automatic ranges off and never read those columns.
                            if (index == 1)
                            {
                                range = Convert.ToInt64(row["range"]);
                                threshold = Convert.ToInt32(row["threshold"]);
                                mArticle.AutoIdentityRange = true;
                                mArticle.IdentityRangeThreshold = threshold;
                                mArticle.PublisherIdentityRangeSize = range.ToString();
                                mArticle.SubscriberIdentityRangeSize = range.ToString();
                            }

                            mArticle.Name = name;
                            mArticle.Description = name;
                            mArticle.SourceObjectName = name;
                            mArticle.SourceObjectOwner = "dbo";
                            // Column tracking makes merge replication detect conflicts per column
                            // rather than per row.
                            mArticle.ColumnTracking = true;
                            mPub.MergeArticles.Add(mArticle);

                        }
                        catch (System.Exception e)
                        {
                            m_cUtility.WriteFile("Error: " + e.Message);
                            bGlobalResponse = false;
                            break;
                        }
                    }
                }
                if (bGlobalResponse)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                bGlobalResponse = false;
            }
            if (!bGlobalResponse)
            {
                SendErrorMessage("Unable to create Publication/Articles.");
            }
        }

        /// <summary>
        /// Registers the local instance as a subscriber of the remote server's publisher. It uses a
        /// default daily merge schedule with minute sub-day units and the local SQL login for
        /// replication security. It does not connect first; it relies on CreateSubscription having
        /// opened m_sqlRemoteServer. Errors are only logged, so the caller goes on to create the
        /// subscription either way.
        /// </summary>
        private void CreateSubscriber()
        {
            try
            {
                RegisteredSubscriber Subscriber = new RegisteredSubscriber();
                Subscriber.Name = m_cDatabase.InstanceName;
                Subscriber.Description = SUBSCRIBER_DESCRIPTION;

                // Initialize and configure a default job schedule for Merge replication
                Subscriber.DefaultMergeSchedule.FrequencyType = SQLDMO_FREQUENCY_TYPE.SQLDMOFreq_Daily;
                Subscriber.DefaultMergeSchedule.FrequencyInterval = EVERY_ONE_DAY;
                Subscriber.DefaultMergeSchedule.FrequencySubDay = SQLDMO_FREQSUB_TYPE.SQLDMOFreqSub_Minute;

                //Setup replication security credentials
                Subscriber.ReplicationSecurity.SecurityMode = SQLDMO_REPLSECURITY_TYPE.SQLDMOReplSec_Normal;
                Subscriber.ReplicationSecurity.StandardLogin = m_cDatabase.UserName;
                Subscriber.ReplicationSecurity.StandardPassword = m_cDatabase.Password;

                Publisher publisher = m_sqlRemoteServer.Replication.Publisher;
                publisher.RegisteredSubscribers.Add(Subscriber);
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error creating subscriber." + e.Message);
            }
        }

        /// <summary>
        /// bSQLServer05 picks the variant. Both variants create PUBLICATION_NAME_HISTORY in the
        /// remote GE_SECUREPERFECTHISTORY database and differ only in how the articles are added.
        /// </summary>
        private void CreateHistoryPublication()
        {
            if (m_cDatabase.bSQLServer05)
            {
                CreateHistoryPublicationSQL2005();
            }
            else
            {
                CreateHistoryPublicationSQL2000();
            }
        }

        /// <summary>
        /// Rebuilds the history merge publication on the remote server. Any publication already
        /// named PUBLICATION_NAME_HISTORY is removed; Item throws when it is absent, which is only
        /// logged. A new publication is then added, and each table named in HISTORY_ARTICLES_FILE
        /// becomes an article. When m_bAlert is false, success raises nothing and errors go only to
        /// the log.
        /// </summary>
        private void CreateHistoryPublicationSQL2000()
        {
            bool bResponse = true;
            try
            {
                if (!ConnectWithDMO() || !ConnectRemoteWithDMO())
                {
                    SendErrorMessage("Unable to create History Publication/Articles. Could not connect to Server.");
                    return;
                }

                _MergePublication newPub = null;
                // VerifyPublicationDatabase resolves the history database name on the remote
                // server, falling back to a trailing-space spelling. If neither spelling exists,
                // it throws into the outer catch.
                ReplicationDatabase rDbs = m_sqlRemoteServer.Replication.ReplicationDatabases.Item(VerifyPublicationDatabase(GE_SECUREPERFECTHISTORY, m_sqlRemoteServer));
                try
                {
                    newPub = rDbs.MergePublications.Item(PUBLICATION_NAME_HISTORY);
                    newPub.Remove();
                }
                catch (System.Exception)
                {
                    m_cUtility.WriteFile(PUBLICATION_NAME_HISTORY + " does not exist.");
                }

                clsRegistry reg = new clsRegistry();
                reg.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
                reg.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
                string path = reg.Read("Main Path");

                try
                {
                    if (!path.EndsWith("\\"))
                        path += "\\";
                }
                catch (System.ArgumentNullException ane)
                {
                    m_cUtility.WriteFile("Unable to create Publication/Articles. " + ane.Message);
                    SendErrorMessage("Unable to create Publication/Articles. " + ane.Message);
                }

                path += HISTORY_ARTICLES_FILE;


                MergePublication mPub = new MergePublication();
                mPub.Name = PUBLICATION_NAME_HISTORY;
                mPub.Description = "Merge publication of " + GE_SECUREPERFECTHISTORY + " database from Publisher " + m_cDatabase.InstanceName;
                mPub.PublicationAttributes = SQLDMO_PUBATTRIB_TYPE.SQLDMOPubAttrib_AllowPush;
                mPub.KeepPartitionChanges = true;

                rDbs.EnableMergePublishing = true;
                rDbs.MergePublications.Add(mPub);

                // Get all of the articles to be added
                if (!System.IO.File.Exists(path))
                {
                    m_cUtility.WriteFile("Unable to create Publication/Articles. Could not find file: " + HISTORY_ARTICLES_FILE);
                    SendErrorMessage("Unable to create Publication/Articles. Could not find file: " + HISTORY_ARTICLES_FILE);
                    return;
                }
                XmlDataDocument xmlD = RetrieveXML(path);
                for (int tableCount = 0; tableCount < xmlD.DataSet.Tables.Count; tableCount++)
                {
                    DataRowCollection rows = xmlD.DataSet.Tables[tableCount].Rows;

                    foreach (DataRow row in rows)
                    {
                        int index;
                        string name;
                        MergeArticle mArticle = null;

                        index = Convert.ToInt32(row["index"]);
                        name = row["name"].ToString();
                        try
                        {
                            mArticle = new MergeArticle();
                            mArticle.AutoIdentityRange = false;
                            mArticle.Name = name;
                            mArticle.Description = name;
                            mArticle.SourceObjectName = name;
                            mArticle.SourceObjectOwner = "dbo";
                            // Each article carries a row filter on the current region, so the
                            // subscriber receives only that region's rows. With Database.RegionID
                            // equal to 7, the clause is "RegionId = 7".
                            mArticle.SubsetFilterClause = "RegionId = " + Database.RegionID;
                            // The subscriber's existing table is dropped before the snapshot
                            // recreates it with the options below: indexes, keys, check and
                            // default constraints, custom procedures, and user data types
                            // converted to their base types.
                            mArticle.PreCreationMethod = SQLDMO_PREARTICLE_TYPE.SQLDMOPreArt_DropObject;
                            mArticle.CreationScriptOptions = SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_ClusteredIndexes |
                                SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_CustomProcs |
                                SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_CheckConstraints |
                                SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_Defaults |
                                SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_ForeignKeys |
                                SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_PrimaryKey |
                                SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_UniqueKeys |
                                SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_NonClusteredIndexes |
                                SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_PKUKAsConstraints |
                                SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_PrimaryObject |
                                SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_UDDTsToBaseTypes;

                            mPub.MergeArticles.Add(mArticle);
                        }
                        catch (System.Exception e)
                        {
                            m_cUtility.WriteFile("Error: " + e.Message);
                            bResponse = false;
                            break;
                        }
                    }
                }
                // Both conditions are needed: a failed article, or a nested call with m_bAlert
                // false, each keeps the chain from advancing.
                if (bResponse && m_bAlert)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                if (m_bAlert)
                {
                    m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                }
                else
                {
                    m_cUtility.WriteFile("Error: CreateHistoryPublication()" + e.Message);
                }
                bResponse = false;
            }
            if (!bResponse && m_bAlert)
            {
                SendErrorMessage("Unable to create Publication/Articles.");
            }
        }

        /// <summary>
        /// Same preparation as the 2000 variant, but each article is added by running
        /// sp_addmergearticle on the remote server instead of through MergeArticle objects. The
        /// creation script and schema option values are passed exactly as written, and the subset
        /// filter uses Database.RegionID as in the 2000 variant.
        /// </summary>
        private void CreateHistoryPublicationSQL2005()
        {
            bool bResponse = true;
            try
            {
                if (!ConnectWithDMO() || !ConnectRemoteWithDMO())
                {
                    SendErrorMessage("Unable to create History Publication/Articles. Could not connect to Server.");
                    return;
                }

                MergePublication newPub = null;
                ReplicationDatabase rDbs = m_sqlRemoteServer.Replication.ReplicationDatabases.Item(VerifyPublicationDatabase(GE_SECUREPERFECTHISTORY, m_sqlRemoteServer));
                try
                {
                    // The 'as' cast yields null for an item that is not a MergePublication; Remove
                    // then throws, and the catch treats that like a missing publication.
                    newPub = rDbs.MergePublications.Item(PUBLICATION_NAME_HISTORY) as MergePublication;
                    newPub.Remove();
                }
                catch (System.Exception)
                {
                    m_cUtility.WriteFile(PUBLICATION_NAME_HISTORY + " does not exist.");
                }

                clsRegistry reg = new clsRegistry();
                reg.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
                reg.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
                string path = reg.Read("Main Path");

                try
                {
                    if (!path.EndsWith("\\"))
                        path += "\\";
                }
                catch (System.ArgumentNullException ane)
                {
                    m_cUtility.WriteFile("Unable to create Publication/Articles. " + ane.Message);
                    SendErrorMessage("Unable to create Publication/Articles. " + ane.Message);
                }

                path += HISTORY_ARTICLES_FILE;


                MergePublication mPub = new MergePublication();
                mPub.Name = PUBLICATION_NAME_HISTORY;
                mPub.Description = "Merge publication of " + GE_SECUREPERFECTHISTORY + " database from Publisher " + m_cDatabase.InstanceName;
                mPub.PublicationAttributes = SQLDMO_PUBATTRIB_TYPE.SQLDMOPubAttrib_AllowPush;
                mPub.KeepPartitionChanges = true;

                rDbs.EnableMergePublishing = true;
                rDbs.MergePublications.Add(mPub);

                // Get all of the articles to be added
                if (!System.IO.File.Exists(path))
                {
                    m_cUtility.WriteFile("Unable to create Publication/Articles. Could not find file: " + HISTORY_ARTICLES_FILE);
                    SendErrorMessage("Unable to create Publication/Articles. Could not find file: " + HISTORY_ARTICLES_FILE);
                    return;
                }
                XmlDataDocument xmlD = RetrieveXML(path);
                for (int tableCount = 0; tableCount < xmlD.DataSet.Tables.Count; tableCount++)
                {
                    DataRowCollection rows = xmlD.DataSet.Tables[tableCount].Rows;

                    foreach (DataRow row in rows)
                    {
                        int index;
                        string name;
                        string sqlString;

                        index = Convert.ToInt32(row["index"]);
                        // EscapeSqlString doubles single quotes before the name is placed in the
                        // N'...' literals, so a name like a'b becomes a''b in the generated
                        // statement.
                        name = EscapeSqlString(row["name"].ToString());
                        try
                        {
                            sqlString = "sp_addmergearticle ";
                            sqlString += " @publication = N'"
                                + PUBLICATION_NAME_HISTORY
                                + "' ,@article = N'"
                                + name
                                + "' ,@source_object = N'"
                                + name
                                + "' ,@type = N'table' ,@description = N'"
                                + name
                                + "' ,@status = N'active' ,@pre_creation_cmd = N'drop' ,@creation_script = N'0x000000003000CEF3' ,@schema_option = "
                                + "805523185" + ",@subset_filterclause = N'RegionId = "
                                + Database.RegionID
                                + "',@source_owner = 'dbo' ";

                            // The batch begins with 'use', so the procedure runs in the history
                            // database on the remote server. The first failing article stops the
                            // current table's rows and marks the result false.
                            m_sqlRemoteServer.ExecuteImmediate("use " + GE_SECUREPERFECTHISTORY + " exec " + sqlString, SQLDMO_EXEC_TYPE.SQLDMOExec_Default, 0);
                        }
                        catch (System.Exception e)
                        {
                            m_cUtility.WriteFile("Error: " + e.Message);
                            bResponse = false;
                            break;
                        }
                    }
                }
                if (bResponse && m_bAlert)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                if (m_bAlert)
                {
                    m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                }
                else
                {
                    m_cUtility.WriteFile("Error: CreateHistoryPublication()" + e.Message);
                }
                bResponse = false;
            }
            if (!bResponse && m_bAlert)
            {
                SendErrorMessage("Unable to create Publication/Articles.");
            }
        }

        /// <summary>
        /// Pushes a subscription to the remote history publication into the local
        /// SECUREPERFECTHISTORY database, merging every thirty minutes. The subscription whose
        /// Subscriber equals the local server name then has its merge job renamed by ChangeJobName
        /// to InstanceName + "-" + PUBLICATION_NAME_HISTORY. StartHistoryMergeAgentSQL2005 later
        /// starts the job by exactly that name.
        /// </summary>
        private void CreateHistorySubscription()
        {
            try
            {
                if (!ConnectWithDMO() || !ConnectRemoteWithDMO())
                {
                    SendErrorMessage("Unable to create history subscription. Could not connect to Server.");
                    return;
                }

                MergeSubscription mSub = new MergeSubscription();
                mSub.Description = SUBSCRIPTION_DESCRIPTION_HISTORY;
                // The subscription database name is resolved on the local server and the
                // publication database name on the remote one; either may come back with a
                // trailing space.
                mSub.SubscriptionDB = VerifyPublicationDatabase(SECUREPERFECTHISTORY, m_sqlServer);
                mSub.Subscriber = m_cDatabase.InstanceName;
                mSub.MergeSchedule.FrequencyType = SQLDMO_FREQUENCY_TYPE.SQLDMOFreq_Daily;
                mSub.MergeSchedule.FrequencyInterval = EVERY_ONE_DAY;
                mSub.MergeSchedule.FrequencySubDay = SQLDMO_FREQSUB_TYPE.SQLDMOFreqSub_Minute;
                mSub.MergeSchedule.FrequencySubDayInterval = EVERY_THIRTY_MINUTES;

                MergePublication mPub = m_sqlRemoteServer.Replication.ReplicationDatabases.Item(VerifyPublicationDatabase(GE_SECUREPERFECTHISTORY, m_sqlRemoteServer))
                    .MergePublications.Item(PUBLICATION_NAME_HISTORY) as MergePublication;
                mPub.Description = PUBLICATION_NAME_HISTORY;
                mPub.MergeSubscriptions.Add(mSub);


                foreach (MergeSubscription subscription in mPub.MergeSubscriptions)
                {
                    if (subscription.Subscriber.Equals(SqlServer.Name))
                    {
                        ChangeJobName(subscription.MergeJobID, PUBLICATION_NAME_HISTORY);
                    }
                }
                if (m_bAlert)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                if (m_bAlert)
                {
                    m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                    SendErrorMessage("Unable to create History subscription. ");
                }
                else
                {
                    m_cUtility.WriteFile("Error: CreateHistorySubscription() " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns the name under which strDatabase exists among the server's replication
        /// databases: the exact name, or the name plus one trailing space when the exact lookup
        /// throws. With "Hist" absent and "Hist " present, the result is "Hist ". If neither
        /// exists, the second lookup throws to the caller. A failed connection is only reported
        /// through SendErrorMessage, and the lookup still runs on the given server object.
        /// </summary>
        private string VerifyPublicationDatabase(string strDatabase, SQLServer server)
        {
            try
            {
                if ((m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT) ||
                    (m_cDatabase.ReplicationOption == clsDatabase.replication.CONVERT_SERVER))
                {
                    if (!ConnectWithDMO() || !ConnectRemoteWithDMO())
                    {
                        SendErrorMessage("Unable to verify database. Could not connect to Server.");
                    }
                }
                else
                {
                    if (!ConnectWithDMO())
                    {
                        SendErrorMessage("Unable to verify database. Could not connect to Server.");
                    }

                }
                server.Replication.ReplicationDatabases.Item(strDatabase);
                return strDatabase;
            }
            catch (System.Exception)
            {
                server.Replication.ReplicationDatabases.Item(strDatabase + " ");
                return strDatabase + " ";
            }
        }

        /// <summary>
        /// Like VerifyPublicationDatabase, but it looks in server.Databases with owner dbo, and
        /// only the CLIENT option opens both connections. Callers use the returned spelling in
        /// their own lookups, so a database stored as "Name " is found when "Name" is passed in.
        /// </summary>
        private string VerifyDatabase(string strDatabase, SQLServer server)
        {
            try
            {
                if (m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT)
                {
                    if (!ConnectWithDMO() || !ConnectRemoteWithDMO())
                    {
                        SendErrorMessage("Unable to verify database. Could not connect to Server.");
                    }
                }
                else
                {
                    if (!ConnectWithDMO())
                    {
                        SendErrorMessage("Unable to verify database. Could not connect to Server.");
                    }
                }
                server.Databases.Item(strDatabase, "dbo");
                return strDatabase;
            }
            catch (System.Exception)
            {
                server.Databases.Item(strDatabase + " ", "dbo");
                return strDatabase + " ";
            }
        }

        /// <summary>
        /// Replaces the local instance's registration with the remote publisher and pushes a new
        /// merge subscription from the remote PUBLICATION_NAME into the local SECUREPERFECT
        /// database. The merge runs every nSubDayInterval minutes: 5 from
        /// CreateRegionalSubscription, or the region's SPReplicationSchedule during a rebuild.
        /// Returns false on a connection failure or when the second block throws; a failure inside
        /// CreateSubscriber is only logged.
        /// </summary>
        private bool CreateSubscription(int nSubDayInterval)
        {
            bool bResponse = true;
            RegisteredSubscriber subscriber;
            try
            {
                if (!ConnectWithDMO() || !ConnectRemoteWithDMO())
                {
                    SendErrorMessage("Unable to create Subscriber or Subscription. Could not connect to Server.");
                    return false;
                }

                // Item throws when the instance is not registered, and the catch turns that into
                // the create path. An existing registration is removed so that CreateSubscriber
                // can register it again with the current credentials.
                subscriber = m_sqlRemoteServer.Replication.Publisher.RegisteredSubscribers.Item(m_cDatabase.InstanceName);
                m_cUtility.WriteFile("The subscriber already exists, we will not attempt to create a subscription and subscriber");
                subscriber.Remove();
            }
            catch (System.Exception)
            {
                m_cUtility.WriteFile("The subscriber does not exist, we will attempt to create a subscription and subscriber");
            }

            try
            {
                // creating new subscriber
                CreateSubscriber();

                MergeSubscription newSub = new MergeSubscription();
                newSub.Description = SUBSCRIPTION_DESCRIPTION;
                newSub.SubscriptionDB = VerifyDatabase(SECUREPERFECT, m_sqlServer);
                newSub.Subscriber = m_cDatabase.InstanceName;
                newSub.MergeSchedule.FrequencyType = SQLDMO_FREQUENCY_TYPE.SQLDMOFreq_Daily;
                newSub.MergeSchedule.FrequencyInterval = EVERY_ONE_DAY;
                newSub.MergeSchedule.FrequencySubDay = SQLDMO_FREQSUB_TYPE.SQLDMOFreqSub_Minute;
                newSub.MergeSchedule.FrequencySubDayInterval = nSubDayInterval;

                // The database name is resolved on the local server and then used to find the
                // publication on the remote server, so both servers must store it with the same
                // spelling.
                MergePublication mPub = m_sqlRemoteServer.Replication.ReplicationDatabases.Item(VerifyDatabase(SECUREPERFECT, m_sqlServer)).MergePublications.Item(PUBLICATION_NAME) as MergePublication;
                mPub.Description = PUBLICATION_NAME;

                mPub.MergeSubscriptions.Add(newSub);

                // Only the subscription whose Subscriber equals the local server name is
                // processed. Its merge job ID is kept, and ChangeJobName renames the job to
                // InstanceName + "-" + PUBLICATION_NAME, the name StartMergeAgentSQL2005 starts.
                // AddJobTask then adds the mutex lock and unlock steps.
                foreach (MergeSubscription subscription in mPub.MergeSubscriptions)
                {
                    if (subscription.Subscriber.Equals(SqlServer.Name))
                    {
                        m_strMergeJobId = subscription.MergeJobID;
                        ChangeJobName(subscription.MergeJobID, PUBLICATION_NAME);
                        AddJobTask(subscription.MergeJobID);
                    }
                }

            }
            catch (System.Exception e)
            {
                m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                bResponse = false;
            }
            return bResponse;
        }

        /// <summary>
        /// Runs as the AGENT step of the global, regional and recreate sequences; bSQLServer05
        /// chooses the version-specific starter.
        /// </summary>
        private void StartSnapShotAgent()
        {
            if (m_cDatabase.bSQLServer05)
            {
                StartSnapShotAgentSQL2005();
            }
            else
            {
                StartSnapShotAgentSQL2000();
            }
        }

        /// <summary>
        /// bSQLServer05 chooses the starter. The 2005 starter below starts an existing job by name
        /// through T-SQL.
        /// </summary>
        private void StartMergeAgent()
        {
            if (m_cDatabase.bSQLServer05)
            {
                StartMergeAgentSQL2005();
            }
            else
            {
                StartMergeAgentSQL2000();
            }
        }

        /// <summary>
        /// Starts the merge job named InstanceName + "-" + PUBLICATION_NAME after rescheduling the
        /// snapshot job to run once immediately. A connection failure is only logged, and execution
        /// continues with whatever connections exist. The first VerifyPublicationDatabase call is
        /// wrapped only to log a missing database; the second, outside that try, throws to the
        /// outer catch in the same case. Errors are reported only when termination has not been
        /// requested.
        /// </summary>
        private void StartMergeAgentSQL2005()
        {
            string strStartMsg;
            try
            {
                if (!ConnectWithDMO() || !ConnectRemoteWithDMO())
                {
                    m_cUtility.WriteFile("StartMergeAgent(): Either unable to connect to local or unable to connect to remote server.");
                }

                SQLServer tmpSqlServer = m_sqlRemoteServer;

                // On the global server the merge job is started through the local connection. On a
                // regional server, and in the conversion's rebuild, where the region has become the
                // local server, it is started on the remote one.
                if (m_cDatabase.ReplicationOption == clsDatabase.replication.SERVER)
                {
                    tmpSqlServer = SqlServer;
                }

                try
                {
                    VerifyPublicationDatabase(SECUREPERFECT, m_sqlServer);
                }
                catch (System.Exception)
                {
                    m_cUtility.WriteFile("Unable to verify publication database " + SqlServer.Name);
                }

                // The snapshot job is found by the prefix "<instance>-<database>-<publication>",
                // using the database spelling returned by the verification.
                this.AlterSnapShotJobSchedule(m_cDatabase.InstanceName + "-" + VerifyPublicationDatabase(SECUREPERFECT, m_sqlServer) + "-" + PUBLICATION_NAME);

                // The output message of sp_start_job is captured but not inspected; an error from
                // the call arrives as an exception.
                tmpSqlServer.ExecuteWithResultsAndMessages("exec msdb.dbo.sp_start_job @job_name = N'"
                    + EscapeSqlString(m_cDatabase.InstanceName + "-" + PUBLICATION_NAME) + "'", SQLDMO_EXEC_TYPE.SQLDMOExec_Default, out strStartMsg);
                
                if (m_bAlert)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                if (!m_bTerminateThreads)
                {
                    m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                    SendErrorMessage("Unable to Start Merge Agent.");
                }
            }
        }

        /// <summary>
        /// Makes every local snapshot job whose name starts with strJobName and whose category is
        /// REPL_SNAPSHOT run once, starting now. Dates and times are packed as decimal integers:
        /// the date is year*10000 + month*100 + day, and for 14:05:09 the time is 14*10000 + 5*100
        /// + 9 = 140509.
        /// </summary>
        private void AlterSnapShotJobSchedule(string strJobName)
        {
            // Need to alter the schedule of the SQL JOB - should only operate once
            try
            {
                DateTime dt = DateTime.Now;
                int date = dt.Year * 10000 + dt.Month * 100 + dt.Day;
                int time = dt.Hour * 10000 + dt.Minute * 100 + dt.Second;
                JobSchedule js = null;
                // Only the first 62 characters are used as the prefix, so a longer name matches
                // any job whose name begins with those 62 characters.
                strJobName = strJobName.Length > 62 ? strJobName.Substring(0, 62) : strJobName;

                // Jobs are read from m_sqlServer without connecting first, so the caller must
                // already be connected. A matching job that lacks the JOB_SCHEDULE_ITEM schedule
                // throws out of the loop, so later matching jobs are left unchanged.
                foreach (Job j in this.m_sqlServer.JobServer.Jobs)
                {
                    if (j.Name.StartsWith(strJobName) && j.Category.Equals(REPL_SNAPSHOT))
                    {
                        js = j.JobSchedules.Item(JOB_SCHEDULE_ITEM);
                        js.Schedule.FrequencyType = SQLDMO_FREQUENCY_TYPE.SQLDMOFreq_OneTime;
                        js.Schedule.ActiveStartDate = date;
                        js.Schedule.ActiveStartTimeOfDay = time;
                        js.Schedule.DoAlter();
                    }
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: unable to set the SnapShot agent schedule " + e.Message);
            }
        }

        /// <summary>
        /// Copies the Alias and ManualAlias counters. Both are read as integers from the first row
        /// of the remote ParameterTable and written into every row of the local ParameterTable.
        /// When the remote table has no rows, both values stay 0 and 0 is written. Errors go to the
        /// console rather than to the log file.
        /// </summary>
        private void VerifyAliasing()
        {
            SqlConnection cn = null;
            try
            {
                int serialnumber = 0;
                int manualserialnumber = 0;
                cn = new SqlConnection(this.m_cDatabase.RemoteConnectString);
                SqlCommand cmd = new SqlCommand("SELECT TOP 1 CAST(Alias AS int), CAST(ManualAlias AS int) FROM SecurePerfect..ParameterTable", cn);
                cmd.CommandTimeout = 30;
                cn.Open();
                SqlDataReader reader = null;
                try
                {
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        serialnumber = reader.GetInt32(0);
                        manualserialnumber = reader.GetInt32(1);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return;
                }
                finally
                {
                    reader.Close();
                    cn.Close();
                }

                cn = new SqlConnection(this.m_cDatabase.ConnectString);
                // Copies the Alias and ManualAlias counters from the remote SecurePerfect database
                // to the local one. If the read fails, the local counters are kept.
                cmd = new SqlCommand("UPDATE SecurePerfect..ParameterTable SET Alias = " + serialnumber + ", ManualAlias = " + manualserialnumber, cn);
                cmd.CommandTimeout = 30;
                cn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                cn.Close();
            }
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted T-SQL literal: "a'b"
        /// becomes "a''b". A null input returns null, which string concatenation then treats as
        /// empty.
        /// </summary>
        private string EscapeSqlString(string strValue)
        {
            return strValue == null ? null : strValue.Replace("'", "''");
        }

        /// <summary>
        /// Creates usp_&lt;region&gt;_Mutex in the remote server's SECUREPERFECT database. The
        /// procedure locks or unlocks through usp_MutexLock and usp_MutexUNLock on the instance in
        /// m_cDatabase.InstanceName, reached with OPENDATASOURCE using the local credentials
        /// written into its text. Returns the procedure name, or null on any failure, which
        /// AddJobTask treats as "add no steps". Any existing procedure with that name is dropped
        /// first, so repeated calls replace it.
        /// </summary>
        private string AddMutexStored()
        {
            string strStoredName = null;
            string strRegionName = null;
            SqlConnection cn = null;

            try
            {
                // Dashes in the region name become underscores, so a region named North-East
                // yields usp_North_East_Mutex.
                strRegionName = CheckDashes(RegionName);
                strStoredName = "usp_" + strRegionName + "_Mutex";
                string strDrop;
                string strCreate;
                // Instance, user and password are quote-doubled because they are placed inside the
                // quoted OPENDATASOURCE connection string in the procedure text.
                string strInstance = EscapeSqlString(m_cDatabase.InstanceName);
                string strUser = EscapeSqlString(m_cDatabase.UserName);
                string strPassword = EscapeSqlString(m_cDatabase.Password);

                strDrop = "if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[" + strStoredName + "]') and OBJECTPROPERTY(id, N'IsProcedure') = 1) drop procedure [dbo].["
                    + "usp_" + strRegionName + "_Mutex] ";

                // With @Lock = 1, the procedure tries the lock up to five times, waiting 15
                // seconds after each miss. If all five fail, it forces an unlock, waits 5 seconds,
                // tries once more, and raises a logged severity-11 error if that also fails. The
                // worst case is about 5 × 15 + 5 = 80 seconds of waiting. @Lock = 0 only unlocks,
                // and any other value does nothing.
                strCreate = "CREATE PROCEDURE [dbo].[" + strStoredName + "] \n"
                    + "(@Lock int) WITH ENCRYPTION AS \n"
                    + "DECLARE @MutexState int \n"
                    + "DECLARE @Count int, @Success int \n"
                    + " SET @Count = 0 \n"
                    + " SET @Success = 0 \n"
                    + " IF (@Lock = 1) \n"
                    + "   BEGIN  \n "
                    + "\tWHILE (@Count < 5) \n "
                    + "\t  BEGIN \n "
                    + "\t\tSET @Count = @Count + 1 \n "
                    + "\t\tEXEC OPENDATASOURCE('SQLOLEDB', 'Data Source=" + strInstance + ";uid=" + strUser
                    + ";pwd=" + strPassword + ";') \n "
                    + "\t\t.SecurePerfect.dbo.usp_MutexLock @MutexState OUTPUT \n "
                    + "\t\tIF (@MutexState = 1) \n "
                    + "\t\t  BEGIN \n "
                    + "\t\t\tSET @Success = 1 \n "
                    + "\t\t\tBREAK END \n "
                    + "\t\tWAITFOR DELAY '00:00:15' \n "
                    + "\t\tCONTINUE \n "
                    + "\t  END \n "
                    + "\tIF (@Success = 0) \n "
                    + "\t  BEGIN \n "
                    + "\t\tEXEC OPENDATASOURCE('SQLOLEDB', 'Data Source=" + strInstance + ";uid=" + strUser
                    + ";pwd=" + strPassword + ";') \n "
                    + "\t\t.SecurePerfect.dbo.usp_MutexUNLock  \n "
                    + "\t\tWAITFOR DELAY '00:00:05' \n "
                    + "\t\tEXEC OPENDATASOURCE('SQLOLEDB', 'Data Source=" + strInstance + ";uid=" + strUser
                    + ";pwd=" + strPassword + ";') \n "
                    + " \t\t.SecurePerfect.dbo.usp_MutexLock @MutexState OUTPUT \n "
                    + "\t\tIF (@MutexState = 1) \n "
                    + "\t\t  BEGIN \n "
                    + "\t\t\tSET @Success = 1 \n "
                    + "\t\t  END \n "
                    + "\t\tELSE \n "
                    + "\t\t\tRAISERROR ('The mutex lock for the " + strInstance + " instance has failed',11,1) WITH LOG \n "
                    + "\t  END \n"
                    + "   END \n"
                    + " ELSE IF (@Lock = 0) \n"
                    + "   BEGIN \n "
                    + "\t\tEXEC OPENDATASOURCE('SQLOLEDB', 'Data Source=" + strInstance + ";uid=" + strUser
                    + ";pwd=" + strPassword + ";') \n "
                    + "\t\t.SecurePerfect.dbo.usp_MutexUNLock \n"
                    + "   END";

                // The procedure is created through the remote connection in SECUREPERFECT, and the
                // connection is returned to master before it is closed.
                cn = new SqlConnection(m_cDatabase.RemoteConnectString);
                cn.Open();
                cn.ChangeDatabase(SECUREPERFECT);

                ExecuteQuery(strDrop, ref cn);
                ExecuteQuery(strCreate, ref cn);
                cn.ChangeDatabase("master");
            }
            catch (SqlException e)
            {
                m_cUtility.WriteFile("Error: Unable to add mutex stored for region. " + e.Message);
                strStoredName = null;
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Unable to add mutex stored for region. " + e.Message);
                strStoredName = null;
            }
            finally
            {
                cn.Close();
            }
            return strStoredName;
        }

        /// <summary>
        /// Adds mutex steps to the merge job strJobID on the remote job server. A lock step is
        /// inserted at ID 2 and an unlock step at ID 4, each running the procedure from
        /// AddMutexStored with 1 or 0. The job's start time is then set from the number of rows in
        /// Region. Nothing is added when the procedure could not be created.
        /// </summary>
        private void AddJobTask(string strJobID)
        {
            Job job = null;
            JobStepClass jsLock = null;
            JobStepClass jsUnlock = null;
            string strStored = null;

            try
            {
                if ((strStored = AddMutexStored()) != null)
                {
                    jsLock = new JobStepClass();
                    jsLock.StepID = 2;
                    jsLock.Name = "Check Database Mutex - Lock";
                    jsLock.OnSuccessAction = SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_GotoNextStep;
                    jsLock.Command = "EXEC SecurePerfect.." + strStored + " 1 -- lock";
                    jsLock.RetryAttempts = 0;

                    jsUnlock = new JobStepClass();
                    jsUnlock.StepID = 4;
                    jsUnlock.Name = "Check Database Mutex - Unlock";
                    jsUnlock.OnSuccessAction = SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_QuitWithSuccess;
                    jsUnlock.OnFailAction = SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_GotoNextStep;
                    jsUnlock.Command = "EXEC SecurePerfect.." + strStored + " 0 -- unlock";
                    jsUnlock.RetryAttempts = 0;

                    job = m_sqlRemoteServer.JobServer.GetJobByID(strJobID, true);

                    // Both steps are added in one BeginAlter/DoAlter batch. Steps 2, 3 and 5
                    // referenced below use the numbering that results from this insert.
                    job.BeginAlter();
                    job.JobSteps.Add(jsLock);
                    job.JobSteps.Add(jsUnlock);
                    job.DoAlter();

                    // After the insert, step 3 continues to the next step on success, which leads
                    // into the unlock at step 4. The unlock quits with success, or continues to
                    // step 5 if it fails.
                    JobStep js = job.JobSteps.ItemByID(3);
                    js.BeginAlter();
                    js.OnSuccessAction = SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_GotoNextStep;
                    js.DoAlter();

                    // A failed lock at step 2 jumps to step 5, bypassing step 3 and the unlock.
                    JobStep jsJobStepTwo = job.JobSteps.ItemByID(2);
                    jsJobStepTwo.BeginAlter();
                    jsJobStepTwo.OnFailStep = 5;
                    jsJobStepTwo.OnFailAction = SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_GotoStep;
                    jsJobStepTwo.DoAlter();

                    SqlConnection cn = new SqlConnection(m_cDatabase.RemoteConnectString);
                    int nRegionCnt = 0;
                    try
                    {
                        cn.Open();
                        cn.ChangeDatabase(SECUREPERFECT);
                        // The region count is read from the remote SECUREPERFECT database; if the
                        // query fails, it stays 0.
                        nRegionCnt = System.Convert.ToInt32(ReturnExecuteQuery("SELECT count(*) AS cnt FROM Region", ref cn));
                    }
                    catch (System.Exception e)
                    {
                        m_cUtility.WriteFile("Error: Unable to add replication job steps. " + e.Message);
                    }
                    finally
                    {
                        if (cn.State == ConnectionState.Open)
                        {
                            cn.ChangeDatabase("master");
                        }
                        cn.Close();
                    }

                    JobSchedule jobSchedule = job.JobSchedules.Item(JOB_SCHEDULE_ITEM);

                    Schedule schedule = jobSchedule.Schedule;
                    DateTime dt = DateTime.Now;
                    int date = dt.Year * 10000 + dt.Month * 100 + dt.Day;
                    // The start time is in hhmmss form, so each region adds one minute: 3 regions
                    // give 300, meaning 00:03:00, and 0 regions give midnight. The start date is
                    // today in yyyymmdd form.
                    int time = nRegionCnt * 100;
                    schedule.ActiveStartDate = date;
                    schedule.ActiveStartTimeOfDay = time;
                    schedule.DoAlter();
                }
                else
                {
                    m_cUtility.WriteFile("Error attempting to add jobs, unable to find mutex stored.");
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Unable to add replication job steps. " + e.Message);
            }
        }

        /// <summary>
        /// Creates the local agent profile AGENT_PROFILE as the default for its agent type, then
        /// sets six download and upload batch parameters of that profile to 300 each. ThreadAlert
        /// is raised in finally, so the global sequence moves on to ARTICLES whether or not the
        /// profile was created.
        /// </summary>
        private void CreateAgentProfile()
        {
            SqlConnection cn = new SqlConnection(m_cDatabase.ConnectString);
            try
            {
                SqlCommand cmd = new SqlCommand("sp_add_agent_profile", cn);
                cmd.CommandType = CommandType.StoredProcedure;

                SqlParameter param = cmd.Parameters.Add("@profile_id", SqlDbType.Int, 4);
                param.Direction = ParameterDirection.Output;

                param = cmd.Parameters.Add("@profile_name", SqlDbType.NVarChar, 50);
                param.Value = AGENT_PROFILE;

                param = cmd.Parameters.Add("@agent_type", SqlDbType.NVarChar, 20);
                param.Value = "4";
                
                param = cmd.Parameters.Add("@profile_type", SqlDbType.Int, 4);
                param.Value = 1;

                param = cmd.Parameters.Add("@description", SqlDbType.NVarChar, 100);
                param.Value = "Profile used by Secure Perfect to perform database replication.";

                param = cmd.Parameters.Add("@default", SqlDbType.Int, 4);
                param.Value = 1;

                cn.Open();
                cmd.ExecuteNonQuery();

                // The output parameter is filled only once the call has completed, which
                // ExecuteNonQuery waits for; a reader left open would leave it empty.
                int nProfileId = Convert.ToInt32(cmd.Parameters["@profile_id"].Value);

                cn.Close();
                cn.Open();

                // The profile ID is concatenated into each statement. ExecuteQuery's boolean
                // result is not checked, so one failed parameter change does not stop the rest.
                ExecuteQuery("EXEC sp_change_agent_parameter @profile_id = " + nProfileId + ", @parameter_name = 'downloadgenerationsperbatch', @parameter_value = '300'", ref cn);
                ExecuteQuery("EXEC sp_change_agent_parameter @profile_id = " + nProfileId + ", @parameter_name = 'downloadreadchangesperbatch', @parameter_value = '300'", ref cn);
                ExecuteQuery("EXEC sp_change_agent_parameter @profile_id = " + nProfileId + ", @parameter_name = 'downloadwritechangesperbatch', @parameter_value = '300'", ref cn);
                ExecuteQuery("EXEC sp_change_agent_parameter @profile_id = " + nProfileId + ", @parameter_name = 'uploadgenerationsperbatch', @parameter_value = '300'", ref cn);
                ExecuteQuery("EXEC sp_change_agent_parameter @profile_id = " + nProfileId + ", @parameter_name = 'uploadreadchangesperbatch', @parameter_value = '300'", ref cn);
                ExecuteQuery("EXEC sp_change_agent_parameter @profile_id = " + nProfileId + ", @parameter_name = 'uploadwritechangesperbatch', @parameter_value = '300'", ref cn);

            }
            catch (SqlException e)
            {
                m_cUtility.WriteFile("Error: Unable to create agent profile. " + e.Message);
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Unable to create agent profile. " + e.Message);
            }
            finally
            {
                cn.Close();
                ThreadAlert(this, new EventArgs());
            }
        }

        /// <summary>
        /// Renames job strJobID on the remote job server to InstanceName + "-" +
        /// strPublicationName, for example HOST\SPSQL-SPPublication. SQL Server Agent job names are
        /// unique, so any job already holding that name is removed first; Item throws when there is
        /// none. Both job lists are refreshed so the lookup by ID sees the server's current state.
        /// All errors are only logged.
        /// </summary>
        private void ChangeJobName(string strJobID, string strPublicationName)
        {
            Job job = null;
            try
            {
                try
                {
                    job = m_sqlRemoteServer.JobServer.Jobs.Item(m_cDatabase.InstanceName + "-" + strPublicationName);
                    job.Remove();
                }
                catch (System.Exception)
                {
                    m_cUtility.WriteFile("Job " + m_cDatabase.InstanceName + "-" + strPublicationName + " does not exist.");
                }
                m_sqlRemoteServer.JobServer.Refresh();
                m_sqlRemoteServer.JobServer.Jobs.Refresh(true);
                job = m_sqlRemoteServer.JobServer.GetJobByID(strJobID, true);
                job.BeginAlter();
                job.Name = m_cDatabase.InstanceName + "-" + strPublicationName;
                job.DoAlter();
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Unable to alter merge replication job name. " + e.Message);
            }
        }

        #endregion
        #region DMO Event Handler Functions
        /// <summary>
        /// Reports a failure for the current step. It marks the sequence ended, logs the message,
        /// restores the regional passwords if a synchronize left them switched, and raises
        /// MessageAlert with ErrorStatus set. Workers call this instead of raising ThreadAlert, so
        /// it also ends the chain. With no MessageAlert subscriber, the raise throws and only the
        /// log records the failure.
        /// </summary>
        private void SendErrorMessage(string strMessage)
        {
            try
            {
                clsMessageEventArgs args = new clsMessageEventArgs();
                args.ErrorStatus = true;
                args.ErrorMessage = strMessage;
                m_bThreadEnded = true;
                m_cUtility.WriteFile(strMessage);
                if (m_RegionalPswdChanged == enumRegionalPasswordState.SET)
                {
                    ResetRegionalPasswordToOriginal();
                }
                MessageAlert(this, args);
            }
            catch (System.Exception)
            {
                m_cUtility.WriteFile("Error: unable to send MessageAlert for " + strMessage);
            }
        }

        /// <summary>
        /// Progress callback in the SQLINITXLib signature. It shows strMessage, moves the bar to
        /// nPercent and pumps messages, then answers CANCEL once termination has been requested and
        /// SUCCESS otherwise.
        /// </summary>
        private SQLINITXLib.STATUS_RETURN_CODE SnapShotAgentStatus(string strMessage, int nPercent)
        {
            SQLINITXLib.STATUS_RETURN_CODE eStatus = SQLINITXLib.STATUS_RETURN_CODE.SUCCESS;
            m_lblProcessing.Text = strMessage;
            if (m_bTerminateThreads)
            {
                eStatus = SQLINITXLib.STATUS_RETURN_CODE.CANCEL;
            }
            m_pbDatabase.Value = nPercent;
            m_pbDatabase.Refresh();
            m_pbDatabase.PerformStep();
            System.Windows.Forms.Application.DoEvents();
            return eStatus;
        }

        /// <summary>
        /// The same callback for SQLMERGXLib, returning that library's status type.
        /// </summary>
        private SQLMERGXLib.STATUS_RETURN_CODE MergeAgentStatus(string strMessage, int nPercent)
        {
            SQLMERGXLib.STATUS_RETURN_CODE eStatus = SQLMERGXLib.STATUS_RETURN_CODE.SUCCESS;
            m_lblProcessing.Text = strMessage;
            if (m_bTerminateThreads)
            {
                eStatus = SQLMERGXLib.STATUS_RETURN_CODE.CANCEL;
            }
            m_pbDatabase.Value = nPercent;
            m_pbDatabase.Refresh();
            m_pbDatabase.PerformStep();
            System.Windows.Forms.Application.DoEvents();
            return eStatus;
        }

        /// <summary>
        /// Sets the history publication name from the server part of InstanceName: HOST\SPSQL gives
        /// SPHistoryPublication_HOST. InstanceName must contain a backslash; without one, IndexOf
        /// returns -1 and Remove throws ArgumentOutOfRangeException.
        /// </summary>
        private void SetHistoryPublicationName()
        {
            PUBLICATION_NAME_HISTORY = "SPHistoryPublication_" + m_cDatabase.InstanceName.Remove(m_cDatabase.InstanceName.IndexOf("\\"), m_cDatabase.InstanceName.Length - m_cDatabase.InstanceName.IndexOf("\\"));
        }

        /// <summary>
        /// Runs one global step per ThreadAlert: the old m_nThreadIndex picks the step and the
        /// increment prepares the next. Each case starts a worker that raises ThreadAlert on
        /// success, so this handler re-enters on that worker's thread. A termination request stops
        /// the chain before a new worker starts, and an index past SEND_COMPLETION_MESSAGE only
        /// writes a log line.
        /// </summary>
        private void OnGlobalThreadIndexChange(object sender, EventArgs args)
        {
            if (m_bTerminateThreads)
            {
                m_bThreadEnded = true;
                return;
            }
            try
            {
                switch ((enumGlobalThread)m_nThreadIndex++)
                {
                    case enumGlobalThread.DISTRIBUTOR:
                        m_pbDatabase.Value = 5;
                        m_lblProcessing.Text = "Creating Distributor...";
                        m_Thread = new Thread(new ThreadStart(CreateDistributor));
                        m_Thread.Name = "Create Distributor Thread";
                        m_Thread.Start();
                        break;
                    case enumGlobalThread.PUBLISHER:
                        m_lblProcessing.Text = "Creating Publisher...";
                        m_pbDatabase.Value = 5;
                        m_Thread = new Thread(new ThreadStart(CreatePublisher));
                        m_Thread.Name = "Create Publisher Thread";
                        m_Thread.Start();
                        break;
                    case enumGlobalThread.AGENT_PROFILE:
                        m_lblProcessing.Text = "Creating Agent Profile...";
                        m_pbDatabase.Value = 10;
                        m_Thread = new Thread(new ThreadStart(CreateAgentProfile));
                        m_Thread.Name = "Create Agent Profile Thread";
                        m_Thread.Start();
                        break;
                    case enumGlobalThread.ARTICLES:
                        m_lblProcessing.Text = "Creating Publication/Articles...";
                        m_pbDatabase.Value = 15;
                        m_Thread = new Thread(new ThreadStart(CreatePublicationArticles));
                        m_Thread.Name = "Create Publication Articles Thread";
                        m_Thread.Start();
                        break;
                    case enumGlobalThread.AGENT:
                        m_lblProcessing.Text = "Starting SnapShot Agent...";
                        m_pbDatabase.Value = 95;
                        m_Thread = new Thread(new ThreadStart(StartSnapShotAgent));
                        m_Thread.Name = "Start Snapshot Agent Thread";
                        m_Thread.Start();
                        break;
                    // First step (index 0): clears the ended flag, shows the bar and sets its
                    // range to 0–300, the scale for the fixed values the later cases assign.
                    case enumGlobalThread.GE_HISTORY_TABLES:
                        m_bThreadEnded = false;
                        m_pbDatabase.Minimum = 0;
                        m_pbDatabase.Maximum = 300;
                        m_pbDatabase.Visible = true;
                        m_lblProcessing.Visible = true;
                        m_pbDatabase.Value = 1;
                        m_lblProcessing.Text = "Adding Global Edition Secure Perfect History ...";
                        m_Thread = new Thread(new ThreadStart(CreateGlobalEditionHistoryTables));
                        m_Thread.Name = "Create Global History Thread";
                        m_Thread.Start();
                        break;
                    case enumGlobalThread.DEFAULT_REGION_ID:
                        m_lblProcessing.Text = "Updating Region ID...";
                        m_pbDatabase.Value = 50;
                        // UpdateRegionInformation runs synchronously on the calling thread before
                        // SetDefaultRegion's worker starts.
                        UpdateRegionInformation();
                        m_Thread = new Thread(new ThreadStart(SetDefaultRegion));
                        m_Thread.Name = "Set Default Region Thread";
                        m_Thread.Start();
                        break;
                    case enumGlobalThread.SEND_COMPLETION_MESSAGE:
                        m_bThreadEnded = true;
                        // MessageAlert with default arguments signals success. m_bThreadEnded is
                        // set first so that TerminateAllThreads can return.
                        MessageAlert(this, new clsMessageEventArgs());
                        break;
                    default:
                        m_cUtility.WriteFile("Thread index out of range.");
                        break;
                }
                m_pbDatabase.Refresh();
                System.Windows.Forms.Application.DoEvents();
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Exception caught trying to start DMO thread " + e.Message);
            }
        }

        /// <summary>
        /// Same dispatch pattern for the regional steps. Two cases also do work on the calling
        /// thread before starting their worker: DEFAULT_REGION_ID runs VerifyAliasing, and
        /// HISTORY_ARTICLES sets PUBLICATION_NAME_HISTORY. Regional workers are started without
        /// thread names.
        /// </summary>
        private void OnRegionalThreadIndexChange(object sender, EventArgs args)
        {
            if (m_bTerminateThreads)
            {
                m_bThreadEnded = true;
                return;
            }
            try
            {
                switch ((enumRegionalThread)m_nThreadIndex++)
                {
                    case enumRegionalThread.AGENT:
                        m_bThreadEnded = false;
                        m_pbDatabase.Minimum = 0;
                        m_pbDatabase.Maximum = 100;
                        m_pbDatabase.Visible = true;
                        m_lblProcessing.Visible = true;
                        m_pbDatabase.Value = 1;
                        m_Thread = new Thread(new ThreadStart(StartSnapShotAgent));
                        m_Thread.Start();
                        break;
                    case enumRegionalThread.SUBSCRIPTION:
                        m_pbDatabase.Value = 100;
                        m_lblProcessing.Text = "Creating Subscription...";
                        m_Thread = new Thread(new ThreadStart(CreateRegionalSubscription));
                        m_Thread.Start();
                        break;
                    case enumRegionalThread.MERGE_AGENT:
                        m_lblProcessing.Text = "Starting Merge Agent...";
                        m_pbDatabase.Value = 100;
                        m_Thread = new Thread(new ThreadStart(StartMergeAgent));
                        m_Thread.Start();
                        break;
                    case enumRegionalThread.DEFAULT_REGION_ID:
                        m_lblProcessing.Text = "Updating Region ID...";
                        m_pbDatabase.Value = 10;
                        VerifyAliasing();
                        m_Thread = new Thread(new ThreadStart(SetDefaultRegion));
                        m_Thread.Start();
                        break;
                    case enumRegionalThread.HISTORY_ARTICLES:
                        // Must run before the history workers, because the publication,
                        // subscription, job names and agent starters all read this value.
                        SetHistoryPublicationName();
                        m_lblProcessing.Text = "Creating History Publication/Articles...";
                        m_pbDatabase.Value = 33;
                        m_Thread = new Thread(new ThreadStart(CreateHistoryPublication));
                        m_Thread.Start();
                        break;
                    case enumRegionalThread.HISTORY_SUBSCRIPTION:
                        m_lblProcessing.Text = "Creating History Subscription...";
                        m_pbDatabase.Value = 66;
                        m_Thread = new Thread(new ThreadStart(CreateHistorySubscription));
                        m_Thread.Start();
                        break;
                    case enumRegionalThread.HISTORY_AGENT:
                        m_lblProcessing.Text = "Starting History SnapShot Agent...";
                        m_pbDatabase.Value = 100;
                        m_Thread = new Thread(new ThreadStart(StartHistorySnapShotAgent));
                        m_Thread.Start();
                        break;
                    case enumRegionalThread.HISTORY_MERGE_AGENT:
                        m_lblProcessing.Text = "Starting History Distribution Agent...";
                        m_pbDatabase.Value = 100;
                        m_Thread = new Thread(new ThreadStart(StartHistoryMergeAgent));
                        m_Thread.Start();
                        break;
                    case enumRegionalThread.SEND_COMPLETION_MESSAGE:
                        m_pbDatabase.Value = 100;
                        m_bThreadEnded = true;
                        MessageAlert(this, new clsMessageEventArgs());
                        break;
                    default:
                        m_cUtility.WriteFile("Thread index out of range.");
                        break;
                }
                m_pbDatabase.Refresh();
                System.Windows.Forms.Application.DoEvents();
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Exception caught trying to start DMO thread " + e.Message);
            }
        }

        /// <summary>
        /// Two steps: refresh the region information and start SetDefaultRegion, then report
        /// completion. SetDefaultRegion raises ThreadAlert only when m_bAlert is true, which holds
        /// unless a recreate or synchronize has cleared it on this instance.
        /// </summary>
        private void OnDefaultThreadIndexChange(object sender, EventArgs args)
        {
            if (m_bTerminateThreads)
            {
                m_bThreadEnded = true;
                return;
            }
            try
            {
                switch ((enumDefaultThread)m_nThreadIndex++)
                {
                    case enumDefaultThread.DEFAULT_REGION_ID:
                        m_bThreadEnded = false;
                        m_pbDatabase.Minimum = 0;
                        m_pbDatabase.Maximum = 100;
                        m_pbDatabase.Visible = true;
                        m_lblProcessing.Visible = true;
                        m_pbDatabase.Value = 1;
                        m_lblProcessing.Text = "Updating Region Id Information ...";
                        UpdateRegionInformation();
                        m_Thread = new Thread(new ThreadStart(SetDefaultRegion));
                        m_Thread.Start();
                        break;
                    case enumDefaultThread.SEND_COMPLETION_MESSAGE:
                        m_pbDatabase.Value = 100;
                        m_bThreadEnded = true;
                        MessageAlert(this, new clsMessageEventArgs());
                        break;
                    default:
                        m_cUtility.WriteFile("Thread index out of range.");
                        break;
                }
                m_pbDatabase.Refresh();
                System.Windows.Forms.Application.DoEvents();
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Exception caught trying to start DMO thread " + e.Message);
            }
        }

        /// <summary>
        /// Synchronize sequence keyed by plain integers. Step 0 switches passwords and runs the
        /// regional merges; step 1 removes subscribers, publications, the distributor and the
        /// 'index_' indexes. Step 2 resets the counter to 0, unsubscribes this handler and raises
        /// SynchronizeAlert. This is the only sequence that resets m_nThreadIndex and removes its
        /// own handler.
        /// </summary>
        private void OnSynchronize(object sender, EventArgs args)
        {
            if (m_bTerminateThreads)
            {
                m_bThreadEnded = true;
                return;
            }
            try
            {
                switch (m_nThreadIndex++)
                {
                    case 0:
                        m_bThreadEnded = false;
                        m_pbDatabase.Minimum = 0;
                        m_pbDatabase.Maximum = 100;
                        m_pbDatabase.Visible = true;
                        m_lblProcessing.Visible = true;
                        m_pbDatabase.Value = 1;
                        m_lblProcessing.Text = "Synchronizing Regions...";
                        m_Thread = new Thread(new ThreadStart(SynchronizeRegions));
                        m_Thread.Start();
                        break;
                    case 1:
                        m_pbDatabase.Value = 50;
                        m_lblProcessing.Text = "Removing Subscribers, Subscriptions and Articles...";
                        m_Thread = new Thread(new ThreadStart(RemoveAll));
                        m_Thread.Start();
                        break;
                    case 2:
                        m_nThreadIndex = 0;
                        ThreadAlert -= new DMOThreadEvent(OnSynchronize);
                        SynchronizeAlert(this, new clsMessageEventArgs());
                        break;
                    default:
                        m_cUtility.WriteFile("Thread index out of range.");
                        break;
                }
                m_pbDatabase.Refresh();
                System.Windows.Forms.Application.DoEvents();
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Exception caught trying to start DMO thread " + e.Message);
            }
        }

        /// <summary>
        /// Recreate steps: distributor, publisher, articles and snapshot agent on the global
        /// server, then RebuildRegionalSubscriptions for all regions. The last step raises
        /// GlobalMessageAlert before MessageAlert; both need subscribers, because a null event
        /// throws into this handler's catch.
        /// </summary>
        private void OnRecreateGlobalThreadIndexChange(object sender, EventArgs args)
        {
            if (m_bTerminateThreads)
            {
                m_bThreadEnded = true;
                return;
            }
            try
            {
                switch ((enumRecreateGlobalThread)m_nThreadIndex++)
                {
                    case enumRecreateGlobalThread.DISTRIBUTOR:
                        m_lblProcessing.Text = "Re-Creating Distributor...";
                        m_bThreadEnded = false;
                        m_pbDatabase.Minimum = 0;
                        m_pbDatabase.Maximum = 100;
                        m_pbDatabase.Visible = true;
                        m_lblProcessing.Visible = true;
                        m_pbDatabase.Value = 1;
                        m_Thread = new Thread(new ThreadStart(CreateDistributor));
                        m_Thread.Start();
                        break;
                    case enumRecreateGlobalThread.PUBLISHER:
                        m_lblProcessing.Text = "Re-Creating Publisher...";
                        m_pbDatabase.Value = 50;
                        m_Thread = new Thread(new ThreadStart(CreatePublisher));
                        m_Thread.Start();
                        break;
                    case enumRecreateGlobalThread.ARTICLES:
                        m_lblProcessing.Text = "Re-Creating Articles...";
                        m_pbDatabase.Value = 75;
                        m_Thread = new Thread(new ThreadStart(CreatePublicationArticles));
                        m_Thread.Start();
                        break;
                    case enumRecreateGlobalThread.AGENT:
                        m_lblProcessing.Text = "Starting SnapShot Agent...";
                        m_pbDatabase.Value = 100;
                        m_Thread = new Thread(new ThreadStart(StartSnapShotAgent));
                        m_Thread.Start();
                        break;
                    case enumRecreateGlobalThread.SUBSCRIPTION:
                        m_lblProcessing.Text = "Re-Creating Subscriptions...";
                        m_pbDatabase.Value = 100;
                        m_Thread = new Thread(new ThreadStart(RebuildRegionalSubscriptions));
                        m_Thread.Start();
                        break;
                    case enumRecreateGlobalThread.SEND_COMPLETION_MESSAGE:
                        m_bThreadEnded = true;
                        GlobalMessageAlert(this, new clsMessageEventArgs());
                        MessageAlert(this, new clsMessageEventArgs());
                        break;
                    default:
                        m_cUtility.WriteFile("Thread index out of range.");
                        break;
                }
                m_pbDatabase.Refresh();
                System.Windows.Forms.Application.DoEvents();
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Exception caught trying to start DMO thread " + e.Message);
            }
        }

        #endregion
        #region DMO Creation Functions

        /// <summary>
        /// Starts the global sequence once both services pass CheckServiceAccount. The first
        /// ThreadAlert runs on the caller's thread, so the GE_HISTORY_TABLES setup, including the
        /// progress bar changes, happens synchronously here. m_nThreadIndex is not reset, so this
        /// expects a fresh instance.
        /// </summary>
        public void CreateGlobalServer()
        {
            if (!CheckServiceAccount(MSSQL_SERVICE) || !CheckServiceAccount(SQL_AGENT_SERVICE))
            {
                m_cUtility.PrintApplicationError("Error: One or both the service accounts: " + MSSQL_SERVICE + ", " + SQL_AGENT_SERVICE +
                        " are not operating under a\ndomain user account. These accounts must operate under a domain user account to use replication!", MessageBoxButtons.OK);
                return;
            }
            ThreadAlert += new DMOThreadEvent(OnGlobalThreadIndexChange);
            ThreadAlert(this, new EventArgs());
        }

        /// <summary>
        /// Starts the regional sequence at index 1, so its first step is SUBSCRIPTION.
        /// </summary>
        public void CreateRegionalServer()
        {
            if (!CheckServiceAccount(MSSQL_SERVICE) || !CheckServiceAccount(SQL_AGENT_SERVICE))
            {
                m_cUtility.PrintApplicationError("Error: One or both the service accounts: " + MSSQL_SERVICE + ", " + SQL_AGENT_SERVICE +
                        " are not operating under a\ndomain user account. These accounts must operate under a domain user account to use replication!", MessageBoxButtons.OK);
                return;
            }
            m_nThreadIndex = 1;
            ThreadAlert += new DMOThreadEvent(OnRegionalThreadIndexChange);
            ThreadAlert(this, new EventArgs());
        }

        /// <summary>
        /// Starts the default sequence without the service checks that the other entry methods
        /// make.
        /// </summary>
        public void CreateDefaultServer()
        {
            ThreadAlert += new DMOThreadEvent(OnDefaultThreadIndexChange);
            ThreadAlert(this, new EventArgs());
        }

        /// <summary>
        /// Clears m_bAlert before starting so the workers called inside the rebuild step run
        /// silently. The distributor, publisher, articles and rebuild workers raise ThreadAlert
        /// regardless of that flag.
        /// </summary>
        public void RecreateGlobalServer()
        {
            if (!CheckServiceAccount(MSSQL_SERVICE) || !CheckServiceAccount(SQL_AGENT_SERVICE))
            {
                m_cUtility.PrintApplicationError("Error: One or both the service accounts: " + MSSQL_SERVICE + ", " + SQL_AGENT_SERVICE +
                        " are not operating under a\ndomain user account. These accounts must operate under a domain user account to use replication!", MessageBoxButtons.OK);
                return;
            }
            m_bAlert = false;
            ThreadAlert += new DMOThreadEvent(OnRecreateGlobalThreadIndexChange);
            ThreadAlert(this, new EventArgs());
        }

        /// <summary>
        /// Clears m_bAlert so the agent starters called for each region inside SynchronizeRegions
        /// do not advance the chain. SynchronizeRegions and RemoveAll raise ThreadAlert themselves.
        /// </summary>
        public void SynchronizeGlobalRegions()
        {
            if (!CheckServiceAccount(MSSQL_SERVICE) || !CheckServiceAccount(SQL_AGENT_SERVICE))
            {
                m_cUtility.PrintApplicationError("Error: One or both the service accounts: " + MSSQL_SERVICE + ", " + SQL_AGENT_SERVICE +
                        " are not operating under a\ndomain user account. These accounts must operate under a domain user account to use replication!", MessageBoxButtons.OK);
                return;
            }
            m_bAlert = false;
            ThreadAlert += new DMOThreadEvent(OnSynchronize);
            ThreadAlert(this, new EventArgs());
        }

        /// <summary>
        /// Requests termination and blocks, pumping messages every 200 ms, until m_bThreadEnded is
        /// true. The flag is checked only at step boundaries, so the worker that is currently
        /// running finishes or fails before the wait ends.
        /// </summary>
        public void TerminateAllThreads()
        {
            m_bTerminateThreads = true;
            while (!m_bThreadEnded)
            {
                Thread.Sleep(200);
                System.Windows.Forms.Application.DoEvents();
            }
        }
        #endregion
        #region Miscelaneous DMO Functionality
        /// <summary>
        /// True only when the distributor is installed, available and a distribution publisher, and
        /// one of its databases is named DISTRIBUTOR_NAME. With a null sqlServer, it connects on
        /// its own: with the local credentials for SERVER and the remote ones for CLIENT. For any
        /// other option it does not connect, the property read throws, and false is returned.
        /// </summary>
        public bool IsDistributor(SQLServer sqlServer)
        {
            bool bResponse = false;
            bool bDisconnect = (sqlServer == null);
            try
            {
                if (sqlServer == null)
                {
                    m_cDatabase.Database = SECUREPERFECT;
                    sqlServer = new SQLServer();

                    if (m_cDatabase.ReplicationOption == clsDatabase.replication.SERVER)
                    {
                        sqlServer.Connect(m_cDatabase.InstanceName, m_cDatabase.UserName, m_cDatabase.Password);
                    }
                    else if (m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT)
                    {
                        sqlServer.Connect(m_cDatabase.RemoteInstanceName, m_cDatabase.RemoteUserName, m_cDatabase.RemotePassword);
                    }
                }
                Distributor distributor = sqlServer.Replication.Distributor;
                if ((distributor.DistributorInstalled == true) && (distributor.DistributorAvailable == true) && (distributor.IsDistributionPublisher == true))
                {
                    foreach (DistributionDatabase distributionDatabase in distributor.DistributionDatabases)
                    {
                        if (distributionDatabase.Name.CompareTo(DISTRIBUTOR_NAME) == 0)
                        {
                            bResponse = true;
                            m_cUtility.WriteFile("Found " + DISTRIBUTOR_NAME + " distribution database on Global Database server.");
                        }
                    }
                    if (!bResponse)
                    {
                        m_cUtility.WriteFile("ERROR: Distributor exists on Global Database server, but the database " + DISTRIBUTOR_NAME + " is missing.");
                    }
                }
                else
                {
                    m_cUtility.WriteFile("ERROR: Distribution database does not exist on Global Database server.");
                }
                // Only a server connected here is disconnected; the caller's stays connected.
                if (bDisconnect)
                {
                    sqlServer.DisConnect();
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Could not connect to Instance using DMO. " + e.Message);
            }
            return bResponse;
        }
        #endregion

        /// <summary>
        /// Reapplies the RegionId defaults in every database listed in m_strDatabase, one at a
        /// time. A failure in one database is logged and the next is still processed. ThreadAlert
        /// is raised only when m_bAlert is set, so nested calls from the rebuild and the history
        /// merge starter do not advance the chain.
        /// </summary>
        private void SetDefaultRegion()
        {
            try
            {
                if (!ConnectWithDMO())
                {
                    SendErrorMessage("Unable to update default History data. Could not connect to Server.");
                    return;
                }
                for (int d = 0; d < m_strDatabase.Length; d++)
                {
                    try
                    {
                        UpdateDefaultRegion(m_strDatabase[d]);
                    }
                    catch (System.Exception e)
                    {
                        m_cUtility.WriteFile("Error connecting to " + m_strDatabase[d] + " " + e.Message);
                    }
                }
                if (m_bAlert)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Could not reset default values for RegionId " + e.Message);
            }
        }

        /// <summary>
        /// Picks the variant by server version. The 2005 variant additionally waits for the merge
        /// agent on a client.
        /// </summary>
        private void UpdateDefaultRegion(string strDatabaseName)
        {
            if (m_cDatabase.bSQLServer05)
            {
                UpdateDefaultRegionSQL2005(strDatabaseName);
            }
            else
            {
                UpdateDefaultRegionSQL2000(strDatabaseName);
            }
        }

        /// <summary>
        /// For each table in the database that has a RegionId column, replaces its default
        /// constraint DF_&lt;table&gt;_RegionId with one set to Database.RegionID. A table Employee
        /// with RegionID 4 gets ALTER TABLE Employee WITH NOCHECK ADD CONSTRAINT
        /// DF_Employee_RegionId DEFAULT(4) FOR RegionId. For SECUREPERFECT, the region data and
        /// ParameterTable are refreshed first, and at version 6.1 the ClientTable hosting-region
        /// default is replaced the same way.
        /// </summary>
        private void UpdateDefaultRegionSQL2000(string strDatabaseName)
        {
            bool bResponse = false;
            string sql = "";
            try
            {
                Database DB;
                // VerifyDatabase resolves the stored spelling, and Database.Database is set to it
                // before any ExecuteQuery call.
                DB = this.m_sqlServer.Databases.Item(VerifyDatabase(strDatabaseName, m_sqlServer), "dbo") as Database;
                this.Database.Database = VerifyDatabase(strDatabaseName, m_sqlServer);
                if (strDatabaseName.Trim() == SECUREPERFECT)
                {
                    UpdateRegionInformation();
                    UpdateParameterTable();
                }
                foreach (SQLDMO.Table table in DB.Tables)
                {
                    foreach (Column col in table.Columns)
                    {
                        if (col.Name.ToLower().Equals(REGIONID.ToLower()))
                        {
                            // The drop is guarded by an existence check on a default object with
                            // that name, so on a table without the default only the add statement
                            // takes effect.
                            sql = "IF Exists (select * from  sysobjects where xtype = 'D' and name = 'DF_" + table.Name + "_" + REGIONID + "') ALTER TABLE " + table.Name + " DROP CONSTRAINT [DF_"
                                + table.Name + "_" + REGIONID + "]";
                            bResponse = ExecuteQuery(sql);

                            sql = "ALTER TABLE " + table.Name + " WITH NOCHECK ADD CONSTRAINT DF_" + table.Name + "_" + REGIONID + " DEFAULT(" + this.Database.RegionID + ") FOR " + REGIONID;
                            bResponse &= ExecuteQuery(sql);
                        }
                    }
                }
                if (strDatabaseName.Equals(SECUREPERFECT) && m_cDatabase.Versions.Equals("6.1"))
                {
                    sql = "ALTER TABLE ClientTable DROP CONSTRAINT DF_ClientTable_CurrentlyHostingRegionId";
                    bResponse = ExecuteQuery(sql);

                    sql = "ALTER TABLE [dbo].[ClientTable] ADD CONSTRAINT [DF_ClientTable_CurrentlyHostingRegionId] DEFAULT (" + this.Database.RegionID + ") FOR CurrentlyHostingRegionId";
                    bResponse &= ExecuteQuery(sql);
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Could not reset default values for RegionId " + e.Message);
            }
        }

        /// <summary>
        /// Does the same constraint work as the 2000 variant, but first chooses where to query the
        /// merge agent: the remote server by default, the local one for SERVER and CONVERT_SERVER.
        /// On a CLIENT, it polls the merge agent status before touching SECUREPERFECT and again
        /// before each RegionId table in it.
        /// </summary>
        private void UpdateDefaultRegionSQL2005(string strDatabaseName)
        {
            bool bResponse = false;
            string sql = "";
            try
            {
                string conn = m_cDatabase.RemoteConnectString;
                string inst = m_cDatabase.RemoteInstanceName;

                if ((m_cDatabase.ReplicationOption == clsDatabase.replication.SERVER) ||
                    (m_cDatabase.ReplicationOption == clsDatabase.replication.CONVERT_SERVER))
                {
                    conn = m_cDatabase.ConnectString;
                    inst = m_cDatabase.InstanceName;
                }


                Database DB;
                DB = this.m_sqlServer.Databases.Item(VerifyDatabase(strDatabaseName, m_sqlServer), "dbo") as Database;
                this.Database.Database = VerifyDatabase(strDatabaseName, m_sqlServer);


                if (strDatabaseName.Trim() == SECUREPERFECT && m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT)
                {
                    int retries = 0;
                    enumAgentStatusCodes status = enumAgentStatusCodes.NONE;

                    // retries++ is evaluated only while the status is NONE. It tests 0, 1, 2 and 3
                    // as true and 4 as false, so a status that stays NONE is polled four times,
                    // each after a 500 ms sleep. MergeAgentStatusHandler itself loops until the
                    // status is neither STARTED nor IN_PROGRESS, so any other status ends this
                    // loop after one poll.
                    while (status == enumAgentStatusCodes.IN_PROGRESS || (status == enumAgentStatusCodes.NONE && retries++ <= 3))
                    {
                        Thread.Sleep(500);
                        status = MergeAgentStatusHandler(inst, conn, PUBLICATION_NAME, SECUREPERFECT);
                        m_cUtility.WriteFile("Update default region table check, sleep 5 seconds. check: " + retries.ToString());
                    }

                }


                if (strDatabaseName.Trim() == SECUREPERFECT)
                {
                    UpdateRegionInformation();
                    UpdateParameterTable();
                }


                foreach (SQLDMO.Table table in DB.Tables)
                {
                    foreach (Column col in table.Columns)
                    {
                        if (col.Name.ToLower().Equals(REGIONID.ToLower()))
                        {

                            m_cDatabase.Database = strDatabaseName;

                            if (strDatabaseName.Trim() == SECUREPERFECT && m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT)
                            {
                                int retries = 0;
                                enumAgentStatusCodes status = enumAgentStatusCodes.NONE;

                                // Same bounded poll as above, repeated before each RegionId table
                                // of SECUREPERFECT on a client.
                                while (status == enumAgentStatusCodes.IN_PROGRESS || (status == enumAgentStatusCodes.NONE && retries++ <= 3))
                                {
                                    Thread.Sleep(500);
                                    status = MergeAgentStatusHandler(inst, conn, PUBLICATION_NAME, SECUREPERFECT);
                                    m_cUtility.WriteFile("Region table check, sleep 5 seconds." + retries.ToString());
                                }


                            }

                            m_cUtility.WriteFile("Attempting to update table: " + table.Name.ToString() + " to with default regionid: " + Database.RegionID.ToString());

                            sql = "IF Exists (select * from  sysobjects where xtype = 'D' and name = 'DF_" + table.Name + "_" + REGIONID + "') ALTER TABLE " + table.Name + " DROP CONSTRAINT [DF_"
                                + table.Name + "_" + REGIONID + "]";
                            bResponse = ExecuteQuery(sql);

                            sql = "ALTER TABLE " + table.Name + " WITH NOCHECK ADD CONSTRAINT DF_" + table.Name + "_" + REGIONID + " DEFAULT(" + this.Database.RegionID + ") FOR " + REGIONID;
                            bResponse &= ExecuteQuery(sql);
                        }
                    }
                }
                if (strDatabaseName.Equals(SECUREPERFECT) && m_cDatabase.Versions.Equals("6.1"))
                {
                    sql = "ALTER TABLE ClientTable DROP CONSTRAINT DF_ClientTable_CurrentlyHostingRegionId";
                    bResponse = ExecuteQuery(sql);

                    sql = "ALTER TABLE [dbo].[ClientTable] ADD CONSTRAINT [DF_ClientTable_CurrentlyHostingRegionId] DEFAULT (" + this.Database.RegionID + ") FOR CurrentlyHostingRegionId";
                    bResponse &= ExecuteQuery(sql);
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Could not reset default values for RegionId " + e.Message);
            }
        }

        /// <summary>
        /// Picks the history snapshot starter by server version.
        /// </summary>
        private void StartHistorySnapShotAgent()
        {
            if (m_cDatabase.bSQLServer05)
            {
                StartHistorySnapShotAgentSQL2005();
            }
            else
            {
                StartHistorySnapShotAgentSQL2000();
            }
        }

        /// <summary>
        /// Starts the snapshot job of the history publication and waits for its result. The
        /// instance and connect string used for monitoring are the remote ones, or the local ones
        /// for SERVER. m_cDatabase.Database is switched to GE_SECUREPERFECTHISTORY before the
        /// connect strings are read, and back to SECUREPERFECT only on success. The job ID comes
        /// from sp_helppublication_snapshot; an empty ID is logged and the job is not started, but
        /// the status wait still runs.
        /// </summary>
        private void StartHistorySnapShotAgentSQL2005()
        {
            string strStartMsg;
            try
            {
                string strInstanceName;
                string strConnectString;

                strInstanceName = m_cDatabase.RemoteInstanceName;
                m_cDatabase.Database = GE_SECUREPERFECTHISTORY;
                strConnectString = m_cDatabase.RemoteConnectString;

                if (m_cDatabase.ReplicationOption == clsDatabase.replication.SERVER)
                {
                    strInstanceName = m_cDatabase.InstanceName;
                    strConnectString = m_cDatabase.ConnectString;
                }
                VerifyPublicationDatabase(GE_SECUREPERFECTHISTORY, m_sqlRemoteServer);

                AlterSnapShotJobSchedule(m_cDatabase.RemoteInstanceName + "-" + VerifyPublicationDatabase(GE_SECUREPERFECTHISTORY, m_sqlRemoteServer) + "-" + PUBLICATION_NAME_HISTORY);
                
                string jobId = GetJobIdForPublication(PUBLICATION_NAME_HISTORY, strConnectString);
                if (jobId.Trim().Length > 0)
                {
                    m_sqlRemoteServer.ExecuteWithResultsAndMessages("exec msdb.dbo.sp_start_job @job_id = N'" + EscapeSqlString(jobId) + "'", SQLDMO_EXEC_TYPE.SQLDMOExec_Default, out strStartMsg);
                }
                else
                {
                    m_cUtility.WriteFile("Error starting job for history snap shot agent.");
                }

                // After a fixed 10-second pause, the status is polled until it is neither STARTED
                // nor IN_PROGRESS. FAILED is turned into an exception so the catch reports it,
                // while NONE and every other value count as success.
                System.Threading.Thread.Sleep(10000);
                enumAgentStatusCodes eStatusCode = SnapshotAgentStatusHandler(strInstanceName, strConnectString, PUBLICATION_NAME_HISTORY, GE_SECUREPERFECTHISTORY);
                if (eStatusCode == enumAgentStatusCodes.FAILED)
                {
                    throw (new Exception());
                }

                m_cDatabase.Database = SECUREPERFECT;
                if (m_bAlert)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                if (!m_bTerminateThreads)
                {
                    if (m_bAlert)
                    {
                        m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                        SendErrorMessage("Unable to Start SnapShot Agent.");
                    }
                    else
                    {
                        m_cUtility.WriteFile("Error: StartHistorySnapShotAgent()" + e.Message);
                    }
                }
                else
                {
                    // During termination no error is shown; the sequence is marked ended here
                    // because no further ThreadAlert will arrive.
                    m_bThreadEnded = true;
                }
            }
        }

        /// <summary>
        /// Picks the history merge starter by server version.
        /// </summary>
        private void StartHistoryMergeAgent()
        {
            if (m_cDatabase.bSQLServer05)
            {
                StartHistoryMergeAgentSQL2005();
            }
            else
            {
                StartHistoryMergeAgentSQL2000();
            }
        }

        /// <summary>
        /// Starts the history merge job on the remote server, without connecting first. It uses the
        /// name that ChangeJobName gave the job in CreateHistorySubscription, InstanceName + "-" +
        /// PUBLICATION_NAME_HISTORY.
        /// </summary>
        private void StartHistoryMergeAgentSQL2005()
        {
            string strStartMsg;
            try
            {
                m_sqlRemoteServer.ExecuteWithResultsAndMessages("exec msdb.dbo.sp_start_job @job_name = N'" + EscapeSqlString(m_cDatabase.InstanceName + "-" + PUBLICATION_NAME_HISTORY) + "'",
                    SQLDMO_EXEC_TYPE.SQLDMOExec_Default, out strStartMsg);

                // The default region values are reapplied once the history merge job has been
                // started. SetDefaultRegion must not raise the alert that this method raises below.
                bool bAlert = m_bAlert;
                m_bAlert = false;
                SetDefaultRegion();
                m_bAlert = bAlert;

                if (m_bAlert)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                if (!m_bTerminateThreads)
                {
                    if (m_bAlert)
                    {
                        m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                        SendErrorMessage("Unable to Start Merge Agent.");
                    }
                    else
                    {
                        m_cUtility.WriteFile("Error: StartHistoryMergeAgent() " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Copies one column definition from col into a new DMO column and adds it to table. Copied
        /// are the type, scale, precision, length, nullability and row-GUID flag; the default's
        /// text and name only when the default has text; the seed and increment only for identity
        /// columns. A failure is logged and the column is skipped.
        /// </summary>
        private void CreateColumnSQL2000(SQLDMO.Table table, Column col)
        {
            try
            {
                Column colNew = new Column();
                colNew.Name = col.Name;
                colNew.Datatype = col.Datatype;
                colNew.NumericScale = col.NumericScale;
                colNew.NumericPrecision = col.NumericPrecision;
                colNew.Length = col.Length;
                if (col.DRIDefault.Text != null)
                {
                    colNew.DRIDefault.Text = col.DRIDefault.Text;
                    colNew.DRIDefault.Name = col.DRIDefault.Name;
                }
                colNew.Identity = col.Identity;
                if (colNew.Identity)
                {
                    colNew.IdentitySeed = col.IdentitySeed;
                    colNew.IdentityIncrement = col.IdentityIncrement;
                }
                colNew.AllowNulls = col.AllowNulls;
                colNew.IsRowGuidCol = col.IsRowGuidCol;

                table.Columns.Add(colNew);
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error adding columns to history tables. " + e.Message);
            }
        }

        /// <summary>
        /// Ensures table exists in db with at least the source's columns, plus an insert trigger
        /// tr_&lt;table&gt; that copies each inserted row into the table of the same name in
        /// SECUREPERFECTHISTORY. An existing target keeps its columns and only gains missing ones.
        /// A missing target is built with every column and key and then added to db.
        /// </summary>
        private void CopyTableSQL2000(SQLDMO.Database db, SQLDMO.Table table)
        {
            string allColumns = "";
            try
            {
                SQLDMO.Table newTable;
                try
                {
                    newTable = db.Tables.Item(table.Name, "dbo") as SQLDMO.Table;
                    foreach (Column col in table.Columns)
                    {
                        allColumns += col.Name + ", ";
                        try
                        {
                            // Columns.Item throws for a column the target lacks; that exception is
                            // how missing columns are detected.
                            newTable.Columns.Item(col.Name);
                        }
                        catch
                        {
                            CreateColumnSQL2000(newTable, col);
                        }
                    }
                }
                catch
                {
                    newTable = new SQLDMO.TableClass();
                    newTable.Name = table.Name;
                    foreach (Column col in table.Columns)
                    {
                        allColumns += col.Name + ", ";
                        CreateColumnSQL2000(newTable, col);
                    }
                    // Keys are rebuilt only for a new table. KeyColumns is 1-based, so k runs from
                    // 1 to Count.
                    foreach (Key key in table.Keys)
                    {
                        try
                        {
                            Key keyNew = new KeyClass();
                            keyNew.Type = key.Type;
                            keyNew.Name = key.Name;
                            for (int k = 1; k <= key.KeyColumns.Count; k++)
                            {
                                keyNew.KeyColumns.Add(key.KeyColumns.Item(k));
                            }
                            keyNew.Clustered = key.Clustered;
                            newTable.Keys.Add(keyNew);
                        }
                        catch (System.Exception e)
                        {
                            m_cUtility.WriteFile("Error adding keys to extra history tables. " + e.Message);
                        }
                    }
                    db.Tables.Add(newTable);
                }

                string sqlString;
                // allColumns ends with a separator that LastIndexOf trims: columns A and B give
                // "A, B, " and the list "A, B". A table with no columns has no separator, so
                // Substring(0, -1) throws into the outer catch and no trigger is created.
                sqlString = "\tINSERT INTO [" + SECUREPERFECTHISTORY + "].[dbo].[" + table.Name + "] (" + allColumns.Substring(0,
                    allColumns.LastIndexOf(", ")) + ") \n\t\tSELECT " + allColumns.Substring(0, allColumns.LastIndexOf(", ")) + " FROM inserted";
                try
                {
                    string trigger = "tr_" + newTable.Name;
                    Trigger tri;
                    try
                    {
                        // An existing trigger with the same name is removed first; when there is
                        // none, Item throws and only a log line results.
                        tri = newTable.Triggers.Item(trigger, "dbo") as Trigger;
                        tri.Remove();
                    }
                    catch (System.Exception e)
                    {
                        m_cUtility.WriteFile("Trigger " + trigger + " does not exist. " + e.Message);
                    }
                    tri = new TriggerClass();
                    tri.Name = trigger;
                    // The trigger runs at READ UNCOMMITTED and turns IDENTITY_INSERT on for the
                    // destination table around the copy, so identity values are carried over, then
                    // restores the settings. SQL Server allows IDENTITY_INSERT on only one table
                    // per session, so the local table's setting is turned off first.
                    tri.Text = "CREATE TRIGGER tr_" + newTable.Name + " ON [dbo].[" + newTable.Name + "] " +
                        "\nFOR INSERT " +
                        "\nAS " +
                        "\n\nSET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED  " +
                        "\nSET IDENTITY_INSERT [dbo].[" + newTable.Name + "] OFF  " +
                        "\nSET IDENTITY_INSERT [" + SECUREPERFECTHISTORY + "].[dbo].[" + table.Name + "] ON  " +
                        "\nBEGIN  " +
                        "\n\n" + sqlString +
                        "\n\nSET IDENTITY_INSERT [" + SECUREPERFECTHISTORY + "].[dbo].[" + table.Name + "] OFF  " +
                        "\nSET IDENTITY_INSERT [dbo].[" + newTable.Name + "] ON  " +
                        "\nSET TRANSACTION ISOLATION LEVEL READ COMMITTED  " +
                        "\nEND " +
                        "\n";
                    newTable.Triggers.Add(tri);
                }
                catch (System.Exception e)
                {
                    m_cUtility.WriteFile("Error creating trigger on extra history table for Global Database server. " + e.Message);
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error creating extra history tables for Global Database server. " + e.Message);
            }
        }

        /// <summary>
        /// The GE_HISTORY_TABLES step. It calls the SQL Server 2000 variant without consulting
        /// bSQLServer05.
        /// </summary>
        private void CreateGlobalEditionHistoryTables()
        {
            CreateGlobalEditionHistoryTablesSQL2000();
        }

        /// <summary>
        /// Ensures the GE_SECUREPERFECTHISTORY database exists on the local server, then copies
        /// into it each SECUREPERFECTHISTORY table named in HISTORY_ARTICLES_FILE, each with its
        /// forwarding trigger. If the lookup throws, the database is created with a primary data
        /// file and a log file of size 1, both growing by 10 percent, and the 'application' user is
        /// given access and db_owner.
        /// </summary>
        private void CreateGlobalEditionHistoryTablesSQL2000()
        {
            try
            {
                SQLDMO.Database geHistDB = new DatabaseClass();

                try
                {
                    if (!ConnectWithDMO())
                    {
                        m_cUtility.WriteFile("Error: Unable to connect using DMO.");
                    }
                    else
                    {
                        // VerifyDatabase throws when neither spelling exists, which sends control
                        // to the creation block below.
                        geHistDB = m_sqlServer.Databases.Item(VerifyDatabase(GE_SECUREPERFECTHISTORY, m_sqlServer), "dbo") as Database;
                    }
                }
                catch (System.Exception)
                {
                    geHistDB = new DatabaseClass();
                    geHistDB.Name = GE_SECUREPERFECTHISTORY;

                    DBFile dbFile = new DBFileClass();
                    dbFile.Name = GE_SECUREPERFECTHISTORY + "DAT";
                    dbFile.PhysicalName = m_cDatabase.DatabasePath + "\\" + GE_SECUREPERFECTHISTORY + "DAT.mdf";
                    dbFile.Size = 1;
                    dbFile.FileGrowthType = SQLDMO_GROWTH_TYPE.SQLDMOGrowth_Percent;
                    dbFile.FileGrowth = 10;
                    dbFile.PrimaryFile = true;

                    FileGroup fileGroup = (FileGroup)geHistDB.FileGroups.Item("PRIMARY");
                    fileGroup.DBFiles.Add(dbFile);

                    LogFile logFile = new LogFileClass();
                    logFile.Name = GE_SECUREPERFECTHISTORY + "_log";
                    logFile.PhysicalName = m_cDatabase.DatabaseLogPath + "\\" + GE_SECUREPERFECTHISTORY + "_log.ldf";
                    logFile.Size = 1;
                    logFile.FileGrowthType = SQLDMO_GROWTH_TYPE.SQLDMOGrowth_Percent;
                    logFile.FileGrowth = 10;
                    geHistDB.TransactionLog.LogFiles.Add(logFile);

                    m_sqlServer.Databases.Add(geHistDB);

                    m_cUtility.WriteFile("Database: " + GE_SECUREPERFECTHISTORY + " created successfully at location "
                        + m_cDatabase.DatabasePath + "\\" + GE_SECUREPERFECTHISTORY + "DAT.mdf");
                    this.ExecuteQuery("Use " + GE_SECUREPERFECTHISTORY + " exec sp_grantdbaccess N'application', N'application'");
                    this.ExecuteQuery("Use " + GE_SECUREPERFECTHISTORY + " exec sp_addrolemember N'db_owner', N'application'");
                }

                ArrayList alTables = new ArrayList();

                try
                {
                    clsRegistry reg = new clsRegistry();
                    reg.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
                    reg.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
                    string path = reg.Read("Main Path");

                    try
                    {
                        if (!path.EndsWith("\\"))
                            path += "\\";
                    }
                    catch (System.ArgumentNullException ane)
                    {
                        m_cUtility.WriteFile("Unable to create Publication/Articles. " + ane.Message);
                        SendErrorMessage("Unable to create Publication/Articles. " + ane.Message);
                    }

                    path += HISTORY_ARTICLES_FILE;

                    if (!System.IO.File.Exists(path))
                    {
                        m_cUtility.WriteFile("Unable to create Global History database. Could not find file: " + HISTORY_ARTICLES_FILE);
                        SendErrorMessage("Unable to create Global History database. Could not find file: " + HISTORY_ARTICLES_FILE);
                        return;
                    }
                    XmlDataDocument xmlD = RetrieveXML(path);
                    for (int tableCount = 0; tableCount < xmlD.DataSet.Tables.Count; tableCount++)
                    {
                        DataRowCollection rows = xmlD.DataSet.Tables[tableCount].Rows;

                        foreach (DataRow row in rows)
                        {
                            // Only the name column is read here. ArrayList.Contains later compares
                            // these names with table names using exact, case-sensitive Equals.
                            alTables.Add(row["name"].ToString());
                        }
                    }

                    if (!ConnectWithDMO())
                    {
                        SendErrorMessage("Unable to create extra Global Edition history tables. Could not connect to Server.");
                        return;
                    }
                    Database db = m_sqlServer.Databases.Item(VerifyDatabase(SECUREPERFECTHISTORY, m_sqlServer), "dbo") as Database;
                    foreach (SQLDMO.Table table in db.Tables)
                    {
                        if (alTables.Contains(table.Name))
                        {
                            CopyTableSQL2000(geHistDB, table);
                        }
                    }
                    if (m_bAlert)
                    {
                        ThreadAlert(this, new EventArgs());
                    }
                }
                catch (System.Exception e)
                {
                    SendErrorMessage("Error: " + e.Message);
                }
            }
            catch (System.Exception e)
            {
                // Outer failures show a dialog and send an error message, unless termination is in
                // progress.
                if (!m_bTerminateThreads)
                {
                    m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                    SendErrorMessage("Error: " + GE_SECUREPERFECTHISTORY + " database does not exist, or could not be removed.");
                }
            }
        }

        /// <summary>
        /// Variant of the history table setup that uses an initial file size of 3 instead of 1,
        /// sets compatibility level 80 after creation, logs each table, and calls CopyTable in
        /// place of CopyTableSQL2000.
        /// </summary>
        private void CreateGlobalEditionHistoryTablesSQL2005()
        {
            try
            {
                SQLDMO.Database geHistDB = new DatabaseClass();

                try
                {
                    if (!ConnectWithDMO())
                    {
                        m_cUtility.WriteFile("Error: Unable to connect using DMO.");
                    }
                    else
                    {
                        geHistDB = m_sqlServer.Databases.Item(VerifyDatabase(GE_SECUREPERFECTHISTORY, m_sqlServer), "dbo") as Database;
                    }
                }
                catch (System.Exception)
                {
                    geHistDB = new DatabaseClass();
                    geHistDB.Name = GE_SECUREPERFECTHISTORY;

                    DBFile dbFile = new DBFileClass();
                    dbFile.Name = GE_SECUREPERFECTHISTORY + "DAT";
                    dbFile.PhysicalName = m_cDatabase.DatabasePath + "\\" + GE_SECUREPERFECTHISTORY + "DAT.mdf";
                    dbFile.Size = 3;
                    dbFile.FileGrowthType = SQLDMO_GROWTH_TYPE.SQLDMOGrowth_Percent;
                    dbFile.FileGrowth = 10;
                    dbFile.PrimaryFile = true;

                    FileGroup fileGroup = (FileGroup)geHistDB.FileGroups.Item("PRIMARY");
                    fileGroup.DBFiles.Add(dbFile);

                    LogFile logFile = new LogFileClass();
                    logFile.Name = GE_SECUREPERFECTHISTORY + "_log";
                    logFile.PhysicalName = m_cDatabase.DatabaseLogPath + "\\" + GE_SECUREPERFECTHISTORY + "_log.ldf";
                    logFile.Size = 3;
                    logFile.FileGrowthType = SQLDMO_GROWTH_TYPE.SQLDMOGrowth_Percent;
                    logFile.FileGrowth = 10;
                    geHistDB.TransactionLog.LogFiles.Add(logFile);

                    m_sqlServer.Databases.Add(geHistDB);

                    // Database compatibility must be set for SQL2005 - for DMO objects to work properly.
                    geHistDB.CompatibilityLevel = SQLDMO_COMP_LEVEL_TYPE.SQLDMOCompLvl_80;

                    m_cUtility.WriteFile("Database: " + GE_SECUREPERFECTHISTORY + " created successfully at location "
                        + m_cDatabase.DatabasePath + "\\" + GE_SECUREPERFECTHISTORY + "DAT.mdf");
                    this.ExecuteQuery("Use " + GE_SECUREPERFECTHISTORY + " exec sp_grantdbaccess N'application', N'application'");
                    this.ExecuteQuery("Use " + GE_SECUREPERFECTHISTORY + " exec sp_addrolemember N'db_owner', N'application'");
                }

                ArrayList alTables = new ArrayList();

                try
                {
                    clsRegistry reg = new clsRegistry();
                    reg.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
                    reg.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
                    string path = reg.Read("Main Path");

                    try
                    {
                        if (!path.EndsWith("\\"))
                            path += "\\";
                    }
                    catch (System.ArgumentNullException ane)
                    {
                        m_cUtility.WriteFile("Unable to create Publication/Articles. " + ane.Message);
                        SendErrorMessage("Unable to create Publication/Articles. " + ane.Message);
                    }

                    path += HISTORY_ARTICLES_FILE;

                    if (!System.IO.File.Exists(path))
                    {
                        m_cUtility.WriteFile("Unable to create Global History database. Could not find file: " + HISTORY_ARTICLES_FILE);
                        SendErrorMessage("Unable to create Global History database. Could not find file: " + HISTORY_ARTICLES_FILE);
                        return;
                    }
                    XmlDataDocument xmlD = RetrieveXML(path);
                    for (int tableCount = 0; tableCount < xmlD.DataSet.Tables.Count; tableCount++)
                    {
                        DataRowCollection rows = xmlD.DataSet.Tables[tableCount].Rows;

                        foreach (DataRow row in rows)
                        {
                            alTables.Add(row["name"].ToString());
                        }
                    }

                    if (!ConnectWithDMO())
                    {
                        SendErrorMessage("Unable to create extra Global Edition history tables. Could not connect to Server.");
                        return;
                    }
                    Database db = m_sqlServer.Databases.Item(VerifyDatabase(SECUREPERFECTHISTORY, m_sqlServer), "dbo") as Database;
                    foreach (SQLDMO.Table table in db.Tables)
                    {
                        if (alTables.Contains(table.Name))
                        {
                            m_cUtility.WriteFile("Copy table: " + table.Name + " to database: " + geHistDB.Name.ToString() + ".");
                            CopyTable(geHistDB, table);
                        }
                    }
                    if (m_bAlert)
                    {
                        ThreadAlert(this, new EventArgs());
                    }
                }
                catch (System.Exception e)
                {
                    SendErrorMessage("Error: " + e.Message);
                }
            }
            catch (System.Exception e)
            {
                if (!m_bTerminateThreads)
                {
                    m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                    SendErrorMessage("Error: " + GE_SECUREPERFECTHISTORY + " database does not exist, or could not be removed.");
                }
            }
        }

        /// <summary>
        /// Same column copy as CreateColumnSQL2000; CopyTable uses this one.
        /// </summary>
        private void CreateColumn(SQLDMO.Table table, Column col)
        {
            try
            {
                Column colNew = new Column();
                colNew.Name = col.Name;
                colNew.Datatype = col.Datatype;
                colNew.NumericScale = col.NumericScale;
                colNew.NumericPrecision = col.NumericPrecision;
                colNew.Length = col.Length;
                if (col.DRIDefault.Text != null)
                {
                    colNew.DRIDefault.Text = col.DRIDefault.Text;
                    colNew.DRIDefault.Name = col.DRIDefault.Name;
                }
                colNew.Identity = col.Identity;
                if (colNew.Identity)
                {
                    colNew.IdentitySeed = col.IdentitySeed;
                    colNew.IdentityIncrement = col.IdentityIncrement;
                }
                colNew.AllowNulls = col.AllowNulls;
                colNew.IsRowGuidCol = col.IsRowGuidCol;

                table.Columns.Add(colNew);
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error adding columns to history tables. " + e.Message);
            }
        }

        /// <summary>
        /// Same as CopyTableSQL2000, with extra log lines for the database, table and trigger
        /// names.
        /// </summary>
        private void CopyTable(SQLDMO.Database geHistDB, SQLDMO.Table table)
        {
            string allColumns = "";
            try
            {
                SQLDMO.Table newTable;
                try
                {
                    m_cUtility.WriteFile("Database: " + geHistDB.Name);
                    m_cUtility.WriteFile("Table: " + table.Name);
                    newTable = geHistDB.Tables.Item(table.Name, "dbo") as SQLDMO.Table;
                    foreach (Column col in table.Columns)
                    {
                        allColumns += col.Name + ", ";
                        try
                        {
                            newTable.Columns.Item(col.Name);
                        }
                        catch
                        {
                            CreateColumn(newTable, col);
                        }
                    }
                }
                catch
                {
                    newTable = new SQLDMO.TableClass();
                    newTable.Name = table.Name;
                    foreach (Column col in table.Columns)
                    {
                        allColumns += col.Name + ", ";
                        CreateColumn(newTable, col);
                    }
                    foreach (Key key in table.Keys)
                    {
                        try
                        {
                            Key keyNew = new KeyClass();
                            keyNew.Type = key.Type;
                            keyNew.Name = key.Name;
                            for (int k = 1; k <= key.KeyColumns.Count; k++)
                            {
                                keyNew.KeyColumns.Add(key.KeyColumns.Item(k));
                            }
                            keyNew.Clustered = key.Clustered;
                            newTable.Keys.Add(keyNew);
                        }
                        catch (System.Exception e)
                        {
                            m_cUtility.WriteFile("Error adding keys to extra history tables. " + e.Message);
                        }
                    }
                    geHistDB.Tables.Add(newTable);
                }

                string sqlString;
                sqlString = "\tINSERT INTO [" + SECUREPERFECTHISTORY + "].[dbo].[" + table.Name + "] (" + allColumns.Substring(0,
                    allColumns.LastIndexOf(", ")) + ") \n\t\tSELECT " + allColumns.Substring(0, allColumns.LastIndexOf(", ")) + " FROM inserted";
                try
                {
                    string trigger = "tr_" + newTable.Name;
                    m_cUtility.WriteFile("Create Trigger: " + trigger + " on table: " + newTable.Name.ToString() + ".");
                    Trigger tri;
                    try
                    {
                        tri = newTable.Triggers.Item(trigger, "dbo") as Trigger;
                        tri.Remove();
                    }
                    catch (System.Exception e)
                    {
                        m_cUtility.WriteFile("Trigger " + trigger + " does not exist. " + e.Message);
                    }
                    tri = new TriggerClass();
                    tri.Name = trigger;
                    tri.Text = "CREATE TRIGGER tr_" + newTable.Name + " ON [dbo].[" + newTable.Name + "] " +
                        "\nFOR INSERT " +
                        "\nAS " +
                        "\n\nSET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED  " +
                        "\nSET IDENTITY_INSERT [dbo].[" + newTable.Name + "] OFF  " +
                        "\nSET IDENTITY_INSERT [" + SECUREPERFECTHISTORY + "].[dbo].[" + table.Name + "] ON  " +
                        "\nBEGIN  " +
                        "\n\n" + sqlString +
                        "\n\nSET IDENTITY_INSERT [" + SECUREPERFECTHISTORY + "].[dbo].[" + table.Name + "] OFF  " +
                        "\nSET IDENTITY_INSERT [dbo].[" + newTable.Name + "] ON  " +
                        "\nSET TRANSACTION ISOLATION LEVEL READ COMMITTED  " +
                        "\nEND " +
                        "\n";
                    newTable.Triggers.Add(tri);
                }
                catch (System.Exception e)
                {
                    m_cUtility.WriteFile("Error creating trigger on extra history table for Global Database server. " + e.Message);
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error creating extra history tables for Global Database server. " + e.Message);
            }
        }

        /// <summary>
        /// Makes the local SECUREPERFECT ParameterTable carry the global UniqueEmpNum. It reads the
        /// first row's value on the remote server and on the local one and, when they differ,
        /// writes the global value into every local row. Global 1500 and local 1200 give UPDATE
        /// ParameterTable SET UniqueEmpNum = 1500. A failed remote read leaves the global value at
        /// 0, which is then compared and written like any other value.
        /// </summary>
        private void UpdateParameterTable()
        {
            int globalEmpNum = 0, regionalEmpNum = 0;
            string sqlQuery = "SELECT TOP 1 UniqueEmpNum FROM ParameterTable";

            //Retrieve Unique Employee for Global Server
            SqlConnection cn = new SqlConnection(m_cDatabase.RemoteConnectString);
            try
            {
                cn.Open();
                try
                {
                    cn.ChangeDatabase(SECUREPERFECT);
                    globalEmpNum = Convert.ToInt32(ReturnExecuteQuery(sqlQuery, ref cn));
                }
                catch (System.Exception e)
                {
                    m_cUtility.WriteFile("Error querying Global Database for Unique Employee value. " + e.Message);
                }
                finally
                {
                    cn.Close();
                }

                //Retrieve Unique Employee for Secure Perfect Region
                cn = new SqlConnection(m_cDatabase.ConnectString);
                cn.Open();
                cn.ChangeDatabase(SECUREPERFECT);
                try
                {
                    regionalEmpNum = Convert.ToInt32(ReturnExecuteQuery(sqlQuery, ref cn));
                }
                catch (System.Exception e)
                {
                    m_cUtility.WriteFile("Error querying Regional Database for Unique Employee value. " + e.Message);
                }


                if (globalEmpNum != regionalEmpNum)
                {
                    string sql = "UPDATE ParameterTable SET UniqueEmpNum = " + globalEmpNum;
                    if (!ExecuteQuery(sql, ref cn))
                    {
                        m_cUtility.WriteFile("Unable to update Regional Server ParameterTable with Unique Employee value.");
                    }
                    else
                    {
                        m_cUtility.WriteFile("Successfully updated Regional Server ParameterTable with Unique Employee value!!");
                    }
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: " + e.Message);
            }
            finally
            {
                cn.Close();
            }
        }

        /// <summary>
        /// Returns true when the local connection can switch to DatabaseName and false when
        /// ChangeDatabase throws. Open is called outside the try, so a connection failure reaches
        /// the caller as an exception.
        /// </summary>
        private bool DatabaseExist(string DatabaseName)
        {
            bool bResponse = false;

            SqlConnection cn = new SqlConnection(m_cDatabase.ConnectString);
            cn.Open();
            try
            {
                cn.ChangeDatabase(DatabaseName);
                bResponse = true;
                cn.Close();
                return bResponse;
            }
            catch (System.Exception)
            {
                return bResponse;
            }
            finally
            {
                cn.Close();
            }
        }

        #region Recreation Thread Methods
        /// <summary>
        /// Regional SUBSCRIPTION step. It subscribes with a five-minute merge interval and raises
        /// ThreadAlert only when CreateSubscription returns true; otherwise SendErrorMessage ends
        /// the chain.
        /// </summary>
        private void CreateRegionalSubscription()
        {
            bool bResponse = true;
            try
            {
                bResponse = CreateSubscription(EVERY_FIVE_MINUTES);
                if (bResponse)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.PrintApplicationError("Caught an exception trying to create Subsribers/Subscriptions " + e.Message, MessageBoxButtons.OK);
                bResponse = false;
            }

            if (!bResponse)
            {
                SendErrorMessage("Unable to create Subsribers/Subscriptions.");
            }
        }

        /// <summary>
        /// Synchronize cleanup step. It drops the current connections so the removals reconnect
        /// with the credentials now in m_cDatabase. It then removes subscribers, publications and
        /// the distributor, and the 'index_' indexes of SECUREPERFECT and GE_SECUREPERFECTHISTORY.
        /// &amp;= evaluates every call even after a false result, so each removal is attempted;
        /// ThreadAlert follows only if all of them succeeded.
        /// </summary>
        private void RemoveAll()
        {
            bool bResponse = true;
            try
            {
                DisconnectDMO();
                bResponse = RemoveSubscriber();
                bResponse &= RemovePublicationArticles();
                bResponse &= RemoveDistributor();
                bResponse &= RemoveInvalidIndex(SECUREPERFECT);
                bResponse &= RemoveInvalidIndex(GE_SECUREPERFECTHISTORY);
                if (bResponse)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.PrintApplicationError("Caught an exception trying to remove Subsribers/Subscriptions and Articles " + e.Message, MessageBoxButtons.OK);
                bResponse = false;
            }

            if (!bResponse)
            {
                SendErrorMessage("Unable to remove Subsribers/Subscriptions and Articles.");
            }
        }

        /// <summary>
        /// Rebuilds replication for every region row whose decoded key is non-empty; connections
        /// are dropped before each DatabaseSwitch because ConnectWithDMO reuses existing ones. For
        /// each region, the code deletes the old jobs and makes the region local to create its
        /// subscription and merge between the foreign key scripts. It switches back to build
        /// history tables on the global server, then switches again for the region-filtered history
        /// replication. Finally it moves the password to the key and switches back, leaving the
        /// global server local.
        /// </summary>
        private void RebuildRegionalSubscriptions()
        {
            bool bResponse = true;
            try
            {
                DataTable table = RegionInformation.Tables["Region"];
                string instanceName;
                string key;
                int snapshotInterval;
                int regionId;

                foreach (DataRow row in table.Rows)
                {
                    // Region instances are addressed as <RegionDBName>\SPSQL.
                    instanceName = row["RegionDBName"].ToString() + "\\SPSQL";
                    key = DecodeKey(row["LicenseNumber"].ToString());
                    //  No key, unregistered region
                    if (key.Length > 0)
                    {
                        snapshotInterval = Convert.ToInt32(row["SPReplicationSchedule"]);
                        regionId = Convert.ToInt32(row["Id"]);
                        // Old jobs are deleted through the current local connection, which is the
                        // global server at the start of each row.
                        DeleteJob(instanceName + "-" + PUBLICATION_NAME);
                        DeleteJob(instanceName + "-SPHistoryPublication_" + row["RegionDBName"].ToString());
                        DisconnectDMO();
                        m_sqlServer = null;
                        m_sqlRemoteServer = null;
                        // The region becomes the remote side with the 'application' user and the
                        // conversion password, and DatabaseSwitch then makes it local.
                        // CreateSubscription therefore registers the region as a subscriber of the
                        // global publisher.
                        m_cDatabase.RemoteInstanceName = instanceName;
                        m_cDatabase.RemoteUserName = APPLICATION_USERNAME;
                        m_cDatabase.RemotePassword = REGIONAL_CONVERSION_PASSWORD;
                        DatabaseSwitch();
                        OpenScriptFile(REMOVE_FOREIGN_KEY_FILE);
                        CreateSubscription(snapshotInterval);
                        StartMergeAgent();
                        OpenScriptFile(ADD_FOREIGN_KEY_FILE);


                        // InstanceName is now the region, so the history name becomes
                        // SPHistoryPublication_<RegionDBName>, matching the job deleted above.
                        SetHistoryPublicationName();

                        DisconnectDMO();
                        m_sqlServer = null;
                        m_sqlRemoteServer = null;
                        DatabaseSwitch();
                        CreateGlobalEditionHistoryTables();
                        DisconnectDMO();
                        m_sqlServer = null;
                        m_sqlRemoteServer = null;
                        DatabaseSwitch();
                        // RegionID must be set before CreateHistoryPublication, because the
                        // article filters embed it.
                        Database.RegionID = regionId;
                        CreateHistoryPublication();
                        CreateHistorySubscription();
                        StartHistorySnapShotAgent();
                        StartHistoryMergeAgent();
                        SetDefaultRegion();
                        // Only after a successful password change are the local credentials set to
                        // the key, the mutex procedure created on the global server, and the
                        // subscriber registration updated with the new password. A failure marks
                        // the rebuild as failed, but the loop continues with the next region.
                        if (ChangePassword(instanceName, REGIONAL_CONVERSION_PASSWORD, key))
                        {
                            m_cDatabase.InstanceName = instanceName;
                            m_cDatabase.UserName = APPLICATION_USERNAME;
                            m_cDatabase.Password = key;
                            AddMutexStored();
                            ChangeRegisteredSubscriber(instanceName, m_cDatabase.UserName, m_cDatabase.Password);
                        }
                        else
                        {
                            bResponse = false;
                        }
                        DatabaseSwitch();
                    }
                }
                // The state becomes RESET even when some regions failed, so a later
                // SendErrorMessage does not reset any passwords.
                m_RegionalPswdChanged = enumRegionalPasswordState.RESET;
                if (bResponse)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.PrintApplicationError("Caught an exception trying to rebuild regional subscriptions. " + e.Message, MessageBoxButtons.OK);
                bResponse = false;
            }
            if (!bResponse)
            {
                SendErrorMessage("Unable to rebuild regional subscriptions.");
            }
        }

        /// <summary>
        /// Removes the named job from the local server; a missing job makes Item throw, which is
        /// logged. It relies on m_sqlServer being set.
        /// </summary>
        private void DeleteJob(string strJobName)
        {
            Job job = null;
            try
            {
                job = m_sqlServer.JobServer.Jobs.Item(strJobName);
                job.Remove();
            }
            catch
            {
                m_cUtility.WriteFile("Unable to remove job " + strJobName + ", job does not exist!");
            }
        }

        /// <summary>
        /// Exchanges the local and remote instance, user and password in m_cDatabase; local A with
        /// remote B becomes local B with remote A, and calling it twice restores the original
        /// roles. Connections are not touched, so callers must drop them for the swap to affect DMO
        /// work.
        /// </summary>
        private void DatabaseSwitch()
        {
            string strInstanceName = m_cDatabase.InstanceName;
            string strUserName = m_cDatabase.UserName;
            string strPassword = m_cDatabase.Password;

            m_cDatabase.InstanceName = m_cDatabase.RemoteInstanceName;
            m_cDatabase.UserName = m_cDatabase.RemoteUserName;
            m_cDatabase.Password = m_cDatabase.RemotePassword;
            m_cUtility.WriteFile("Assigned " + m_cDatabase.InstanceName + " as local instance.");

            m_cDatabase.RemoteInstanceName = strInstanceName;
            m_cDatabase.RemoteUserName = strUserName;
            m_cDatabase.RemotePassword = strPassword;
            m_cUtility.WriteFile("Assigned " + m_cDatabase.RemoteInstanceName + " as remote instance.");
        }       

        /// <summary>
        /// Updates the login and password that the remote publisher stores for the registered
        /// subscriber strInstanceName. Both changes go into one BeginAlter/DoAlter batch, and
        /// failures are only logged.
        /// </summary>
        private void ChangeRegisteredSubscriber(string strInstanceName, string strLogin, string strPassword)
        {
            try
            {
                RegisteredSubscriber rSub;
                rSub = m_sqlRemoteServer.Replication.Publisher.RegisteredSubscribers.Item(strInstanceName);
                rSub.BeginAlter();
                rSub.ReplicationSecurity.StandardLogin = strLogin;
                rSub.ReplicationSecurity.StandardPassword = strPassword;
                rSub.DoAlter();
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Exception attempting to change registered subscriber information. " + e.Message);
            }
        }

        /// <summary>
        /// Handles each region row whose Connect value is "Connected". It switches the region's
        /// 'application' password from its decoded key to REGIONAL_CONVERSION_PASSWORD and makes
        /// the region the local side. It then starts the region's merge and history merge jobs,
        /// archives its history, and switches back. The passwords are left switched and the state
        /// becomes SET, so a later SendErrorMessage restores them.
        /// </summary>
        private void SynchronizeRegions()
        {
            bool bResponse = true;
            try
            {
                string inst;
                string regionPassword;
                DataTable table = RegionInformation.Tables["Region"];

                foreach (DataRow row in table.Rows)
                {
                    
                    if (row["Connect"].ToString().Equals("Connected"))
                    {
                        inst = row["RegionDBName"].ToString() + "\\SPSQL";
                        regionPassword = DecodeKey(row["LicenseNumber"].ToString());

                        if (ChangePassword(inst, regionPassword, REGIONAL_CONVERSION_PASSWORD))
                        {

                            m_cDatabase.RemoteInstanceName = inst;
                            m_cDatabase.RemoteUserName = APPLICATION_USERNAME;
                            m_cDatabase.RemotePassword = REGIONAL_CONVERSION_PASSWORD;
                            DatabaseSwitch();

                            m_cUtility.WriteFile("Changed 'application' password for region: " + inst);

                            StartMergeAgent();
                            SetHistoryPublicationName();
                            StartHistoryMergeAgent();
                            ArchiveHistory();
                            DatabaseSwitch();
                        }
                        else
                        {
                            // One failed password change fails the whole synchronize.
                            bResponse = false;
                        }
                    }
                }
                m_RegionalPswdChanged = enumRegionalPasswordState.SET;
                if (bResponse)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.PrintApplicationError("Caught an exception trying to remove syncronize regional databases." + e.Message, MessageBoxButtons.OK);
                bResponse = false;
            }
            if (!bResponse)
            {
                SendErrorMessage("Unable to syncronize regional databases.");
            }
        }

        /// <summary>
        /// Removes every index whose name starts with "index_" from each table of the named local
        /// database. A failure on one index is logged and the rest are still tried; false is
        /// returned only when the database lookup or the table enumeration fails.
        /// </summary>
        private bool RemoveInvalidIndex(string DatabaseName)
        {
            bool bResponse = true;
            try
            {
                Database DB;
                DB = this.m_sqlServer.Databases.Item(VerifyDatabase(DatabaseName, m_sqlServer), "dbo") as Database;
                this.Database.Database = VerifyDatabase(DatabaseName, m_sqlServer);
                string strName;
                foreach (SQLDMO.Table table in DB.Tables)
                {
                    foreach (Index2 idx in table.Indexes)
                    {
                        try
                        {
                            if (idx.Name != null)
                            {
                                strName = idx.Name.ToString();
                                if (strName.StartsWith("index_"))
                                {
                                    idx.Remove();
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                            m_cUtility.WriteFile("Caught an exception trying to remove Invalid Index." + e.Message);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Caught an exception trying to remove Invalid Indexes." + e.Message);
                bResponse = false;
            }
            return bResponse;
        }

        /// <summary>
        /// Runs usp_BackupData in SECUREPERFECTHISTORY through the local connect string, which
        /// inside SynchronizeRegions points at the region. A false result or an exception is only
        /// logged.
        /// </summary>
        private void ArchiveHistory()
        {
            string strSQLStatement;
            SqlConnection cn = null;
            try
            {
                strSQLStatement = "EXEC usp_BackupData";
                cn = new SqlConnection(m_cDatabase.ConnectString);
                cn.Open();
                cn.ChangeDatabase(SECUREPERFECTHISTORY);
                if (!ExecuteQuery(strSQLStatement, ref cn))
                {
                    m_cUtility.WriteFile("An error trying to Archive the History Database.");
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Caught an exception trying to Archive the History Database." + e.Message);
            }
            finally
            {
                cn.Close();
            }
        }

        /// <summary>
        /// Moves every region's password back from REGIONAL_CONVERSION_PASSWORD to its decoded key,
        /// for all rows regardless of their Connect value. ChangePassword results are ignored, and
        /// the state becomes RESET unless an exception interrupts the loop.
        /// </summary>
        private void ResetRegionalPasswordToOriginal()
        {
            try
            {
                DataTable table = RegionInformation.Tables["Region"];
                string inst;
                string regionPassword;
                foreach (DataRow row in table.Rows)
                {
                    inst = row["RegionDBName"].ToString() + "\\SPSQL";
                    regionPassword = DecodeKey(row["LicenseNumber"].ToString());
                    ChangePassword(inst, REGIONAL_CONVERSION_PASSWORD, regionPassword);
                }
                m_RegionalPswdChanged = enumRegionalPasswordState.RESET;
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Caught an exception trying to reset regional passwords. " + e.Message);
            }
        }

        /// <summary>
        /// Starts or stops the SQL Server Agent service through xp_servicecontrol in master on the
        /// local connection. Only the strings "start" and "stop" do anything, and failures are only
        /// logged.
        /// </summary>
        private void StartStopSQLAGENT(string state)
        {
            string strSQLStatement;
            SqlConnection cn = null;
            try
            {
                cn = new SqlConnection(m_cDatabase.ConnectString);
                cn.Open();
                cn.ChangeDatabase("master");
                if (state == "start")
                {
                    strSQLStatement = "exec xp_servicecontrol 'START', 'SQLServerAgent'";
                    if (!ExecuteQuery(strSQLStatement, ref cn))
                    {
                        m_cUtility.WriteFile("An error trying to start the SQL Server Agent.");
                    }
                }
                else if (state == "stop")
                {
                    strSQLStatement = "exec xp_servicecontrol 'STOP', 'SQLServerAgent'";
                    if (!ExecuteQuery(strSQLStatement, ref cn))
                    {
                        m_cUtility.WriteFile("An error trying to stop the SQL Server Agent.");
                    }
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Caught an exception trying to start or stop the SQL Server Agent." + e.Message);
            }
            finally
            {
                cn.Close();
            }
        }

        /// <summary>
        /// Replaces each dash with an underscore for use in a procedure name: "a-b-c" becomes
        /// "a_b_c".
        /// </summary>
        private string CheckDashes(string strRegionName)
        {
            return strRegionName.Replace("-", "_");
        }

        /// <summary>
        /// Server message callback that only advances the progress bar and pumps messages; the
        /// severity, number, state and text are ignored.
        /// </summary>
        private void OnServerMessageNotify(int nSeverity, int nMessageNumber, int nMessageState, string strMessage)
        {
            m_pbDatabase.Refresh();
            m_pbDatabase.PerformStep();
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// Polls sp_replmonitorhelppublication in DISTRIBUTOR_NAME for a merge publication. It
        /// returns the first row's status once that status is neither STARTED nor IN_PROGRESS. The
        /// table schema is declared up front so Fill loads into typed columns. Every attempt,
        /// failed or not, ends with a 10-second sleep, and an error leaves the last status
        /// unchanged. STARTED, then IN_PROGRESS, then SUCCEEDED returns SUCCEEDED after three polls
        /// and about 30 seconds. No rows return NONE.
        /// </summary>
        private enumAgentStatusCodes SnapshotAgentStatusHandler(string strInstanceName, string strConnectString, string strPublicationName, string strPublicationDatabase)
        {
            enumAgentStatusCodes eStatus = enumAgentStatusCodes.NONE;
            DataSet dsSnapShot = new DataSet();
            DataTable dtSnapShot = dsSnapShot.Tables.Add("SnapShotAgentStatus");
            dtSnapShot.Columns.Add("publisher_db", typeof(string));
            dtSnapShot.Columns.Add("publication", typeof(string));
            dtSnapShot.Columns.Add("publication_id", typeof(int));
            dtSnapShot.Columns.Add("publication_type", typeof(int));
            dtSnapShot.Columns.Add("status", typeof(int));
            dtSnapShot.Columns.Add("warning", typeof(int));
            dtSnapShot.Columns.Add("worst_latency", typeof(int));
            dtSnapShot.Columns.Add("best_latency", typeof(int));
            dtSnapShot.Columns.Add("average_latency", typeof(int));
            dtSnapShot.Columns.Add("last_distsync", typeof(string));
            dtSnapShot.Columns.Add("retention", typeof(int));
            dtSnapShot.Columns.Add("latencythreshold", typeof(int));
            dtSnapShot.Columns.Add("expirationthreshold", typeof(int));
            dtSnapShot.Columns.Add("agentnotrunningthreshold", typeof(int));
            dtSnapShot.Columns.Add("subscriptioncount", typeof(int));
            dtSnapShot.Columns.Add("runningdistagentcount", typeof(int));
            dtSnapShot.Columns.Add("snapshot_agentname", typeof(string));
            dtSnapShot.Columns.Add("logreader_agentname", typeof(string));
            dtSnapShot.Columns.Add("qreader_agentname", typeof(string));
            dtSnapShot.Columns.Add("worst_runspeedPerf", typeof(int));
            dtSnapShot.Columns.Add("best_runspeedPerf", typeof(int));
            dtSnapShot.Columns.Add("average_runspeedPerf", typeof(int));
            dtSnapShot.Columns.Add("retention_period_unit", typeof(Int16));

            SqlConnection cn = new SqlConnection(strConnectString);

            do
            {
                try
                {

                    // Clear empties the rows before each poll so an earlier result cannot be read
                    // again.
                    dtSnapShot.Clear();
                    SqlCommand cmd = new SqlCommand(DISTRIBUTOR_NAME + "..sp_replmonitorhelppublication", cn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    SqlParameter param = cmd.Parameters.Add("@publisher", SqlDbType.NVarChar, 128);
                    param.Value = strInstanceName;

                    param = cmd.Parameters.Add("@publisher_db", SqlDbType.NVarChar, 128);
                    param.Value = strPublicationDatabase;

                    param = cmd.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                    param.Value = strPublicationName;

                    param = cmd.Parameters.Add("@publication_type", SqlDbType.Int, 4);
                    param.Value = enumPublicationTypes.MERGE;//Publication types are different than constants

                    SqlDataAdapter da = new SqlDataAdapter();
                    cn.Open();
                    da.SelectCommand = cmd;
                    da.Fill(dsSnapShot, "SnapShotAgentStatus");

                    for (int i = 0; i < dtSnapShot.Rows.Count; i++)
                    {
                        try
                        {
                            DataRow row = dtSnapShot.Rows[0];
                            eStatus = (enumAgentStatusCodes)Convert.ToInt32(row["status"].ToString());
                        }
                        catch (Exception e)
                        {
                            m_cUtility.WriteFile(e.Message);
                        }
                    }

                    cn.Close();
                    m_pbDatabase.Refresh();
                    m_pbDatabase.PerformStep();
                }
                catch (SqlException e)
                {
                    m_cUtility.WriteFile("Error: Unable to create Snapshot Agent status. " + e.Message);
                }
                catch (System.Exception e)
                {
                    m_cUtility.WriteFile("Error: Unable to create Snapshot Agent status. " + e.Message);
                }
                finally
                {
                    cn.Close();
                    System.Threading.Thread.Sleep(10000);
                }

            } while (eStatus == enumAgentStatusCodes.IN_PROGRESS || eStatus == enumAgentStatusCodes.STARTED);

            return eStatus;
        }

        /// <summary>
        /// Returns the job_id from the first row of sp_helppublication_snapshot for
        /// strPublicationName, called through strConnectString. It returns an empty string when
        /// there is no row or the call fails, and callers test the trimmed length.
        /// </summary>
        private string GetJobIdForPublication(string strPublicationName, string strConnectString)
        {

            string strJobId = "";

            DataSet dsPublication = new DataSet();
            DataTable dtPublication = dsPublication.Tables.Add("PublicationInfo");
            dtPublication.Columns.Add("id", typeof(int));
            dtPublication.Columns.Add("name", typeof(string));
            dtPublication.Columns.Add("publisher_security_mode", typeof(Int16));
            dtPublication.Columns.Add("publisher_login", typeof(string));
            dtPublication.Columns.Add("publisher_password", typeof(string));
            dtPublication.Columns.Add("job_id", typeof(string));
            dtPublication.Columns.Add("job_login", typeof(string));
            dtPublication.Columns.Add("job_password", typeof(string));
            dtPublication.Columns.Add("schedule_name", typeof(string));
            dtPublication.Columns.Add("frequency_type", typeof(int));
            dtPublication.Columns.Add("frequency_interval", typeof(int));
            dtPublication.Columns.Add("frequency_subday_type", typeof(int));
            dtPublication.Columns.Add("frequency_subday_interval", typeof(int));
            dtPublication.Columns.Add("frequency_relative_interval", typeof(int));
            dtPublication.Columns.Add("frequency_recurrence_factor", typeof(int));
            dtPublication.Columns.Add("active_start_date", typeof(int));
            dtPublication.Columns.Add("active_end_date", typeof(int));
            dtPublication.Columns.Add("active_start_time", typeof(int));
            dtPublication.Columns.Add("active_end_time", typeof(int));

            SqlConnection cn = new SqlConnection(strConnectString);

            try
            {
                dtPublication.Clear();
                SqlCommand cmd = new SqlCommand("sp_helppublication_snapshot", cn);
                cmd.CommandType = CommandType.StoredProcedure;

                SqlParameter param = cmd.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                param.Value = strPublicationName;

                SqlDataAdapter da = new SqlDataAdapter();
                cn.Open();
                da.SelectCommand = cmd;
                da.Fill(dsPublication, "PublicationInfo");

                for (int i = 0; i < dtPublication.Rows.Count; i++)
                {
                    try
                    {
                        DataRow row = dtPublication.Rows[0];
                        strJobId = row["job_id"].ToString();
                    }
                    catch (Exception e)
                    {
                        m_cUtility.WriteFile(e.Message);
                    }
                }

                cn.Close();
            }
            catch (SqlException e)
            {
                m_cUtility.WriteFile("Error: Unable to get JobId for Publication: " + strPublicationName + e.Message);
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Unable to get JobId for Publication: " + strPublicationName + e.Message);
            }
            finally
            {
                cn.Close();
            }

            return strJobId;
        }

        /// <summary>
        /// Polls sp_replmonitorhelpsubscription in DISTRIBUTOR_NAME for the merge publication. It
        /// takes the status of the row whose subscriber is the local InstanceName and whose
        /// subscriber database is SECUREPERFECT, whatever strPublicationDatabase is; later matching
        /// rows overwrite earlier ones. Each attempt ends with a 1-second sleep, and the loop
        /// repeats while the status is STARTED or IN_PROGRESS. No matching row returns NONE.
        /// </summary>
        private enumAgentStatusCodes MergeAgentStatusHandler(string strInstanceName, string strConnectString, string strPublicationName, string strPublicationDatabase)
        {
            enumAgentStatusCodes eStatus = enumAgentStatusCodes.NONE;
            string subscriber = "";
            string subscriberDb = "";

            DataSet dsMergeAgent = new DataSet();
            DataTable dtMergeAgent = dsMergeAgent.Tables.Add("MergeAgentStatus");
            dtMergeAgent.Columns.Add("status", typeof(int));
            dtMergeAgent.Columns.Add("warning", typeof(int));
            dtMergeAgent.Columns.Add("subscriber", typeof(string));
            dtMergeAgent.Columns.Add("subscriber_db", typeof(string));
            dtMergeAgent.Columns.Add("publisher_db", typeof(string));
            dtMergeAgent.Columns.Add("publication", typeof(string));
            dtMergeAgent.Columns.Add("publication_type", typeof(int));
            dtMergeAgent.Columns.Add("subtype", typeof(int));
            dtMergeAgent.Columns.Add("latency", typeof(int));
            dtMergeAgent.Columns.Add("latencythreshold", typeof(int));
            dtMergeAgent.Columns.Add("agentnotrunning", typeof(int));
            dtMergeAgent.Columns.Add("agentnotrunningthreshold", typeof(int));
            dtMergeAgent.Columns.Add("timetoexpiration", typeof(int));
            dtMergeAgent.Columns.Add("expirationthreshold", typeof(int));
            dtMergeAgent.Columns.Add("last_distsync", typeof(string));
            dtMergeAgent.Columns.Add("distribution_agentname", typeof(string));
            dtMergeAgent.Columns.Add("mergeagentname", typeof(string));
            dtMergeAgent.Columns.Add("mergesubscriptionfriendlyname", typeof(string));
            dtMergeAgent.Columns.Add("mergeagentlocation", typeof(string));
            dtMergeAgent.Columns.Add("mergeconnectiontype", typeof(int));
            dtMergeAgent.Columns.Add("mergePerformance", typeof(int));
            dtMergeAgent.Columns.Add("mergerunspeed", typeof(float));
            dtMergeAgent.Columns.Add("mergerunduration", typeof(int));
            dtMergeAgent.Columns.Add("monitorranking", typeof(int));
            dtMergeAgent.Columns.Add("distributionagentjobid", typeof(int));
            dtMergeAgent.Columns.Add("mergeagentjobid", typeof(byte[]));
            dtMergeAgent.Columns.Add("distributionagentid", typeof(int));
            dtMergeAgent.Columns.Add("distributionagentprofileid", typeof(int));
            dtMergeAgent.Columns.Add("mergeagentid", typeof(int));
            dtMergeAgent.Columns.Add("mergeagentprofileid", typeof(int));

            SqlConnection cn = new SqlConnection(strConnectString);

            do
            {
                try
                {
                    m_cUtility.WriteFile("Clear data table for merge agent handler.");
                    dtMergeAgent.Clear();
                    SqlCommand cmd = new SqlCommand(DISTRIBUTOR_NAME + "..sp_replmonitorhelpsubscription", cn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    SqlParameter param = cmd.Parameters.Add("@publisher", SqlDbType.NVarChar, 128);
                    param.Value = strInstanceName;

                    param = cmd.Parameters.Add("@publisher_db", SqlDbType.NVarChar, 128);
                    param.Value = strPublicationDatabase;

                    param = cmd.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                    param.Value = strPublicationName;

                    param = cmd.Parameters.Add("@publication_type", SqlDbType.Int, 4);
                    param.Value = enumPublicationTypes.MERGE;//Publication types are different than constants

                    param = cmd.Parameters.Add("@mode", SqlDbType.Int, 4);
                    param.Value = 0;

                    m_cUtility.WriteFile("SqlCommand: " + cmd.CommandText.ToString());
                    SqlDataAdapter da = new SqlDataAdapter();
                    cn.Open();
                    da.SelectCommand = cmd;
                    da.Fill(dsMergeAgent, "MergeAgentStatus");
                    m_cUtility.WriteFile("Fill dataset for merge agent status. Rows available: " + dtMergeAgent.Rows.Count.ToString());

                    for (int i = 0; i < dtMergeAgent.Rows.Count; i++)
                    {
                        try
                        {
                            DataRow row = dtMergeAgent.Rows[i];
                            subscriber = row["subscriber"].ToString().Trim();
                            subscriberDb = row["subscriber_db"].ToString().Trim();
                            m_cUtility.WriteFile("Subscriber: " + subscriber.ToString() + ". Subscriber Database: " + subscriberDb.ToString());
                            // Both sides are trimmed before the comparison, so trailing spaces in
                            // the monitor output do not prevent a match.
                            if (subscriber.Equals(m_cDatabase.InstanceName.Trim()) && subscriberDb.Equals(SECUREPERFECT))
                            {
                                eStatus = (enumAgentStatusCodes)Convert.ToInt32(row["status"].ToString());
                                m_cUtility.WriteFile("Found record. Status is: " + eStatus.ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            m_cUtility.WriteFile(e.Message);
                        }
                    }

                    cn.Close();
                    m_pbDatabase.Refresh();
                    m_pbDatabase.PerformStep();
                }
                catch (SqlException e)
                {
                    m_cUtility.WriteFile("Error: Unable to create Merge Agent status. " + e.Message);
                }
                catch (System.Exception e)
                {
                    m_cUtility.WriteFile("Error: Unable to create Merge Agent status. " + e.Message);
                }
                finally
                {
                    cn.Close();
                    System.Threading.Thread.Sleep(1000);
                }

            } while (eStatus == enumAgentStatusCodes.IN_PROGRESS || eStatus == enumAgentStatusCodes.STARTED);

            return eStatus;
        }

        /// <summary>
        /// Removes the trigger tr_&lt;table&gt; from each table of the local SECUREPERFECTHISTORY
        /// database that is listed in HISTORY_ARTICLES_FILE; a missing trigger is only logged. It
        /// relies on m_sqlServer being connected. Only SqlException is caught at this level, so
        /// other exceptions reach the caller.
        /// </summary>
        private void CleanTrigger()
        {
            try
            {
                string trigger = "";
                clsRegistry reg = new clsRegistry();
                reg.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
                reg.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
                string path = reg.Read("Main Path");

                try
                {
                    if (!path.EndsWith("\\"))
                        path += "\\";
                }
                catch (System.ArgumentNullException ane)
                {
                    m_cUtility.WriteFile("Unable to create Publication/Articles. " + ane.Message);
                }

                path += HISTORY_ARTICLES_FILE;

                if (!System.IO.File.Exists(path))
                {
                    m_cUtility.WriteFile("Unable to find file: " + HISTORY_ARTICLES_FILE);
                    return;
                }
                ArrayList alTables = new ArrayList();


                XmlDataDocument xmlD = RetrieveXML(path);
                for (int tableCount = 0; tableCount < xmlD.DataSet.Tables.Count; tableCount++)
                {
                    DataRowCollection rows = xmlD.DataSet.Tables[tableCount].Rows;

                    foreach (DataRow row in rows)
                    {
                        alTables.Add(row["name"].ToString());
                    }
                }

                Trigger trig;
                Database db = m_sqlServer.Databases.Item(VerifyDatabase(SECUREPERFECTHISTORY, m_sqlServer), "dbo") as Database;
                foreach (SQLDMO.Table table in db.Tables)
                {
                    string name = table.Name;
                    if (alTables.Contains(name))
                    {
                        trigger = "tr_" + name;
                        try
                        {
                            trig = table.Triggers.Item(trigger, "dbo") as Trigger;
                            trig.Remove();
                        }
                        catch (System.Exception e)
                        {
                            m_cUtility.WriteFile("Trigger " + trigger + " does not exist. " + e.Message);
                        }
                    }
                }
            }
            catch (SqlException e)
            {
                m_cUtility.WriteFile("Error: Unable to clean triggers. " + e.Message);
            }
        }
        #endregion
    }
}
