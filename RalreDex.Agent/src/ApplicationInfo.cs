/*
 * Exposes fixed edition labels and builds a version line from the executing assembly's version and
 * a timestamp read from a file beside the executable.
 */
using System.Globalization;
using System.Reflection;

namespace RalreDex.Agent;

internal static class ApplicationInfo
{
    public const string Edition = "Универсальная";
    public const string UpdatePlatform = "windows-x64";
    public const string BookedStatusLabel = "Записан / заказ оформлен";
    public const string BookedAnalyticsLabel = "Записей / заказов";

    public static bool IsStomEdition => false;
    public static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static string VersionAndUpdateText => $"Версия {Version} · редакция {Edition} · установлена: {LastUpdateText}";

    /// <summary>
    /// A missing stamp file gets its own fallback text, while an unparsable first line or any
    /// exception gets another, so this getter never throws.
    /// </summary>
    private static string LastUpdateText
    {
        get
        {
            try
            {
                var stampPath = Path.Combine(AppContext.BaseDirectory, ".ralredex-update", "last-successful.txt");
                if (!File.Exists(stampPath)) return "дата не записана";
                var value = File.ReadLines(stampPath).FirstOrDefault()?.Trim() ?? string.Empty;
                return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                    ? parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                    : "дата неизвестна";
            }
            catch { return "дата неизвестна"; }
        }
    }
}
