/*
 * Part of clsDatabaseReplication that creates the merge publication and its articles and starts
 * the agents. On SQL Server 2005 it adds the publication through SQL-DMO and the articles through
 * sp_addmergearticle, then starts the snapshot through its SQL Agent job. On SQL Server 2000 it
 * runs the snapshot and merge agents in-process through their ActiveX controls. A successful step
 * raises ThreadAlert to advance the running sequence, and failures go to SendErrorMessage or
 * ReportAgentError. The history steps advance the sequence only when m_bAlert is set, and
 * m_bTerminateThreads makes any agent error end the thread silently.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Xml;
using SQLDMO;
using SQLINITXLib;
using SQLMERGXLib;

namespace SPCreateDB
{
    public partial class clsDatabaseReplication
    {
        #region SQL Server 2005 Articles and Agents
        /// <summary>
        /// Each row of the articles file supplies the columns name, index, range and threshold. The
        /// publication is added through DMO, and then the articles are added through a separate
        /// ADO.NET connection.
        /// </summary>
        private void CreatePublicationArticlesSQL2005()
        {
            bool bGlobalResponse = true;
            SqlConnection cn = null;
            try
            {
                // Without a DMO connection, the error is reported and no alert is raised.
                if (!ConnectWithDMO())
                {
                    SendErrorMessage("Unable to create Publication/Articles. Could not connect to Server.");
                    return;
                }
                string path = System.IO.Path.Combine(MainPath(), ARTICLES_FILE);

                MergePublication mPub = new MergePublication();
                mPub.Name = PUBLICATION_NAME;
                mPub.Description = "Merge publication of SecurePerfect database from Publisher " + m_cDatabase.InstanceName;
                // Allows push subscriptions to the publication.
                mPub.PublicationAttributes = SQLDMO_PUBATTRIB_TYPE.SQLDMOPubAttrib_AllowPush;
                mPub.KeepPartitionChanges = true;

                // The publication is added to the replication database named by VerifyDatabase for
                // the current m_cDatabase.Database.
                ReplicationDatabase pdb = SqlServer.Replication.ReplicationDatabases.Item(VerifyDatabase(m_cDatabase.Database, m_sqlServer));
                pdb.EnableMergePublishing = true;
                pdb.MergePublications.Add(mPub);
                // A missing articles file is both logged and reported, and the method returns
                // without raising ThreadAlert.
                if (!System.IO.File.Exists(path))
                {
                    m_cUtility.WriteFile("Unable to create Publication/Articles. Could not find file: " + ARTICLES_FILE);
                    SendErrorMessage("Unable to create Publication/Articles. Could not find file: " + ARTICLES_FILE);
                    return;
                }
                XmlDataDocument xmlD = RetrieveXML(path);
                cn = new SqlConnection(m_cDatabase.ConnectString);
                cn.Open();
                // The break below leaves only the inner loop, and the bGlobalResponse test then
                // stops the outer one. For example, a failure on the third row of table 0 adds no
                // more articles from any table.
                for (int tableCount = 0; tableCount < xmlD.DataSet.Tables.Count && bGlobalResponse; tableCount++)
                {
                    foreach (DataRow row in xmlD.DataSet.Tables[tableCount].Rows)
                    {
                        string name = row["name"].ToString();
                        // A new command is built for each row because the identity parameters are
                        // added only for some rows.
                        SqlCommand cmd = new SqlCommand("sp_addmergearticle", cn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@publication", SqlDbType.NVarChar, 128).Value = PUBLICATION_NAME;
                        cmd.Parameters.Add("@article", SqlDbType.NVarChar, 128).Value = name;
                        cmd.Parameters.Add("@source_object", SqlDbType.NVarChar, 128).Value = name;
                        cmd.Parameters.Add("@type", SqlDbType.NVarChar, 20).Value = "table";
                        cmd.Parameters.Add("@description", SqlDbType.NVarChar, 255).Value = name;
                        cmd.Parameters.Add("@source_owner", SqlDbType.NVarChar, 128).Value = "dbo";
                        // Column tracking makes merge conflicts be detected per column rather than
                        // per row.
                        cmd.Parameters.Add("@column_tracking", SqlDbType.NVarChar, 10).Value = "true";
                        // As in the SQL Server 2000 branch, index 1 rows get automatic identity ranges.
                        if (Convert.ToInt32(row["index"]) == 1)
                        {
                            cmd.Parameters.Add("@auto_identity_range", SqlDbType.NVarChar, 5).Value = "true";
                            // For example, range 10000 and threshold 80 give the publisher and
                            // each subscriber blocks of 10000 identity values, with a new block
                            // assigned once 80 percent of one is used.
                            cmd.Parameters.Add("@pub_identity_range", SqlDbType.BigInt).Value = Convert.ToInt64(row["range"]);
                            cmd.Parameters.Add("@identity_range", SqlDbType.BigInt).Value = Convert.ToInt64(row["range"]);
                            cmd.Parameters.Add("@threshold", SqlDbType.Int).Value = Convert.ToInt32(row["threshold"]);
                        }
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (System.Exception e)
                        {
                            m_cUtility.WriteFile("Error: " + e.Message);
                            bGlobalResponse = false;
                            break;
                        }
                    }
                }
                // The sequence advances only when every article was added.
                if (bGlobalResponse)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                // PrintApplicationError shows a message box, which blocks this thread until the
                // box is dismissed.
                m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                bGlobalResponse = false;
            }
            finally
            {
                if (cn != null)
                {
                    cn.Close();
                }
            }
            // Both a failed article and an unexpected exception end with this one generic message,
            // after the connection has been closed.
            if (!bGlobalResponse)
            {
                SendErrorMessage("Unable to create Publication/Articles.");
            }
        }

        /// <summary>
        /// Resets the snapshot job's schedule, starts the job, waits, and fails the step only when
        /// the status handler reports FAILED.
        /// </summary>
        private void StartSnapShotAgentSQL2005()
        {
            try
            {
                if (!ConnectWithDMO())
                {
                    m_cUtility.WriteFile("StartSnapShotAgent(): Unable to connect to local server.");
                }
                // A failed DMO connection is only logged, and the steps go on. The job name is the
                // instance, the database name from VerifyDatabase and PUBLICATION_NAME, joined by
                // '-'.
                AlterSnapShotJobSchedule(m_cDatabase.InstanceName + "-" + VerifyDatabase(SECUREPERFECT, m_sqlServer) + "-" + PUBLICATION_NAME);

                // This change stays on the shared m_cDatabase, so every later ConnectString and
                // RemoteConnectString read uses the SECUREPERFECT catalog.
                m_cDatabase.Database = SECUREPERFECT;
                string jobId = GetJobIdForPublication(PUBLICATION_NAME, m_cDatabase.ConnectString);
                // When no job id is found, the error is only logged, and the wait and status check
                // still run.
                if (jobId.Trim().Length > 0)
                {
                    SqlConnection cn = new SqlConnection(m_cDatabase.ConnectString);
                    try
                    {
                        // sp_start_job returns once the job has started, not when it finishes,
                        // which is why the status is polled after a pause.
                        SqlCommand cmd = new SqlCommand("msdb.dbo.sp_start_job", cn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@job_id", SqlDbType.NVarChar, 64).Value = jobId;
                        cn.Open();
                        cmd.ExecuteNonQuery();
                    }
                    finally
                    {
                        cn.Close();
                    }
                }
                else
                {
                    m_cUtility.WriteFile("Error starting job for snap shot agent.");
                }

                // The snapshot job gets 10 seconds to start before its status is polled.
                System.Threading.Thread.Sleep(10000);
                // Only FAILED stops the step; any other status lets it advance.
                if (SnapshotAgentStatusHandler(m_cDatabase.InstanceName, m_cDatabase.ConnectString, PUBLICATION_NAME, SECUREPERFECT) == enumAgentStatusCodes.FAILED)
                {
                    throw (new Exception("The snapshot agent failed."));
                }
                // The snapshot step ends the global and the recreate sequences' agent step, so it always advances them.
                ThreadAlert(this, new EventArgs());
            }
            catch (System.Exception e)
            {
                ReportAgentError(e, "Unable to Start SnapShot Agent.", true);
            }
        }
        #endregion

        #region SQL Server 2000 Agent Controls
        /// <summary>
        /// The snapshot agent runs in-process, and Run returns when it ends. Success always
        /// advances the sequence.
        /// </summary>
        private void StartSnapShotAgentSQL2000()
        {
            try
            {
                RunSnapShotAgent(m_cDatabase.InstanceName, m_cDatabase.UserName, m_cDatabase.Password, SECUREPERFECT, PUBLICATION_NAME);
                ThreadAlert(this, new EventArgs());
            }
            catch (System.Exception e)
            {
                ReportAgentError(e, "Unable to Start SnapShot Agent.", true);
            }
        }

        private void StartMergeAgentSQL2000()
        {
            try
            {
                // The remote server is the publisher in every sequence that merges: the region's global
                // server, or the global server once DatabaseSwitch made the region local.
                RunMergeAgent(SECUREPERFECT, PUBLICATION_NAME, SECUREPERFECT);
                // m_bAlert decides whether this merge advances the running sequence.
                if (m_bAlert)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                ReportAgentError(e, "Unable to Start Merge Agent.", true);
            }
        }

        /// <summary>
        /// For SERVER the local instance publishes the history database; for the other options the
        /// remote instance does, using the remote credentials.
        /// </summary>
        private void StartHistorySnapShotAgentSQL2000()
        {
            try
            {
                if (m_cDatabase.ReplicationOption == clsDatabase.replication.SERVER)
                {
                    RunSnapShotAgent(m_cDatabase.InstanceName, m_cDatabase.UserName, m_cDatabase.Password, GE_SECUREPERFECTHISTORY, PUBLICATION_NAME_HISTORY);
                }
                else
                {
                    RunSnapShotAgent(m_cDatabase.RemoteInstanceName, m_cDatabase.RemoteUserName, m_cDatabase.RemotePassword, GE_SECUREPERFECTHISTORY, PUBLICATION_NAME_HISTORY);
                }
                if (m_bAlert)
                {
                    ThreadAlert(this, new EventArgs());
                }
            }
            catch (System.Exception e)
            {
                ReportAgentError(e, "Unable to Start SnapShot Agent.", m_bAlert);
            }
        }

        private void StartHistoryMergeAgentSQL2000()
        {
            try
            {
                RunMergeAgent(GE_SECUREPERFECTHISTORY, PUBLICATION_NAME_HISTORY, SECUREPERFECTHISTORY);

                // The default region values are reapplied once the history merge has run.
                // SetDefaultRegion must not raise the alert that this method raises below.
                bool bAlert = m_bAlert;
                // m_bAlert is saved and restored around the call so that the alert below still
                // follows the caller's setting.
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
                ReportAgentError(e, "Unable to Start Merge Agent.", m_bAlert);
            }
        }

        /// <summary>
        /// As in the agents' SQL Server 2005 methods: a cancelled run only ends the thread, and a run that must
        /// not advance the sequence (bAlert false) is only logged.
        /// </summary>
        private void ReportAgentError(System.Exception e, string strMessage, bool bAlert)
        {
            // Cancellation takes precedence over reporting: the error is dropped and only the
            // ended flag is set for the terminating code.
            if (m_bTerminateThreads)
            {
                m_bThreadEnded = true;
            }
            else if (bAlert)
            {
                m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                SendErrorMessage(strMessage);
            }
            else
            {
                m_cUtility.WriteFile("Error: " + strMessage + " " + e.Message);
            }
        }

        /// <summary>
        /// The given instance acts as both publisher and distributor with the same SQL login.
        /// Terminate runs in finally, so the control is released even when Initialize or Run
        /// throws, and the exception still reaches the caller's ReportAgentError.
        /// </summary>
        private void RunSnapShotAgent(string strInstanceName, string strUserName, string strPassword, string strDatabase, string strPublication)
        {
            SQLSnapshotClass snapshot = new SQLSnapshotClass();
            snapshot.Publisher = strInstanceName;
            snapshot.PublisherDatabase = strDatabase;
            snapshot.Publication = strPublication;
            snapshot.PublisherSecurityMode = SQLINITXLib.SECURITY_TYPE.DB_AUTHENTICATION;
            snapshot.PublisherLogin = strUserName;
            snapshot.PublisherPassword = strPassword;
            // The publisher is its own distributor.
            snapshot.Distributor = strInstanceName;
            snapshot.DistributorSecurityMode = SQLINITXLib.SECURITY_TYPE.DB_AUTHENTICATION;
            snapshot.DistributorLogin = strUserName;
            snapshot.DistributorPassword = strPassword;
            snapshot.Status += new SnapshotStatusEventHandler(SnapShotAgentStatus);
            try
            {
                snapshot.Initialize();
                snapshot.Run();
            }
            finally
            {
                snapshot.Terminate();
            }
        }

        /// <summary>
        /// Runs a push merge in which the remote instance is publisher and distributor and the
        /// local instance is subscriber. The subscriber database may differ from the publisher's,
        /// as in the history call that passes GE_SECUREPERFECTHISTORY and SECUREPERFECTHISTORY.
        /// </summary>
        private void RunMergeAgent(string strPublisherDatabase, string strPublication, string strSubscriberDatabase)
        {
            SQLMergeClass merge = new SQLMergeClass();
            merge.Publisher = m_cDatabase.RemoteInstanceName;
            merge.PublisherDatabase = strPublisherDatabase;
            merge.Publication = strPublication;
            merge.PublisherSecurityMode = SQLMERGXLib.SECURITY_TYPE.DB_AUTHENTICATION;
            merge.PublisherLogin = m_cDatabase.RemoteUserName;
            merge.PublisherPassword = m_cDatabase.RemotePassword;
            merge.Distributor = m_cDatabase.RemoteInstanceName;
            merge.DistributorSecurityMode = SQLMERGXLib.SECURITY_TYPE.DB_AUTHENTICATION;
            merge.DistributorLogin = m_cDatabase.RemoteUserName;
            merge.DistributorPassword = m_cDatabase.RemotePassword;
            merge.Subscriber = m_cDatabase.InstanceName;
            merge.SubscriberDatabase = strSubscriberDatabase;
            merge.SubscriberSecurityMode = SQLMERGXLib.SECURITY_TYPE.DB_AUTHENTICATION;
            merge.SubscriberLogin = m_cDatabase.UserName;
            merge.SubscriberPassword = m_cDatabase.Password;
            merge.SubscriptionType = SUBSCRIPTION_TYPE.PUSH;
            merge.Status += new MergeStatusEventHandler(MergeAgentStatus);
            try
            {
                merge.Initialize();
                merge.Run();
            }
            finally
            {
                merge.Terminate();
            }
        }
        #endregion
    }
}
