/*
 * End-to-end xUnit tests of backup and restore against the storage emulator and the App Service
 * stub. Each test instance makes its own randomly named site holding index.html and css/site.css,
 * plus its own output folder. The constructor also sets static endpoint and poll-interval values.
 * The tests check the downloaded files, the restored content, the status named in a failed REST
 * call's message, and that the shared staging container is empty after each job.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BelveVo;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using XmlManagedMsgApp;
using Xunit;

namespace BelveVo.Tests
{
    /// <summary>
    /// Backup and restore end to end, against Azurite and the App Service stand-in that the test
    /// command starts: AZURE_ENDPOINT_URL is its address, APPSERVICE_ROOT its sites folder.
    /// </summary>
    public class WebsiteJobTests
    {
        /// <summary>
        /// The storage library maps this connection string to the local emulator's default loopback
        /// endpoints.
        /// </summary>
        private const string sConnectionString = "UseDevelopmentStorage=true";
        private readonly string m_sSiteRoot = Environment.GetEnvironmentVariable("APPSERVICE_ROOT");
        /// <summary>
        /// The first 8 hex characters of a GUID, for example site3f9a0c1d, keep each test's site
        /// apart in the stub's root.
        /// </summary>
        private readonly string m_sSite = "site" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Not created here. The backup test expects the job to create it, while a restore into a
        /// missing folder fails.
        /// </summary>
        private readonly string m_sFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly IDistributedSystem m_oSystem = new CDistributedSystem();

        public WebsiteJobTests()
        {
            DistSystemConstants.S_AZURE_ENDPOINT_URL = Environment.GetEnvironmentVariable("AZURE_ENDPOINT_URL");
            // Short intervals keep the tests quick. These are statics, so they stay set for every
            // later test in the process.
            DistSystemConstants.N_AZURE_WEBAPP_BACKUP_POLLINTERVAL_SECONDS = 1;
            DistSystemConstants.N_AZURE_WEBAPP_RESTORE_POLLINTERVAL_SECONDS = 0;

            // If APPSERVICE_ROOT is unset, Path.Combine throws ArgumentNullException and every
            // test in the class fails in this constructor.
            Directory.CreateDirectory(Path.Combine(m_sSiteRoot, m_sSite, "css"));
            File.WriteAllText(Path.Combine(m_sSiteRoot, m_sSite, "index.html"), "<h1>home</h1>");
            File.WriteAllText(Path.Combine(m_sSiteRoot, m_sSite, "css", "site.css"), "body {}");
        }

        private bool Backup(string sSite, out string sBackupName)
        {
            return m_oSystem.doBackupWebsiteToAzure(sSite, "client", "secret", "group", "subscription", "tenant", sConnectionString, m_sFolder, out sBackupName);
        }

        private static int ContainerBlobCount()
        {
            // A flat listing also counts blobs under virtual folders. The tests expect 0 once a
            // job has removed what it staged.
            CloudBlobContainer oContainer = CloudStorageAccount.Parse(sConnectionString).CreateCloudBlobClient().GetContainerReference(DistSystemConstants.S_AZURE_PROP_CONTAINER_NAME);
            return oContainer.ListBlobs(null, true).Count();
        }

        [Fact]
        public void BackupDownloadsZipLogAndXmlAndEmptiesContainer()
        {
            // The message argument shows the job's error string when the assert fails.
            Assert.True(Backup(m_sSite, out string sBackupName), m_oSystem.getErrorString());

            Assert.StartsWith(m_sSite, sBackupName);
            // One file per extension. With the stub, each is named <site>_<UTC time as
            // yyyyMMddHHmmss> plus the extension.
            Assert.Equal(new[] { ".log", ".xml", ".zip" }, Directory.GetFiles(m_sFolder).Select(Path.GetExtension).OrderBy(s => s));
            using (ZipArchive oZip = ZipFile.OpenRead(Path.Combine(m_sFolder, sBackupName + ".zip")))
            {
                // Zip entry names may use backslashes depending on the platform that built the
                // archive, so they are turned into "/" before comparing. The names are relative to
                // the site folder.
                Assert.Equal(new[] { "css/site.css", "index.html" }, oZip.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(s => s));
            }
            Assert.Equal(0, ContainerBlobCount());
        }

        [Fact]
        public void RestoreBringsBackTheBackedUpContent()
        {
            Assert.True(Backup(m_sSite, out string sBackupName), m_oSystem.getErrorString());
            // One changed file and one deleted file let the asserts tell restored content from
            // content that never changed.
            File.WriteAllText(Path.Combine(m_sSiteRoot, m_sSite, "index.html"), "changed");
            File.Delete(Path.Combine(m_sSiteRoot, m_sSite, "css", "site.css"));

            // This passes the name the backup returned, where the example host passes "".
            Assert.True(m_oSystem.doRestoreWebsiteToAzure(m_sSite, "client", "secret", "group", "subscription", "tenant", sConnectionString, m_sFolder, sBackupName), m_oSystem.getErrorString());

            Assert.Equal("<h1>home</h1>", File.ReadAllText(Path.Combine(m_sSiteRoot, m_sSite, "index.html")));
            Assert.Equal("body {}", File.ReadAllText(Path.Combine(m_sSiteRoot, m_sSite, "css", "site.css")));
            Assert.Equal(0, ContainerBlobCount());
        }

        [Fact]
        public void BackupOfUnknownSiteNamesTheFailedCall()
        {
            Assert.False(Backup("nosuchsite", out string sBackupName));
            // The stub answers 404 for a missing site folder. DistSystemUtils puts that status at
            // the start of its message, and the test expects it in the job's error string.
            Assert.Contains("Failed to get an Azure WebApp backup REST API response. 404", m_oSystem.getErrorString());
        }

        [Fact]
        public void StorageStagesBlobsAndIssuesToken()
        {
            string sFile = Path.Combine(m_sSiteRoot, m_sSite, "index.html");
            AzureStorage oStorage = new AzureStorage(sConnectionString);
            Assert.True(oStorage.Authenticate("client", "secret", "tenant"));
            Assert.NotEqual("", oStorage.m_sToken);

            Assert.True(oStorage.CreateContainer(DistSystemConstants.S_AZURE_PROP_CONTAINER_NAME));
            Assert.True(oStorage.UploadBlob(sFile, "staged.html"));
            // A SAS URI carries its signature in the sig query parameter.
            Assert.Contains("sig=", oStorage.GetContainerSasUri(sConnectionString));
            Assert.True(oStorage.DownloadBlob("staged.html", m_sFolder, "copy.html"));
            Assert.Equal("<h1>home</h1>", File.ReadAllText(Path.Combine(m_sFolder, "copy.html")));

            Assert.True(oStorage.DeleteBlob("staged.html"));
            // Deleting a blob that is already gone is expected to return true as well.
            Assert.True(oStorage.DeleteBlob("staged.html"));
            // Assert.Throws needs exactly System.Exception; a subclass such as StorageException
            // would fail the assert.
            Assert.Throws<Exception>(() => oStorage.DownloadBlob("staged.html", m_sFolder, "copy.html"));
            Assert.Equal(0, ContainerBlobCount());
        }
    }
}
