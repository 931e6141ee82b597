// Stands in for Microsoft SQL Server, which cannot run on these machines: a TDS server on 127.0.0.1
// that Microsoft.Data.SqlClient connects to with SQL Server authentication and encryption off. It
// keeps databases, tables, their columns and rows in memory while it runs and answers the
// statements this project sends from them: logins, the connection dialog's test query and database
// list, DB_ID, CREATE DATABASE and SCHEMA, USE, CREATE and DROP TABLE, transactions, SqlBulkCopy's
// metadata queries and bulk loads, and SELECT from tables and catalog views.
using SqlServerStandIn;

if (args.Length != 3 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("Usage: SqlServerStandIn <port> <user> <password>");
    return 2;
}

using var server = new TdsServer(port, args[1], args[2]);
server.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port} (user {args[1]}). Press Ctrl+C to stop.");
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Set();
};
stop.Wait();
return 0;
