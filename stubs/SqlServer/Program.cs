// Stand-in for SQL Server: console program. dotnet run --project stubs/SqlServer -- <port> [database]
var server = new SqlServerStandIn.SqlServerStandIn(args.Length > 0 ? int.Parse(args[0]) : 0, args.Length > 1 ? args[1] : "Demo");
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
Console.WriteLine(server.ConnectionString());
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
done.Wait();
server.Dispose();
