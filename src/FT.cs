/*
 * Holds an empty page base class, a log writer that appends one line per call to dated files under
 * App_Data/logs with Security as the default log name, and a base64-to-UTF-8 decoder.
 */
using System;
using System.IO;
using System.Text;

namespace FT
{
    public class BasePageUI : System.Web.UI.Page
    {
    }

    public static class LogWriter
    {
        /// <summary>
        /// One lock for all log names, so concurrent lines from this process are written one at a
        /// time.
        /// </summary>
        private static readonly object objLock = new object();

        public static void WriteLog(string strPage, string strMethod, string strMessage)
        {
            WriteLog(strPage, strMethod, strMessage, "Security");
        }

        // Appends a timestamped line to App_Data/logs/<logName>_<yyyyMMdd>.log under the application (the host refuses to serve App_Data).
        public static void WriteLog(string strPage, string strMethod, string strMessage, string strLogName)
        {
            string strFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "logs");
            lock (objLock)
            {
                Directory.CreateDirectory(strFolder);
                // DateTime.Now is read twice, so a call at midnight can put a next-day timestamp
                // in the previous day's file.
                File.AppendAllText(Path.Combine(strFolder, strLogName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + strPage + " " + strMethod + " " + strMessage + Environment.NewLine);
            }
        }
    }

    public class Base64Decoder
    {
        public string GetDecodedString(string strEncoded)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(strEncoded));
        }
    }
}
