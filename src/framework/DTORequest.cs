/*
 * Wraps a task's settings table, parses TaskID to an int on each access, and dumps every setting
 * as "key: value" lines sorted by key.
 */
using System;
using System.Collections;
using System.Text;

namespace com.branovik.agent.framework
{
    /// <summary>
    /// A task as the server sent it: its settings, keyed by name.
    /// </summary>
    public class DTORequest
    {
        private Hashtable settings;

        public DTORequest(Hashtable settings)
        {
            this.settings = settings;
        }

        public int TaskID
        {
            // Throws if TaskID is missing or not a number.
            get { return Int32.Parse((string)settings["TaskID"]); }
        }

        public string getObjectInfo()
        {
            var keys = new ArrayList(settings.Keys);
            keys.Sort();
            var info = new StringBuilder();
            foreach (object key in keys)
            {
                info.AppendFormat("{0}: {1}\r\n", key, settings[key]);
            }
            // TrimEnd drops the final "\r\n", so an empty table gives an empty string.
            return info.ToString().TrimEnd();
        }
    }
}
