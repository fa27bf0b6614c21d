/*
 * Checks a client in the database whose connection string each instance holds: both public methods
 * go through Authenticate, which reads the first row of stp_ODINGetClientDetails and returns a
 * fixed XML string. The checks run in order (client found, status equal to the given active
 * status, then the password on the password path only), and the first that fails decides the
 * message.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace iNetNetAUTH
{
    // Looks a client up in its ODIN database and answers with a <Response> whose Message is "Valid Password" on success.
    public class ClsNetNetUtility
    {
        private readonly string strConnectionString;

        public ClsNetNetUtility(string strConnectionString)
        {
            this.strConnectionString = strConnectionString;
        }

        // nEncryptionType 0: the password is stored as it is; otherwise as the base64 of its SHA-256.
        public string AuthenticateUser(string strUserId, string strPassword, string strReserved, string strLoginType, string strGroupId, string strActiveStatus, int nEncryptionType)
        {
            // Any non-zero type hashes: "abc" gives a 32-byte SHA-256 digest whose base64 is 44
            // characters, and that string is compared with sPassword.
            string strStored = nEncryptionType == 0 ? strPassword : Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(strPassword)));
            // strReserved, strLoginType and strGroupId play no part in the check.
            return Authenticate(strUserId, strActiveStatus, strStored);
        }

        public string TokenWiseAuthenticateUser(string strUserId, string strLoginType, string strGroupId, string strActiveStatus)
        {
            // null makes Authenticate skip the password comparison, so only existence and status
            // are checked.
            return Authenticate(strUserId, strActiveStatus, null);
        }

        private string Authenticate(string strUserId, string strActiveStatus, string strStoredPassword)
        {
            DataTable dt = DatabaseFactory.CreateDatabase(strConnectionString, true).ExecuteDataSet("stp_ODINGetClientDetails", strUserId).Tables[0];
            if (dt.Rows.Count == 0)
                return "<Response><Message>Invalid Client ID</Message></Response>";
            DataRow row = dt.Rows[0];
            // An exact, case-sensitive match; a DBNull status reads as "".
            if (row["sStatus"].ToString() != strActiveStatus)
                return "<Response><Message>Client is not active</Message></Response>";
            if (strStoredPassword != null && row["sPassword"].ToString() != strStoredPassword)
                return "<Response><Message>Invalid Password</Message></Response>";
            return "<Response><Message>Valid Password</Message><GroupCode>" + row["sGroupCode"] + "</GroupCode><PAN>" + row["sPAN"] + "</PAN><EMail>" + row["sEMail"] + "</EMail></Response>";
        }
    }
}
