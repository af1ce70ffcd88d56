using System;

namespace com.branovik.agent.framework.serverproxy
{
    [Serializable]
    public class T_KeyValuePair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
