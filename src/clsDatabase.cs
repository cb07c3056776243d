/*
 * Holds the connection settings of the local and the remote SQL Server instance together with the
 * replication options parsed from the settings. Both connect strings are rebuilt on every read
 * from the current field values, using SQL Server authentication and the shared Database catalog.
 */
using System;

namespace SPCreateDB
{
    /// <summary>
    /// Connection settings of the local and the remote instance. Both connect strings carry
    /// Database as their catalog, so callers set Database before reading them.
    /// </summary>
    public class clsDatabase
    {
        /// <summary>
        /// The values are SERVER = 0, CLIENT = 1 and CONVERT_SERVER = 2. Program parses them from
        /// the ReplicationOption setting by name.
        /// </summary>
        public enum replication
        {
            SERVER = 0,
            CLIENT,
            CONVERT_SERVER
        }

        /// <summary>
        /// Until a caller sets Database, both connect strings open the master catalog.
        /// </summary>
        private string m_strDatabase = "master";
        private string m_strInstanceName = "";
        private string m_strUserName = "";
        private string m_strPassword = "";
        private string m_strRemoteInstanceName = "";
        private string m_strRemoteUserName = "";
        private string m_strRemotePassword = "";
        private string m_strDatabasePath = "";
        private string m_strDatabaseLogPath = "";
        private string m_strVersions = "";
        private int m_nRegionID = 0;
        private replication m_eReplicationOption = replication.SERVER;
        /// <summary>
        /// A public field, set directly from the SQLServer05 setting.
        /// </summary>
        public bool bSQLServer05 = false;

        #region Properties
        public string Database
        {
            get { return m_strDatabase; }
            set { m_strDatabase = value; }
        }

        public string InstanceName
        {
            get { return m_strInstanceName; }
            set { m_strInstanceName = value; }
        }

        public string UserName
        {
            get { return m_strUserName; }
            set { m_strUserName = value; }
        }

        public string Password
        {
            get { return m_strPassword; }
            set { m_strPassword = value; }
        }

        public string RemoteInstanceName
        {
            get { return m_strRemoteInstanceName; }
            set { m_strRemoteInstanceName = value; }
        }

        public string RemoteUserName
        {
            get { return m_strRemoteUserName; }
            set { m_strRemoteUserName = value; }
        }

        public string RemotePassword
        {
            get { return m_strRemotePassword; }
            set { m_strRemotePassword = value; }
        }

        public string DatabasePath
        {
            get { return m_strDatabasePath; }
            set { m_strDatabasePath = value; }
        }

        public string DatabaseLogPath
        {
            get { return m_strDatabaseLogPath; }
            set { m_strDatabaseLogPath = value; }
        }

        public string Versions
        {
            get { return m_strVersions; }
            set { m_strVersions = value; }
        }

        public int RegionID
        {
            get { return m_nRegionID; }
            set { m_nRegionID = value; }
        }

        public replication ReplicationOption
        {
            get { return m_eReplicationOption; }
            set { m_eReplicationOption = value; }
        }

        /// <summary>
        /// Nothing is cached here, so a later change to Database or to the credentials shows up in
        /// the next string that is read.
        /// </summary>
        public string ConnectString
        {
            get { return BuildConnectString(m_strInstanceName, m_strUserName, m_strPassword); }
        }

        public string RemoteConnectString
        {
            get { return BuildConnectString(m_strRemoteInstanceName, m_strRemoteUserName, m_strRemotePassword); }
        }
        #endregion

        /// <summary>
        /// Only the catalog is trimmed, so " master " becomes "master", while instance, user and
        /// password are used as given. SqlConnectionStringBuilder quotes values that contain
        /// characters such as ';'.
        /// </summary>
        private string BuildConnectString(string strInstance, string strUser, string strPassword)
        {
            System.Data.SqlClient.SqlConnectionStringBuilder builder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            builder.DataSource = strInstance;
            builder.InitialCatalog = m_strDatabase.Trim();
            builder.UserID = strUser;
            builder.Password = strPassword;
            return builder.ConnectionString;
        }
    }
}
