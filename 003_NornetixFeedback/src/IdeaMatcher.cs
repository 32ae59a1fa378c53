using Nornetix.Feedback.Service;

namespace Nornetix.Feedback;

/// <summary>
/// "Look-alikes" nudge: before submitting, find non-declined ideas that might already cover the new one —
/// so the user votes for an existing idea instead of filing a twin. Capped, deliberately small.
/// </summary>
public static class IdeaMatcher
{
    /// <summary>
    /// Words are compared after the six-character cut, so "tables" and "backups" must appear as
    /// their cut forms to be caught; shorter ones never reach this set at all.
    /// </summary>
    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "with", "from", "into", "that", "this", "when", "can", "add", "allow",
        "option", "support", "would", "should", "please", "able", "make", "more", "also",
        // table admin noise: "add a new TABLES admin section" must not look like every table idea
        "table", "tables", "backup", "backups"
    };

    /// <summary>Ideas sharing at least half of the new text's meaningful words — or a third when the text has three or more such words — best match first.</summary>
    /// <remarks>
    /// Matching is prefix-tolerant both ways. A significant word has at least 4 characters and is cut
    /// to its first six.
    /// </remarks>
    public static IReadOnlyList<Idea> Similar(string text, IEnumerable<Idea> ideas, int max = 3)
    {
        // Text with no word of four or more letters outside Common gives no matches rather than
        // matching everything.
        var words = Words(text);
        if (words.Count == 0) return [];
        return ideas.Where(i => i.Status != IdeaStatus.Declined)
            .Select(i => (idea: i, score: Score(words, Words(i.Title + " " + i.Description))))
            .Where(x => x.score >= 0.5 || (words.Count >= 3 && x.score >= 1.0 / 3))
            .OrderByDescending(x => x.score).ThenByDescending(x => x.idea.Votes)
            .Take(max).Select(x => x.idea).ToList();
    }

    private static double Score(HashSet<string> words, HashSet<string> other)
    {
        // Prefix both ways: "index" matches "indexe" from "indexes", and a six-letter cut still
        // matches its longer source word in the other text.
        int hits = words.Count(w => other.Any(o => o.StartsWith(w, StringComparison.OrdinalIgnoreCase)
                                                   || w.StartsWith(o, StringComparison.OrdinalIgnoreCase)));
        // Denominator is the new text's word count only, so a long idea description does not
        // dilute the score.
        return (double)hits / words.Count;
    }

    internal static HashSet<string> Words(string text) =>
        text.Split(' ', ',', '.', ';', ':', '!', '?', '(', ')', '/', '-', '"', '\'', '\r', '\n', '\t')
            .Where(w => w.Length >= 4 && !Common.Contains(w))
            .Select(w => w.Length > 6 ? w[..6].ToLowerInvariant() : w.ToLowerInvariant()).ToHashSet();
}
