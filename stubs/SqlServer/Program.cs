// Stand-in for the SQL Server the reports query (none runs here): listens on 127.0.0.1 for TDS and runs what it
// receives on PostgreSQL. Arguments: port, PostgreSQL connection string, T-SQL files to run at start (schema, data).
using System.Net;
using System.Net.Sockets;
using Npgsql;
using SqlServerStandIn;

if (args.Length < 2)
{
    Console.Error.WriteLine("uso: SqlServer <puerto> <cadena PostgreSQL> [archivos .sql...]");
    return 2;
}
var puerto = int.Parse(args[0]);
var cadenaPg = args[1];

using (var pg = new NpgsqlConnection(cadenaPg))
{
    pg.Open();
    using var cmd = new NpgsqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ayudantes.sql")), pg);
    cmd.ExecuteNonQuery();
}
using (var inicio = new Sesion(cadenaPg))
{
    foreach (var archivo in args.Skip(2))
    {
        try { inicio.EjecutarLote(File.ReadAllText(archivo), new(StringComparer.OrdinalIgnoreCase)); }
        catch (Exception ex) { Console.Error.WriteLine($"[sqlserver] {archivo}: {ex.Message}"); return 1; }
    }
}

var oyente = new TcpListener(IPAddress.Loopback, puerto);
oyente.Start();
Console.WriteLine($"[sqlserver] escuchando en 127.0.0.1:{puerto}");
while (true)
{
    var cliente = oyente.AcceptTcpClient();
    cliente.NoDelay = true;
    new Thread(new TdsConexion(cliente, () => new Sesion(cadenaPg)).Atender) { IsBackground = true }.Start();
}
