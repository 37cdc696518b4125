/*
 * Turns the login form's email and password into either a Valid submission to send or an Invalid
 * one naming the message and the field to retry, and builds the greeting shown after login.
 */
using System.Text;

namespace AdventureMMO.Rules;

/// <summary>The login form's rules: nothing sent unless the account is complete.</summary>
public static class LoginForm
{
    public enum Field { Email, Password }
    public abstract record Submission;
    public sealed record Invalid(string Message, Field Retry) : Submission;
    public sealed record Valid(string Email, string Password) : Submission
    {
        /// <summary>
        /// Overridden so a Valid's ToString prints the email but shows *** in place of the
        /// password.
        /// </summary>
        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder)) builder.Append(", ");
            builder.Append("Email = ").Append(Email).Append(", Password = ***");
            return true;
        }
    }

    /// <summary>A password is sent as typed, untrimmed; the email is sent normalised.</summary>
    public static Submission Submit(string email, string password)
    {
        var normal = AccountRules.NormaliseEmail(email);
        // Checks run in order, so the first failure wins: an all-space email trims to empty and
        // gets "Enter your email", not the format message.
        return normal.Length == 0 ? new Invalid("Enter your email", Field.Email)
            : !AccountRules.IsValidEmail(normal) ? new Invalid("That doesn't look like an email address", Field.Email)
            : password.Length == 0 ? new Invalid("Enter your password", Field.Password)
            : new Valid(normal, password);
    }

    public static string Welcome(string playerName, bool newCharacter) =>
        $"{(newCharacter ? "Welcome, " : "Welcome back, ")}{playerName}!";
}
