/*
 * Holds one key with its value; ServerProxy.ParsePairs returns arrays of these.
 */
namespace com.branovik.agent.framework.serverproxy
{
    public class T_KeyValuePair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
