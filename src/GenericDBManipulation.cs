/*
 * Each DataFetcher owns one SqlConnection, opened by the first query and kept open across queries
 * until CloseConnection is called; ExecuteTable runs plain SQL text and reports failure through
 * its ref arguments rather than by throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace GenericDBManipulation
{
    public class DataFetcher
    {
        private readonly SqlConnection objConnection;

        public DataFetcher(string strConnectionString)
        {
            objConnection = new SqlConnection(strConnectionString);
        }

        // Status 0 and the first result on success; -1 and the error's message otherwise. A timeout of 0 waits without limit.
        public DataTable ExecuteTable(string strSql, ref int iStatus, ref string strMessage, int iTimeout)
        {
            DataTable dt = new DataTable();
            try
            {
                if (objConnection.State != ConnectionState.Open)
                    objConnection.Open();
                new SqlDataAdapter(new SqlCommand(strSql, objConnection) { CommandTimeout = iTimeout }).Fill(dt);
                iStatus = 0;
            }
            catch (Exception ex)
            {
                // strMessage is only written on failure, so on success it keeps the caller's value
                // and iStatus is what tells the two cases apart.
                iStatus = -1;
                strMessage = ex.Message;
            }
            return dt;
        }

        public void CloseConnection()
        {
            objConnection.Close();
        }
    }
}
