/*
 * Checks the static account, character, login, HUD and day-cycle rules as input-to-output tables.
 * Most cases sit on either side of a threshold, so a shifted boundary fails one of them.
 */
using AdventureMMO.Rules;
using static AdventureMMO.Rules.Hud;

namespace AdventureMMO.Tests.Rules;

public class FormsTests
{
    [Theory]
    [InlineData("a@b.c", true)]
    [InlineData("Ann.Lee+x@mail.example.org", true)]
    [InlineData("a@b", false)]
    [InlineData("a b@c.d", false)]
    [InlineData("a@@b.c", false)]
    [InlineData("@b.c", false)]
    [InlineData("a@b.c\n", false)]
    [InlineData("a@b.c\u0001", false)]
    [InlineData(null, false)]
    public void IsValidEmail(string? email, bool valid) => Assert.Equal(valid, AccountRules.IsValidEmail(email!));

    [Theory]
    [InlineData(64, 10, true)]
    [InlineData(65, 10, false)]
    [InlineData(10, 243, true)]
    [InlineData(10, 244, false)]
    public void IsValidEmail_lengths(int local, int domain, bool valid) =>
        Assert.Equal(valid, AccountRules.IsValidEmail(new string('a', local) + "@" + new string('b', domain - 2) + ".c"));

    [Theory]
    [InlineData("Bob.Smith@x.y", "bob.smith")]
    [InlineData("Bob", "bob")]
    public void EmailName(string email, string name) => Assert.Equal(name, AccountRules.EmailName(email));

    const string NameRule = "Name: 3-16 letters, no spaces or digits";

    [Theory]
    [InlineData("  aLIce ", "bob@x.y", null)]
    [InlineData("Abcdefghijklmnop", "bob@x.y", null)]
    [InlineData("Abcdefghijklmnopq", "bob@x.y", NameRule)]
    [InlineData("Al", "bob@x.y", NameRule)]
    [InlineData("Al1ce", "bob@x.y", NameRule)]
    [InlineData("   ", "bob@x.y", NameRule)]
    [InlineData("ALICE", "Alice@x.y", "Choose a name other than the start of your email: others will see it")]
    public void CharacterRules_Problem(string name, string email, string? problem) =>
        Assert.Equal(problem, CharacterRules.Problem(name, email));

    [Theory]
    [InlineData("  ", "pw", "Enter your email", LoginForm.Field.Email)]
    [InlineData("nope", "", "That doesn't look like an email address", LoginForm.Field.Email)]
    [InlineData("a@b.c", "", "Enter your password", LoginForm.Field.Password)]
    public void LoginForm_names_the_first_field_that_fails(string email, string password, string message, LoginForm.Field field) =>
        Assert.Equal(new LoginForm.Invalid(message, field), LoginForm.Submit(email, password));

    [Fact]
    public void LoginForm_sends_the_email_trimmed_and_the_password_as_typed_but_masked()
    {
        var valid = LoginForm.Submit(" a@b.c ", " secret ");

        Assert.Equal(new LoginForm.Valid("a@b.c", " secret "), valid);
        // The record keeps the password exactly as typed, spaces included, but its ToString prints
        // stars instead.
        Assert.Equal("Valid { Email = a@b.c, Password = *** }", valid.ToString());
    }

    [Theory]
    [InlineData(60, Grade.Good)]
    [InlineData(50, Grade.Good)]
    [InlineData(49, Grade.Okay)]
    [InlineData(30, Grade.Okay)]
    [InlineData(29, Grade.Bad)]
    public void Hud_FpsGrade(int fps, Grade grade) => Assert.Equal(grade, FpsGrade(fps));

    [Theory]
    [InlineData(-1, Grade.Unknown, "Ping ...")]
    [InlineData(0, Grade.Good, "Ping 0 ms")]
    [InlineData(99, Grade.Good, "Ping 99 ms")]
    [InlineData(100, Grade.Okay, "Ping 100 ms")]
    [InlineData(249, Grade.Okay, "Ping 249 ms")]
    [InlineData(250, Grade.Bad, "Ping 250 ms")]
    public void Hud_PingGrade(int millis, Grade grade, string text) => Assert.Equal((grade, text), (PingGrade(millis), Ping(millis)));

    [Theory]
    [InlineData(0, 0)]
    [InlineData(779_999, 0)]
    [InlineData(825_000, 0.5)]
    [InlineData(870_000, 1)]
    [InlineData(1_155_000, 0.5)]
    [InlineData(-375_000, 0.5)]
    public void DayCycle_Darkness(double millis, double darkness) => Assert.Equal(darkness, DayCycle.Darkness(millis), 9);

    [Theory]
    [InlineData(-1, 1_199_999)]
    [InlineData(2_400_005, 5)]
    public void DayCycle_MillisIntoDay(long epoch, long into) => Assert.Equal(into, DayCycle.MillisIntoDay(epoch));
}
