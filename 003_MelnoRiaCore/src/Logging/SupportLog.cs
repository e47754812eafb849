/*
 * Appends one-line entries to a per-day log file under local application data, after redacting
 * credential-like substrings from the message and any exception message. Info, Warn and Error all
 * go through _write. _write serialises appends with a process-wide lock and swallows every
 * failure.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MelnoRia.Core.Logging;

/// <summary>
/// Local file logging for support. No token/content logging.
/// </summary>
public static class SupportLog
{
    private static readonly object Gate = new();

    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalvaLix",
        "MelnoRia",
        "logs");

    /// <summary>
    /// Each of the five alternatives captures its prefix in its own group. In the replacement, only
    /// the group that matched is non-empty, so the prefix survives and the value becomes ***.
    /// Example: "Authorization: Bearer abc" becomes "Authorization: Bearer ***", and
    /// "code=xyz&amp;state=1" becomes "code=***&amp;state=1".
    /// </summary>
    private static readonly Regex SecretPattern = new(
        @"(?i)(authorization\s*[:=]\s*bearer\s+)\S+|(access[_-]?token\s*[:=]\s*)\S+|(refresh[_-]?token\s*[:=]\s*)\S+|(code=)[^&\s]+|(client_secret\s*[:=]\s*)\S+",
        RegexOptions.Compiled);

    public static void Info(string area, string message) => _write("INFO", area, message, null);

    public static void Warn(string area, string message) => _write("WARN", area, message, null);

    public static void Error(string area, string message, Exception? ex = null) => _write("ERROR", area, message, ex);

    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        return SecretPattern.Replace(text, "$1$2$3$4$5***");
    }

    private static void _write(string level, string area, string message, Exception? ex)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            // The file name uses the local date, so entries move to a new file at local midnight.
            var path = Path.Combine(LogDirectory, $"melnoria-{DateTime.Now:yyyyMMdd}.log");
            var sb = new StringBuilder();
            sb.Append(DateTimeOffset.Now.ToString("o"));
            sb.Append(' ');
            sb.Append(level);
            sb.Append(' ');
            sb.Append(string.IsNullOrWhiteSpace(area) ? "-" : area.Trim());
            sb.Append(" | ");
            sb.Append(Redact(message));
            if (ex is not null)
            {
                sb.Append(" | ");
                // Only the exception's type name and its redacted message are written, not the
                // stack trace or any inner exceptions.
                sb.Append(ex.GetType().Name);
                sb.Append(": ");
                sb.Append(Redact(ex.Message));
            }
            sb.AppendLine();
            lock (Gate)
                File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
        }
        catch
        {
            // Never fail the host app on log I/O.
        }
    }
}
