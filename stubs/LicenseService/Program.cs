// Stand-in for the license service (see LicenseServer.cs):
//   dotnet run --project stubs/LicenseService -- [port]      (default 5080; 0 = any free port)
using LicenseServiceStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
await using var server = await LicenseServer.StartAsync(port, Console.WriteLine);
Console.WriteLine($"License service stand-in on {server.Url}; it refuses every key. Set LicenseServiceUrl to {server.Url}. Ctrl+C stops it.");
await server.WaitForShutdownAsync();
