/*
 * Produces random storage passwords with the cryptographic RNG and checks user-chosen ones against
 * a length and character-group rule. The alphabets leave out l, I, O, 0 and 1.
 */
using System.Security.Cryptography;

namespace RalreDex.Setup;

internal static class StoragePasswordGenerator
{
    private const string Lowercase = "abcdefghijkmnopqrstuvwxyz";
    private const string Uppercase = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Digits = "23456789";
    private const string Symbols = "!@$%*-_=+?";
    private const string AllCharacters = Lowercase + Uppercase + Digits + Symbols;

    /// <summary>
    /// Throws for lengths under 14; the default is 24.
    /// </summary>
    public static string Generate(int length = 24)
    {
        if (length < 14) throw new ArgumentOutOfRangeException(nameof(length), "Длина пароля должна быть не меньше 14 символов.");
        var chars = new char[length];
        // Seeding one character from each set guarantees that all four groups appear; the shuffle
        // below then moves these characters to random positions.
        chars[0] = Pick(Lowercase);
        chars[1] = Pick(Uppercase);
        chars[2] = Pick(Digits);
        chars[3] = Pick(Symbols);
        for (var index = 4; index < chars.Length; index++) chars[index] = Pick(AllCharacters);
        // Fisher–Yates: each position swaps with a uniform index from 0 to index inclusive,
        // because GetInt32's bound is exclusive.
        for (var index = chars.Length - 1; index > 0; index--)
        {
            var swapIndex = RandomNumberGenerator.GetInt32(index + 1);
            (chars[index], chars[swapIndex]) = (chars[swapIndex], chars[index]);
        }
        return new string(chars);
    }

    /// <summary>
    /// Looser than Generate: any 3 of 4 groups suffice, and the char checks are Unicode-aware.
    /// "Abcdefghijklm1" has 14 characters and 3 groups and passes; "onlylowercaseletters" has one
    /// group and fails.
    /// </summary>
    public static bool TryValidate(string password, out string error)
    {
        if (password.Length < 14) { error = "Минимум 14 символов."; return false; }
        if (password.Any(char.IsWhiteSpace)) { error = "Пробелы в пароле использовать нельзя."; return false; }
        var groups = 0;
        if (password.Any(char.IsLower)) groups++;
        if (password.Any(char.IsUpper)) groups++;
        if (password.Any(char.IsDigit)) groups++;
        if (password.Any(character => !char.IsLetterOrDigit(character))) groups++;
        if (groups < 3)
        {
            error = "Используйте хотя бы три группы: строчные, заглавные, цифры и знаки.";
            return false;
        }
        error = string.Empty;
        return true;
    }

    public static bool SelfTest()
    {
        // All 32 generated passwords must be 24 characters long, valid and pairwise distinct.
        var passwords = Enumerable.Range(0, 32).Select(_ => Generate()).ToArray();
        return passwords.All(password => password.Length == 24 && TryValidate(password, out _))
               && passwords.Distinct(StringComparer.Ordinal).Count() == passwords.Length
               && !TryValidate("short", out _)
               && !TryValidate("onlylowercaseletters", out _);
    }

    private static char Pick(string characters) => characters[RandomNumberGenerator.GetInt32(characters.Length)];
}
