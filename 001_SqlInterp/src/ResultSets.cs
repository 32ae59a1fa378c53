namespace SqlInterp;

/// <summary>One result set: column names, the type name per column, and the rows.</summary>
/// <param name="Columns">Column names.</param>
/// <param name="Types">Type name per column (e.g. "nvarchar", "int").</param>
/// <param name="Rows">Rows of the set.</param>
public sealed record ResultSet(string[] Columns, string[] Types, List<object?[]> Rows)
{
    /// <summary>Render the rows joined ' / ', cells joined ' | ', each cell formatted by <c>Sql.Format</c>.</summary>
    public string Render() => string.Join(" / ", Rows.Select(r => string.Join(" | ", r.Select(Sql.Format))));
}

/// <summary>A batch's observable result.</summary>
/// <param name="Results">Result sets returned by the batch.</param>
/// <param name="Messages">PRINT output and non-error server messages, in order.</param>
/// <param name="Errors">Error blocks, in order.</param>
/// <param name="TransactionEnded">True when an error ended the explicit transaction.</param>
/// <param name="Notes">Informational notes.</param>
public sealed record QueryResult(List<ResultSet> Results, List<string> Messages, List<string> Errors,
    bool TransactionEnded, List<string> Notes);

/// <summary>An error that stops execution: which frame/line it came from, plus the raw
/// SQL Server error number and message. <c>CanRewind</c> marks stops that can be rewound
/// rather than ending the run.</summary>
/// <param name="Frame">Frame in which the error occurred.</param>
/// <param name="Line">Source line in that frame.</param>
/// <param name="Text">Source text of that line.</param>
/// <param name="Number">SQL Server error number.</param>
/// <param name="Message">SQL Server error message.</param>
/// <param name="TransactionLost">True when the error killed the explicit transaction.</param>
/// <param name="CanRewind">True when the stop is rewindable rather than terminal.</param>
public sealed record ErrorStop(Frame Frame, int Line, string Text, int Number, string Message,
    bool TransactionLost, bool CanRewind);
