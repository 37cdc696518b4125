using System.Text.RegularExpressions;

namespace AdventureMMO.Rules;

/// <summary>Rules about email addresses and the name a character takes from one.</summary>
public static partial class AccountRules
{
    public const int EmailMax = 254;
    public const int PasswordMax = 128;

    /// <summary>Something@something.something, a forgiving check.</summary>
    [GeneratedRegex(@"^[^\s@\x00-\x1F\x7F]{1,64}@[^\s@\x00-\x1F\x7F]+\.[^\s@\x00-\x1F\x7F]+\z")]
    private static partial Regex Email();

    public static string NormaliseEmail(string email) => email?.Trim() ?? "";

    public static bool IsValidEmail(string email) => email != null && email.Length <= EmailMax && Email().IsMatch(email);

    /// <summary>The email up to the @, in lower case.</summary>
    public static string EmailName(string email)
    {
        // With no @ the whole string is used, so "Bob" gives "bob".
        var at = email.IndexOf('@');
        return (at < 0 ? email : email[..at]).ToLowerInvariant();
    }
}
