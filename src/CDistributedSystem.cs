/*
 * Exposes the backup and restore operations to COM clients under a fixed GUID and ProgId. Each
 * instance wraps one AzureWebApp. The public entry points copy settings and the local folder into
 * it, run the operation and return only true or false. The details stay in an error buffer that
 * getErrorString returns and clears.
 */
using System;
using AppMsg;
using XmlManagedMsgApp;
using System.Runtime.InteropServices;

namespace BelveVo
{
    [Guid("71346034-b562-4c5b-8143-6254bbe34490")]
    [ComVisible(true)]
    [ProgId("ProgId.CDistributedSystem")]
    public class CDistributedSystem : IDistributedSystem
    {
        private CDistributedSystemBase cDistributedSystemBase;
        public CDistributedSystem()
        {
           cDistributedSystemBase = new AzureWebApp();
        }

        /// <summary>
        /// Returns the collected messages and empties the buffer, so each message is reported once;
        /// a null buffer gives a fixed notice instead.
        /// </summary>
        public string getErrorString()
        {
            string sTemp = "";
            if (cDistributedSystemBase.m_sErrorMsg != null)
            {
                sTemp = cDistributedSystemBase.m_sErrorMsg;
                cDistributedSystemBase.m_sErrorMsg = "";
            }
            else
            {
                sTemp = "DistributedSystemBase not initialize.";
            }
            return sTemp;

        }

        /// <summary>
        /// Failures return false and are logged with the inner exception message first when there
        /// is one, then the outer message, or a generic text if the outer message is blank.
        /// </summary>
        public bool initializeLogger(string sAppname, string sInstance, ulong nJobid)
        {
            bool bRetVal = true;

            try
            {
                cDistributedSystemBase.m_logger.InitializeLogger(sInstance, sAppname, nJobid);

            }
            catch (Exception exp)
            {
                bRetVal = false;
                if (exp.InnerException != null)
                {
                    cDistributedSystemBase.LogErrorMsg(exp.InnerException.Message);
                }

                if (string.IsNullOrWhiteSpace(exp.Message))
                {
                    cDistributedSystemBase.LogErrorMsg("Failed to initialize logger.");
                }
                else
                {
                    cDistributedSystemBase.LogErrorMsg(exp.Message);
                }
            }

            return bRetVal;
        }

        private bool doBackup(out string sBackupFileName)
        {

            sBackupFileName = "";

            if (!cDistributedSystemBase.doBackup(out sBackupFileName))
            {
                // Adds a summary after the backend's own detailed messages.
                cDistributedSystemBase.LogErrorMsg("Backup failed.");
                return false;
            }

            return true;
        }

        private bool doRestore()
        {

            if (!cDistributedSystemBase.doRestore())
            {
                cDistributedSystemBase.LogErrorMsg("Restore failed.");
                return false;
            }

            return true;
        }
        
       
      
        /// <summary>
        /// Settings are stored on the shared backend, so they stay in place for later calls on this
        /// instance; sBlobDownloadPath becomes the folder that downloads are written to.
        /// </summary>
        public bool doBackupWebsiteToAzure(string sWebsiteName, string sClientId, string sClientSecret, string sResourceGroupName, string sSubscriptionId, string sTenantId, string sStorageConnectionString, string sBlobDownloadPath, out string sBackupFileName)
        {
            sBackupFileName = "";

            try
            {
                cDistributedSystemBase.SetProperties(sWebsiteName, sClientId, sClientSecret, sResourceGroupName, sSubscriptionId, sTenantId, sStorageConnectionString);

                cDistributedSystemBase.m_sBackupPath = sBlobDownloadPath;

                return doBackup(out sBackupFileName);
            }
            catch (Exception ex)
            {
                cDistributedSystemBase.LogErrorMsg(ex.ToString());
                return false;
            }
        }
    

        /// <summary>
        /// sBlobPath is the folder whose files are uploaded and restored from.
        /// </summary>
        public bool doRestoreWebsiteToAzure(string sWebsiteName, string sClientId, string sClientSecret, string sResourceGroupName, string sSubscriptionId, string sTenantId, string sStorageConnectionString, string sBlobPath, string sBackupFileName)
        {
            try
            {
                cDistributedSystemBase.SetProperties(sWebsiteName, sClientId, sClientSecret, sResourceGroupName, sSubscriptionId, sTenantId, sStorageConnectionString);

                cDistributedSystemBase.m_sBackupPath = sBlobPath;

                return doRestore();
      
            }

            catch (Exception ex)
            {
                cDistributedSystemBase.LogErrorMsg(ex.ToString());
                return false;
            }

        }
    }

}
