// Replacement for the Network Service Core class Core_Configuration, written from its callers in src/.
using System;
using System.IO;

namespace Network_Service_Core
{
    /// <summary>
    /// Reads Config.ini and writes the log, both in the program's own folder.
    /// </summary>
    public class Core_Configuration
    {
        /// <summary>
        /// One lock for every instance, as several threads log at once.
        /// </summary>
        static readonly object objLogLock = new object();

        /// <summary>
        /// The full path of Config.ini
        /// </summary>
        public string ConfigFileName
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.ini"); }
        }

        /// <summary>
        /// Returns the value of the key in the section, or "" when it is absent.
        /// </summary>
        public string GetConfigValue(string strSection, string strKey)
        {
            string strCurrent = "";
            foreach (string strLine in File.ReadAllLines(ConfigFileName))
            {
                string strText = strLine.Trim();
                int iEqual = strText.IndexOf('=');
                if (strText.StartsWith("[") && strText.EndsWith("]"))
                {
                    strCurrent = strText.Substring(1, strText.Length - 2).Trim();
                }
                else if ((iEqual > 0) &&
                    string.Equals(strCurrent, strSection, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(strText.Substring(0, iEqual).Trim(), strKey, StringComparison.OrdinalIgnoreCase))
                {
                    return strText.Substring(iEqual + 1);
                }
            }
            return "";
        }

        /// <summary>
        /// Appends a line to Log.txt beside Config.ini; null empties it. Never throws.
        /// </summary>
        public void MakeLog(string strText)
        {
            try
            {
                string strLogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt");
                lock (objLogLock)
                {
                    if (strText == null)
                    {
                        File.WriteAllText(strLogFile, "");
                    }
                    else
                    {
                        File.AppendAllText(strLogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ")
                            + strText + Environment.NewLine);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
