using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SqlServerStub;

/// <summary>
/// Starts the SQL Server stand-in on a free port with a new database file, for one test.
/// </summary>
public sealed class StoreDatabase : IDisposable
{
    private readonly TdsServer server;

    public StoreDatabase()
    {
        server = TdsServer.Start(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
        ConnectionString = "Server=127.0.0.1," + server.Port + ";User Id=sa;Password=stand-in;Encrypt=false;Connect Timeout=5";
    }

    public string ConnectionString { get; }

    /// <summary>
    /// A connection string to a loopback port where nothing listens.
    /// </summary>
    public static string Offline()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return "Server=127.0.0.1," + port + ";User Id=sa;Password=stand-in;Encrypt=false;Connect Timeout=2;Pooling=false";
    }

    /// <summary>
    /// Runs SQL whose values are @p0, @p1, ... and returns the first column of the first row.
    /// </summary>
    public object Sql(string sql, params object[] values)
    {
        using (SqlConnection connection = new SqlConnection(ConnectionString))
        {
            connection.Open();
            SqlCommand command = new SqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command.ExecuteScalar();
        }
    }

    public void Setting(int? storeId, string name, string attribute, string value)
    {
        Sql("INSERT INTO StoreSetup (StoreId, CashRegister, ParameterName, ParameterAttribute, ParameterValue, IsSystemSetting) VALUES (@p0, NULL, @p1, @p2, @p3, 1)",
            storeId, name, attribute, value);
    }

    public void Dispose()
    {
        server.Dispose();
    }
}
