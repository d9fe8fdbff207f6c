using System.Runtime.CompilerServices;
using Xunit;

/// <summary>Drives a game as ArcadeApp does: Pad polled in its scripted mode, then one Step.</summary>
static class Drive
{
    /// <summary>In-process tests keep their preferences in a folder of their own, never the user's.</summary>
    [ModuleInitializer]
    internal static void OwnHome()
    {
        Environment.SetEnvironmentVariable("HOME", Cabinet.NewHome());
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }

    public static T NewGame<T>() where T : ArcadeGame, new()
    {
        Settings.Lives = 3; Settings.Difficulty = 1;
        var g = new T();
        g.NewGame();
        return g;
    }

    /// <summary>A field of the game's own state, which it keeps private.</summary>
    public static object Field(object o, string name)
        => o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic).GetValue(o);

    public static void Step(ArcadeGame g, params int[] held)
    {
        Array.Clear(Pad.Script);
        foreach (int b in held) Pad.Script[b] = true;
        Pad.Scripted = true;
        Pad.Poll(ArcadeGame.DT);
        g.Step();
    }

    /// <summary>Steps with the buttons held until the condition holds; false if it never does.</summary>
    public static bool Until(ArcadeGame g, Func<bool> done, int maxSteps, params int[] held)
    {
        for (int i = 0; i < maxSteps; i++)
        {
            if (done()) return true;
            Step(g, held);
        }
        return done();
    }
}

/// <summary>Tests that share the engine's and the games' static state run one at a time.</summary>
[CollectionDefinition("statics")]
public class Statics { }
