using System.IO;
using System.Text.Json;

namespace Nornetix.Feedback;

/// <summary>
/// Rules for when the rating prompt may be shown.
/// Asks only after a success-worthy moment (a real session of use), with snooze and a hard cap.
/// </summary>
/// <param name="MinStarts">Starts before the first ask.</param>
/// <param name="MinDays">Days after the FIRST launch before the first ask.</param>
/// <param name="MinSuccesses">Successful runs before asking.</param>
/// <param name="SnoozeDays">Wait after "Not now" before asking again.</param>
/// <param name="MaxNotNow">After this many "Not now", stop asking for good.</param>
public sealed record RatingPromptRules(
    int MinStarts,
    int MinDays,
    int MinSuccesses,
    int SnoozeDays,
    int MaxNotNow)
{
    /// <summary>
    /// Defaults: at least three starts, two days since the first launch and one success; then sixty
    /// days of snooze after each "Not now", and no more asking after the second.
    /// </summary>
    public static RatingPromptRules Default { get; } = new(3, 2, 1, 60, 2);

    /// <summary>True when the prompt may be shown now.</summary>
    public bool ShouldAsk(FeedbackState state, DateTime utcNow) =>
        state.Rating is null
        && state.NotNowCount < MaxNotNow
        && state.Starts >= MinStarts
        && state.Successes >= MinSuccesses
        && state.FirstStartUtc is { } first && utcNow - first >= TimeSpan.FromDays(MinDays)
        && (state.LastAskedUtc is not { } asked || utcNow - asked >= TimeSpan.FromDays(SnoozeDays));
}

/// <summary>Persists feedback.json in the given folder (atomic write, never throws).</summary>
public sealed class FeedbackStateStore(string folder)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public string FilePath { get; } = Path.Combine(folder, "feedback.json");

    /// <summary>
    /// A missing, unreadable or null-deserializing file all yield a fresh state, so the caller
    /// always gets a usable object.
    /// </summary>
    public FeedbackState Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<FeedbackState>(File.ReadAllText(FilePath), Json) ?? new FeedbackState();
        }
        catch (Exception) { /* corrupt/locked file — start fresh */ }
        return new FeedbackState();
    }

    /// <summary>
    /// Writes to a side file first and then moves it over the target, so a crash mid-write leaves
    /// the old file whole rather than a truncated one.
    /// </summary>
    public void Save(FeedbackState state)
    {
        try
        {
            // GetDirectoryName is non-null here because FilePath is always combined with a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception) { /* persistence must never break the host */ }
    }
}
