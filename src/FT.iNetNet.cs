/*
 * Reads connection strings and a decryption key from config for two database helpers: decrypting
 * an encrypted password, and calling stp_WAUpdateRefreshSession for one user on the WEBADMIN
 * database.
 */
using System.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace FT.iNetNet
{
    public class UserInfo
    {
        public string WEBADMINConString;
        public string OCProfileDBConString;
    }

    public static class CommonMethods
    {
        // Opens a manager's DB password, stored TDES-encrypted with ODIN_DB_PASSWORD_KEY.
        public static string Decrypting(string strEncrypted)
        {
            return FT.GenericBL.GenericMethods.DecryptTDES(strEncrypted, ConfigurationManager.AppSettings["ODIN_DB_PASSWORD_KEY"]);
        }

        public static UserInfo SetUserInfo(string strUserId)
        {
            // strUserId is not used, so every user gets the same two connection strings.
            return new UserInfo { WEBADMINConString = FT.GenericBL.GenericConfigManager.WEBADMIN_CONN_STRING, OCProfileDBConString = ConfigurationManager.AppSettings["OCPROFILE_CONN_STRING"] };
        }

        public static void UpdateRefeshSession(string strUserId)
        {
            DatabaseFactory.CreateDatabase(SetUserInfo(strUserId).WEBADMINConString, true).ExecuteDataSet("stp_WAUpdateRefreshSession", strUserId);
        }
    }
}
