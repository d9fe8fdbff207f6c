using System.Diagnostics;
using StbImageSharp;
using Xunit;

/// <summary>Starts the built program, as the README's start command does, with its own home folder.</summary>
static class Cabinet
{
    public static string NewHome()
    {
        string home = Path.Combine(Path.GetTempPath(), "arcade-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    /// <summary>Each key pressed for one frame, then released for three.</summary>
    public static IEnumerable<string> Press(params string[] keys) => keys.SelectMany(k => new[] { k, "", "", "" });

    public static IEnumerable<string> Idle(int frames) => Enumerable.Repeat("", frames);

    public static ImageResult Png(string path) => ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlue);

    /// <summary>The PNG written by a screenshot run, or null when the program ended before the shot.</summary>
    public static byte[] Shot(IEnumerable<string> feed, params string[] args)
    {
        string home = NewHome(), shot = Path.Combine(home, "shot.png");
        Run(home, feed, args.Concat(new[] { "--screenshot", "shot.png" }).ToArray());
        return File.Exists(shot) ? File.ReadAllBytes(shot) : null;
    }

    /// <summary>The RGB bytes of a rectangle of a 960x720 screenshot.</summary>
    public static byte[] Region(byte[] png, int x, int y, int w, int h)
    {
        var img = ImageResult.FromMemory(png, ColorComponents.RedGreenBlue);
        return Enumerable.Range(y, h).SelectMany(row => img.Data.Skip((row * img.Width + x) * 3).Take(w * 3)).ToArray();
    }

    public static string Prefs(string home) => Path.Combine(home, ".config", "arcade", "prefs.txt");

    /// <summary>Runs the program to its end on the key feed, one frame a line; returns its standard error.</summary>
    public static string Run(string home, IEnumerable<string> feed, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardError = true, WorkingDirectory = home };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Arcade.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        psi.Environment.Remove("XDG_CONFIG_HOME");
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        try
        {
            foreach (string line in feed) p.StandardInput.WriteLine(line);
            p.StandardInput.Close();
        }
        catch (IOException) { }   // the program ended before the feed did
        Assert.True(p.WaitForExit(180000), "the program did not end");
        return err.Result;
    }
}
