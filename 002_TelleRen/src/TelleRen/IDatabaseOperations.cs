using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace TelleRen
{
    /// <summary>
    /// Abstracts the database operations that can be performed, both local and remote
    /// </summary>
    public interface IDatabaseOperations
    {

        /// <summary>
        /// Open the specified connection using the connection string in the command object
        /// </summary>
        /// <param name="cmd"></param>
        void OpenConnection(SqlCommand cmd);


        /// <summary>
        /// Returns a DataTable starting from the string-based command
        /// </summary>
        /// <param name="cmdText"></param>
        /// <returns></returns>
        DataTable SqlGetDataTable(string cmdText);


        /// <summary>
        /// Returns a DataTable starting from the command object
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        DataTable SqlGetDataTable(SqlCommand cmd);

        /// <summary>
        /// Returns a TDataTable starting from the command object
        /// </summary>
        /// <typeparam name="TDataTable"></typeparam>
        /// <param name="cmd"></param>
        /// <returns></returns>
        TDataTable SqlGetTypedDataTable<TDataTable>(SqlCommand cmd) where TDataTable : DataTable, new();

        /// <summary>
        /// Scalar execution starting from the string-based command
        /// </summary>
        /// <param name="cmdText"></param>
        /// <returns></returns>
        object SqlExecuteScalar(string cmdText);

        /// <summary>
        /// Scalar execution starting from the command object
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="showWarningError"></param>
        /// <returns></returns>
        object SqlExecuteScalar(SqlCommand cmd, bool showWarningError=true);
        
        /// <summary>
        /// Command execution starting from the string-based command
        /// </summary>
        /// <param name="cmdText"></param>
        /// <returns></returns>
        void SqlExecuteNonQuery(string cmdText);

        /// <summary>
        /// Command execution starting from the command object
        /// </summary>
        /// <param name="cmd"></param>
        void SqlExecuteNonQuery(SqlCommand cmd);
        

        /// <summary>
        /// Execute scalar method that returns a byte array
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        byte[] SqlExecuteByteArray(string query);


        /// <summary>
        /// Verifies if the remote connection to our central server is necessary and possible
        /// </summary>
        /// <returns></returns>
        bool ValidateRemoteConnection();

    }

    /// <summary>
    /// Remote connection method type
    /// </summary>
    public enum RemoteConnectionStringType
    {
        /// <summary>
        /// Legacy way to specify the hard coded connection string
        /// </summary>
        StoreServer = 0,

        /// <summary>
        /// Use the connection string specified in the "CentralServerConnection" setting
        /// </summary>
        CentralServer = 1
    }

}
