using System.Text.RegularExpressions;

namespace AdventureMMO.Rules;

/// <summary>Rules about character names.</summary>
public static partial class CharacterRules
{
    public const int NameMin = 3;
    public const int NameMax = 16;

    /// <summary>A name is letters only: no spaces, digits, underscores or symbols.</summary>
    [GeneratedRegex(@"^[A-Za-z]{3,16}\z")]
    private static partial Regex Name();

    /// <summary>Trimmed, with the first letter capitalised and the rest lower case.</summary>
    public static string Normalise(string name)
    {
        var trimmed = name.Trim();
        // "  aLIce " becomes "Alice"; an empty or all-space name comes back empty and then fails
        // the check.
        return trimmed.Length == 0 ? trimmed : char.ToUpperInvariant(trimmed[0]) + trimmed[1..].ToLowerInvariant();
    }

    public static bool IsValidName(string name) => name != null && Name().IsMatch(name);

    /// <summary>Why a name (and the email you sign up with) is not allowed, or null if it is.</summary>
    public static string? Problem(string name, string email)
    {
        // The name is checked after normalising, so surrounding spaces and mixed case never make
        // it fail.
        var normal = Normalise(name);
        if (!IsValidName(normal))
            return $"Name: {NameMin}-{NameMax} letters, no spaces or digits";
        if (GivesAwayEmail(normal, email))
            return "Choose a name other than the start of your email: others will see it";
        return null;
    }

    /// <summary>Would this name simply be the beginning of the account's email address.</summary>
    public static bool GivesAwayEmail(string name, string email) =>
        string.Equals(name, AccountRules.EmailName(email), StringComparison.OrdinalIgnoreCase);
}
