/*
 * Reads the settings from the application config file, overlays them with Key=Value arguments from
 * the command line, and builds a clsDatabase and a clsUtility from the result. It then runs
 * frmMain with the lowercased first argument as the job name.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Windows.Forms;

namespace SPCreateDB
{
    public static class Program
    {
        /// <summary>
        /// SPCreateDB JOB [Setting=Value ...]: the settings of the config file, each replaceable on the command line.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // The settings are copied into a new collection so that command-line values can
            // replace config values without writing to AppSettings.
            NameValueCollection settings = new NameValueCollection(ConfigurationManager.AppSettings);
            // The loop starts at 1 because args[0] is the job name. For example, "SPCreateDB
            // global RegionID=3" leaves job "global" and sets RegionID to "3".
            for (int i = 1; i < args.Length; i++)
            {
                int nEquals = args[i].IndexOf('=');
                // An argument with no '=', or one that starts with '=', is skipped. Only the first
                // '=' splits the argument, so "Password=a=b" sets Password to "a=b".
                if (nEquals > 0)
                {
                    settings[args[i].Substring(0, nEquals)] = args[i].Substring(nEquals + 1);
                }
            }

            clsDatabase cDatabase = new clsDatabase();
            cDatabase.InstanceName = settings["InstanceName"];
            cDatabase.UserName = settings["UserName"];
            cDatabase.Password = settings["Password"];
            cDatabase.RemoteInstanceName = settings["RemoteInstanceName"];
            cDatabase.RemoteUserName = settings["RemoteUserName"];
            cDatabase.RemotePassword = settings["RemotePassword"];
            // The name is matched case-insensitively, so "client" gives CLIENT. An unknown or
            // missing name throws here, before the window is shown.
            cDatabase.ReplicationOption = (clsDatabase.replication)Enum.Parse(typeof(clsDatabase.replication), settings["ReplicationOption"], true);
            // Convert.ToInt32 turns a missing (null) setting into 0. Convert.ToBoolean on the next
            // line turns it into false.
            cDatabase.RegionID = Convert.ToInt32(settings["RegionID"]);
            cDatabase.bSQLServer05 = Convert.ToBoolean(settings["SQLServer05"]);
            cDatabase.Versions = settings["Versions"];
            cDatabase.DatabasePath = settings["DatabasePath"];
            cDatabase.DatabaseLogPath = settings["DatabaseLogPath"];

            clsUtility cUtility = new clsUtility(settings["LogFile"]);
            // With no arguments the job is "", which frmMain reports as an unknown job. The
            // Databases setting must be present, because it is split on commas, e.g. "A,B" becomes
            // two names.
            Application.Run(new frmMain(args.Length > 0 ? args[0].ToLower() : "", cDatabase, cUtility,
                settings["RegionName"], settings["Databases"].Split(',')));
        }
    }
}
