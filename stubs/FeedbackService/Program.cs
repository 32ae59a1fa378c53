// Replacement of the feedback web service (see FeedbackServer.cs):
//   dotnet run --project stubs/FeedbackService -- [port] [seed.json]   (default 5090; 0 = any free port)
using FeedbackServiceStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 5090;
await using var server = await FeedbackServer.StartAsync(port, Console.WriteLine);
if (args.Length > 1)
    Console.WriteLine($"Seeded {server.Seed(File.ReadAllText(args[1]))} ideas from {args[1]}.");
Console.WriteLine($"Feedback service replacement on {server.Url}; Ctrl+C stops it.");
await server.WaitForShutdownAsync();
