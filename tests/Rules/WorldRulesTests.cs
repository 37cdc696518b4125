/*
 * Covers world rules that pick an action or a sound. Reach.Choose ranks what is in reach. Crows
 * and Wildlife are stepped over time with a seeded Random, so their counts and states repeat.
 * Hearing decides howls, nearness by distance, distance to water and the sounds a pose change
 * makes.
 */
using AdventureMMO.Map;
using AdventureMMO.Protocol;
using AdventureMMO.Rules;

namespace AdventureMMO.Tests.Rules;

public class WorldRulesTests
{
    /// <summary>
    /// The first value is the id that Butcher reports.
    /// </summary>
    static readonly Reach.Body[] Bodies = [new(7, 10, 5, 2)];

    [Theory]
    [InlineData(9, 4, "Butcher { BodyId = 7 }")]
    [InlineData(12, 6, "Butcher { BodyId = 7 }")]
    [InlineData(13, 5, "Gather { X = 14, Y = 5 }")]
    [InlineData(8, 5, "Gather { X = 7, Y = 5 }")]
    [InlineData(10, 7, "Gather { X = 10, Y = 8 }")]
    [InlineData(10, 10, "Nothing { }")]
    public void Reach_takes_a_body_before_a_plant_before_a_tree(int x, int y, string action) =>
        Assert.Equal(action, Reach.Choose(x, y, Bodies, [(14, 5, false), (7, 5, false)], [(14, 4), (10, 8), (7, 6)]).ToString());

    [Theory]
    [InlineData(true, false, 2)]
    [InlineData(false, true, 1)]
    [InlineData(true, true, 2)]
    [InlineData(false, false, 1)]
    public void Reach_keeps_replacing_a_plant_whose_third_value_is_true(bool first, bool second, int x) =>
        Assert.Equal(new Reach.Gather(x, 0), Reach.Choose(1, 0, [], [(1, 0, first), (2, 0, second)], []));

    static readonly Dictionary<long, (float x, float y)> Body = new() { [7] = (0, 0) };
    static readonly Dictionary<long, (float x, float y)> NoBody = new();

    static List<Call> Run(Crows crows, float seconds, IReadOnlyDictionary<long, (float x, float y)> bodies,
        (float x, float y)[]? near = null, double darkness = 0)
    {
        var calls = new List<Call>();
        // Steps time in fixed 0.1 s ticks, seconds * 10 of them, and collects every sound call
        // returned.
        for (var t = 0; t < seconds * 10; t++) calls.AddRange(crows.Update(0.1f, bodies, near ?? [], darkness));
        return calls;
    }

    [Fact]
    public void Crows_arrive_after_four_seconds_of_a_listed_body_and_land()
    {
        var crows = new Crows(new Random(1));
        Run(crows, 3, Body);
        Run(crows, 1, NoBody);
        Run(crows, 3.5f, Body);
        // The second without a body resets the wait, so 3.5 s afterwards is still under four.
        // Another 0.6 s makes 4.1 s, and three crows appear more than 13 units, by |x| + |y|, from
        // the body at the origin.
        Assert.Empty(crows.All);

        Run(crows, 0.6f, Body);
        Assert.Equal(3, crows.All.Count());
        Assert.All(crows.All, c => Assert.True(Math.Abs(c.X) + Math.Abs(c.Y) > 13));
        Run(crows, 25, Body);
        Assert.All(crows.All, c => Assert.Equal((Crows.State.Landed, 0f), (c.State, c.Height)));
    }

    [Fact]
    public void Crows_are_scared_up_by_a_player_near_and_leave_when_dark()
    {
        var crows = new Crows(new Random(2));
        Run(crows, 30, Body);

        // A player at 3.5 units leaves the crows alone. One at (2,2) brings a flap and a caw at
        // the body's position, and every crow starts circling.
        Assert.DoesNotContain(Run(crows, 1, Body, [(3.5f, 0)]), c => c.Sound == "flap");
        var calls = crows.Update(0.1f, Body, [(2, 2)], 0);
        Assert.Equal([new Call("flap", 0, 0), new Call("caw", 0, 0)], calls);
        Assert.All(crows.All, c => Assert.Equal(Crows.State.Circling, c.State));

        // Even 0.01 darkness sends them leaving, and after 4.1 s none remain.
        Run(crows, 0.1f, Body, darkness: 0.01);
        Assert.All(crows.All, c => Assert.Equal(Crows.State.Leaving, c.State));
        Run(crows, 4.1f, Body, darkness: 1);
        Assert.Empty(crows.All);
    }

    [Theory]
    [InlineData(0, 6, 0, 0)]
    [InlineData(0.2, 3, 0, 0)]
    [InlineData(0.5, 0, 0, 0)]
    [InlineData(0.75, 0, 7, 2)]
    [InlineData(1, 0, 14, 2)]
    public void Wildlife_fits_its_numbers_to_the_light(double darkness, int butterflies, int fireflies, int bats)
    {
        var wildlife = new Wildlife(new Random(3));
        // Three seconds of daylight come first, then seven at the tested darkness. Butterflies
        // fall to none by 0.5. Fireflies and bats appear only above it.
        for (var i = 0; i < 6; i++) wildlife.Update(0.5f, 0, 0, 0, (_, _) => Terrain.Grass);
        for (var i = 0; i < 14; i++) wildlife.Update(0.5f, 0, 0, darkness, (_, _) => Terrain.Grass);

        Assert.Equal([butterflies, fireflies, bats],
            new[] { Wildlife.Kind.Butterfly, Wildlife.Kind.Firefly, Wildlife.Kind.Bat }.Select(k => wildlife.Movers.Count(m => m.Kind == k)));
    }

    [Fact]
    public void A_howl_is_due_as_dusk_falls_then_once_in_two_to_four_minutes_of_night()
    {
        var hearing = new Hearing(new Random(4));

        // The seed fixes the random waits. A rise from 0 to 0.05 darkness brings a howl. Every
        // later step returns false until the 121 s step at 0.9.
        Assert.Equal([false, false, true, false, false, false, true],
            new[] { (1f, 0.2), (1f, 0), (1f, 0.05), (119f, 1), (1000f, 0.4), (1f, 0.3), (121f, 0.9) }.Select(s => hearing.HowlDue(s.Item1, s.Item2)));
    }

    [Theory]
    [InlineData(0.5f, 1f)]
    [InlineData(1f, 1f)]
    [InlineData(4.5f, 0.5f)]
    [InlineData(8f, 0f)]
    [InlineData(20f, 0f)]
    public void Nearness(float distance, float near) => Assert.Equal(near, Hearing.Nearness(distance, 8), 5);

    [Theory]
    [InlineData(4, 5, 5f)]
    [InlineData(1, 1, 0f)]
    [InlineData(9, 1, 8f)]
    [InlineData(10, 1, float.MaxValue)]
    public void NearestWater_looks_within_eight_tiles(int waterX, int waterY, float distance)
    {
        var water = new bool[12 * 12];
        // The grid is row-major with width 12, so (x, y) is index y * 12 + x. From (1,1), water at
        // (4,5) is 5 away, a 3-4-5 triangle. Water at (10,1) is 9 away, past eight, so
        // float.MaxValue returns.
        water[waterY * 12 + waterX] = true;

        Assert.Equal(distance, Hearing.NearestWater(water, 12, 12, 1, 1), 5);
    }

    [Theory]
    [InlineData("wolf", Pose.None, Pose.Pick, 0f, "rustle")]
    [InlineData("wolf", Pose.Pick, Pose.Pick, 0f, "")]
    [InlineData("wolf", Pose.None, Pose.Gather, 0f, "rustle")]
    [InlineData("wolf", Pose.Gather, Pose.None, 0.85f, "snap_branch")]
    [InlineData("wolf", Pose.Gather, Pose.None, 0.8f, "")]
    [InlineData("wolf", Pose.Gather, Pose.Bite, 2f, "growl")]
    [InlineData("boar", Pose.None, Pose.Bite, 0f, "grunt")]
    [InlineData("crab", Pose.None, Pose.Bite, 0f, "click")]
    [InlineData("rabbit", Pose.None, Pose.Bite, 0f, "")]
    [InlineData("bear", Pose.Bite, Pose.Bite, 0f, "")]
    public void PoseChanged(string appearance, Pose was, Pose now, float seconds, string sounds) =>
        Assert.Equal(sounds, string.Join(" ", Hearing.PoseChanged(appearance, was, now, seconds).Select(n => n.Sound)));
}
