/*
 * Base class for the replication steps, holding the shared settings, the log and the progress
 * controls that Initialize hands over, which must be set before any helper runs. Its helpers run
 * SQL against the local instance through clsDatabase.ConnectString, run GO-separated scripts from
 * the folder read from the registry, read the Region rows lazily, check whether the server is
 * clustered and change the application login's password. Most helpers log failures through
 * clsUtility and answer false, while ReturnExecuteQuery and RetrieveXML let exceptions reach their
 * caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace SPCreateDB
{
    public class clsBase
    {
        /// <summary>
        /// The database name that UpdateRegionInformation switches to and that the replication
        /// steps pass as publisher or subscriber database.
        /// </summary>
        protected const string SECUREPERFECT = "SecurePerfect";
        protected const string APPLICATION_USERNAME = "application";
        private const string REGION_TABLE = "Region";

        protected clsDatabase m_cDatabase;
        protected clsUtility m_cUtility;
        protected ProgressBar m_pbDatabase;
        protected Label m_lblProcessing;
        protected string[] m_strDatabase;
        /// <summary>
        /// Null means the Region rows have not been read yet; RegionInformation reads them on first
        /// access.
        /// </summary>
        private DataSet m_dsRegionInformation = null;
        private string m_strRegionName = "";

        /// <summary>
        /// Hands over the settings, the log and the controls that the replication steps drive.
        /// </summary>
        public void Initialize(clsDatabase cDatabase, clsUtility cUtility, ProgressBar pbDatabase, Label lblProcessing, string[] strDatabase)
        {
            m_cDatabase = cDatabase;
            m_cUtility = cUtility;
            m_pbDatabase = pbDatabase;
            m_lblProcessing = lblProcessing;
            m_strDatabase = strDatabase;
        }

        #region Properties
        public clsDatabase Database
        {
            get { return m_cDatabase; }
        }

        public string RegionName
        {
            get { return m_strRegionName; }
            set { m_strRegionName = value; }
        }

        /// <summary>
        /// The Region rows of the local SecurePerfect database, read on first use.
        /// </summary>
        public DataSet RegionInformation
        {
            get
            {
                // After the first load every read returns the cached DataSet; only an explicit
                // UpdateRegionInformation call refreshes it.
                if (m_dsRegionInformation == null)
                {
                    UpdateRegionInformation();
                }
                return m_dsRegionInformation;
            }
        }
        #endregion

        #region Queries
        /// <summary>
        /// Opens its own connection for one statement and closes it in finally. Errors from Open
        /// are logged with the SQL here, and execution errors are caught and logged by the
        /// overload.
        /// </summary>
        protected bool ExecuteQuery(string strSQL)
        {
            SqlConnection cn = new SqlConnection(m_cDatabase.ConnectString);
            try
            {
                cn.Open();
                return ExecuteQuery(strSQL, ref cn);
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: " + e.Message + " SQL: " + strSQL);
                return false;
            }
            finally
            {
                cn.Close();
            }
        }

        /// <summary>
        /// The caller owns the connection and keeps it open across calls. A failing statement is
        /// logged and returns false rather than throwing, so a script can go on with its next
        /// batch.
        /// </summary>
        protected bool ExecuteQuery(string strSQL, ref SqlConnection cn)
        {
            try
            {
                SqlCommand cmd = new SqlCommand(strSQL, cn);
                cmd.CommandTimeout = 60;
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: " + e.Message + " SQL: " + strSQL);
                return false;
            }
        }

        /// <summary>
        /// Exceptions are not caught here, so callers wrap this call. ExecuteScalar returns the
        /// first column of the first row, or null when there are no rows.
        /// </summary>
        protected object ReturnExecuteQuery(string strSQL, ref SqlConnection cn)
        {
            SqlCommand cmd = new SqlCommand(strSQL, cn);
            cmd.CommandTimeout = 60;
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Runs a script from the Main Path folder, one batch between GO lines at a time.
        /// </summary>
        protected bool OpenScriptFile(string strFileName)
        {
            bool bResponse = true;
            try
            {
                // When MainPath finds no registry value it returns null, Path.Combine throws, and
                // the outer catch logs the failure and returns false.
                string strScript = File.ReadAllText(Path.Combine(MainPath(), strFileName));
                SqlConnection cn = new SqlConnection(m_cDatabase.ConnectString);
                try
                {
                    cn.Open();
                    // Multiline makes ^ and $ match at each line, so only a line holding just GO
                    // (in any case, with surrounding whitespace) separates batches.
                    // "A\nGO\nB\ngo\n" yields batches "A" and "B" plus an empty trailing piece.
                    foreach (string strBatch in System.Text.RegularExpressions.Regex.Split(strScript, @"^\s*GO\s*$",
                        System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        // Empty or whitespace-only pieces, such as the one after a final GO, are
                        // skipped.
                        if (strBatch.Trim().Length > 0)
                        {
                            // The &= keeps running the later batches after a failure, but the
                            // result stays false if any batch failed.
                            bResponse &= ExecuteQuery(strBatch, ref cn);
                        }
                    }
                }
                finally
                {
                    cn.Close();
                }
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Unable to run script " + strFileName + ". " + e.Message);
                bResponse = false;
            }
            return bResponse;
        }

        /// <summary>
        /// ReadXml infers the tables from the file, and callers reach the rows through the returned
        /// document's DataSet.
        /// </summary>
        protected XmlDataDocument RetrieveXML(string strPath)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(strPath);
            return new XmlDataDocument(ds);
        }

        protected void UpdateRegionInformation()
        {
            // A new DataSet replaces the old one, so a caller still enumerating the old rows is not disturbed.
            DataSet ds = new DataSet();
            SqlConnection cn = new SqlConnection(m_cDatabase.ConnectString);
            try
            {
                cn.Open();
                // The query always runs in SECUREPERFECT, whatever catalog m_cDatabase.Database
                // currently names.
                cn.ChangeDatabase(SECUREPERFECT);
                SqlDataAdapter da = new SqlDataAdapter("SELECT Id, RegionDBName, LicenseNumber, SPReplicationSchedule, Connect FROM Region", cn);
                da.Fill(ds, REGION_TABLE);
                // The cache is replaced only after Fill succeeds.
                m_dsRegionInformation = ds;
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Unable to read the Region information. " + e.Message);
                // On failure, rows loaded earlier are kept. On a first failure an empty Region
                // table is stored, so callers see zero rows instead of a null DataSet or a missing
                // table.
                if (m_dsRegionInformation == null)
                {
                    ds.Tables.Add(REGION_TABLE);
                    m_dsRegionInformation = ds;
                }
            }
            finally
            {
                cn.Close();
            }
        }

        protected bool IsCluster()
        {
            bool bResponse = false;
            SqlConnection cn = new SqlConnection(m_cDatabase.ConnectString);
            try
            {
                cn.Open();
                // Any error, including a result that cannot be converted to an integer, is logged
                // and leaves the answer false.
                bResponse = Convert.ToInt32(ReturnExecuteQuery("SELECT SERVERPROPERTY('IsClustered')", ref cn)) == 1;
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Unable to tell whether the server is clustered. " + e.Message);
            }
            finally
            {
                cn.Close();
            }
            return bResponse;
        }

        /// <summary>
        /// Logs in to the instance as the application user with the old password and sets the new one.
        /// </summary>
        protected bool ChangePassword(string strInstanceName, string strOldPassword, string strNewPassword)
        {
            // A separate connection logs in as the application user with the old password, so a
            // failed login also ends the change. Pooling is off so that the connection is not kept
            // in the pool after it closes.
            bool bResponse = false;
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = strInstanceName;
            builder.InitialCatalog = "master";
            builder.UserID = APPLICATION_USERNAME;
            builder.Password = strOldPassword;
            builder.Pooling = false;
            SqlConnection cn = new SqlConnection(builder.ConnectionString);
            try
            {
                SqlCommand cmd = new SqlCommand("sp_password", cn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@old", SqlDbType.NVarChar, 128).Value = strOldPassword;
                cmd.Parameters.Add("@new", SqlDbType.NVarChar, 128).Value = strNewPassword;
                cmd.Parameters.Add("@loginame", SqlDbType.NVarChar, 128).Value = APPLICATION_USERNAME;
                cn.Open();
                cmd.ExecuteNonQuery();
                bResponse = true;
            }
            catch (System.Exception e)
            {
                m_cUtility.WriteFile("Error: Unable to change the " + APPLICATION_USERNAME + " password on " + strInstanceName + ". " + e.Message);
            }
            finally
            {
                cn.Close();
            }
            return bResponse;
        }
        #endregion

        /// <summary>
        /// The region's key is kept Base64-encoded in LicenseNumber; an empty column gives an empty key.
        /// </summary>
        protected string DecodeKey(string strLicenseNumber)
        {
            // Whitespace around the column value is trimmed first. A value that is not valid
            // Base64 throws FormatException to the caller, and the decoded bytes are read as
            // UTF-8.
            return Encoding.UTF8.GetString(Convert.FromBase64String(strLicenseNumber.Trim()));
        }

        /// <summary>
        /// Returns the "Main Path" value of the configuration key under the local machine hive, or
        /// null when the key or value is missing.
        /// </summary>
        protected string MainPath()
        {
            clsRegistry reg = new clsRegistry();
            reg.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
            reg.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
            return reg.Read("Main Path");
        }
    }
}
