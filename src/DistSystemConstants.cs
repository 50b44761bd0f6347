using System;

namespace BelveVo
{
    /// <summary>
    /// Shared constants; the endpoint and the webapp timing values are static fields, not constants, so they can be
    /// changed at run time.
    /// </summary>
    public class DistSystemConstants
    {

        /// <summary>
        /// Azure Constants..
        /// </summary>
        public static string S_AZURE_ENDPOINT_URL = @"https://management.azure.com";
        public const string S_AZURE_AUTHENTICATION_AUTHORITY_URL = @"https://login.windows.net/";
        public const string S_AZURE_AUTHENTICATION_RESOURCE_URL = @"https://management.core.windows.net/";
        /// <summary>
        /// The staging container of AzureWebApp and AzureStorage.
        /// </summary>
        public const string S_AZURE_PROP_CONTAINER_NAME = "pelvevel";
        public const string S_AZURE_PROP_USER_NAME = "Cloud User ID";
        public const string S_AZURE_PROP_USER_PASSWORD = "Cloud User Password";
        public const string S_AZURE_PROP_TENANT_ID = "Azure Tenant Id";
        public const string S_AZURE_PROP_SUBSCRIPTION_ID = "Azure Subscription Id";
        public const string S_AZURE_PROP_STORAGE_CONNECTIONSTRING = "Azure Storage Connection String";
        public const string S_AZURE_PROP_RESOURCEGROUP_NAME = "Azure Resource Group Name";

        /// <summary>
        /// Azure WebApp Constants..
        /// </summary>
        /// 
        public const string S_AZURE_WEBAPP_PROP_WEBSITE_NAME = "Website Name";
        /// <summary>
        /// Appended to every management URL; response field names parsed in AzureWebApp depend on
        /// this version.
        /// </summary>
        public const string S_AZURE_WEBAPP_PROP_REST_API_VERSION = "2019-08-01";
        public const bool B_AZURE_WEBAPP_PROP_RESTORE_OVERWRITE = true;
        
        /// <summary>
        /// Azure SQl Constants..
        /// </summary>
        /// 
        public const string S_AZURE_SQL_PROP_INSTANCE_APP_NAME = "SQL Server";
        public const string S_AZURE_SQL_PROP_SERVER_TYPE = "Azure DataBase Engine";
        public const string S_AZURE_SQL_PROP_INSTANCE_USER_NAME = "Azure SQL Instance Username";
        public const string S_AZURE_SQL_PROP_INSTANCE_PASSWORD = "Azure SQL Instance Password";
        public const string S_AZURE_SQL_PROP_SERVER_NAME = "SQL Server Name";
        public const string S_AZURE_SQL_PROP_DATABASE_NAME = "Database Name";
        public const bool B_AZURE_SQL_PROP_RESTORE_DROP_CONNECTIONS_TO_DATABASE = true;
        public const bool B_AZURE_SQL_PROP_RESTORE_ALLOW_DATABASE_OVERWRITE = true;
        public const string S_AZURE_SQL_PROP_DEVICE_DELIMITER = @"|#12!";
        public const string S_AZURE_SQL_PROP_DEVICE_INFO_DELIMITER = "\t";


        public const string S_PATH_DELIMITER = @"\";

        /// <summary>
        /// Other Constants..
        /// </summary>

        public const string S_DIST_CLIENT_NAME_PREFIX = "DS";
        public const int N_COMMCELLID = 2;


        /// <summary>
        /// Cloud Database Constants.
        /// </summary>

        public const int CV_APPTYPE_DIST_CLOUD_WEBAPPS_AZURE = 301;
        public const int CV_APPTYPE_MSSQL = 81;

        /// <summary>
        /// Production.
        /// </summary>
        public static int N_AZURE_WEBAPP_BACKUP_TIMEOUT_SECONDS = 3600;
        /// <summary>
        /// The backup status is polled at this interval until N_AZURE_WEBAPP_BACKUP_TIMEOUT_SECONDS;
        /// the backup also sleeps it once before the first poll and once before the download.
        /// </summary>
        public static int N_AZURE_WEBAPP_BACKUP_POLLINTERVAL_SECONDS = 10;
        public static int N_AZURE_WEBAPP_RESTORE_TIMEOUT_SECONDS = 3600;
        public static int N_AZURE_WEBAPP_RESTORE_POLLINTERVAL_SECONDS = 10;

    }
}
