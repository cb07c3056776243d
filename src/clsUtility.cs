/*
 * Appends timestamped lines to the log file named at construction, serialising writes from the
 * worker threads. It also shows errors in a message box after logging them.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SPCreateDB
{
    public class clsUtility
    {
        private string m_strLogFile;
        private object m_oLock = new object();

        public clsUtility(string strLogFile)
        {
            m_strLogFile = strLogFile;
        }

        public void WriteFile(string strText)
        {
            // The replication steps write from several worker threads.
            lock (m_oLock)
            {
                try
                {
                    // Each line starts with the local time as yyyy-MM-dd HH:mm:ss, in 24-hour
                    // form.
                    File.AppendAllText(m_strLogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strText + Environment.NewLine);
                }
                catch (System.Exception e)
                {
                    // A failed write goes to standard error and is never thrown, so logging cannot
                    // end a replication step.
                    Console.Error.WriteLine("Unable to write the log file " + m_strLogFile + ": " + e.Message);
                }
            }
        }

        public DialogResult PrintApplicationError(string strText, MessageBoxButtons buttons)
        {
            WriteFile(strText);
            Console.Error.WriteLine(strText);
            // MessageBox.Show blocks the calling thread until the user answers and returns the
            // button pressed.
            return MessageBox.Show(strText, "SPCreateDB", buttons, MessageBoxIcon.Error);
        }
    }
}
