// dotnet run --project 001_SqlInterp/example -- "<connection string>" <batch.sql> [step|run] [breakpoint line …] [--setup setup.sql]
using System.Text.RegularExpressions;
using SqlInterp;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: example \"<connection string>\" <batch.sql> [step|run] [breakpoint line ...] [--setup setup.sql]");
    return 2;
}
var rest = args.Skip(2).ToList();
string setup = null;
int at = rest.IndexOf("--setup");
if (at >= 0) { setup = rest[at + 1]; rest.RemoveRange(at, 2); }
var mode = rest.FirstOrDefault() == "step" ? StepMode.Into : StepMode.Run;
var lines = rest.Where(a => int.TryParse(a, out _)).Select(int.Parse).ToList();

await using var conn = await Conn.OpenAsync(args[0]);
if (setup is not null)
{
    // GO lines separate the setup's batches; a transaction may span them on the one connection.
    foreach (var batch in Regex.Split(File.ReadAllText(setup), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => !string.IsNullOrWhiteSpace(b)))
        foreach (var e in (await conn.RunAsync(batch)).Errors) Console.WriteLine($"setup: Msg {e.Number}, Line {e.LineNumber}: {e.Message}");
}

var it = await Interpreter.CreateAsync(conn);
// The batch itself is the object with the empty name.
foreach (int line in lines) it.Breakpoints.Add(new Breakpoint("", line));
it.Mode = mode;
it.OnStop = stop =>
{
    Console.WriteLine($"-- stop ({stop.Reason}) {stop.Object} line {stop.Line}, depth {stop.Depth}: {stop.Text}");
    foreach (var name in stop.Changed)
        Console.WriteLine($"     {name} = {(stop.Frame.Tables.TryGetValue(name, out var t) ? $"{t.Rows.Count} row(s)" : Sql.Format(stop.Var(name)))}");
    return Task.FromResult(mode);
};
it.OnError = error =>
{
    Console.WriteLine($"-- error {error.Number} at {error.Frame.ObjectName ?? "(batch)"} line {error.Line}: {error.Message}");
    return Task.FromResult(ErrorAction.AsSqlServer);
};

RunOutput output;
try { output = await it.RunBatchAsync(File.ReadAllText(args[1])); }
catch (Exception e) when (e is InvalidOperationException or NotSupportedException)
{
    // The interpreter refuses a batch that does not parse or holds what it does not step (GOTO).
    Console.Error.WriteLine(e.Message);
    return 1;
}
foreach (var rs in output.Results) Console.WriteLine($"result ({string.Join(", ", rs.Columns)}): {rs.Render()}");
foreach (var m in output.Messages) Console.WriteLine("message: " + m);
foreach (var n in output.Errors) Console.WriteLine("error: " + n);
if (output.Aborted) Console.WriteLine("the batch was aborted");
return 0;
