/*
 * Backs up and restores an Azure App Service site through the management REST API, with a storage
 * container as the staging area. SetProperties must run first, and doBackup and doRestore both
 * refuse to run while any property is empty. A backup asks the site to write into the container
 * through a SAS URL, polls until it succeeds or times out, downloads the .zip, .log and .xml blobs
 * to m_sBackupPath, then deletes them. A restore uploads every file in m_sBackupPath, asks the
 * site to restore from the .zip blob, then deletes the uploaded blobs. Details go through
 * LogErrorMsg and failures return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;

using System.Threading;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using XmlManagedMsgApp;

namespace BelveVo
{
    /// <summary>
    /// Backend that CDistributedSystem creates; its settings are plain fields kept from
    /// SetProperties until the next doBackup or doRestore.
    /// </summary>
    public class AzureWebApp : CDistributedSystemBase
    {
        /// <summary>
        /// The container AzureStorage also uses for SAS and delete, since those methods ignore the
        /// name passed in.
        /// </summary>
        private const string m_sContainerName = DistSystemConstants.S_AZURE_PROP_CONTAINER_NAME;

        /// <summary>
        /// Settings copied in by SetProperties; an empty string means unset and makes doBackup and
        /// doRestore stop early.
        /// </summary>
        private string m_sStorageConnectionString = "";
        private string m_sClientId="";
        private string m_sClientSecret = "";
        private string m_sTenantId = "";
        private string m_sSubscriptionId = "";
        private string m_sResourceGroupName = "";
        private string m_sWebsiteName = "";

        public AzureWebApp() : base() {


        }


        public override bool SetProperties(string sWebsiteName, string sClientId, string sClientSecret, string sResourceGroupName, string sSubscriptionId, string sTenantId, string sStorageConnectionString)
        {
            m_sStorageConnectionString = sStorageConnectionString;
            m_sClientId = sClientId;
            m_sClientSecret = sClientSecret;
            m_sTenantId = sTenantId;
            m_sSubscriptionId = sSubscriptionId;
            m_sResourceGroupName = sResourceGroupName;
            m_sWebsiteName = sWebsiteName;
            return true;
        }

        /// <summary>
        /// sBackupFileName is the backup name without an extension. It is set only once the backup
        /// has succeeded, but it stays set if a later download or delete fails.
        /// </summary>
        public override bool doBackup(out string sBackupFileName)
        {

            sBackupFileName = "";
            string sResponse = "";
            string sWebAppBakupURL = "";
            DateTime tCurTime = System.DateTime.Now;
            // With the 10 s interval and 3600 s timeout, status is polled about every 10 seconds
            // for up to an hour, counted from the start of this method, so the time of the REST
            // request itself uses up part of it.
            TimeSpan tsPollInterval = new TimeSpan(0, 0, DistSystemConstants.N_AZURE_WEBAPP_BACKUP_POLLINTERVAL_SECONDS);
            DateTime tTimeout = tCurTime + new TimeSpan(0, 0, DistSystemConstants.N_AZURE_WEBAPP_BACKUP_TIMEOUT_SECONDS);
            try
            {
                if (m_sStorageConnectionString == "" || 
                    m_sClientId == "" || 
                    m_sClientSecret == "" ||  
                    m_sTenantId == "" || 
                    m_sResourceGroupName == "" || 
                    m_sSubscriptionId == "" || 
                    m_sWebsiteName == ""
                    )
                {
                    LogErrorMsg("Required properties are not set for Azure WebApp backup.");
                    return false;
                }

                AzureStorage oAzureStorage = new AzureStorage(m_sStorageConnectionString);
                if (!oAzureStorage.Authenticate(m_sClientId, m_sClientSecret, m_sTenantId))
                {
                    LogErrorMsg("Failed to authenticate an Azure storage account.");
                    return false;
                }

                // Makes sure the staging container exists before a SAS URL for it is given to the
                // backup API.
                if (!oAzureStorage.IsContainerExist(m_sContainerName))
                {
                    oAzureStorage.CreateContainer(m_sContainerName);
                }

                // The SAS URL gives the site 24 hours of write access to the container so the
                // service can store the backup there.
                sWebAppBakupURL = oAzureStorage.GetContainerSasUri(m_sContainerName);

                if (!RequestAzureWebAppBackup(out sResponse, sWebAppBakupURL, oAzureStorage.m_sToken))
                {
                    LogErrorMsg("Rest API failed.");
                    return false;
                }

                string sStatus = "Failed";
                JObject oJson = JObject.Parse(sResponse);
                // A response with no properties object throws here, and the outer catch returns
                // false.
                if (oJson != null && oJson["properties"]["status"] != null)
                {
                    sStatus = (string)oJson["properties"]["status"];
                }

                int nBackupId = 0;
                // Only a Created status carries a usable id; e.g. properties.id "42" gives 42,
                // while a missing or non-numeric id leaves 0 and fails below.
                if (sStatus == "Created")
                {
                    int.TryParse((string)oJson["properties"]["id"], out nBackupId);
                }
                
                if (nBackupId == 0)
                {
                    LogErrorMsg("Failed to get a BackupId.");
                    return false;
                }

                //Wait until Backup Completes..

                Thread.Sleep((int)tsPollInterval.TotalMilliseconds);

                //Check backup status until it succeeds or the timeout passes..
                while (!GetAzureWebAppBackupStatus(nBackupId, oAzureStorage.m_sToken))
                {
                    // Checked only after a poll that was not successful, so the last poll can run
                    // a little past the deadline. A backup that reports a status other than
                    // Succeeded keeps being polled until this timeout.
                    if (System.DateTime.Now >= tTimeout)
                    {
                        LogErrorMsg("Failed to get a backup status.");
                        return false;
                    }
                    Thread.Sleep((int)tsPollInterval.TotalMilliseconds);
                }

                List<string> arrayFileNames = new List<string>();

                // Without a backupName there is nothing to download, so the backup fails.
                if (oJson != null && oJson["properties"]["backupName"] != null)
                {
                    // The name comes from the original request's response, not from the status
                    // poll; the three blob names are built from it, e.g. site_bak gives
                    // site_bak.zip, site_bak.log and site_bak.xml.
                    sBackupFileName = (string)oJson["properties"]["backupName"];
                    //Download Files..
                    arrayFileNames.Add(sBackupFileName + ".zip");
                    arrayFileNames.Add(sBackupFileName + ".log");
                    arrayFileNames.Add(sBackupFileName + ".xml");

                }
                else
                {
                    LogErrorMsg("Failed to get a backup name.");
                    return false;
                }

                if (!Directory.Exists(m_sBackupPath))
                {
                    Directory.CreateDirectory(m_sBackupPath);
                }

                Thread.Sleep((int)tsPollInterval.TotalMilliseconds);

                // A fresh instance works here because blob access uses the connection string, not
                // the token; selectContainer must come before DownloadBlob.
                oAzureStorage = new AzureStorage(m_sStorageConnectionString);
                oAzureStorage.selectContainer(m_sContainerName);
                foreach (string sFileName in arrayFileNames)
                {

                    // DownloadBlob throws instead of returning false for a missing blob, so that
                    // case ends in the outer catch; files already downloaded stay on disk.
                    if (!oAzureStorage.DownloadBlob(sFileName, m_sBackupPath, sFileName))
                    {
                        LogErrorMsg(string.Format("Failed to download a backup file [{0}]. ", sFileName));
                        return false;
                    }

                }

                foreach (string filename in arrayFileNames)
                {
                    // Blobs are deleted only after all three downloads succeed, so a failed
                    // download leaves them in the container.
                    if (!oAzureStorage.DeleteBlob(filename))
                    {

                        LogErrorMsg(string.Format("Failed to delete an Azure WebApp backup [{0}]. ", filename));
                        return false;

                    }

                }

                
                return true;
            }

            catch (Exception e)
            {
                LogErrorMsg(e.ToString());
                return false;
            }

        }

        /// <summary>
        /// Posts a backup request whose storage target is the given SAS URL and returns the raw
        /// JSON body; an empty body counts as failure.
        /// </summary>
        private bool RequestAzureWebAppBackup(out string sResponse, string sStorageAccountUrl, string sToken)
        {
           
            string sRequestURL = "";
            string sRequestPayload = "";

            sResponse = "";
            try
            {

                sRequestURL = $"{DistSystemConstants.S_AZURE_ENDPOINT_URL}/subscriptions/{m_sSubscriptionId}" +
                    $"/resourceGroups/{m_sResourceGroupName}/providers/Microsoft.Web/sites/{m_sWebsiteName}/backup?api-version={DistSystemConstants.S_AZURE_WEBAPP_PROP_REST_API_VERSION}";

                sRequestPayload = "{\"properties\":{\"storageAccountUrl\":\"" + sStorageAccountUrl + "\"}}";

                if (!RequestRESTAPI(out sResponse, out string sErrorMsg, "POST", sRequestURL, sRequestPayload, sToken))
                {
                    LogErrorMsg(string.Format("Failed to get an Azure WebApp backup REST API response. {0} ", sErrorMsg));
                    return false;
                }


                //Check Response..
                if (string.IsNullOrEmpty(sResponse))
                {
                    LogErrorMsg("Failed to get an Azure WebApp backup REST API response.");
                    return false;
                }


                return true;


            }

            catch (Exception e)
            {
                LogErrorMsg(e.ToString());
                return false;
            }

        }

        /// <summary>
        /// Returns true only when the status is Succeeded and finishedTimeStamp is non-empty. Any
        /// other status, an empty body, a failed request or a parse error returns false, which
        /// doBackup treats as not finished yet.
        /// </summary>
        public bool GetAzureWebAppBackupStatus(int nBackupId, string sToken)
        {
            string sResponse = "";
            string sRequestURL = "";
            string sPayload = "";

            try
            {
                // Addresses the single backup by the numeric id taken from the request's Created
                // response.
                sRequestURL = $"{DistSystemConstants.S_AZURE_ENDPOINT_URL}/subscriptions/{m_sSubscriptionId}" +
                    $"/resourceGroups/{m_sResourceGroupName}/providers/Microsoft.Web/sites/{m_sWebsiteName}/backups/{nBackupId}?api-version={DistSystemConstants.S_AZURE_WEBAPP_PROP_REST_API_VERSION}";

                if (!RequestRESTAPI(out sResponse, out string sErrorMsg, "GET", sRequestURL, sPayload, sToken))
                {
                    LogErrorMsg(string.Format("Failed to get an Azure WebApp backup status. {0} ", sErrorMsg));
                    return false;
                }


                string sStatus = "Failed";
                string sFinishedTimeStamp = "";


                if (!string.IsNullOrEmpty(sResponse))
                {
                    JObject oJson = JObject.Parse(sResponse);
                    if (oJson != null && oJson["properties"]["status"] != null)
                    {
                        sStatus = (string)oJson["properties"]["status"];
                    }

                    if (sStatus == "Succeeded")
                    {
                        sFinishedTimeStamp = (string)oJson["properties"]["finishedTimeStamp"];
                    }

                    if (!string.IsNullOrEmpty(sFinishedTimeStamp))
                    {
                        return true;
                    }
                }

                return false;



            }
     
            catch (Exception e)
            {
                LogErrorMsg(e.ToString());
                return false;
            }

        }

        /// <summary>
        /// Restores from whatever files are in m_sBackupPath, not from a named backup. The blobs it
        /// uploads are deleted again whether or not the restore request succeeded.
        /// </summary>
        public override bool doRestore()
        {
            string sRestoreStatusUrl = "";
            string sStorageAccountUrl = "";
            DateTime tCurTime = System.DateTime.Now;
            TimeSpan tsPollInterval = new TimeSpan(0, 0, DistSystemConstants.N_AZURE_WEBAPP_RESTORE_POLLINTERVAL_SECONDS);
            DateTime tTimeout = tCurTime + new TimeSpan(0, 0, DistSystemConstants.N_AZURE_WEBAPP_RESTORE_TIMEOUT_SECONDS);
            try
            {
                m_logger.Debug("Restore started for Azure WebApps.");

                if (m_sStorageConnectionString == "" || 
                    m_sClientId == "" || 
                    m_sClientSecret == "" ||  
                    m_sTenantId == "" || 
                    m_sResourceGroupName == "" || 
                    m_sSubscriptionId == "" || 
                    m_sWebsiteName == ""
                    )
                {
                    LogErrorMsg("Required properties are not set for Azure WebApp restore. ");
                    return false;
                }



                m_logger.Debug(String.Format("Restore started for Azure Website {0}", m_sWebsiteName));

                // Unlike backup, a missing folder is an error here, because there is nothing to
                // upload.
                if (!Directory.Exists(m_sBackupPath))
                {
                    LogErrorMsg(string.Format("Blob Path [{0}] doesn't exist.", m_sBackupPath));
                    return false;
                }

                string[] fileSetPaths = Directory.GetFiles(m_sBackupPath);

                if (fileSetPaths.Length == 0) // No Blob(Application Data Component)..
                {
                    LogErrorMsg(string.Format("Backup file not found in path [{0}]", m_sBackupPath));
                    return false;
                }

                string sFileName = "";
                string sBackupFileName="";
                // Takes the first .zip in listing order as the blob to restore; e.g.
                // C:\bak\site.zip gives sFileName site.zip. If no name ends with .zip, sFileName
                // is left as the last file's name.
                foreach(string sFilePath in fileSetPaths)
                {
                    sFileName = sFilePath.Substring(sFilePath.LastIndexOf("\\") + 1);
                    if (sFileName.EndsWith(".zip"))
                    {
                        sBackupFileName = sFilePath;
                        break;
                    }
                    
                }
                
                m_logger.Debug("Connect to Azure storage account..");
                // The storage steps that follow need no token; authentication happens just before
                // the REST call.
                AzureStorage oAzureStorage = new AzureStorage(m_sStorageConnectionString);


                m_logger.Debug("Check Azure storage container.");
                if (!oAzureStorage.IsContainerExist(m_sContainerName))
                {
                    oAzureStorage.CreateContainer(m_sContainerName);
                }
                
                oAzureStorage.selectContainer(m_sContainerName);

                m_logger.Debug("Upload backup files to Azure storage account.");
                foreach (string sFilePath in fileSetPaths)
                {
                    
                    // Every file in the folder is uploaded under its bare file name, .log and .xml
                    // included. A failure returns at once and leaves the blobs already uploaded in
                    // place.
                    if (!oAzureStorage.UploadBlob(sFilePath, sFilePath.Substring(sFilePath.LastIndexOf("\\") + 1)))
                    {
                        LogErrorMsg(string.Format("Failed to upload backup file {0} to Azure storage account. ", sFilePath));
                        return false;
                    }

                }

                Thread.Sleep((int)tsPollInterval.TotalMilliseconds);

                m_logger.Debug("Get storage account Url.");
                // The restore service reads the uploaded blobs through this SAS URL.
                sStorageAccountUrl = oAzureStorage.GetContainerSasUri(m_sContainerName);

                m_logger.Debug("Authenticate an Azure storage account and get Token..");
                if (!oAzureStorage.Authenticate(m_sClientId, m_sClientSecret, m_sTenantId))
                {
                    LogErrorMsg("Failed to authenticate an Azure storage account. ");
                    return false;
                }

                bool bRestoreFailed = false;
                // A failed request is recorded instead of returned so the cleanup below still
                // runs.
                if(!RequestWebAppRestore(out sRestoreStatusUrl, sStorageAccountUrl, sFileName, oAzureStorage.m_sToken))
                {
                    bRestoreFailed=true;
                }

                Thread.Sleep((int)tsPollInterval.TotalMilliseconds);


                m_logger.Debug("Delete backup files from Azure storage account.");
                // DeleteBlob also succeeds for blobs that are already gone, so only service errors
                // stop the cleanup.
                foreach (string sFilePath in fileSetPaths)
                {

                    if (!oAzureStorage.DeleteBlob(sFilePath.Substring(sFilePath.LastIndexOf("\\") + 1)))
                    {
                        LogErrorMsg("Failed to delete backup files from Azure storage account. ");
                        return false;
                    }

                }

                if (bRestoreFailed)
                {
                    return false;
                }

                return true;

            }

            catch (Exception e)
            {
                LogErrorMsg(e.ToString());
                return false;
            }


        }
     
        /// <summary>
        /// Posts restoreFromBackupBlob. It succeeds only when the status description contains
        /// accepted, in any letter case, and a Location header is present; that header is returned
        /// as sStatusURL. Any other outcome returns false.
        /// </summary>
        public bool RequestWebAppRestore(out string sStatusURL, string sStorageAccountUrl, string sBackupFileName, string sToken)
        {
            sStatusURL = "";


            string sRequestURL = "";
            string sRequestPayload = "";


            try
            {
                m_logger.Debug("Starting Azure website restore...");

                sRequestURL = $"{DistSystemConstants.S_AZURE_ENDPOINT_URL}/subscriptions/{m_sSubscriptionId}" +
                    $"/resourceGroups/{m_sResourceGroupName}/providers/Microsoft.Web/sites/{m_sWebsiteName}/restoreFromBackupBlob?api-version={DistSystemConstants.S_AZURE_WEBAPP_PROP_REST_API_VERSION}";


                // overwrite is sent as the string True, from bool.ToString, not as a JSON boolean.
                sRequestPayload = "{\"properties\":{\"storageAccountUrl\":\"" + sStorageAccountUrl
                    + "\", \"blobName\":\"" + sBackupFileName
                    + "\", \"overwrite\":\"" + DistSystemConstants.B_AZURE_WEBAPP_PROP_RESTORE_OVERWRITE.ToString() + "\" }}";


                if (!RequestRESTAPI(out HttpWebResponse oHttpWebResponse, out string sErrorMsg, "POST", sRequestURL, sRequestPayload, sToken))
                {
                    LogErrorMsg(string.Format("Failed to get an Azure WebApp restore REST API response. {0}", sErrorMsg));
                   return false;
                }



                //Check Response..
                m_logger.Debug("Check - Azure WebApp restore REST API response.");
                // The using disposes the response on every path, including the early return with
                // the Location header.
                using (oHttpWebResponse)
                {
                    if (oHttpWebResponse.StatusDescription.ToLower().Contains("Accepted".ToLower()))
                    {
                        if(!string.IsNullOrEmpty(oHttpWebResponse.Headers["Location"]))
                        {
                            sStatusURL=oHttpWebResponse.Headers["Location"];
                            return true;
                        }
                    }
                }


                if (string.IsNullOrEmpty(sStatusURL))
                {
                    LogErrorMsg("Failed to get an Azure WebApp restore REST API response.");
                    return false;
                }

                return false;


            }

            catch (Exception e)
            {
                LogErrorMsg(e.ToString());
                return false;
            }

        }



    }
}
