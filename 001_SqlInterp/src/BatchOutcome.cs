using Microsoft.Data.SqlClient;

namespace SqlInterp;

/// <summary>Raw server-reported outcome of one batch.</summary>
public sealed class BatchOutcome
{
    /// <summary>Result sets returned by the batch.</summary>
    public List<ResultSet> UserResults { get; } = new();
    /// <summary>Table-variable readbacks.</summary>
    public List<ResultSet> Tables { get; } = new();
    /// <summary>Server errors encountered while running the batch.</summary>
    public List<SqlError> Errors { get; } = new();
    /// <summary>Server messages (e.g. PRINT output) in arrival order.</summary>
    public List<string> Messages { get; } = new();
    /// <summary>Read-back value and type per variable.</summary>
    public Dictionary<string, (object Value, string Type)>? Readback { get; set; }
    /// <summary>Informational notes.</summary>
    public List<string> Notes { get; } = new();
    /// <summary>How many entries of <see cref="Notes"/> the user produced.</summary>
    public int UserNotes { get; set; }
}
