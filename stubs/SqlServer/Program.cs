// STAND-IN for the store's SQL Server (see TdsServer.cs).
// Usage: SqlServer <port> <database.sqlite> [seed.sql]
using System;
using System.Globalization;
using System.Threading;

namespace SqlServerStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: SqlServer <port> <database.sqlite> [seed.sql]");
                return 2;
            }
            using (TdsServer server = TdsServer.Start(int.Parse(args[0], CultureInfo.InvariantCulture), args[1], args.Length > 2 ? args[2] : null))
            {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
