/*
 * Resolves file names under a config folder beside the running assembly. It also gives each
 * XmlConfig subclass one shared instance, loaded with XmlSerializer when the type is first used
 * and written back by Save.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace com.branovik.agent.framework
{
    public static class ConfigFile
    {
        public static string PathOf(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", fileName);
        }
    }

    /// <summary>
    /// A settings class kept in config/&lt;class name&gt;.xml beside agent.exe. Instance is loaded from
    /// the file when it exists.
    /// </summary>
    public abstract class XmlConfig<T> where T : XmlConfig<T>, new()
    {
        /// <summary>
        /// Loaded in the static initializer, so a malformed file throws TypeInitializationException
        /// on first access.
        /// </summary>
        private static T instance = Load();

        public static T Instance
        {
            get { return instance; }
        }

        private static string FilePath
        {
            get { return ConfigFile.PathOf(typeof(T).Name + ".xml"); }
        }

        public static T Load()
        {
            if (!File.Exists(FilePath))
            {
                // A missing file yields the property-initializer defaults, which reach disk only
                // when Save is called.
                return new T();
            }
            using (FileStream stream = File.OpenRead(FilePath))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // lock (this) makes saves of one instance run one at a time; File.Create truncates, so
            // each save rewrites the whole file.
            lock (this)
            {
                using (FileStream stream = File.Create(FilePath))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, this);
                }
            }
        }
    }
}
