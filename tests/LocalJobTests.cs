/*
 * xUnit tests of CDistributedSystem's property bookkeeping, job log and error string. They use
 * inputs that fail validation before any storage or management call. Parallel runs are disabled
 * for the whole assembly, so these tests and the website tests, which set static
 * DistSystemConstants values, run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AppMsg;
using BelveVo;
using XmlManagedMsgApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelveVo.Tests
{
    /// <summary>
    /// Jobs and error paths that stop before any Azure call.
    /// </summary>
    public class LocalJobTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own object and
        /// its own error string.
        /// </summary>
        private readonly IDistributedSystem m_oSystem = new CDistributedSystem();

        /// <summary>
        /// The empty backup file name makes the restore look for a backup inside sFolder.
        /// </summary>
        private bool Restore(string sFolder, string sClientSecret = "secret")
        {
            return m_oSystem.doRestoreWebsiteToAzure("site", "client", sClientSecret, "group", "subscription", "tenant", "UseDevelopmentStorage=true", sFolder, "");
        }

        [Fact]
        public void PropertiesRefuseDuplicatesAndKeepFirstValue()
        {
            DistSystemProperties oProperties = new DistSystemProperties();
            bool bSet = oProperties.SetProperties(new List<NameValueMap>
            {
                new NameValueMap { name = DistSystemConstants.S_AZURE_WEBAPP_PROP_WEBSITE_NAME, value = "first" },
                new NameValueMap { name = DistSystemConstants.S_AZURE_WEBAPP_PROP_WEBSITE_NAME, value = "second" },
            });

            Assert.False(bSet);
            Assert.False(oProperties.SetProperty(DistSystemConstants.S_AZURE_WEBAPP_PROP_WEBSITE_NAME, "third"));
            Assert.Contains("Duplicate property", oProperties.m_sErrorMsg);
            Assert.Equal("first", oProperties.GetPropertyValue(DistSystemConstants.S_AZURE_WEBAPP_PROP_WEBSITE_NAME));
            // A property that was never set reads as "", not null.
            Assert.Equal("", oProperties.GetPropertyValue(DistSystemConstants.S_AZURE_PROP_TENANT_ID));
        }

        [Fact]
        public void FailedBackupErrorGoesToJobLog()
        {
            string sInstance = Guid.NewGuid().ToString("N");
            // The log sits at <temp>/<appname>_<instance>.log. A fresh GUID instance keeps the
            // test from reading an older run's file.
            string sLogFile = Path.Combine(Path.GetTempPath(), "BelveVoTests_" + sInstance + ".log");

            Assert.True(m_oSystem.initializeLogger("BelveVoTests", sInstance, 42));
            // An empty client id fails validation. The line written is "<timestamp> 42 ERROR
            // <message>", so the assert also checks the job id and the level.
            Assert.False(m_oSystem.doBackupWebsiteToAzure("site", "", "secret", "group", "subscription", "tenant", "UseDevelopmentStorage=true", Path.GetTempPath(), out string sBackupName));

            Assert.Contains("42 ERROR Required properties are not set for Azure WebApp backup.", File.ReadAllText(sLogFile));
            File.Delete(sLogFile);
        }

        [Fact]
        public void ErrorStringHoldsMessagesUntilRead()
        {
            // Empty subscription id for the backup and empty secret for the restore. Both messages
            // pile up and come back from one read; the next read returns "".
            Assert.False(m_oSystem.doBackupWebsiteToAzure("site", "client", "secret", "group", "", "tenant", "UseDevelopmentStorage=true", Path.GetTempPath(), out string sBackupName));
            Assert.False(Restore(Path.GetTempPath(), ""));

            string sErrors = m_oSystem.getErrorString();
            Assert.Contains("Required properties are not set for Azure WebApp backup. Backup failed.", sErrors);
            Assert.Contains("Required properties are not set for Azure WebApp restore.  Restore failed.", sErrors);
            Assert.Equal("", m_oSystem.getErrorString());
        }

        [Fact]
        public void RestoreNeedsAnExistingFolderWithFiles()
        {
            // The GUID path does not exist yet, giving the first error. Created empty, it gives
            // the second, so the folder's existence is checked before its contents.
            string sFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.False(Restore(sFolder));
            Assert.Contains("Blob Path [" + sFolder + "] doesn't exist.", m_oSystem.getErrorString());

            Directory.CreateDirectory(sFolder);
            Assert.False(Restore(sFolder));
            Assert.Contains("Backup file not found in path [" + sFolder + "]", m_oSystem.getErrorString());
            // The folder is still empty, so a non-recursive Delete is enough.
            Directory.Delete(sFolder);
        }
    }
}
