/*
 * Defines the backend contract. SetProperties, doBackup and doRestore do nothing by default and
 * report success. LogErrorMsg feeds both the error buffer that CDistributedSystem reads and the
 * logger.
 */
namespace BelveVo
{
    public abstract class CDistributedSystemBase : DistSystemUtils
    {

        public string m_sErrorMsg = "";

        public string m_sBackupPath = "";

        public DistSytemLogger m_logger = new DistSytemLogger();

        public CDistributedSystemBase()
        {
            
        }

        public virtual bool SetProperties(string sWebsiteName, string sClientId, string sClientSecret,
            string sResourceGroupName, string sSubscriptionId, string sTenantId, string sStorageConnectionString)
        {
            return true;
        }

       
        
        public virtual bool doBackup(out string sBackupFileName)
        {
            sBackupFileName = "";

            return true;

        }

        public virtual bool doRestore()
        {
            return true;
        }

     
        public void LogErrorMsg(string sErrorMsg)
        {     
            // Messages are joined with a trailing space, so getErrorString returns them in order
            // as one line.
            m_sErrorMsg = m_sErrorMsg + sErrorMsg + " ";
            m_logger.Error(sErrorMsg);
        }

    
    }
}
