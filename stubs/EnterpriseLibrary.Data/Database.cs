// Stand-in for Microsoft.Practices.EnterpriseLibrary.Data (not served by NuGet here): only the members that
// Security calls, handing on to SqlClient as "EXEC procedure @p0, @p1, ..." with the values in order.
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        public static Database CreateDatabase(string connectionString, bool isConnectionString)
        {
            return new Database(connectionString);
        }
    }

    public class Database
    {
        private readonly string connectionString;

        public Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DataSet ExecuteDataSet(string storedProcedureName, params object[] parameterValues)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand("EXEC " + storedProcedureName + " " + string.Join(", ", parameterValues.Select((v, i) => "@p" + i)), connection))
            {
                for (int i = 0; i < parameterValues.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, parameterValues[i]);
                DataSet dataSet = new DataSet();
                new SqlDataAdapter(command).Fill(dataSet);
                return dataSet;
            }
        }
    }
}
