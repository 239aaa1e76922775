/*
 * Caches UserConfig.xml, kept beside the executable, as one XmlDocument that all callers share
 * under one lock. Get and Set load it on first use. Set changes only memory, and Save writes the
 * file and then reloads it. ReLoadUserConfig(false) rereads the file only when its last-write time
 * differs from the one recorded at load.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace LORVOTRA
{
    /// <summary>
    /// UserConfig.xml（exe と同じフォルダー）の設定。セクションごとに1要素、キーはその属性。
    /// 例: &lt;config&gt;&lt;server value="http://127.0.0.1:8080/"/&gt;&lt;appAccount user="demo" password="…"/&gt;&lt;/config&gt;
    /// </summary>
    public static class UserConfig
    {
        /// <summary>
        /// Monitor locks are reentrant, so Get, Set and Save can call ReLoadUserConfig while they
        /// hold this lock.
        /// </summary>
        private static readonly object sync = new object();
        private static XmlDocument config;
        /// <summary>
        /// UTC last-write time of the file when it was loaded, or DateTime.MinValue when it was
        /// absent.
        /// </summary>
        private static DateTime configWriteTime;

        private static string FilePath
        {
            get { return Path.Combine(Application.StartupPath, "UserConfig.xml"); }
        }

        /// <summary>
        /// 設定値を返す。ファイル、セクション、キーがなければ ""。
        /// </summary>
        public static string Get(string section, string key)
        {
            lock (sync)
            {
                if (config == null)
                {
                    ReLoadUserConfig(true);
                }
                // A missing or unreadable file leaves an empty document with no root, so every key
                // reads as "".
                XmlElement element = config.DocumentElement == null ? null : config.DocumentElement[section];
                return element == null ? "" : element.GetAttribute(key);
            }
        }

        public static void Set(string section, string key, string value)
        {
            lock (sync)
            {
                if (config == null)
                {
                    ReLoadUserConfig(true);
                }
                if (config.DocumentElement == null)
                {
                    config.AppendChild(config.CreateElement("config"));
                }
                XmlElement element = config.DocumentElement[section];
                if (element == null)
                {
                    element = (XmlElement)config.DocumentElement.AppendChild(config.CreateElement(section));
                }
                // A null value is stored as "", which is also what an absent key reads as.
                element.SetAttribute(key, value ?? "");
            }
        }

        public static void Save()
        {
            lock (sync)
            {
                // Relies on an earlier Get, Set or ReLoadUserConfig having loaded config; the
                // forced reload afterwards records the new write time.
                config.Save(FilePath);
                ReLoadUserConfig(true);
            }
        }

        /// <summary>
        /// ファイルを読み直す。force が false なら、更新日時が変わったときだけ。
        /// </summary>
        public static void ReLoadUserConfig(bool force)
        {
            lock (sync)
            {
                DateTime writeTime = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;
                if (!force && config != null && writeTime == configWriteTime)
                {
                    return;
                }
                XmlDocument document = new XmlDocument();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        document.Load(FilePath);
                    }
                }
                catch (Exception ex)
                {
                    // A malformed file is logged and replaced by an empty document, so readers get
                    // "" instead of an exception, and the next Save overwrites the file.
                    document = new XmlDocument();
                    LogisTrac.WriteLog("設定ファイルを読み込めませんでした。" + ex.Message);
                }
                config = document;
                configWriteTime = writeTime;
            }
        }
    }
}
