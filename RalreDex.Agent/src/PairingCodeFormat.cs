namespace RalreDex.Agent;

internal static class PairingCodeFormat
{
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    /// <summary>
    /// Returns an empty string for any input that is not exactly 12 allowed characters after
    /// cleanup.
    /// </summary>
    public static string Normalize(string? value)
    {
        var normalized = new string(
            (value ?? string.Empty).Trim().ToUpperInvariant()
                .Where(char.IsLetterOrDigit)
                .ToArray());
        // An optional FM prefix is removed once; "FM2345..." and "2345..." give the same result.
        // Only a 14-character input carries it, so a 12-character code that begins with FM stays whole.
        if (normalized.Length == 14 && normalized.StartsWith("FM", StringComparison.Ordinal))
            normalized = normalized[2..];
        // Example: " fm 2345-6789-abcd " becomes "23456789ABCD", formatted as "FM-2345-6789-ABCD".
        // Characters outside Alphabet, such as 0, 1 and I, are rejected.
        return normalized.Length != 12 || !normalized.All(Alphabet.Contains)
            ? string.Empty
            : $"FM-{normalized[..4]}-{normalized[4..8]}-{normalized[8..]}";
    }

    public static bool SelfTest() =>
        Normalize(" fm 2345-6789-abcd ") == "FM-2345-6789-ABCD" &&
        Normalize("FM-1111-1111-1111") == string.Empty &&
        Normalize("FM-2345-6789-ABC") == string.Empty;
}
