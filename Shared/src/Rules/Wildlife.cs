/*
 * Simulates the small creatures around a point, normally the player, from frame to frame. Update
 * first brings the butterfly, firefly and bat counts to numbers set by darkness, then moves, fades
 * and culls each mover. After that it spawns fish jumps, hawks and hoots on countdown timers.
 * Movers and jumps are kept in two lists that callers see read-only, and each call to Update
 * returns a new list of sound cues. Randomness comes only from the injected Random and terrain
 * only from the ground callback, so the same seed, inputs and callback give the same results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdventureMMO.Map;

namespace AdventureMMO.Rules;

/// <summary>Things that move when the player is staring at them. The whole life
/// of the forest between the guns: butterflies where it is warm, fireflies where it is dark, bats
/// hunting the dusk, a hawk across the noon and something far in the trees at night. Pure logic and
/// deterministic given the random source it is handed.</summary>
public sealed class Wildlife
{
    public const int MaxButterflies = 6, MaxFireflies = 14, MaxBats = 2;
    /// <summary>
    /// Near is the smallest spawn distance in RandomNear. Far plus 7, which is 18 tiles, is where
    /// hawks start. Gone is the cull radius, compared as a square in Update.
    /// </summary>
    public const float Near = 4, Far = 11, Gone = 16;
    public const float JumpSeconds = 0.6f, SplashSeconds = 0.6f;
    /// <summary>
    /// Seconds between fish jumps, blended by darkness and then scaled by 0.5 to 1.5. At darkness
    /// 0.5 the base is 5 + 7 × 0.5 = 8.5, so the wait is 4.25 to 12.75 s.
    /// </summary>
    public const float DayJumps = 5, NightJumps = 12;
    /// <summary>
    /// Base intervals in seconds, each scaled by a random 0.5 to 1.5 when its timer is reset.
    /// </summary>
    public const float HawkEvery = 100, HootEvery = 60;
    /// <summary>
    /// A bat farther than this from its home is steered back when it next turns.
    /// </summary>
    public const float BatRange = 4;

    public enum Kind
    {
        Butterfly,
        Firefly,
        Bat,
        Hawk
    }

    /// <summary>
    /// One creature. X and Y are its ground position in tiles, Height is how far it sits above the
    /// ground, and Alpha fades in or out at 1 per second.
    /// </summary>
    public sealed class Mover
    {
        public readonly Kind Kind;
        public float X, Y, Height;
        public float Alpha;
        /// <summary>The direction the creature is flying.</summary>
        public bool FacingLeft;
        /// <summary>
        /// Age since spawn plus a random 0 to 10 s start, so creatures do not bob, glow or flap in
        /// step.
        /// </summary>
        public float Seconds;
        /// <summary>Butterflies: which one of the three colours they look like.</summary>
        public readonly int Colour;
        /// <summary>
        /// Velocity in tiles per second. TurnIn counts down to the next random heading.
        /// </summary>
        internal float Vx, Vy;
        internal float TurnIn;
        /// <summary>
        /// Set at spawn; only Flit reads it, to pull bats back.
        /// </summary>
        public float HomeX, HomeY;
        /// <summary>
        /// Set by Keep when there are too many of a kind and never cleared. The mover then fades to
        /// zero and is removed.
        /// </summary>
        internal bool Leaving;
        /// <summary>
        /// Lets a hawk send its cry only once.
        /// </summary>
        internal bool Cried;

        internal Mover(Kind kind, float x, float y, int colour)
        {
            Kind = kind;
            X = x;
            Y = y;
            Colour = colour;
        }

        public float Glow
        {
            get
            {
                // Only the positive half of the sine is squared and used, so the glow is dark for
                // half of each cycle of about 2.7 s. Colour shifts the phase between fireflies.
                float sine = MathF.Sin(Seconds * 2.3f + Colour * 2.1f);
                return Alpha * Math.Max(0, sine) * Math.Max(0, sine);
            }
        }

        /// <summary>
        /// Colour is 0 to 2 and indexes the names. A hawk shows "flap" during the first 0.6 s of
        /// every 5.
        /// </summary>
        public string Tag => Kind switch
        {
            Kind.Butterfly => new[] { "white", "yellow", "blue" }[Colour],
            Kind.Hawk => Seconds % 5 < 0.6f ? "flap" : "glide",
            _ => "fly"
        };
    }

    public sealed class Jump
    {
        public readonly float X, Y;
        public readonly bool FacingLeft;
        public float Seconds;
        /// <summary>
        /// Makes sure the splash cue is sent once per jump.
        /// </summary>
        internal bool Splashed;

        internal Jump(float x, float y, bool facingLeft)
        {
            X = x;
            Y = y;
            FacingLeft = facingLeft;
        }

        /// <summary>How far up the fish is: half a sine wave from leaving the water to coming back down,
        /// and -1 once it is under again.</summary>
        public float Height => Seconds < JumpSeconds ? MathF.Sin(MathF.PI * Seconds / JumpSeconds) * 0.7f : -1;

        /// <summary>How far along its arc it is, for the two sprite halves to tell each other apart.</summary>
        public float Along => (Seconds / JumpSeconds - 0.5f) * 0.8f * (FacingLeft ? -1 : 1);
    }

    private readonly Random random;
    private readonly List<Mover> movers = new();
    private readonly List<Jump> jumps = new();
    /// <summary>
    /// The first jump comes after 3 s, the first hawk after 50 s of daylight and the first hoot
    /// after 30 s of dark. The hawk and hoot timers only count down while their light condition
    /// holds.
    /// </summary>
    private float jumpIn = 3, hawkIn = 50, hootIn = 30;

    public Wildlife(Random random)
    {
        this.random = random;
    }

    public IReadOnlyList<Mover> Movers => movers;
    public IReadOnlyList<Jump> Jumps => jumps;

    /// <summary>Moves every creature and returns what to play this second (hoot, hawk, splash).
    /// <paramref name="ground"/> is the tile under a coordinate, so they stay where things are.</summary>
    public List<Call> Update(float delta, float x, float y, double darkness, Func<int, int, Terrain?> ground)
    {
        var calls = new List<Call>();
        double lit = 1 - darkness;

        // Butterflies go from 0 at lit 0.6 to 6 at full light. With darkness 0.2, lit is 0.8, (0.8
        // − 0.6) / 0.4 = 0.5, and 6 × 0.5 = 3. Fireflies go from 0 at darkness 0.5 to 14 at full
        // dark, so darkness 0.75 gives 7. Bats are all or none above 0.6.
        Keep(Kind.Butterfly, (int)Math.Round(MaxButterflies * Clamp((lit - 0.6) / 0.4)), x, y, ground, delta);
        Keep(Kind.Firefly, (int)Math.Round(MaxFireflies * Clamp((darkness - 0.5) / 0.5)), x, y, ground, delta);
        Keep(Kind.Bat, darkness > 0.6 ? MaxBats : 0, x, y, ground, delta);

        // The loop walks backwards so that RemoveAt does not skip the next mover. Movers that Keep
        // just added are stepped in this same call.
        for (int i = movers.Count - 1; i >= 0; i--)
        {
            var mover = movers[i];
            mover.Seconds += delta;
            switch (mover.Kind)
            {
                case Kind.Butterfly:
                    Flutter(mover, delta, x, y, ground);
                    break;
                case Kind.Firefly:
                    Drift(mover, delta, ground);
                    break;
                case Kind.Bat:
                    Flit(mover, delta);
                    break;
                case Kind.Hawk:
                    Soar(mover, delta, x, calls);
                    break;
            }
            mover.Alpha = mover.Leaving ? Math.Max(0, mover.Alpha - delta) : Math.Min(1, mover.Alpha + delta);
            float dx = mover.X - x, dy = mover.Y - y;
            // A hawk's limit is doubled on the squared distance, a radius of about 22.6 tiles. Its
            // start point, 18 tiles across and up to 4 up or down (at most about 18.4), is
            // therefore not culled at once.
            if ((mover.Leaving && mover.Alpha == 0) || dx * dx + dy * dy > Gone * Gone * (mover.Kind == Kind.Hawk ? 2 : 1))
            {
                movers.RemoveAt(i);
            }
        }

        jumpIn -= delta;
        if (jumpIn <= 0)
        {
            // The timer is reset before Leap, so a failed search still waits a full interval.
            jumpIn = (float)(DayJumps + (NightJumps - DayJumps) * darkness) * (0.5f + random.NextSingle());
            Leap(x, y, ground);
        }
        for (int i = jumps.Count - 1; i >= 0; i--)
        {
            var jump = jumps[i];
            jump.Seconds += delta;
            // The splash cue goes out when the fish lands at 0.6 s. The jump is kept until 1.2 s
            // for its ripple.
            if (!jump.Splashed && jump.Seconds >= JumpSeconds)
            {
                jump.Splashed = true;
                calls.Add(new Call("splash", jump.X, jump.Y));
            }
            if (jump.Seconds >= JumpSeconds + SplashSeconds)
            {
                jumps.RemoveAt(i);
            }
        }

        // Hawks only come in near-full daylight, and the timer pauses otherwise.
        if (darkness < 0.2)
        {
            hawkIn -= delta;
            if (hawkIn <= 0)
            {
                hawkIn = HawkEvery * (0.5f + random.NextSingle());
                Hawk(x, y);
            }
        }
        if (darkness > 0.6)
        {
            hootIn -= delta;
            if (hootIn <= 0)
            {
                hootIn = HootEvery * (0.5f + random.NextSingle());
                float side = random.Next(2) == 0 ? 1f : -1f;
                // A hoot is only a sound, placed 9 tiles to the left or right and up to 3 tiles up
                // or down; no mover is created.
                calls.Add(new Call("hoot", x + side * 9, y + (random.NextSingle() - 0.5f) * 6));
            }
        }
        return calls;
    }

    /// <summary>Brings the number of movers of a kind to what the light says, and not one more.</summary>
    private void Keep(Kind kind, int wanted, float x, float y, Func<int, int, Terrain?> ground, float delta)
    {
        // Counts live movers of this kind in list order. Those past the wanted count are marked
        // Leaving, so the oldest stay, and leaving ones are not counted again.
        int have = 0;
        foreach (var mover in movers.Where(m => m.Kind == kind && !m.Leaving))
        {
            if (have >= wanted)
            {
                mover.Leaving = true;
            }
            else
            {
                have++;
            }
        }
        // At most one spawn per call, with chance delta × 2, which is about two per second while
        // the count is short.
        if (have < wanted && random.NextSingle() < delta * 2)
        {
            // HuntingSpot always gives a place. PlaceNear may give none, and then nothing spawns
            // this call.
            var place = kind == Kind.Bat ? HuntingSpot(x, y, ground) : PlaceNear(x, y, ground);
            if (place is var (tileX, tileY))
            {
                // A colour is drawn for every kind. Fireflies also use it as a phase offset for
                // glow and height. The starting height is 2.5 for bats, 0.4 to 1.0 for fireflies
                // and 0.7 for butterflies.
                movers.Add(new Mover(kind, tileX, tileY, random.Next(3))
                {
                    HomeX = tileX,
                    HomeY = tileY,
                    Seconds = random.NextSingle() * 10,
                    Height = kind == Kind.Bat ? 2.5f : kind == Kind.Firefly ? 0.4f + random.NextSingle() * 0.6f : 0.7f
                });
            }
        }
    }

    /// <summary>A tile of grass near the player, or none: nothing is put under their feet.</summary>
    private (float X, float Y)? PlaceNear(float x, float y, Func<int, int, Terrain?> ground)
    {
        // Twelve tries; then it gives up for this call.
        for (int tries = 0; tries < 12; tries++)
        {
            var place = RandomNear(x, y);
            if (IsGrass(ground, place.X, place.Y))
            {
                return place;
            }
        }
        return null;
    }

    /// <summary>Where the water is, for the bats: the nearby tile that is water, or just nearby.</summary>
    private (float X, float Y) HuntingSpot(float x, float y, Func<int, int, Terrain?> ground)
    {
        for (int tries = 0; tries < 12; tries++)
        {
            var place = RandomNear(x, y);
            if (ground((int)MathF.Floor(place.X), (int)MathF.Floor(place.Y)) == Terrain.Water)
            {
                return place;
            }
        }
        // If no water is found, the bat gets any nearby spot.
        return RandomNear(x, y);
    }

    /// <summary>Somewhere a few tiles away, in any direction, never on top of them.</summary>
    private (float X, float Y) RandomNear(float x, float y)
    {
        double angle = random.NextDouble() * 2 * Math.PI;
        // The distance runs from 4 to 11 tiles. Y is scaled by 0.6, so spawns lie on a flattened
        // ring 2.4 to 6.6 tiles tall.
        double distance = Near + random.NextDouble() * 7;
        return (x + (float)(Math.Cos(angle) * distance), y + (float)(Math.Sin(angle) * distance * 0.6));
    }

    private void Flutter(Mover mover, float delta, float x, float y, Func<int, int, Terrain?> ground)
    {
        float dx = mover.X - x, dy = mover.Y - y;
        // Within 1.5 tiles the butterfly flees at 3 tiles/s straight away. The 0.1 floor keeps the
        // division finite when it sits on the player.
        bool flee = dx * dx + dy * dy < 1.5f * 1.5f;
        mover.TurnIn -= delta;
        if (flee)
        {
            float length = Math.Max(0.1f, MathF.Sqrt(dx * dx + dy * dy));
            mover.Vx = dx / length * 3;
            mover.Vy = dy / length * 3;
            mover.TurnIn = 0.5f;
        }
        else if (mover.TurnIn <= 0)
        {
            // A new heading at 0.8 to 1.4 tiles/s, every 0.4 to 1.2 s.
            Turn(mover, 0.8f + random.NextSingle() * 0.6f);
            mover.TurnIn = 0.4f + random.NextSingle() * 0.8f;
        }
        float nx = mover.X + mover.Vx * delta, ny = mover.Y + mover.Vy * delta;
        // A fleeing butterfly ignores the grass check and may cross any tile.
        if (!flee && !IsGrass(ground, nx, ny))
        {
            // It would leave the grass: turn round instead and keep to it.
            mover.Vx = -mover.Vx;
            mover.Vy = -mover.Vy;
        }
        else
        {
            Move(mover, nx, ny);
        }
        // Wing bob around 0.7, raised by 0.5 while fleeing.
        mover.Height = 0.7f + 0.25f * MathF.Sin(mover.Seconds * 7) + (flee ? 0.5f : 0);
    }

    private void Drift(Mover mover, float delta, Func<int, int, Terrain?> ground)
    {
        mover.TurnIn -= delta;
        if (mover.TurnIn <= 0)
        {
            Turn(mover, 0.2f + random.NextSingle() * 0.3f);
            mover.TurnIn = 1 + random.NextSingle() * 2;
        }
        float nx = mover.X + mover.Vx * delta, ny = mover.Y + mover.Vy * delta;
        if (IsGrass(ground, nx, ny))
        {
            Move(mover, nx, ny);
        }
        else
        {
            // When blocked, the firefly stays put this frame and TurnIn 0 forces a new heading on
            // the next.
            mover.TurnIn = 0;
        }
        mover.Height = 0.6f + 0.3f * MathF.Sin(mover.Seconds * 0.9f + mover.Colour);
    }

    private void Flit(Mover mover, float delta)
    {
        mover.TurnIn -= delta;
        if (mover.TurnIn <= 0)
        {
            Turn(mover, 3 + random.NextSingle());
            // Back over the water it hunts, or the wander takes it off the edge.
            float dx = mover.HomeX - mover.X, dy = mover.HomeY - mover.Y;
            float distance = MathF.Sqrt(dx * dx + dy * dy);
            // The random 3 to 4 tiles/s heading is replaced by 3.5 tiles/s straight home. Bats
            // never check terrain.
            if (distance > BatRange)
            {
                mover.Vx = dx / distance * 3.5f;
                mover.Vy = dy / distance * 3.5f;
            }
            mover.TurnIn = 0.15f + random.NextSingle() * 0.3f;
        }
        Move(mover, mover.X + mover.Vx * delta, mover.Y + mover.Vy * delta);
        mover.Height = 2.5f + 0.4f * MathF.Sin(mover.Seconds * 5);
    }

    private static void Soar(Mover mover, float delta, float x, List<Call> calls)
    {
        Move(mover, mover.X + mover.Vx * delta, mover.Y + mover.Vy * delta);
        // The hawk flies in a straight line and cries once when it passes within 2 tiles of the
        // player's X.
        if (!mover.Cried && Math.Abs(mover.X - x) < 2)
        {
            mover.Cried = true;
            calls.Add(new Call("hawk", mover.X, mover.Y));
        }
    }

    private void Hawk(float x, float y)
    {
        float sign = random.Next(2) == 0 ? 1f : -1f;
        // The hawk starts 18 tiles on the side it flies away from. A positive sign starts it on
        // the left, flying right.
        movers.Add(new Mover(Kind.Hawk, x - sign * (Far + 7), y + (random.NextSingle() - 0.5f) * 8, 0)
        {
            Vx = sign * 3.2f,
            Vy = (random.NextSingle() - 0.5f) * 0.8f,
            Height = 6,
            FacingLeft = sign < 0
        });
    }

    /// <summary>A fish, and the ripple it leaves: somewhere with water on every side.</summary>
    private void Leap(float x, float y, Func<int, int, Terrain?> ground)
    {
        for (int tries = 0; tries < 20; tries++)
        {
            double angle = random.NextDouble() * 2 * Math.PI;
            double distance = 3 + random.NextDouble() * 7;
            // Subtracting 0.5 and rounding gives the tile holding the point; for example 3.7
            // becomes 3.2, which rounds to 3.
            int tileX = (int)MathF.Round(x - 0.5f + (float)(Math.Cos(angle) * distance), MidpointRounding.AwayFromZero);
            int tileY = (int)MathF.Round(y - 0.5f + (float)(Math.Sin(angle) * distance * 0.6), MidpointRounding.AwayFromZero);
            // The tile and its four neighbours must all be water. After 20 misses no jump happens
            // this interval.
            if (IsWater(ground, tileX, tileY) && IsWater(ground, tileX - 1, tileY) && IsWater(ground, tileX + 1, tileY)
                && IsWater(ground, tileX, tileY - 1) && IsWater(ground, tileX, tileY + 1))
            {
                jumps.Add(new Jump(tileX + 0.5f, tileY + 0.5f, random.Next(2) == 0));
                return;
            }
        }
    }

    private void Turn(Mover mover, float speed)
    {
        double angle = random.NextDouble() * 2 * Math.PI;
        mover.Vx = (float)Math.Cos(angle) * speed;
        mover.Vy = (float)Math.Sin(angle) * speed;
    }

    private static void Move(Mover mover, float x, float y)
    {
        // Facing only changes with real sideways movement, so a purely vertical move keeps the
        // last facing.
        if (Math.Abs(x - mover.X) > 0.0001f)
        {
            mover.FacingLeft = x < mover.X;
        }
        mover.X = x;
        mover.Y = y;
    }

    private static bool IsGrass(Func<int, int, Terrain?> ground, float x, float y)
    {
        var terrain = ground((int)MathF.Floor(x), (int)MathF.Floor(y));
        // Sand counts as grass here. A null tile counts as neither.
        return terrain is Terrain.Grass or Terrain.Sand;
    }

    /// <summary>
    /// A null tile is not water.
    /// </summary>
    private static bool IsWater(Func<int, int, Terrain?> ground, int x, int y) => ground(x, y) == Terrain.Water;

    private static double Clamp(double v) => Math.Clamp(v, 0, 1);
}
