/*
 * Wraps one storage account's blob client around a staging container. Blobs are uploaded,
 * downloaded and deleted through the container last chosen by CreateContainer or selectContainer,
 * so one of those must run before UploadBlob or DownloadBlob. Separately, it gets an Azure AD
 * access token with client credentials and keeps it in m_sToken for 30 minutes. Callers use that
 * token for management REST calls, while blob operations authenticate through the account parsed
 * from the connection string. Most methods return false and append the exception text to
 * m_sErrorMsg, but IsContainerExist, selectContainer, DownloadBlob and GetContainerSasUri let
 * exceptions escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.IdentityModel.Clients.ActiveDirectory;


namespace BelveVo
{
    public class AzureStorage
    {

        private CloudStorageAccount m_oStorageAccount;
        private CloudBlobClient m_oBlobClient; // will be the same for all conatainers..
        /// <summary>
        /// Container used by UploadBlob and DownloadBlob; it is null until CreateContainer or
        /// selectContainer sets it, and DeleteBlob points it back at the fixed container.
        /// </summary>
        private CloudBlobContainer m_oContainer;

        /// <summary>
        /// Collects exception text with one entry per line; nothing here clears it, and it stays
        /// null after the parameterless constructor.
        /// </summary>
        public string m_sErrorMsg;

        /// <summary>
        /// Time the token was last requested; CheckTokenStatus compares it against the 1800-second
        /// limit.
        /// </summary>
        private DateTime m_tokenTime;

        public string m_sToken;

        /// <summary>
        /// Fixed container that DeleteBlob and GetContainerSasUri always use, whatever names the
        /// other methods are given.
        /// </summary>
        private const string sContainerName = DistSystemConstants.S_AZURE_PROP_CONTAINER_NAME;


        //Constructor..
        public AzureStorage()
        {

        }

        public AzureStorage(string sConnectionString)
        {

            // Parse throws on a malformed connection string, so construction itself can fail and
            // the caller's catch must handle it.
            m_oStorageAccount = CloudStorageAccount.Parse(sConnectionString);
            m_oBlobClient = m_oStorageAccount.CreateCloudBlobClient();
            m_oContainer = null;
            m_sErrorMsg = "";
            // The clock starts at construction, but the first token check still fetches because
            // m_sToken is empty.
            m_tokenTime = DateTime.Now;
            m_sToken = "";


        }

        /// <summary>
        /// Returns true when a cached token is still valid or a new one was obtained; the token is
        /// left in m_sToken for callers to read.
        /// </summary>
        public bool Authenticate(string sClientId, string sClientSecret, string sTenantId)
        {
            if(!CheckTokenStatus(sClientId, sClientSecret, sTenantId))
            {
                return false;
            }
            return true;

        }

        public bool CheckTokenStatus(string sClientId, string sClientSecret, string sTenantId)
        {
            DateTime tCurTime = System.DateTime.Now;

            TimeSpan ts;
            ts = (tCurTime - m_tokenTime);

            // Fetches again when no token is held or the last request is more than 30 minutes old;
            // a token fetched at time t is reused until t+1800 s and replaced on the first call
            // after that.
            if (m_sToken == "" || ts.TotalSeconds > 1800)  // Get a Token on expiration.
            {
                // The timestamp moves even if the fetch below fails, but m_sToken keeps its old
                // value, so an empty token still forces a retry on the next call.
                m_tokenTime = tCurTime;

                if (!GetAccessToken(sClientId, sClientSecret, sTenantId))
                {
                    return false;
                }

            }
            return true;
        }

      

        public bool GetAccessToken(string sClientId, string sClientSecret, string sTenantId)
        {
            try
            {
                ClientCredential oClientCredential = new ClientCredential(sClientId, sClientSecret);

                // The authority is the constant base URL with the tenant id appended as its path.
                AuthenticationContext oAuthenticationContext = new AuthenticationContext(DistSystemConstants.S_AZURE_AUTHENTICATION_AUTHORITY_URL + sTenantId);

                // Client-credential flow against the management resource, so the token is meant
                // for Azure Resource Manager calls, not blob access.
                AuthenticationResult result = oAuthenticationContext.AcquireToken(DistSystemConstants.S_AZURE_AUTHENTICATION_RESOURCE_URL, oClientCredential);
                if (result == null)
                {
                    // Sent into the catch below so a null result is reported the same way as any
                    // other failure.
                    throw new InvalidOperationException("Failed to obtain the JWT token");
                }

                m_sToken = result.AccessToken;
                return true;
            }

            catch (System.Exception ex)
            {
                m_sErrorMsg += ex.ToString();
                m_sErrorMsg += "\n";
                return false;
            }
           

        }




        public bool IsContainerExist(string sContainerName)
        {
            // Builds a reference and asks the service; exceptions such as rejected credentials go
            // straight to the caller.
            return m_oBlobClient.GetContainerReference(sContainerName).Exists();
        }

        public bool CreateContainer(string sContainerName)
        {
            try
            {
                // The container stays selected for later uploads and downloads even if creating it
                // then fails.
                m_oContainer = m_oBlobClient.GetContainerReference(sContainerName);

                m_oContainer.CreateIfNotExists();
            }

            catch (System.Exception ex)
            {
                m_sErrorMsg += ex.ToString();
                m_sErrorMsg += "\n";
                return false;
            }

            return true;
        }

        public void selectContainer(string containerName)
        {
            m_oContainer = m_oBlobClient.GetContainerReference(containerName);
        }


        /// <summary>
        /// Needs a selected container; a null m_oContainer throws inside the try and gives false. A
        /// blob with the same name is overwritten.
        /// </summary>
        public bool UploadBlob(string sFilePath, string sBlobName)
        {
            try
            {
                // Retrieve reference to a blob named "blob_name".
                CloudBlockBlob oBlockBlob = m_oContainer.GetBlockBlobReference(sBlobName);

               // Create or overwrite the "blob_name" blob with contents from a local file.
                using (var fileStream = File.OpenRead(sFilePath))
                {
                    oBlockBlob.UploadFromStream(fileStream);
                }
            }

            catch (System.Exception ex)
            {
                m_sErrorMsg += ex.ToString();
                m_sErrorMsg += "\n";
                return false;
            }

            return true;
        }


    

        /// <summary>
        /// Returns true or throws: a missing blob raises an exception naming the blob and
        /// container, and I/O or service errors also propagate. The file is written to
        /// sBlobDownloadPath joined with a backslash, e.g. C:\bak plus site.zip gives
        /// C:\bak\site.zip, replacing any existing file.
        /// </summary>
        public bool DownloadBlob(string sBlobName, string sBlobDownloadPath, string sFileName)
        {

            if (!Directory.Exists(sBlobDownloadPath))
            {
                Directory.CreateDirectory(sBlobDownloadPath);
            }

            // Retrieve reference to a blob named "blob_name"..
            CloudBlockBlob oBlockBlob = m_oContainer.GetBlockBlobReference(sBlobName);

           
            if (!oBlockBlob.Exists())
            {
                throw new Exception(string.Format("Blob {0} not found in container {1}.\n", sBlobName, m_oContainer.Name));
            }


            // Sets the minimum read chunk for the stream opened next; DownloadToStream below does
            // the actual copy.
            oBlockBlob.StreamMinimumReadSizeInBytes = 16 * 1024;  // 16 KB..

            var stream = oBlockBlob.OpenRead();

            string sOutputFile = sBlobDownloadPath + "\\" + sFileName;

            using (var fileStream = File.Create(sOutputFile))
            {
                oBlockBlob.DownloadToStream(fileStream);

            }
            stream.Dispose();


            return true;
        }

        /// <summary>
        /// Always works in the fixed container and selects it again, so m_oContainer points there
        /// after this call. A blob that is already gone counts as success.
        /// </summary>
        public bool DeleteBlob(string sBlobName)
        {
            try
            {
                selectContainer(sContainerName);
                // Retrieve reference to a blob named "blob_name".
                CloudBlockBlob oBlockBlob = m_oContainer.GetBlockBlobReference(sBlobName);

                // Delete the blob.
                if (!oBlockBlob.Exists())
                {
                    return true;
                }

                oBlockBlob.Delete();

            }

            catch (System.Exception ex)
            {
                m_sErrorMsg += ex.ToString();
                m_sErrorMsg += "\n";
                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns the container URI with a SAS query appended, always for the fixed
        /// sContainerName. With no policy name, the token lasts 24 hours from now in UTC and grants
        /// read, write, delete and list. With a name, the stored policy supplies every constraint.
        /// </summary>
        public string GetContainerSasUri(string sStorageConnectionString, string storedPolicyName = null)
        {

            string sasContainerToken;

            // Get a reference to our container.
            CloudBlobContainer container = m_oBlobClient.GetContainerReference(sContainerName);
           
            // If no stored policy is specified, create a new access policy and define its constraints.
            if (storedPolicyName == null)
            {
                SharedAccessBlobPolicy adHocSAS = new SharedAccessBlobPolicy()
                {
                    SharedAccessExpiryTime = DateTime.UtcNow.AddHours(24),
                    Permissions = SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.Delete | SharedAccessBlobPermissions.List
                };

                // Generate the shared access signature on the container, setting the constraints directly on the signature.
                sasContainerToken = container.GetSharedAccessSignature(adHocSAS, null);

                // Return the URI string for the container, including the SAS token.
                return (container.Uri + sasContainerToken);
            }
            else
            {
                // Generate the shared access signature on the container. In this case, all of the constraints
                // for the shared access signature are specified on the stored access policy, which is provided by name.
                sasContainerToken = container.GetSharedAccessSignature(null, storedPolicyName);

                // Return the URI string for the container, including the SAS token.
               
                Console.WriteLine("SAS for blob container (stored access policy) generated.");
                Console.WriteLine();

                return (container.Uri + sasContainerToken);
            }

        }

    }
}
