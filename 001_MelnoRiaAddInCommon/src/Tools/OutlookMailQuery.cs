/*
 * Turns optional search arguments into one Outlook DASL filter string and formats mail fields for
 * display. BuildDaslFilter ANDs one clause per supplied argument and adds an OR group built from
 * TokenizeQuery's words, where each word is matched against the subject and both sender properties
 * through the shared phrase helpers. HasFilter runs the same emptiness tests, so callers can tell
 * beforehand whether any clause would be produced. A bad importance, an unparsable date or an
 * over-long query throws OfficeToolArgumentException. Snippet and the label methods only render
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MelnoRia.AddIn.Common.Tools;

/// <summary>
/// Builds DASL filters for Outlook item searches and renders mail fields as short labels and snippets.
/// </summary>
public static class OutlookMailQuery
{
    /// <summary>
    /// Property names keep their surrounding double quotes because DASL expects quoted schema names
    /// inside a filter.
    /// </summary>
    private const string PropRead = "\"urn:schemas:httpmail:read\"";
    private const string PropImportance = "\"urn:schemas:httpmail:importance\"";
    private const string PropSubject = "\"urn:schemas:httpmail:subject\"";
    private const string PropFromName = "\"urn:schemas:httpmail:fromname\"";
    private const string PropFromEmail = "\"urn:schemas:httpmail:fromemail\"";
    private const string PropReceived = "\"urn:schemas:httpmail:datereceived\"";
    /// <summary>
    /// Upper bound on the distinct words taken from query; any more makes TokenizeQuery throw
    /// instead of building a long OR group.
    /// </summary>
    private const int MaxQueryTokens = 6;

    public static string BuildDaslFilter(
        bool unreadOnly,
        string? importance,
        string? fromContains,
        string? subjectContains,
        string? receivedAfter,
        string? receivedBefore,
        string? query)
    {
        var clauses = new List<string>();
        // The read property is compared with 0, so this clause keeps unread items only.
        if (unreadOnly)
            clauses.Add($"{PropRead} = 0");
        if (!string.IsNullOrWhiteSpace(importance))
            clauses.Add($"{PropImportance} = {_importanceLevel(importance!)}");
        if (!string.IsNullOrWhiteSpace(fromContains))
            clauses.Add(_phraseOnSender(fromContains!));
        if (!string.IsNullOrWhiteSpace(subjectContains))
            clauses.Add(_phraseOn(PropSubject, subjectContains!));
        if (!string.IsNullOrWhiteSpace(receivedAfter))
            clauses.Add($"{PropReceived} >= '{_daslDate(receivedAfter!, "receivedAfter", false)}'");
        if (!string.IsNullOrWhiteSpace(receivedBefore))
            clauses.Add($"{PropReceived} < '{_daslDate(receivedBefore!, "receivedBefore", true)}'");

        // Tokenizing runs even when other clauses exist, so an over-long query throws whatever the
        // other filters are.
        var tokens = TokenizeQuery(query);
        if (tokens.Count > 0)
            clauses.Add("(" + string.Join(" OR ", tokens.Select(_tokenClause)) + ")");

        // With no clauses the result is an empty string without the @SQL= prefix, so all-empty
        // arguments give "".
        if (clauses.Count == 0) return "";
        return "@SQL=" + string.Join(" AND ", clauses);
    }

    public static IReadOnlyList<string> TokenizeQuery(string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<string>();

        var tokens = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on runs of anything that is not a letter or digit turns "Q3 budget, Budget
        // review" into Q3, budget, Budget and review. The length test drops one-letter words, and
        // the case-insensitive set drops the second Budget while keeping the first spelling.
        foreach (var word in Regex.Split(query!.Trim(), @"[^\p{L}\p{N}]+"))
        {
            if (word.Length >= 2 && seen.Add(word))
                tokens.Add(word);
        }

        // Counting happens after de-duplication, so repeated words don't count against the limit.
        if (tokens.Count > MaxQueryTokens)
            throw new OfficeToolArgumentException(
                $"query= has {tokens.Count} words — that is a sentence, not a search. " +
                $"Pass at most {MaxQueryTokens} distinctive words; each is matched " +
                "(OR) against subject and sender.");

        return tokens;
    }

    /// <summary>
    /// Calls TokenizeQuery, so an over-long query throws here too; flaggedOnly is checked here in
    /// addition to the BuildDaslFilter arguments.
    /// </summary>
    public static bool HasFilter(
        bool unreadOnly,
        string? importance,
        string? fromContains,
        string? subjectContains,
        string? receivedAfter,
        string? receivedBefore,
        string? query,
        bool flaggedOnly = false)
        => unreadOnly || flaggedOnly
            || !string.IsNullOrWhiteSpace(importance)
            || !string.IsNullOrWhiteSpace(fromContains)
            || !string.IsNullOrWhiteSpace(subjectContains)
            || !string.IsNullOrWhiteSpace(receivedAfter)
            || !string.IsNullOrWhiteSpace(receivedBefore)
            || TokenizeQuery(query).Count > 0;

    /// <summary>
    /// Importance 0 reads as low and 2 as high, and every other value, out-of-range ones included,
    /// reads as normal.
    /// </summary>
    public static string ImportanceLabel(int olImportance) => olImportance switch
    {
        0 => "low",
        2 => "high",
        _ => "normal"
    };

    public static string FlagLabel(int olFlagStatus) => olFlagStatus switch
    {
        1 => "complete",
        2 => "flagged",
        _ => "none"
    };

    /// <summary>Collapses whitespace runs to single spaces and caps the text at maxChars, marking a cut with an ellipsis.</summary>
    public static string Snippet(string? body, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(body)) return "";

        // Capacity is maxChars + 1 because the loop appends one character past the cap to detect a
        // cut.
        var sb = new StringBuilder(Math.Min(body!.Length, maxChars + 1));
        // Starting as if after a space drops leading whitespace, which would otherwise use up maxChars.
        var lastWasSpace = true;
        foreach (var ch in body)
        {
            var c = char.IsWhiteSpace(ch) ? ' ' : ch;
            if (c == ' ' && lastWasSpace)
                continue;

            lastWasSpace = c == ' ';
            sb.Append(c);
            // With maxChars 3 and "abcdef", the loop appends a, b, c and d; length 4 exceeds 3, so
            // it stops, and the result is "abc…".
            if (sb.Length > maxChars)
                break;
        }

        // Trim removes a trailing space left when the kept text ended in whitespace.
        var text = sb.ToString().Trim();
        if (text.Length <= maxChars) return text;
        return text.Substring(0, maxChars) + "…";
    }

    /// <summary>
    /// A query word matches when it appears in the subject, the sender name or the sender address.
    /// </summary>
    private static string _tokenClause(string token)
        => "(" + _phraseOn(PropSubject, token) + " OR " + _phraseOnSender(token) + ")";

    private static string _phraseOnSender(string value)
        => "(" + _phraseOn(PropFromName, value) + " OR " + _phraseOn(PropFromEmail, value) + ")";

    private static string _phraseOn(string property, string value)
        => property + " ci_phrasematch '" + _escape(value) + "'";

    private static int _importanceLevel(string importance) => importance.Trim().ToLowerInvariant() switch
    {
        "low" => 0,
        "normal" => 1,
        "high" => 2,
        _ => throw new OfficeToolArgumentException($"importance must be low, normal or high — got '{importance}'.")
    };

    /// <summary>
    /// For the upper bound, a date-only value moves to midnight of the next day, so the "&lt;"
    /// comparison still covers that whole day. A value that has a time is used as given. The output
    /// is year/month/day hour:minute in the invariant culture.
    /// </summary>
    private static string _daslDate(string value, string argumentName, bool endOfDay)
    {
        if (!DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            throw new OfficeToolArgumentException(
                $"{argumentName} must be an ISO date or datetime (e.g. 2026-09-01 or 2026-09-01T14:00) — got '{value}'.");

        if (endOfDay && parsed.TimeOfDay == TimeSpan.Zero)
            parsed = parsed.AddDays(1);

        return parsed.ToString(@"yyyy\/MM\/dd HH\:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Values sit inside single-quoted literals, so each apostrophe is doubled: O'Brien becomes
    /// O''Brien.
    /// </summary>
    private static string _escape(string value) => value.Trim().Replace("'", "''");
}
