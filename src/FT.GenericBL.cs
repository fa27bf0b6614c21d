/*
 * Shared helpers: error logging passed to LogWriter under the log name Error, and settings read
 * once from appSettings into static fields when each settings class is first used. Also TripleDES
 * encryption under a key derived from text, and a stored-procedure lookup of one user's single
 * sign-on flag and token on the WEBADMIN database.
 */
using System;
using System.Configuration;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace FT.GenericBL
{
    public static class ErrorLog
    {
        public static void WriteLog(string strPage, string strMethod, string strMessage)
        {
            // Same file pattern as the Security log, but the file is named Error_<yyyyMMdd>.log.
            LogWriter.WriteLog(strPage, strMethod, strMessage, "Error");
        }
    }

    public static class ConfigManager
    {
        public static readonly string BELNOLIA_API_KEY = ConfigurationManager.AppSettings["BELNOLIA_API_KEY"];
        public static readonly string CONST_DIET_USER_CHECKPASSWORD = ConfigurationManager.AppSettings["CONST_DIET_USER_CHECKPASSWORD"];
        public static readonly string XPLAZA_ACTIVE_STATUS = ConfigurationManager.AppSettings["XPLAZA_ACTIVE_STATUS"];
        public static readonly string DP_AUTO_HOLD_MODE = ConfigurationManager.AppSettings["DP_AUTO_HOLD_MODE"];
        public static readonly string WAVE_API_KEY = ConfigurationManager.AppSettings["WAVE_API_KEY"];
        public static readonly string BELNOLIA_TPSSO_SSO_URL = ConfigurationManager.AppSettings["BELNOLIA_TPSSO_SSO_URL"];
    }

    public static class GenericConfigManager
    {
        public static readonly string WEBADMIN_CONN_STRING = ConfigurationManager.AppSettings["WEBADMIN_CONN_STRING"];
        /// <summary>
        /// Convert gives false and 0 for an absent key, so SSO is off and the timeout is zero; text
        /// such as "yes" throws when the class is first used.
        /// </summary>
        public static readonly bool IS_SSO_ENABLED = Convert.ToBoolean(ConfigurationManager.AppSettings["IS_SSO_ENABLED"]);
        public static readonly int OCRESTCALL_TIMEOUTVALUE = Convert.ToInt32(ConfigurationManager.AppSettings["OCRESTCALL_TIMEOUTVALUE"]);
    }

    public static class GenericMethods
    {
        // TripleDES (ECB, PKCS7) with the MD5 of the key; the cipher text is base64.
        public static string EncryptTDES(string strText, string strKey)
        {
            // A null text throws here, while DecryptTDES turns null or empty input into "".
            byte[] bytes = Encoding.UTF8.GetBytes(strText);
            return Convert.ToBase64String(TDES(strKey).CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
        }

        public static string DecryptTDES(string strText, string strKey)
        {
            if (string.IsNullOrEmpty(strText))
                return "";
            byte[] bytes = Convert.FromBase64String(strText);
            return Encoding.UTF8.GetString(TDES(strKey).CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
        }

        private static TripleDES TDES(string strKey)
        {
            TripleDES tdes = TripleDES.Create();
            // MD5 yields 16 bytes, so this is two-key TripleDES; a null key throws.
            tdes.Key = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(strKey));
            // ECB takes no IV, so the base64 text alone is enough to decrypt, and one text under
            // one key always gives the same string.
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;
            return tdes;
        }
    }

    public class SSOUser
    {
        public bool SSOEnabled;
        public string SSOTokenId = "";

        public SSOUser(string strUserId, string strGroupId)
        {
            DataTable dt = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true).ExecuteDataSet("stp_WAGetSSOUserDetails", strUserId, strGroupId).Tables[0];
            if (dt.Rows.Count > 0)
            {
                // Only an exact "Y" turns SSO on; a DBNull reads as "" and leaves it off, and rows
                // after the first are ignored.
                SSOEnabled = dt.Rows[0]["sSSOEnabled"].ToString() == "Y";
                SSOTokenId = dt.Rows[0]["sSSOTokenId"].ToString();
            }
        }
    }
}
