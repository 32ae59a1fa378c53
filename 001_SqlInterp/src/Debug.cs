/*
 * Records for debugging: breakpoints and watches with optional conditions, and StopInfo, which
 * reads the object name, depth and variable values from its frame.
 */
namespace SqlInterp;

public sealed record Breakpoint(string Object, int Line, string Condition = null);

public sealed record Watch(string Variable, string Condition = null, string Object = null);

public sealed record StopInfo(Frame Frame, int Line, string Text, string Reason, IReadOnlyList<string> Changed)
{
    public string Object => Frame.ObjectName ?? "(batch)";
    public int Depth => Frame.Depth;
    public object Var(string name) => Frame.Vars.TryGetValue(name, out var v) ? v.Value : null;
}
