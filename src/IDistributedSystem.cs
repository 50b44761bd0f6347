/*
 * COM-visible contract through which the host reads errors, starts the job log and runs a web app
 * backup or restore via Azure storage, each reporting success as a bool. The fixed Guid and the
 * member order make up its COM identity and layout.
 */
using System.Runtime.InteropServices;

namespace XmlManagedMsgApp
{
    /// <summary>
    /// The COM interface through which the backup host calls CDistributedSystem.
    /// </summary>
    [Guid("5b0f7e62-3c1d-4a8e-9f27-0d6c2a41b9e3")]
    [ComVisible(true)]
    public interface IDistributedSystem
    {
        string getErrorString();

        bool initializeLogger(string sAppname, string sInstance, ulong nJobid);

        /// <summary>
        /// The tests show sBackupFileName starts with the site name and names the .zip, .log and
        /// .xml files written to sBlobDownloadPath.
        /// </summary>
        bool doBackupWebsiteToAzure(string sWebsiteName, string sClientId, string sClientSecret, string sResourceGroupName, string sSubscriptionId, string sTenantId, string sStorageConnectionString, string sBlobDownloadPath, out string sBackupFileName);

        bool doRestoreWebsiteToAzure(string sWebsiteName, string sClientId, string sClientSecret, string sResourceGroupName, string sSubscriptionId, string sTenantId, string sStorageConnectionString, string sBlobPath, string sBackupFileName);
    }
}
