/*
 * Stores string properties by name and rejects duplicate names; failures are explained in
 * m_sErrorMsg, which is only appended to and starts as null.
 */
using System;
using System.Collections.Generic;

using AppMsg;

namespace BelveVo
{
    public class DistSystemProperties
    {
        Dictionary<string, string> m_dProps;
        public string m_sErrorMsg;
        public DistSystemProperties()
        {
            m_dProps = new Dictionary<string, string>();

        }

        /// <summary>
        /// Adds entries in list order and stops at the first duplicate with false, keeping the
        /// entries added before it. A null list, entry or name throws inside the try and also
        /// returns false.
        /// </summary>
        public bool SetProperties(List<NameValueMap> properties)
        {
            try
            {
                foreach (NameValueMap prop in properties)
                {
                    if (!m_dProps.ContainsKey(prop.name))
                    {
                        m_dProps.Add(prop.name, prop.value);
                    }
                    else
                    {
                        m_sErrorMsg += string.Format(" Duplicate property{0} is not allowed. ", prop.name);
                        return false;
                    }
                }
            }

            catch (System.Exception ex)
            {
                m_sErrorMsg += ex.ToString();
                return false;
            }
            return true;
        }


        /// <summary>
        /// Same duplicate rule as SetProperties but with no catch, so a null name throws to the
        /// caller.
        /// </summary>
        public bool SetProperty(string sPropertyName, string sPropertyValue)
        {
            if (!m_dProps.ContainsKey(sPropertyName))
            {
                m_dProps.Add(sPropertyName, sPropertyValue);
            }
            else
            {
                m_sErrorMsg += string.Format(" Duplicate property{0} is not allowed. ", sPropertyName);
                return false;
            }

            return true;
        }
        

        /// <summary>
        /// Returns an empty string when the name is absent, so a missing property looks the same as
        /// an empty value; names must match exactly, including case.
        /// </summary>
        public string GetPropertyValue(string sPropertyName)
        {
            string sPropertyValue = "";

            foreach (KeyValuePair<string, string> Prop in m_dProps)
            {
                if (Prop.Key == sPropertyName)
                {
                    sPropertyValue = Prop.Value;
                    break;
                }
            }

            return sPropertyValue;
        }
    }
}
