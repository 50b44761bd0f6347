namespace AppMsg
{
    /// <summary>
    /// One named property value, as DistSystemProperties.SetProperties takes them.
    /// </summary>
    public class NameValueMap
    {
        public string name;
        public string value;
    }
}
