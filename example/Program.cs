/*
 * Command-line host that checks its arguments and can take a management endpoint from
 * AZURE_ENDPOINT_URL. It creates CDistributedSystem through IDistributedSystem, starts its logger
 * and runs one backup or one restore with credentials read from the environment. It then prints
 * the result, the backup name and the error string, and exits with 0 on success, 1 on a failed job
 * or 2 on bad arguments.
 */
using System;
using BelveVo;
using XmlManagedMsgApp;

namespace Example
{
    /// <summary>
    /// Does the backup host's part: creates the COM class through its interface and runs one job.
    /// Usage: Example.exe backup|restore <site> <folder>, with the Azure values in the environment
    /// (AZURE_CLIENT_ID, AZURE_CLIENT_SECRET, AZURE_TENANT_ID, AZURE_SUBSCRIPTION_ID,
    /// AZURE_RESOURCE_GROUP, AZURE_STORAGE_CONNECTION_STRING; AZURE_ENDPOINT_URL optional).
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "backup" && args[0] != "restore"))
            {
                Console.Error.WriteLine("Usage: Example.exe backup|restore <site> <folder>");
                return 2;
            }

            string sEndpoint = Environment.GetEnvironmentVariable("AZURE_ENDPOINT_URL");
            if (!string.IsNullOrEmpty(sEndpoint))
            {
                // Only a non-empty value replaces the default. This is a process-wide static, set
                // before the object is created.
                DistSystemConstants.S_AZURE_ENDPOINT_URL = sEndpoint;
            }

            IDistributedSystem oSystem = new CDistributedSystem();
            // The site name serves as the instance and the job id is fixed at 1. Going by the
            // tests' log path, backup mysite logs to BelveVoExample_mysite.log in the temp folder.
            oSystem.initializeLogger("BelveVoExample", args[1], 1);

            bool bResult;
            // The restore branch never assigns this, so it needs a starting value to be printed
            // below.
            string sBackupName = "";
            if (args[0] == "backup")
            {
                bResult = oSystem.doBackupWebsiteToAzure(args[1], Setting("AZURE_CLIENT_ID"), Setting("AZURE_CLIENT_SECRET"), Setting("AZURE_RESOURCE_GROUP"),
                    Setting("AZURE_SUBSCRIPTION_ID"), Setting("AZURE_TENANT_ID"), Setting("AZURE_STORAGE_CONNECTION_STRING"), args[2], out sBackupName);
            }
            else
            {
                // An empty backup file name means the restore must find the backup in the folder
                // itself. An empty folder fails with "Backup file not found in path".
                bResult = oSystem.doRestoreWebsiteToAzure(args[1], Setting("AZURE_CLIENT_ID"), Setting("AZURE_CLIENT_SECRET"), Setting("AZURE_RESOURCE_GROUP"),
                    Setting("AZURE_SUBSCRIPTION_ID"), Setting("AZURE_TENANT_ID"), Setting("AZURE_STORAGE_CONNECTION_STRING"), args[2], "");
            }

            Console.WriteLine("{0} {1}: {2}", args[0], args[1], bResult);
            Console.WriteLine("Backup name: {0}", sBackupName);
            Console.WriteLine("Errors: {0}", oSystem.getErrorString());
            return bResult ? 0 : 1;
        }

        private static string Setting(string sName)
        {
            // An unset variable becomes "" rather than null, so the job fails its
            // required-property check instead of getting a null argument.
            return Environment.GetEnvironmentVariable(sName) ?? "";
        }
    }
}
