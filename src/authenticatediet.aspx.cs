/*
 * Authenticates a user for a product and answers with a small XML document whose user-facing
 * values are encrypted with EncryptTDES under the WAVE_API_KEY setting. Page_Load reads the
 * credentials from one of several request shapes: an enct payload that is Base64-encoded or
 * TDES-encrypted, a form post, plain query-string keys, or a zlib-compressed param string. On a
 * first, non-postback request it passes them to CheckLoginDetails. That method either verifies a
 * third-party SSO token through TokenwiseCheckLoginDetails or checks the password against the ODIN
 * database whose connection details come from stp_ViewOdinManagerSettings. A successful check
 * records a session first in the web-admin database (WASetSessionID) and then in the OdinConnect
 * profile database (SetSessionID), because the second write reuses the id the first one created.
 * Results travel through instance fields, which XMLGenerator reads last to build the response.
 */
using System;
using System.Web;
using System.IO;
using System.Net;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Data.Common;
using System.Collections.Generic;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text;
/// <summary>
/// Implements IRequiresSessionState so that Session is available to the page; WASetSessionID builds
/// its session id from Session.SessionID.
/// </summary>
public class AuthenticateDiet :FT.BasePageUI,System.Web.SessionState.IRequiresSessionState
{
    /// <summary>
    /// Login outcome sent as Code: 10000 after a successful check and 10001 for wrong or empty
    /// credentials. It stays -1 whenever no check reaches a verdict: on a postback, after a
    /// swallowed exception, with password checking switched off, or when a token is rejected.
    /// </summary>
    int nLoginStatusCode = -1;
    /// <summary>
    /// Message text paired with nLoginStatusCode; it stays empty while the code is -1.
    /// </summary>
    string strLoginStatusMessage = "";
    string strGroupId = "";
    /// <summary>
    /// Session id written into the response; only WASetSessionID sets it to a real id, and only
    /// after its insert succeeds.
    /// </summary>
    string strSessionId = "";
    /// <summary>
    /// Holds the manager id from the request until the password path of CheckLoginDetails replaces
    /// it with the sDBIP column of the manager settings row.
    /// </summary>
    string strManagerIP = "";
    /// <summary>
    /// Group id echoed, XML-escaped, in the response's GroupId element; filled from the request
    /// and, when the request had none, from ODINGetGroupId after a successful login.
    /// </summary>
    string strGroupID = "";
    /// <summary>
    /// Trimmed user id from the request; XMLGenerator encrypts it into EnUserId, and the token
    /// request sends it as SessionId.
    /// </summary>
    string strUserId = "";
    /// <summary>
    /// strPan and strEmail are read from the PAN and EMail elements of the authentication result
    /// after a successful login and returned encrypted.
    /// </summary>
    string strPan = "";
    string strEmail = "";
    /// <summary>
    /// Defaults to N, so ThreeInOneAccount carries an encrypted N unless FetchUserThreeInOneCheck
    /// runs; after it runs, the value is whatever that lookup returned, possibly empty.
    /// </summary>
    string str3In1Account = "N";
    /// <summary>
    /// Copied from the DP_AUTO_HOLD_MODE setting on success; otherwise empty, which leaves
    /// DPAutoHold empty in the response.
    /// </summary>
    string strDPAutoHoldMode = "";
    protected System.Web.UI.HtmlControls.HtmlHead Head2;
    /// <summary>
    /// Hidden inputs that Page_Load fills with the received user id and password when either one is
    /// present.
    /// </summary>
    protected System.Web.UI.HtmlControls.HtmlInputHidden UserId;
    protected System.Web.UI.HtmlControls.HtmlInputHidden Password;
    /// <summary>
    /// intProductId is set from Product case-insensitively (DIET 23, CNT 26, TWS 24). It stays 0
    /// for any other value, and also for the compressed param form, which never reads Product. It
    /// is sent with the token check and concatenated into the stp_WAInsertDietSession call.
    /// </summary>
    private string strProduct = string.Empty; int intProductId = 0; string strToken = "";
    /// <summary>
    /// Picks the input source in priority order: enct first, then plain query-string keys when
    /// param is absent, otherwise the compressed param. Only the enct branch can read a posted
    /// form.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        string Password = ""; string strManagerIPnew = "";
        Dictionary<string, string> d = new Dictionary<string, string>();
        bool bParam = false; string DecodedData = string.Empty;
        NameValueCollection nvc = new NameValueCollection();
        // Only the key names are logged here, not their values.
        FT.GenericBL.ErrorLog.WriteLog("AuthenticateDiet.aspx", "PageLoad:", "QueryString: " + string.Join("|", this.Request.QueryString.AllKeys));
        if (Request.QueryString["enct"] != null)
        {
            string strMode = Convert.ToString(Request.QueryString["Mode"]);
            string Requestenct = Convert.ToString(Request.QueryString["enct"]);

            Byte[] bytes = null;
            // Mode 1: enct is the Base64 of an ASCII query string. If decoding fails, bytes stays
            // null, DecodedData stays empty and the parsed collection is empty, so every field
            // below becomes an empty string.
            if (strMode == "1")
            {
                try
                {
                    bytes = Convert.FromBase64String(Convert.ToString(Request.QueryString["enct"]));
                }
                catch (Exception ex)
                {
                    FT.GenericBL.ErrorLog.WriteLog("AuthenticateDiet.aspx", "PageLoad", "Base64 Error:" + ex.ToString().Trim());
                }
                if (bytes != null)
                {
                    DecodedData = System.Text.Encoding.ASCII.GetString(bytes);
                }

                // ParseQueryString splits the decoded text on & and = and URL-decodes keys and
                // values.
                nvc = HttpUtility.ParseQueryString(DecodedData);
            }
            else if (strMode == "2")
            {
                // Mode 2: enct is a TDES-encrypted query string under BELNOLIA_API_KEY; if
                // decryption or parsing fails, nvc keeps its initial empty collection.
                try
                {
                    nvc = HttpUtility.ParseQueryString(FT.TradingBL.CommonMethods.DecryptTDES(Requestenct, FT.GenericBL.ConfigManager.BELNOLIA_API_KEY));
                }
                catch (Exception ex)
                {
                    FT.GenericBL.ErrorLog.WriteLog("AuthenticateDiet.aspx", "PageLoad", "TDES Error:" + ex.ToString().Trim());
                }
            }
            else if (Request.Form != null && Request.Form.Count > 0)
            {
                // Any other Mode value, or none, ignores the enct content itself and reads the
                // credentials from a non-empty form post, falling back to the query string.
                nvc = Request.Form;
            }
            else
            {
                nvc = Request.QueryString;
            }
            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "Request: " + string.Join("|", nvc.AllKeys), "Authenticate");

            // Each key is optional; a missing key becomes an empty string rather than null, so the
            // comparisons in CheckLoginDetails work on empty strings.
            if (nvc["UserId"] != null)
            {
                strUserId = nvc["UserId"].Trim();
            }
            else
            {
                strUserId = "";
            }
            if (nvc["Password"] != null)
            {
                Password = nvc["Password"].Trim();
            }
            else
            {
                Password = "";
            }
            if (nvc["ManagerId"] != null)
            {
                strManagerIPnew = nvc["ManagerId"].Trim();
            }
            else
            {
                strManagerIPnew = "";
            }
            if (nvc["GroupID"] != null)
            {
                strGroupID = nvc["GroupID"].Trim();
            }
            else
            {
                strGroupID = "";
            }
            if (nvc["Product"] != null)
            {
                strProduct = nvc["Product"].Trim();
            }
            else
            {
                strProduct = "";
            }
            if (nvc["Token"] != null)
            {
                strToken = nvc["Token"].Trim();
            }
            else
            {
                strToken = "";
            }
            if (strProduct.ToUpper() == "DIET")
            {
                intProductId = 23;
            }
            else if (strProduct.ToUpper() == "CNT")
            {
                intProductId = 26;
            }
            else if (strProduct.ToUpper() == "TWS")
            {
                intProductId = 24;
            }
        }
        else if (Request.QueryString["param"] == null)
        {
            // Plain query-string form: absent keys keep the empty defaults that the fields and
            // locals start with.
            if (Request.QueryString["UserId"] != null)
            {
                strUserId = Request.QueryString["UserId"].Trim();
            }

            if (Request.QueryString["Password"] != null)
            {
                Password = Request.QueryString["Password"].Trim();
            }

            if (Request.QueryString["ManagerId"] != null)
            {
                strManagerIPnew = Request.QueryString["ManagerId"].Trim();
            }

            if (Request.QueryString["GroupID"] != null)
            {
                strGroupID = Request.QueryString["GroupID"].Trim();
            }
            if (Request.QueryString["Product"] != null)
            {
                strProduct = Request.QueryString["Product"].Trim();
            }
            if (Request.QueryString["Product"] != null)
            {
                strProduct = Request.QueryString["Product"].Trim();
            }
            if (Request.QueryString["Token"] != null)
            {
                strToken = Request.QueryString["Token"].Trim();
            }
            if (strProduct.ToUpper() == "DIET")
            {
                intProductId = 23;
            }
            else if (strProduct.ToUpper() == "CNT")
            {
                intProductId = 26;
            }
            else if (strProduct.ToUpper() == "TWS")
            {
                intProductId = 24;
            }
        }
        else
        {
            // Compressed form: only UserId, GroupID, Password and ManagerId are read, so Product
            // and Token stay empty and the password path is taken.
            bParam = true;

            string strCompressParams = "";

            if (Request.QueryString["param"] != null)
            {
                strCompressParams = Request.QueryString["param"].Trim();
            }

            // The param value is decompressed by jZlib, and the result is treated as key=value
            // pairs joined by &.
            string StrDecompress = FT.TradingBL.jZlib.UnCompressDataJZLib(strCompressParams);

            string[] sPairs = StrDecompress.Split(new char[] { '&' });

            foreach (String pair in sPairs)
            {
                // A limit of 2 keeps any later = inside the value, so userid=a=b gives key USERID
                // with value a=b. A pair with no = has no second element and throws
                // IndexOutOfRangeException. A key repeated after uppercasing makes Dictionary.Add
                // throw. Page_Load catches neither exception.
                string[] sKeyValue = pair.Split(new char[] { '=' }, 2);

                d.Add(sKeyValue[0].ToUpper(), sKeyValue[1]);
            }

            // Uppercased keys make UserId, USERID and userid equivalent in this form.
            if (d.ContainsKey("USERID"))
            {
                strUserId = Convert.ToString(d["USERID"]);
            }
            else
            {
                strUserId = "";
            }
            if (d.ContainsKey("GROUPID"))
            {
                strGroupID = Convert.ToString(d["GROUPID"]);
            }
            else
            {
                strGroupID = "";
            }
            if (d.ContainsKey("PASSWORD"))
            {
                Password = Convert.ToString(d["PASSWORD"]);
            }
            else
            {
                Password = "";
            }
            if (d.ContainsKey("MANAGERID"))
            {
                strManagerIPnew = Convert.ToString(d["MANAGERID"]);
            }
            else
            {
                strManagerIPnew = "";
            }
        }

        // The hidden fields are filled only if at least one credential arrived.
        if (!strUserId.Equals("") || !Password.Equals(""))
        {
            UserId.Value = strUserId;
            this.Password.Value = Password;
        }
        // The password is logged only as **** or as empty.
        FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "UserId-" + strUserId + ": Password-" + (Password.Equals("") ? "" : "****") + ": ManagerId-" + strManagerIPnew + ": GroupID-" + strGroupID);

        // Login runs only when the request is not a postback; a postback still gets an XML answer,
        // with Code -1.
        if (!IsPostBack)
        {
            CheckLoginDetails(strUserId, Password, strManagerIPnew, bParam, strGroupID, intProductId, strToken);
        }
        // Response.End stops the rest of the page lifecycle, so only the XML is sent.
        Response.Write(XMLGenerator());

        Response.End();
    }
    #region "Login Process"
    /// <summary>
    /// Decodes the password with FT.Base64Decoder; it is called only for passwords that did not
    /// arrive inside enct.
    /// </summary>
    private string PasswordDecoder(string EPassword)
    {
        FT.Base64Decoder objBase64Decoder = new FT.Base64Decoder();
        return objBase64Decoder.GetDecodedString(EPassword);
    }

    /// <summary>
    /// Routes the login: a non-empty token takes precedence over any password; otherwise both the
    /// user id and the password must be non-empty. Exceptions anywhere in here are logged and
    /// swallowed, leaving whatever status fields were already set, usually Code -1.
    /// </summary>
    private void CheckLoginDetails(string strUserID, string strEnCodingPassword, string strpManagerIP, bool bParam, string strGroupId, int intProductId, string strToken)
    {
        try
        {
            string sSql = "";
            int iRetStatus = 0; string sRetMessage = "";
            // Store the database Connection string
            string strConnectionString = "", strPassword = "";
            string strUser = strUserID.Trim();
            strManagerIP = strpManagerIP;
            // Store the ODIN manager IP/DNS 
            string strDBName = "";
            // Store the Database Name
            string strUserResult = "";
            // Store the Result XML
            string strPasswordCheck = FT.GenericBL.ConfigManager.CONST_DIET_USER_CHECKPASSWORD;
            if (strEnCodingPassword.Equals(""))
            {
                strPassword = "";
            }
            else
            {
                try
                {
                    // Values unpacked from enct are used exactly as sent. The other request forms
                    // carry the password Base64-encoded, and if decoding fails the raw text is
                    // used instead.
                    if (Request.QueryString["enct"] != null)
                    {
                        strPassword = strEnCodingPassword;
                    }
                    else
                    {
                        strPassword = PasswordDecoder(strEnCodingPassword);
                    }
                }
                catch (Exception ex)
                {
                    FT.GenericBL.ErrorLog.WriteLog("AuthenticateDiet.aspx", "CheckLoginDetails", "PasswordDecode Error:" + ex.ToString().Trim());
                    strPassword = strEnCodingPassword;
                }
            }
            //  Store the decrypted password
            if (strToken != "")
            {
                // The token path ignores the password entirely, and its outcome reaches the
                // response only through the fields it sets.
                TokenwiseCheckLoginDetails(strUser, strManagerIP, strGroupId, intProductId, strToken);
            }
            else if (!strUser.Equals("") & !strPassword.Equals(""))
            {
                //  Check if both the User ID and Password are not null
                if ((strPasswordCheck.Equals("Y")) || (strPasswordCheck.Equals("Yes")))
                {
                    // CONST_DIET_USER_CHECKPASSWORD must be exactly Y or Yes for the password to
                    // be checked. The manager id is inlined with its single quotes doubled and
                    // looked up to find the ODIN database connection details.
                    sSql = "Exec stp_ViewOdinManagerSettings '" + strManagerIP.Trim().Replace("'", "''") + "'";
                    FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "Query - " + sSql);
                    GenericDBManipulation.DataFetcher objDataFetcher = new GenericDBManipulation.DataFetcher(FT.GenericBL.GenericConfigManager.WEBADMIN_CONN_STRING);
                    FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "WebAdmin Connection - " + new SqlConnectionStringBuilder(FT.GenericBL.GenericConfigManager.WEBADMIN_CONN_STRING) { Password = "****" }.ConnectionString);
                    DataTable dtManagerCheck = new DataTable();
                    // ExecuteTable reports its own failures through iRetStatus and sRetMessage; a
                    // non-zero status is logged and leaves the connection values empty.
                    dtManagerCheck = objDataFetcher.ExecuteTable(sSql, ref iRetStatus, ref sRetMessage, 0);
                    //	Store the result returned by the stored procedure
                    string strDBUid = "";
                    string strDBPwd = "";
                    string strDBPwdDec = "";
                    if (iRetStatus == 0)
                    {
                        // Check Return Status of the stored procedure
                        if (dtManagerCheck.Rows.Count > 0)
                        {
                            // Check if the recordset returns a record
                            strManagerIP = dtManagerCheck.Rows[0]["sDBIP"].ToString().Trim();
                            strDBName = dtManagerCheck.Rows[0]["sDBName"].ToString().Trim();
                            strDBUid = dtManagerCheck.Rows[0]["sDBLoginId"].ToString().Trim();
                            strDBPwd = dtManagerCheck.Rows[0]["sDBPassword"].ToString().Trim();
                        }
                    }
                    else
                    {
                        FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "CheckLoginDetails", sRetMessage.Trim());
                    }
                    objDataFetcher.CloseConnection();
                    // The stored database password is decrypted before being placed in the ODIN
                    // connection string. The server address used is now the sDBIP value, not the
                    // manager id from the request.
                    strDBPwdDec = FT.iNetNet.CommonMethods.Decrypting(strDBPwd);
                    //                                '                                Call ODIN Interface
                    strConnectionString = "Server=" + strManagerIP + ";DataBase=" + strDBName + ";Uid=" + strDBUid + ";Pwd=" + strDBPwdDec + "";
                    FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "ODIN Connection - Server=" + strManagerIP + ";DataBase=" + strDBName);
                    iNetNetAUTH.ClsNetNetUtility objUserAuth = new iNetNetAUTH.ClsNetNetUtility(strConnectionString);
                    // nEncryptionType is read from row 0 directly, so an empty settings result
                    // throws here and the outer catch leaves Code at -1. The returned XML must
                    // have a Message element equal to Valid Password, matched exactly and
                    // case-sensitively.
                    strUserResult = objUserAuth.AuthenticateUser(strUser, strPassword, "", "ODIN", strGroupId, FT.GenericBL.ConfigManager.XPLAZA_ACTIVE_STATUS, Convert.ToInt32(dtManagerCheck.Rows[0]["nEncryptionType"]));
                    FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "Response - " + strUserResult);
                    string strReturnMessage = GetAtrribute(strUserResult, "Message");// Get the Return message from the Result XML
                    if (strReturnMessage.Equals("Valid Password"))
                    {
                        // Check if it is a valid password    
                        str3In1Account = FetchUserThreeInOneCheck(strUser, strGroupId); //Check 3 in 1 Account
                        strDPAutoHoldMode = FT.GenericBL.ConfigManager.DP_AUTO_HOLD_MODE; //Check DP AutoHold Mode
                        strPan = GetAtrribute(strUserResult, "PAN");
                        strEmail = GetAtrribute(strUserResult, "EMail");
                        // ThreeInOneAccount and DPAutoHoldMode are spliced into the result XML by
                        // removing and then re-adding the closing Response tag, so GroupCode below
                        // is read from this augmented copy.
                        strUserResult = strUserResult.Replace("</Response>", "");
                        strUserResult = strUserResult + "<ThreeInOneAccount>" + str3In1Account + "</ThreeInOneAccount>";
                        strUserResult = strUserResult + "<DPAutoHoldMode>" + strDPAutoHoldMode + "</DPAutoHoldMode>";
                        strUserResult += "</Response>";
                        FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "Valid Password");
                        nLoginStatusCode = 10000;
                        strLoginStatusMessage = "Logon success";
                        // Without a group id in the request, the group code from the result is
                        // mapped to a group id on the same ODIN database. With one, strGroupID
                        // already equals strGroupId, because Page_Load passed it in.
                        if (string.IsNullOrEmpty(strGroupId))
                        {
                            strGroupId = GetAtrribute(strUserResult, "GroupCode");
                            strGroupID = ODINGetGroupId(strUserID, strGroupId, strConnectionString);
                        }
                        //                                            '---------------Create Session Id ------------------------
                        FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "Before creating sessionid");
                        // The order matters. WASetSessionID creates the id and stores it in
                        // strSessionId, then SetSessionID writes the same id to the OdinConnect
                        // profile database. If the first call fails it returns empty, and the
                        // second records an empty id.
                        string strRetSessionId = WASetSessionID(strUserID, strGroupID);
                        SetSessionID(strUserID, strRetSessionId);
                    }
                    else
                    {
                        // Invalid password   
                        nLoginStatusCode = 10001;
                        // Any message other than Valid Password counts as a wrong credential. Only
                        // the local group id is cleared, so the response still echoes the
                        // requested GroupID.
                        strLoginStatusMessage = "Incorrect Client ID or Password";
                        strGroupId = "";
                        strSessionId = "";

                    }
                }
                else
                {
                    // With password checking off, no credentials are verified: a session is
                    // inserted and strSessionId is set, but Code stays -1 and Message stays empty.
                    WASetSessionID(strUserID, strGroupId);
                }
            }
            else
            {
                //  Invalid User ID or Password
                nLoginStatusCode = 10001;
                // This message text starts with a space, which clients that compare the text will
                // see.
                strLoginStatusMessage = " Empty Client ID or Password";
                strSessionId = "";
                strGroupId = "";
            }
        }
        catch (Exception ex)
        {
            //   Error Handler for the Generic Error Checking               
            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "CheckLoginDetails", ex.ToString().Trim());
        }
    }

    /// <summary>
    /// Writes the user and session pair to the OdinConnect profile database that SetUserInfo
    /// returns for this user, then calls UpdateRefeshSession. Failures are logged and swallowed, so
    /// a login can still report success without this row.
    /// </summary>
    private void SetSessionID(string suserid, string strRetSessionId)
    {
        try
        {
            string sSql = "";
            
            string strUser = suserid.Trim();

            SqlConnection objConNetNet = new SqlConnection(FT.iNetNet.CommonMethods.SetUserInfo(strUser).OCProfileDBConString);
            objConNetNet.Open();
            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "OdinConnect Connection - " + new SqlConnectionStringBuilder(FT.iNetNet.CommonMethods.SetUserInfo(strUser).OCProfileDBConString) { Password = "****" }.ConnectionString);
            // The third argument of stp_ODINXPlazaInsert is passed as an empty literal, while the
            // user id and session id go in as parameters.
            sSql = "Exec stp_ODINXPlazaInsert @UserId, @SessionId, ''";
            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "SessionId Query - " + sSql);
            SqlCommand objCmd2 = new SqlCommand(sSql, objConNetNet);
            objCmd2.Parameters.AddWithValue("@UserId", strUser.Trim());
            objCmd2.Parameters.AddWithValue("@SessionId", strRetSessionId ?? "");
            objCmd2.ExecuteNonQuery();
            objCmd2.Dispose();
            if (objConNetNet.State != ConnectionState.Closed)
            {
                objConNetNet.Close();
                objConNetNet.Dispose();
            }

            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "After creating SessionId");
            FT.iNetNet.CommonMethods.UpdateRefeshSession(strUser);
        }
        catch (Exception ex)
        {

            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "SetSessionID", ex.ToString().Trim());
        }
    }
    /// <summary>
    /// Builds the response from the instance fields, so it has to run after CheckLoginDetails has
    /// finished. Each non-blank value is encrypted with EncryptTDES under WAVE_API_KEY, and blank
    /// values become empty elements. Only GroupId is XML-escaped; Message and SessionId are
    /// inserted as they are. On any exception it returns an empty string, which gives an empty
    /// response body.
    /// </summary>
    public string XMLGenerator()
    {       
        string strXmlDoc;
        string enSessionId;
        string enUserId;
        string encStrThreeInOneAccount;
        string encStrDPAutoHoldMode;
        string encStrEmail;
        string encStrPan;
        try
        {
            enUserId = string.Empty;
            if (!string.IsNullOrWhiteSpace(strUserId))
            enUserId = FT.GenericBL.GenericMethods.EncryptTDES(strUserId, FT.GenericBL.ConfigManager.WAVE_API_KEY);

            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "Encrypted UserId: " + FT.GenericBL.GenericMethods.DecryptTDES(enUserId, FT.GenericBL.ConfigManager.WAVE_API_KEY));

            enSessionId = string.Empty;
            if(!string.IsNullOrWhiteSpace(strSessionId))
            enSessionId = FT.GenericBL.GenericMethods.EncryptTDES(strSessionId, FT.GenericBL.ConfigManager.WAVE_API_KEY);

            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "Encrypted SessionId: " + FT.GenericBL.GenericMethods.DecryptTDES(enSessionId, FT.GenericBL.ConfigManager.WAVE_API_KEY));

            encStrThreeInOneAccount = string.Empty;
            if(!string.IsNullOrWhiteSpace(str3In1Account))
            encStrThreeInOneAccount = FT.GenericBL.GenericMethods.EncryptTDES(str3In1Account, FT.GenericBL.ConfigManager.WAVE_API_KEY);

            encStrDPAutoHoldMode = string.Empty;
            if(!string.IsNullOrWhiteSpace(strDPAutoHoldMode))
            encStrDPAutoHoldMode = FT.GenericBL.GenericMethods.EncryptTDES(strDPAutoHoldMode, FT.GenericBL.ConfigManager.WAVE_API_KEY);

            encStrEmail = string.Empty;
            if(!string.IsNullOrWhiteSpace(strEmail))
            encStrEmail = FT.GenericBL.GenericMethods.EncryptTDES(strEmail, FT.GenericBL.ConfigManager.WAVE_API_KEY);

            encStrPan = string.Empty;
            if(!string.IsNullOrWhiteSpace(strPan))
            encStrPan = FT.GenericBL.GenericMethods.EncryptTDES(strPan, FT.GenericBL.ConfigManager.WAVE_API_KEY);

            // A wrong password yields Code 10001, the requested GroupId and the message Incorrect
            // Client ID or Password. SessionId, EnSessionId, DPAutoHold, Email and PAN are empty.
            // Only the user id and the default N appear encrypted.
            strXmlDoc = "<Response><Code>" + nLoginStatusCode + "</Code><GroupId>" + System.Security.SecurityElement.Escape(strGroupID) + "</GroupId>";
            strXmlDoc = strXmlDoc + "<Message>" + strLoginStatusMessage + "</Message>";
            strXmlDoc = strXmlDoc + "<SessionId>" + strSessionId + "</SessionId>";
            strXmlDoc = strXmlDoc + "<EnUserId>" + enUserId + "</EnUserId>";
            strXmlDoc = strXmlDoc + "<EnSessionId>" + enSessionId + "</EnSessionId>";
            strXmlDoc = strXmlDoc + "<ThreeInOneAccount>" + encStrThreeInOneAccount + "</ThreeInOneAccount>";
            strXmlDoc = strXmlDoc + "<DPAutoHold>" + encStrDPAutoHoldMode + "</DPAutoHold>";
            strXmlDoc = strXmlDoc + "<Email>" + encStrEmail + "</Email>";
            strXmlDoc = strXmlDoc + "<PAN>" + encStrPan + "</PAN>";            
            strXmlDoc += "</Response>";

            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "XMLGenerator - " + strXmlDoc);

            return strXmlDoc;
        }
        catch (Exception exp)
        {
            exp.ToString();
            return "";
        }
    }
    #endregion
    /// <summary>
    /// Extracts the text between the first &lt;node&gt; and the first &lt;/node&gt; by plain,
    /// case-sensitive string search, so attributes on the opening tag prevent a match. Angle
    /// brackets are added only where missing. In &lt;Response&gt;&lt;Message&gt;Valid
    /// Password&lt;/Message&gt;&lt;/Response&gt;, content starts at 10 + 9 = 19 and the end tag
    /// sits at 33, giving Substring(19, 14) = Valid Password.
    /// </summary>
    private string GetAtrribute(string XMLString, string nodeString)
    {
        try
        {
            int iStrtPos;
            int iLastPos;



            string StrtTag = nodeString;
            string LastTag = nodeString;

            if (!StrtTag.StartsWith("<"))
            {
                StrtTag = "<" + StrtTag;
            }
            if (!StrtTag.EndsWith(">"))
            {
                StrtTag = StrtTag + ">";
            }

            if (!LastTag.StartsWith("</"))
            {
                LastTag = "</" + LastTag;
            }
            if (!LastTag.EndsWith(">"))
            {
                LastTag = LastTag + ">";
            }
            // A missing tag gives IndexOf -1, which makes the substring length negative; the
            // resulting exception is caught and an empty string returned.
            iStrtPos = XMLString.IndexOf(StrtTag);
            iStrtPos = iStrtPos + StrtTag.Length;
            iLastPos = XMLString.IndexOf(LastTag);
            return XMLString.Substring(iStrtPos, iLastPos - iStrtPos);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Creates the session id for this login and records it with the group and product in the
    /// web-admin database through stp_WAInsertDietSession. strSessionId and the return value are
    /// set only after the insert succeeds. On any exception the error is logged, an empty string is
    /// returned and strSessionId is left as it was.
    /// </summary>
    private string WASetSessionID(string suserid, string sgroupid)
    {
        string strInsertedSessionId = string.Empty;
        try
        {
            string sSql = ""; string strRetSessionId = "";
            string strUser = suserid.Trim();
            string strRandomId = Session.SessionID.Trim();
            // The id is the ASP.NET session id followed by the current time as HHmmss, so a login
            // at 14:30:05 appends 143005. When SSO is enabled both globally and for this user, the
            // SSO token id replaces it.
            strRetSessionId = strRandomId + DateTime.Now.ToString("HHmmss");
            if (FT.GenericBL.GenericConfigManager.IS_SSO_ENABLED)
            {
                FT.GenericBL.SSOUser ssoData = new FT.GenericBL.SSOUser(suserid, sgroupid);
                if (ssoData.SSOEnabled)
                    strRetSessionId = ssoData.SSOTokenId;
            }

            SqlConnection objConNetNet = new SqlConnection(FT.iNetNet.CommonMethods.SetUserInfo(strUser).WEBADMINConString); objConNetNet.Open();
            // intProductId is an int field, so concatenating it puts a number in the SQL text;
            // that number is 0 when the product was unknown.
            sSql = "Exec stp_WAInsertDietSession @UserId, @SessionId, @GroupId," + intProductId + "";
            SqlCommand objCmd2 = new SqlCommand(sSql, objConNetNet);
            objCmd2.Parameters.AddWithValue("@UserId", strUser.Trim());
            objCmd2.Parameters.AddWithValue("@SessionId", strRetSessionId ?? "");
            // A null group id, which ODINGetGroupId can return, throws on Trim, so the insert is
            // skipped through the catch.
            objCmd2.Parameters.AddWithValue("@GroupId", sgroupid.Trim());
            objCmd2.ExecuteNonQuery(); objCmd2.Dispose();
            if (objConNetNet.State != ConnectionState.Closed) { objConNetNet.Close(); objConNetNet.Dispose(); }

            strSessionId = strRetSessionId;
            strInsertedSessionId = strRetSessionId;

            // The refresh call runs only once the insert has succeeded.
            FT.iNetNet.CommonMethods.UpdateRefeshSession(strUser);
        }
        catch (Exception ex)
        {
            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "WASetSessionID", ex.ToString().Trim());
        }
        return strInsertedSessionId;
    }

    /// <summary>
    /// Maps a group code to a group id on the ODIN database named by the connection string built
    /// during login. The scalar result is cast to string: no rows gives null, while a DBNull or
    /// non-string value throws and the catch turns it into an empty string.
    /// </summary>
    private string ODINGetGroupId(string suserid, string sgroupcode, string strConnection)
    {
        string groupid = "";
        try
        {
            string strSql = "";
            string strUser = suserid.Trim();
            SqlConnection objCon = new SqlConnection(strConnection);

            objCon.Open();
            strSql = "Exec stp_ODINGetGroupId  @GroupCode";
            SqlCommand objCmd = new SqlCommand(strSql, objCon);
            objCmd.Parameters.AddWithValue("@GroupCode", sgroupcode ?? "");
            groupid = (string)objCmd.ExecuteScalar();
            objCmd.Dispose();
            if (objCon.State != ConnectionState.Closed)
            {
                objCon.Close();
                objCon.Dispose();
            }
        }
        catch (Exception ex)
        {
            groupid = "";
            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "ODINGetGroupId", ex.ToString().Trim());
        }
        return groupid;
    }

    #region 3in1Account
    /// <summary>
    /// FetchUserThreeInOneCheck
    /// </summary>
    /// <param name="sUserID">sUserID</param>
    /// <param name="sGroupId">sGroupId</param>
    /// <returns></returns>
    public string FetchUserThreeInOneCheck(string sUserID, string sGroupId)
    {
        // Reads the 3 in 1 Account column of the first row from stp_WACheckUserThreeInOneAccount,
        // passing the user and group as positional parameter values. The Database object is
        // created outside the try, so a failure there reaches the caller's handler. Query failures
        // and empty results return an empty string, which replaces the default N.
        Database DB = DatabaseFactory.CreateDatabase(FT.GenericBL.GenericConfigManager.WEBADMIN_CONN_STRING, true);
        string strThreeInOneAccount = string.Empty;
        try
        {
            DataSet dsMT = DB.ExecuteDataSet("stp_WACheckUserThreeInOneAccount", sUserID, sGroupId);
            if (dsMT != null && dsMT.Tables.Count > 0 && dsMT.Tables[0] != null && dsMT.Tables[0].Rows.Count > 0)
            {
                strThreeInOneAccount = dsMT.Tables[0].Rows[0]["3 in 1 Account"].ToString().Trim();
            }
        }
        catch (Exception ex)
        {
            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "FetchUserThreeInOneCheck", ex.ToString().Trim());
        }
        return strThreeInOneAccount;
    }
    #endregion

    #region "TPSSO changes"

    /// <summary>
    /// Verifies a third-party SSO token with a JSON POST to the verifyToken endpoint and, if it is
    /// accepted, loads the user's details from ODIN without a password. Acceptance needs
    /// ResponseStatus true and ResponseCode 10000; anything else puts the service's ResponseMessage
    /// into the returned XML but leaves Code at -1. Other failures are logged and give an empty
    /// string.
    /// </summary>
    private string TokenwiseCheckLoginDetails(string strUserID, string strManagerIP, string strGroupId, int intProductId, string strToken)
    {
        string strUserResult = "", strResult = "", strConnectionString = "", sSql = "", strDBName = "", strDBUid = "", strDBPwd = "", strDBPwdDec = ""; int iRetStatus = 0; string sRetMessage = "";
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(FT.GenericBL.ConfigManager.BELNOLIA_TPSSO_SSO_URL + "verifyToken");
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Timeout = FT.GenericBL.GenericConfigManager.OCRESTCALL_TIMEOUTVALUE;

            // SessionId carries the strUserId field, which holds the same trimmed user id as
            // strUserID; ProductId is sent as text, for example 23 for DIET.
            JObject joRequest = JObject.FromObject(new
            {
                SessionId = strUserId,
                Password = "",
                Token = strToken,
                RefID = "",
                ProductId = intProductId.ToString(),
                Segment = ""
            });
            // The log copy is a deep clone, so masking its Token leaves the real request intact.
            JObject joRequestLog = (JObject)joRequest.DeepClone();
            joRequestLog["Token"] = "****";
            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "CheckLoginDetails", "Url:" + FT.GenericBL.ConfigManager.BELNOLIA_TPSSO_SSO_URL + "verifyTokenRequest Details - " + joRequestLog);
            string strData = JsonConvert.SerializeObject(joRequest);
            if (!string.IsNullOrEmpty(strData))
            {
                request.ContentLength = strData.Length;
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(strData);
                }

            }
            HttpWebResponse response;
            try
            {
                // Error status codes arrive as a WebException whose response body is still read
                // and parsed. Failures with no response, such as timeouts or connection errors,
                // are rethrown to the outer catch.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (System.Net.WebException ex)
            {
                response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
                FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "CheckLoginDetails", "Post WebException at Url:" + FT.GenericBL.ConfigManager.BELNOLIA_TPSSO_SSO_URL + "verifyToken");
            }
            using (StreamReader streamread = new StreamReader(response.GetResponseStream()))
            {
                strResult = streamread.ReadToEnd();
            }
            // The body is parsed as untyped JSON and read through dynamic member access.
            dynamic objTokenResponse = JsonConvert.DeserializeObject(strResult);
            if (objTokenResponse != null)
            {
                if (objTokenResponse.ResponseStatus == true && objTokenResponse.ResponseCode == 10000)
                {
                    // These steps mirror the password path: manager settings, decrypted database
                    // password, then the ODIN connection string. strManagerIP here is the
                    // parameter, so the field keeps the requested manager id.
                    sSql = "Exec stp_ViewOdinManagerSettings '" + strManagerIP.Trim().Replace("'", "''") + "'";
                    FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "Query - " + sSql);
                    GenericDBManipulation.DataFetcher objDataFetcher = new GenericDBManipulation.DataFetcher(FT.GenericBL.GenericConfigManager.WEBADMIN_CONN_STRING);
                    FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "Page_Load", "WebAdmin Connection - " + new SqlConnectionStringBuilder(FT.GenericBL.GenericConfigManager.WEBADMIN_CONN_STRING) { Password = "****" }.ConnectionString);
                    DataTable dtManagerCheck = new DataTable();
                    dtManagerCheck = objDataFetcher.ExecuteTable(sSql, ref iRetStatus, ref sRetMessage, 0);

                    if (iRetStatus == 0)
                    {
                        if (dtManagerCheck.Rows.Count > 0)
                        {
                            strManagerIP = dtManagerCheck.Rows[0]["sDBIP"].ToString().Trim();
                            strDBName = dtManagerCheck.Rows[0]["sDBName"].ToString().Trim();
                            strDBUid = dtManagerCheck.Rows[0]["sDBLoginId"].ToString().Trim();
                            strDBPwd = dtManagerCheck.Rows[0]["sDBPassword"].ToString().Trim();
                        }
                    }
                    else
                    {
                        FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "TokenwiseCheckLoginDetails", sRetMessage.Trim());
                    }
                    objDataFetcher.CloseConnection();
                    strDBPwdDec = FT.iNetNet.CommonMethods.Decrypting(strDBPwd);

                    strConnectionString = "Server=" + strManagerIP + ";DataBase=" + strDBName + ";Uid=" + strDBUid + ";Pwd=" + strDBPwdDec + "";
                    FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "TokenwiseCheckLoginDetails", "ODIN Connection - Server=" + strManagerIP + ";DataBase=" + strDBName);
                    iNetNetAUTH.ClsNetNetUtility objUserAuth = new iNetNetAUTH.ClsNetNetUtility(strConnectionString);
                    // Unlike the password path, no Message is checked here: once this call
                    // returns, the login is marked successful with Code 10000.
                    strUserResult = objUserAuth.TokenWiseAuthenticateUser(strUserID, "ODIN", strGroupId, FT.GenericBL.ConfigManager.XPLAZA_ACTIVE_STATUS);
                    FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "TokenwiseCheckLoginDetails", "Response - " + strUserResult);

                    str3In1Account = FetchUserThreeInOneCheck(strUserID, strGroupId);
                    strDPAutoHoldMode = FT.GenericBL.ConfigManager.DP_AUTO_HOLD_MODE;
                    strPan = GetAtrribute(strUserResult, "PAN");
                    strEmail = GetAtrribute(strUserResult, "EMail");
                    strUserResult = strUserResult.Replace("</Response>", "");
                    strUserResult = strUserResult + "<ThreeInOneAccount>" + str3In1Account + "</ThreeInOneAccount>";
                    strUserResult = strUserResult + "<DPAutoHoldMode>" + strDPAutoHoldMode + "</DPAutoHoldMode>";
                    strUserResult += "</Response>";

                    FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "TokenwiseCheckLoginDetails", "Valid Password");

                    nLoginStatusCode = 10000;
                    strLoginStatusMessage = "Logon success";
                    if (string.IsNullOrEmpty(strGroupId))
                    {
                        strGroupId = GetAtrribute(strUserResult, "GroupCode");
                        strGroupID = ODINGetGroupId(strUserID, strGroupId, strConnectionString);
                    }
                    FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "TokenwiseCheckLoginDetails", "Before creating sessionid");
                    // Uses the same two-step session write as the password path, with the
                    // web-admin insert first and the OdinConnect insert second.
                    string strRetSessionId = WASetSessionID(strUserID, strGroupID);
                    SetSessionID(strUserID, strRetSessionId);
                }
                else
                {
                    // Rejected token: the service's ResponseMessage becomes the returned XML's
                    // Message, while the response fields are left untouched.
                    strUserResult = "<Response><Message>" + objTokenResponse.ResponseMessage.ToString().Trim() + "</Message></Response>";
                }
            }
            else
            {
                strUserResult = "<Response><Message>Something Went Wrong while Verify TPSSO Token.</Message></Response>";
            }
        }
        catch (Exception ex)
        {
            strUserResult = "";
            FT.LogWriter.WriteLog("AuthenticateDiet.aspx", "TokenwiseCheckLoginDetails", ex.ToString().Trim());
        }
        return strUserResult;
    }

    #endregion


}
