using System;
using System.IO;

namespace BelveVo
{
    /// <summary>
    /// Writes a job's lines to a log file in the temp folder, named from the app name and
    /// instance; nothing is written before InitializeLogger.
    /// </summary>
    public class DistSytemLogger
    {
        private string m_sLogFile = null;
        private ulong m_nJobid = 0;

        public void InitializeLogger(string sInstance, string sAppname, ulong nJobid)
        {
            m_sLogFile = Path.Combine(Path.GetTempPath(), sAppname + "_" + sInstance + ".log");
            m_nJobid = nJobid;
        }

        public void Debug(string sMessage)
        {
            Write("DEBUG", sMessage);
        }

        public void Error(string sMessage)
        {
            Write("ERROR", sMessage);
        }

        private void Write(string sLevel, string sMessage)
        {
            if (m_sLogFile == null)
            {
                return;
            }

            try
            {
                File.AppendAllText(m_sLogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3}{4}", DateTime.Now, m_nJobid, sLevel, sMessage, Environment.NewLine));
            }
            catch (Exception)
            {
                // A log line that can't be written must not fail the job.
            }
        }
    }
}
