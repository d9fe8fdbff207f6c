/*
 * Runs an arcade front end: Awake reads command-line flags, builds a camera if none exists, loads
 * settings, initialises graphics and sound and creates the game list, then Update converts real
 * time into fixed 60 Hz steps that StepOnce applies to a Menu/Options/Playing/Paused/Over state
 * machine. OnGUI draws whatever the current mode shows, then the cabinet bezel around the canvas.
 * The menu indexes the games array directly, and the two rows after the games are OPTIONS and
 * QUIT. With --screenshot a coroutine captures one frame and quits. With --self-test a scripted
 * coroutine, advanced once per step inside StepOnce, drives Pad buttons, collects JSON result
 * entries and writes them before quitting. Spr turns rows of characters into horizontal colour
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>Root MonoBehaviour: fixed 240x320 logical canvas, game state machine.</summary>
public class ArcadeApp : MonoBehaviour
{
    enum Mode { Menu, Options, Playing, Paused, Over }

    /// <summary>
    /// Playing, Paused and Over all need game to be set, and only StartGame sets it.
    /// </summary>
    Mode mode = Mode.Menu;
    ArcadeGame[] games;
    ArcadeGame game;
    /// <summary>
    /// sel covers 0..MenuItems-1 (the games, then OPTIONS, then QUIT), optSel covers 0..5 and
    /// pauseSel covers 0..2.
    /// </summary>
    int sel, optSel, pauseSel;
    /// <summary>
    /// Seconds since the last mode change. ToMenu, StartGame and game over reset it, and the Over
    /// screen times itself from it.
    /// </summary>
    float modeT;
    /// <summary>
    /// Real time not yet spent as 60 Hz steps, carried from frame to frame.
    /// </summary>
    float acc;
    /// <summary>
    /// Never reset, so menu and bezel animations run continuously across mode changes.
    /// </summary>
    float menuT;
    /// <summary>
    /// Counts Update calls; the screenshot frame and the send-to-back calls are keyed to it.
    /// </summary>
    int frame;
    string shotPath, testPath;
    bool background;
    /// <summary>
    /// Only created for --self-test; StepOnce advances it one MoveNext per step and nulls it when
    /// it ends.
    /// </summary>
    IEnumerator selfTest;

    /// <summary>
    /// Each star holds x and y in canvas units and a z from 0.3 to 2.0 that sets both fall speed
    /// and brightness.
    /// </summary>
    Vector3[] stars;

    /// <summary>
    /// Five games plus OPTIONS and QUIT. MenuStep treats sel == games.Length as options and
    /// anything above as quit, so adding a game needs this raised too.
    /// </summary>
    const int MenuItems = 7;

    void Awake()
    {
        Application.runInBackground = true;
        QualitySettings.vSyncCount = 1;

        string[] args = Environment.GetCommandLineArgs();
        // Stops one short of the end so args[i + 1] always exists; a flag given as the last
        // argument is ignored.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--screenshot") shotPath = args[i + 1];
            if (args[i] == "--self-test") testPath = args[i + 1];
        }
        background = shotPath != null || testPath != null;
        // The camera renders no layers (cullingMask 0) and only clears to black; all drawing
        // happens in OnGUI.
        if (Camera.main == null)
        {
            var cam = new GameObject("Main Camera");
            var c = cam.AddComponent<Camera>();
            c.clearFlags = CameraClearFlags.SolidColor;
            c.backgroundColor = Color.black;
            c.cullingMask = 0;
            cam.tag = "MainCamera";
            cam.AddComponent<AudioListener>();
        }

        Settings.Load();
        // In screenshot or test runs, settings are still read but later saves are suppressed and
        // sound is muted.
        if (background)
        {
            Settings.NoSave = true; // never rewrite the player's saved options
            AudioListener.volume = 0f; // still step the sound model, just silently
        }
        Gfx.Init();
        Sfx.Init(gameObject);

        games = new ArcadeGame[]
        {
            new MazeGame(),
            new SwarmGame(), new LancerGame(), new BurglarGame(), new BumperGame()
        };
        // Each game's high score comes from settings, falling back to the game's own default.
        foreach (var g in games) g.Hi = Settings.GetHi(g.Key, g.DefaultHi);

        // Fixed seed 3 gives the same star field every run, which keeps screenshots repeatable.
        var rnd = new System.Random(3);
        stars = new Vector3[110];
        for (int i = 0; i < stars.Length; i++)
            stars[i] = new Vector3(rnd.Next((int)Gfx.W), rnd.Next((int)Gfx.H), 0.3f + (float)rnd.NextDouble() * 1.7f);

        if (background)
        {
            Screen.SetResolution(960, 720, FullScreenMode.Windowed);
            WinWindow.SendToBack();
        }
        // Calling SelfTest only creates the enumerator; none of its body runs until StepOnce first
        // calls MoveNext.
        if (testPath != null) selfTest = SelfTest();

        // Direct game entry flags (so screenshots/tests can jump straight in)
        for (int i = 0; i < args.Length - 1; i++)
        {
            // Runs after the games array exists so the index can be range-checked; setting sel
            // keeps the menu on that game after returning.
            if (args[i] == "--start-game" && int.TryParse(args[i + 1], out int gi) &&
                gi >= 0 && gi < games.Length) { sel = gi; StartGame(gi); }
            // Values of 10 or less are ignored, leaving the default of 120 from the field
            // initializer.
            if (args[i] == "--shot-frame" && int.TryParse(args[i + 1], out int sf) && sf > 10) shotFrame = sf;
        }
    }

    void Update()
    {
        frame++;
        // The window is pushed back on frames 2, 10 and 40 as well as in Awake.
        if (background && (frame == 2 || frame == 10 || frame == 40)) WinWindow.SendToBack();

        // Self-tests run six fixed 60 Hz steps per frame; otherwise the steps follow real time.
        int steps;
        // Test runs take six steps every frame whatever the real time, so a test's progress
        // depends on frame count, not the clock.
        if (testPath != null) steps = 6;
        else
        {
            // Each frame adds at most 0.1 s. Example: a 0.025 s frame makes acc 0.025, floor(1.5)
            // gives 1 step, and about 0.0083 s carries over.
            acc += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            steps = Mathf.FloorToInt(acc * 60f);
            acc -= steps / 60f;
            if (steps > 6) { steps = 6; acc = 0; }
        }
        for (int s = 0; s < steps; s++) StepOnce();

        // The frame match is exact, so the capture starts once, on frame shotFrame.
        if (shotPath != null && frame == shotFrame) StartCoroutine(Shot());
    }

    IEnumerator Shot()
    {
        // Waiting for end of frame lets this frame's OnGUI drawing finish before the capture.
        yield return new WaitForEndOfFrame();
        try
        {
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            byte[] png = tex.EncodeToPNG();
            string full = Path.GetFullPath(shotPath);
            string dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(full, png);
        }
        catch (Exception e) { Debug.LogException(e); }
        // Quits whether or not the write succeeded; a failure is only logged.
        Application.Quit();
    }

    void ToggleFullscreen()
    {
        // Full screen uses the display's native size; windowed is capped at 1200 wide and at 900
        // or the display height minus 80, whichever is smaller.
        if (Screen.fullScreenMode == FullScreenMode.Windowed)
            Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
        else
            Screen.SetResolution(Mathf.Min(1200, Display.main.systemWidth),
                                 Mathf.Min(900, Display.main.systemHeight - 80), FullScreenMode.Windowed);
    }

    int shotFrame = 120;
    /// <summary>
    /// results holds JSON objects built by AddResult; errors gathers exception messages from
    /// stepping, drawing and the self-test.
    /// </summary>
    readonly List<string> results = new List<string>();
    readonly List<string> errors = new List<string>();

    // ---------------- main loop -------------------

    void StepOnce()
    {
        // Polled once per step with the fixed step length, so Pressed reports one edge per step
        // rather than per frame.
        Pad.Poll(ArcadeGame.DT);

        // The script runs after Poll, so buttons it holds are seen on the next step's Poll; each
        // yield return null in SelfTest is one step.
        if (selfTest != null)
        {
            bool more;
            try { more = selfTest.MoveNext(); }
            catch (Exception e) { errors.Add("self-test: " + e.Message); more = false; FinishSelfTest(null); }
            if (!more) selfTest = null;
        }

        if (Pad.Pressed(Pad.Fn)) ToggleFullscreen();

        modeT += ArcadeGame.DT;
        menuT += ArcadeGame.DT;
        for (int i = 0; i < stars.Length; i++)
        {
            var star = stars[i];
            star.y += star.z * 0.5f;
            // A star that falls past the bottom restarts at the top with its x shuffled by
            // (x*7+31) mod W.
            if (star.y > Gfx.H) { star.y = 0; star.x = (star.x * 7 + 31) % Gfx.W; }
            stars[i] = star;
        }

        switch (mode)
        {
            case Mode.Menu: MenuStep(); break;
            case Mode.Options: OptionsStep(); break;
            case Mode.Playing:
                // Start or Back pauses, and the break skips the game step for this tick.
                if (Pad.Pressed(Pad.Start) || Pad.Pressed(Pad.Back))
                {
                    mode = Mode.Paused; pauseSel = 0;
                    Sfx.Play("pause");
                    break;
                }
                // A throwing step is logged and play continues; GameOver is still checked below.
                try { game.Step(); }
                catch (Exception e)
                {
                    errors.Add(game.Title + ": " + e.GetType().Name + " " + e.Message);
                    Debug.LogException(e);
                }
                if (game.GameOver)
                {
                    mode = Mode.Over; modeT = 0; SaveHi();
                }
                break;
            case Mode.Paused:
                // Adding 2 mod 3 moves up with wrap-around: 0 becomes 2.
                if (Pad.Pressed(Pad.Up)) { pauseSel = (pauseSel + 2) % 3; Sfx.Play("move"); }
                if (Pad.Pressed(Pad.Down)) { pauseSel = (pauseSel + 1) % 3; Sfx.Play("move"); }
                // Back resumes at once, whatever row is selected.
                if (Pad.Pressed(Pad.Back)) { mode = Mode.Playing; break; }
                if (Pad.Pressed(Pad.A) || Pad.Pressed(Pad.Start))
                {
                    if (pauseSel == 0) mode = Mode.Playing;
                    else if (pauseSel == 1) { SaveHi(); StartGame(Array.IndexOf(games, game)); break; }
                    else { SaveHi(); ToMenu(); break; }
                }
                break;
            case Mode.Over:
                // Leaves after 5 s, or after 1.2 s on any press, so a button still down from play
                // cannot skip the screen at once.
                if (modeT > 5f || (modeT > 1.2f && Pad.AnyPressed)) ToMenu();
                break;
        }
    }

    void SaveHi()
    {
        // Writes only when the game's Hi beats the stored value for its key.
        if (game != null && game.Hi > Settings.GetHi(game.Key, game.DefaultHi))
            Settings.SetHi(game.Key, game.Hi);
    }

    void ToMenu() { mode = Mode.Menu; modeT = 0; }

    void StartGame(int i)
    {
        game = games[i];
        // The same game object is reused for every play, so NewGame must reset all its state.
        game.NewGame();
        mode = Mode.Playing; modeT = 0;
        Sfx.Play("start");
    }

    void MenuStep()
    {
        // Adding MenuItems - 1 moves up with wrap-around: row 0 goes to row 6.
        if (Pad.Pressed(Pad.Up)) { sel = (sel + MenuItems - 1) % MenuItems; Sfx.Play("move"); }
        if (Pad.Pressed(Pad.Down)) { sel = (sel + 1) % MenuItems; Sfx.Play("move"); }
        // Back only moves the cursor to QUIT; quitting still needs a confirm.
        if (Pad.Pressed(Pad.Back)) { sel = MenuItems - 1; Sfx.Play("move"); }
        if (Pad.Pressed(Pad.A) || Pad.Pressed(Pad.Start))
        {
            Sfx.Play("select");
            if (sel < games.Length) StartGame(sel);
            else if (sel == games.Length) { mode = Mode.Options; optSel = 0; }
            else Application.Quit();
        }
    }

    void OptionsStep()
    {
        // Must match the six labels drawn in DrawOptions; the last row is BACK.
        const int rows = 6;
        if (Pad.Pressed(Pad.Up)) { optSel = (optSel + rows - 1) % rows; Sfx.Play("move"); }
        if (Pad.Pressed(Pad.Down)) { optSel = (optSel + 1) % rows; Sfx.Play("move"); }
        // Right gives +1 and Left -1; both together cancel to 0. A or Start then forces +1.
        int dir = (Pad.Pressed(Pad.Right) ? 1 : 0) - (Pad.Pressed(Pad.Left) ? 1 : 0);
        if (Pad.Pressed(Pad.A) || Pad.Pressed(Pad.Start)) dir = 1;
        // On the BACK row any direction or confirm leaves, and Back leaves from any row; both
        // paths save settings first.
        if (Pad.Pressed(Pad.Back) || (optSel == rows - 1 && dir != 0))
        {
            Settings.Save(); ToMenu();
            return;
        }
        if (dir == 0) return;
        Sfx.Play("select");
        switch (optSel)
        {
            // Flips between 3 and 5 whatever dir is; any other stored value becomes 3.
            case 0: Settings.Lives = Settings.Lives == 3 ? 5 : 3; break;
            // The +3 keeps the sum positive before the modulo: 0 with dir -1 gives 2.
            case 1: Settings.Difficulty = (Settings.Difficulty + dir + 3) % 3; break;
            case 2: Settings.Sound = !Settings.Sound; break;
            case 3: Settings.Scanlines = !Settings.Scanlines; break;
            case 4: ToggleFullscreen(); break;
        }
    }

    // ---------------- rendering -------------------

    void OnGUI()
    {
        // OnGUI fires for several event types each frame; drawing only on Repaint avoids drawing
        // twice.
        if (Event.current.type != EventType.Repaint) return;
        Gfx.Begin();
        Gfx.ScreenGrad(0, 0, Gfx.SW, Gfx.SH, Gfx.Hex("#0c0618"), Gfx.Hex("#1a0a2a"));
        Gfx.Rect(0, 0, Gfx.W, Gfx.H, Color.black);
        switch (mode)
        {
            case Mode.Menu: DrawMenu(); break;
            case Mode.Options: DrawOptions(); break;
            default:
                // The default branch covers Playing, Paused and Over, which all draw the game
                // under any overlay.
                try { game.Draw(); }
                catch (Exception e)
                {
                    // Capped at 50 entries, since a failing draw repeats on every repaint.
                    if (errors.Count < 50) errors.Add(game.Title + " draw: " + e.Message);
                }
                if (mode == Mode.Paused) DrawPause();
                if (mode == Mode.Over) DrawOver();
                break;
        }
        if (Settings.Scanlines)
            for (int y = 0; y < Gfx.H; y += 2) Gfx.Rect(0, y + 1, Gfx.W, 0.6f, new Color(0, 0, 0, 0.22f));
        DrawBezel();
        Gfx.End();
    }

    // Cabinet bezel in screen space: the dark surround, the title on the left and the controls on the right.
    void DrawBezel()
    {
        // ox and oy are the canvas's screen offset and sc its scale; the four rects fill the
        // screen outside the scaled canvas.
        float sw = Gfx.SW, sh = Gfx.SH, sc = Gfx.Scale, ox = Gfx.OX, oy = Gfx.OY;
        var back = new Color(0.05f, 0.02f, 0.09f, 1f);
        Gfx.ScreenRect(0, 0, sw, oy, back);
        Gfx.ScreenRect(0, oy + Gfx.H * sc, sw, sh - (oy + Gfx.H * sc), back);
        Gfx.ScreenRect(0, oy, ox, Gfx.H * sc, back);
        Gfx.ScreenRect(ox + Gfx.W * sc, oy, sw - (ox + Gfx.W * sc), Gfx.H * sc, back);

        var rim = Gfx.Hsv(menuT * 0.05f, 0.7f, 0.9f);
        // Negative logical coordinates place the rim just outside the canvas, in the bezel.
        Gfx.Frame(-2, -2, Gfx.W + 4, Gfx.H + 4, 1, rim);
        Gfx.Frame(-4, -4, Gfx.W + 8, Gfx.H + 8, 1, new Color(rim.r, rim.g, rim.b, 0.35f));

        // room is the side margin width in canvas units; under 70 units no bezel text is drawn.
        float room = ox / sc;
        if (room < 70) return;
        // -room/2 is the middle of the left margin, used with UpperCenter alignment.
        float left = -room / 2;
        // Scales ARCADE to fit the margin less 10 units, up to twice normal size; the 3000 line is
        // then placed 8*fitLeft lower.
        float fitLeft = Mathf.Min(2, (room - 10) / Gfx.TextWidth("ARCADE", 1));
        Gfx.Text("REVENGE OF", left, 40, Gfx.Hex("#b080ff"), Fit("REVENGE OF", room), TextAnchor.UpperCenter);
        Gfx.Text("ARCADE", left, 52, Gfx.Hsv(menuT * 0.1f, 0.6f, 1f), fitLeft, TextAnchor.UpperCenter);
        Gfx.Text("3000", left, 54 + 8 * fitLeft, Gfx.Hsv(menuT * 0.1f + 0.3f, 0.6f, 1f), fitLeft, TextAnchor.UpperCenter);

        string dev = Pad.ControllersConnected > 0 ? "CONTROLLER READY" : "KEYBOARD";
        Gfx.Text(dev, left, 296, Pad.ControllersConnected > 0 ? Gfx.Hex("#60ffb0") : Gfx.Hex("#808090"), Fit(dev, room), TextAnchor.UpperCenter);
        Gfx.Text("F11 FULL SCREEN", left, 308, Gfx.Hex("#606070"), Fit("F11 FULL SCREEN", room), TextAnchor.UpperCenter);

        float rx = 250;
        string[] help;
        if (mode == Mode.Playing || mode == Mode.Paused || mode == Mode.Over)
        {
            Gfx.Text(game.Title, rx, 40, game.Accent, 1, TextAnchor.UpperLeft);
            help = game.Help;
        }
        else
        {
            Gfx.Text("CONTROLS", rx, 40, Gfx.Hex("#b080ff"), 1, TextAnchor.UpperLeft);
            help = new string[]
            {
                "MOVE", " STICK / D-PAD", " ARROWS / WASD", "ACTION", " A  / SPACE / Z",
                "SECOND ACTION", " B  / X", "PAUSE", " START / ENTER / P", "BACK", " BACK / ESC"
            };
        }
        float hs = 1;
        // One scale, the smallest any line needs, is shared by all help lines so they stay the
        // same size.
        foreach (string h in help) hs = Mathf.Min(hs, Fit(h, room - 6));
        for (int i = 0; i < help.Length; i++)
            Gfx.Text(help[i], rx, 56 + i * 11, Gfx.Hex("#c0c0d0"), hs, TextAnchor.UpperLeft);

        if (mode == Mode.Playing)
            Gfx.Text("START: PAUSE", rx, 296, Gfx.Hex("#606070"), Fit("START: PAUSE", room - 6), TextAnchor.UpperLeft);
    }

    /// <summary>
    /// Example: a 120-unit label in a 60-unit margin gives 50/120 ≈ 0.42, raised to the 0.5 floor;
    /// a label up to 50 units wide stays at 1.
    /// </summary>
    static float Fit(string s, float room) // shrink a bezel label so it never leaves the black.
    {
        float w = Gfx.TextWidth(s, 1);
        return w <= room - 10 ? 1f : Mathf.Max(0.5f, (room - 10) / w);
    }

    void DrawStars()
    {
        foreach (var s in stars)
            Gfx.Rect(s.x, s.y, 1, 1, new Color(0.7f, 0.7f, 1f, 0.25f + 0.35f * s.z));
    }

    void DrawLogo(float y)
    {
        Gfx.Text("REVENGE OF", 120, y, Gfx.Hex("#c8a0ff"), 1, TextAnchor.UpperCenter);
        string name = "ARCADE";
        // Centres the scale-3 word, then places letters 18 units apart, each with a dark shadow
        // offset by 1.5.
        float x0 = 120 - Gfx.TextWidth(name, 3) / 2;
        for (int i = 0; i < name.Length; i++)
        {
            // Each letter bobs up to 1.5 units, its phase 0.6 rad behind the letter before it.
            float bob = Mathf.Sin(menuT * 3f + i * 0.6f) * 1.5f;
            Gfx.Text(name[i].ToString(), x0 + i * 18 + 1.5f, y + 12 + bob + 1.5f, new Color(0.2f, 0, 0.3f, 1f), 3, TextAnchor.UpperLeft);
            Gfx.Text(name[i].ToString(), x0 + i * 18, y + 12 + bob, Gfx.Hsv(menuT * 0.08f + i * 0.08f, 0.75f, 1f), 3, TextAnchor.UpperLeft);
        }
        string three = "3000";
        float x1 = 120 - Gfx.TextWidth(three, 2) / 2;
        Gfx.Grad(40, y + 37, 160, 2, Gfx.Hex("#ff40c0"), Gfx.Hex("#40e0ff"));
        Gfx.Text(three, x1 + 1, y + 43, new Color(0.3f, 0, 0.2f, 1f), 2, TextAnchor.UpperLeft);
        Gfx.Text(three, x1, y + 42, Gfx.Hex("#ffe040"), 2, TextAnchor.UpperLeft);
    }

    void DrawMenu()
    {
        DrawStars();
        for (int i = 0; i < 8; i++)
        {
            // Eight scrolling lines spaced an eighth apart; u squared bunches them near y 278 and
            // spreads them toward 320, brighter as u grows.
            float u = Mathf.Repeat(i / 8f + menuT * 0.12f, 1f); // 0->1
            float y = 278 + u * u * 42f;
            Gfx.Rect(0, y, Gfx.W, 1, new Color(1f, 0.25f, 0.8f, 0.08f + 0.25f * u));
        }
        DrawLogo(14);
        for (int i = 0; i < games.Length; i++)
        {
            var g = games[i];
            // Game rows start at y 80 and sit 32 units apart, in the same order as the games
            // array.
            float y = 80 + i * 32;
            bool selected = sel == i;
            Color edge = selected ? Gfx.Hsv(menuT * 0.4f, 0.6f, 1f) : new Color(0.35f, 0.3f, 0.5f, 1f);
            Gfx.Rect(18, y, 204, 28, selected ? new Color(0.15f, 0.08f, 0.25f, 1f) : new Color(0.07f, 0.04f, 0.12f, 1f));
            Gfx.Frame(18, y, 204, 28, 1, edge);
            Gfx.Rect(22, y + 3, 22, 22, Color.black);
            Gfx.Sprite(g.Icon, 33, y + 14, g.IconTint, false,
                selected ? 1.3f + 0.1f * Mathf.Sin(menuT * 6f) : 1.2f, 0, 1f);
            Gfx.Text(g.Title, 50, y + 5, selected ? g.Accent : Gfx.Hex("#c0b8d8"), 1, TextAnchor.UpperLeft);
            Gfx.Text(g.Blurb, 50, y + 16, Gfx.Hex("#807898"), 0.8f, TextAnchor.UpperLeft);
            Gfx.Text("HI " + g.Hi, 216, y + 5, Gfx.Hex("#a0a0b0"), 0.8f, TextAnchor.UpperRight);
        }
        float oy = 80 + games.Length * 32 + 4;
        string[] extra = { "OPTIONS", "QUIT" };
        for (int i = 0; i < 2; i++)
        {
            // OPTIONS and QUIT are sel values games.Length and games.Length + 1.
            bool selected = sel == games.Length + i;
            Gfx.Text((selected ? "> " : "  ") + extra[i] + (selected ? " <" : "  "), 120, oy + i * 12,
                selected ? Gfx.Hex("#ffe040") : Gfx.Hex("#8080a0"), 1, TextAnchor.UpperCenter);
        }
        // Blinks half a second on and half off.
        if ((int)(menuT * 2) % 2 == 0)
            Gfx.Text(Pad.UsingController ? "PRESS A TO PLAY" : "PRESS ENTER OR SPACE TO PLAY", 120, 300, Color.white, 1, TextAnchor.UpperCenter);
        Gfx.Text("CREDIT 99", 234, 311, Gfx.Hex("#6060a0"), 0.8f, TextAnchor.UpperRight);
        Gfx.Text("1P", 6, 311, Gfx.Hex("#6060a0"), 0.8f, TextAnchor.UpperLeft);
        Gfx.Text("V" + Application.version, 120, 311, Gfx.Hex("#6060a0"), 0.8f, TextAnchor.UpperCenter);
    }

    void DrawOptions()
    {
        DrawStars();
        DrawLogo(14);
        Gfx.Text("OPTIONS", 120, 84, Gfx.Hex("#ffe040"), 2, TextAnchor.UpperCenter);
        string[] labels = { "LIVES", "DIFFICULTY", "SOUND", "SCANLINES", "DISPLAY", "BACK" };
        string[] vals =
        {
            Settings.Lives.ToString(), Settings.DifficultyName,
            Settings.Sound ? "ON" : "OFF", Settings.Scanlines ? "ON" : "OFF",
            Screen.fullScreenMode == FullScreenMode.Windowed ? "WINDOW" : "FULL SCREEN", ""
        };
        for (int i = 0; i < labels.Length; i++)
        {
            float y = 120 + i * 22;
            bool selected = optSel == i;
            if (selected) Gfx.Rect(20, y - 5, 200, 17, new Color(0.2f, 0.1f, 0.3f, 1f));
            Gfx.Text(labels[i], 30, y, selected ? Color.white : Gfx.Hex("#9090b0"), 1, TextAnchor.UpperLeft);
            // The BACK row has an empty value and so draws no value text.
            if (vals[i].Length > 0)
                Gfx.Text((selected ? "< " : "") + vals[i] + (selected ? " >" : ""), 210, y,
                    selected ? Gfx.Hex("#ffe040") : Gfx.Hex("#c0c0d0"), 1, TextAnchor.UpperRight);
        }
        Gfx.Text("DIFFICULTY CHANGES THE SPEED", 120, 270, Gfx.Hex("#707090"), 1, TextAnchor.UpperCenter);
        Gfx.Text("OF EVERY ENEMY", 120, 280, Gfx.Hex("#707090"), 1, TextAnchor.UpperCenter);
        Gfx.Text("BACK / ESC TO RETURN", 120, 302, Gfx.Hex("#a0a0c0"), 1, TextAnchor.UpperCenter);
    }

    void DrawPause()
    {
        Gfx.Rect(0, 0, Gfx.W, Gfx.H, new Color(0, 0, 0, 0.6f));
        Gfx.Rect(50, 110, 140, 90, new Color(0.08f, 0.04f, 0.14f, 0.95f));
        Gfx.Frame(50, 110, 140, 90, 1, game.Accent);
        Gfx.Text("PAUSED", 120, 120, Color.white, 2, TextAnchor.UpperCenter);
        string[] opts = { "RESUME", "RESTART", "QUIT TO MENU" };
        for (int i = 0; i < 3; i++)
            Gfx.Text((pauseSel == i ? "> " : "") + opts[i], 120, 146 + i * 14,
                pauseSel == i ? Gfx.Hex("#ffe040") : Gfx.Hex("#a0a0c0"), 1, TextAnchor.UpperCenter);
    }

    void DrawOver()
    {
        Gfx.Rect(40, 140, 160, 40, new Color(0, 0, 0, 0.8f));
        Gfx.Text("GAME OVER", 120, 146, Gfx.Hex("#ff4040"), 2, TextAnchor.UpperCenter);
        if (game.Score >= game.Hi && game.Score > 0)
            Gfx.Text("NEW HIGH SCORE!", 120, 166, Gfx.Hex("#ffe040"), 1, TextAnchor.UpperCenter);
    }

    // ---------------- self-test -------------------

    static void Hold(params int[] buttons)
    {
        // Clears all Pad.N script buttons, then sets the listed ones, so Hold() with no arguments
        // releases everything.
        Array.Clear(Pad.Script, 0, Pad.N);
        foreach (int b in buttons) Pad.Script[b] = true;
    }

    /// <summary>
    /// Escapes backslash, double quote and control characters so the text can sit inside a JSON string.
    /// </summary>
    static string Esc(string s) => Regex.Replace(s.Replace("\\", "\\\\").Replace("\"", "\\\""),
        @"[\x00-\x1f]", m => "\\u" + ((int)m.Value[0]).ToString("x4"));

    /// <summary>
    /// Adds one JSON object per step; FinishSelfTest joins them into the steps array.
    /// </summary>
    void AddResult(string step, bool passed, string detail)
    {
        results.Add("{\"step\": \"" + Esc(step) + "\", \"passed\": " + (passed ? "true" : "false") +
                   ", \"detail\": \"" + Esc(detail) + "\"}");
    }

    IEnumerator SelfTest()
    {
        // Scripted stays on for the whole run and FinishSelfTest turns it off.
        Pad.Scripted = true;
        Hold();
        // Thirty idle steps with every button released.
        for (int i = 0; i < 30; i++) yield return null;
        sel = 0;
        // A is held for one step and then released, so Pad sees a single press; with sel 0 this
        // starts games[0].
        Hold(Pad.A); yield return null; Hold(); // start Circuit Chase
        yield return null;
        var maze = game as MazeGame;
        // Ends the test early if games[0] is not a MazeGame or no game started.
        if (maze == null || mode != Mode.Playing)
        {
            AddResult("move", false, "the menu did not start a game");
            FinishSelfTest(null);
            yield break;
        }
        // Wait for the controllable window, then track how far the bot gets
        // under scripted LEFT, UP and RIGHT holds.
        for (int i = 0; i < 400 && !maze.Controllable; i++) yield return null;
        var p0 = maze.PlayerPos;
        float maxD = 0;
        int score0 = maze.Score;
        Hold(Pad.Left);
        for (int i = 0; i < 70; i++)
        {
            yield return null;
            // maxD is the furthest straight-line distance from the start, not the length of the
            // path walked.
            maxD = Mathf.Max(maxD, Vector2.Distance(p0, maze.PlayerPos));
        }
        Hold(Pad.Up);
        for (int i = 0; i < 40; i++) { yield return null; maxD = Mathf.Max(maxD, Vector2.Distance(p0, maze.PlayerPos)); }
        Hold(Pad.Right);
        for (int i = 0; i < 120; i++)
        {
            yield return null;
            maxD = Mathf.Max(maxD, Vector2.Distance(p0, maze.PlayerPos));
        }
        Hold(); // give up the hold; the next tick marks the buttons RELEASED
        yield return null; yield return null;

        bool hud = Gfx.TextSeen.Contains("SCORE") && Gfx.TextSeen.Contains("HI-SCORE") &&
            Gfx.TextSeen.Contains(maze.Score.ToString());
        // Reports maxD divided by 10 as tiles, so 35 px prints as 3.5 tiles.
        string mazeMove = "Circuit Chase: the bot travelled " + (maxD / 10f).ToString("0.0") +
            " tiles (" + maxD.ToString("0") + " px) under scripted stick input";
        string mazeAct = "Circuit Chase: ate " + maze.DotsEaten + " data bits, score " + score0 +
            " -> " + maze.Score;
        // Needs more than 20 px from the start and at least one dot eaten.
        bool mazeOk = maxD > 20 && maze.DotsEaten > 0;
        string hudDetail = "SCORE, HI-SCORE, the live score (" + maze.Score + "), lives and level are drawn";

        // Pause, move down to QUIT TO MENU and confirm.
        Hold(Pad.Start); yield return null; Hold();
        yield return null;
        Hold(Pad.Down); yield return null; Hold();
        yield return null;
        Hold(Pad.Down); yield return null; Hold();
        yield return null;
        Hold(Pad.A); yield return null; Hold();
        yield return null;
        bool backToMenu = mode == Mode.Menu;

        // Back at the menu, start Star Swarm and fly it under scripted input
        sel = 1;
        Hold(Pad.A); yield return null; Hold();
        yield return null;
        var swarm = game as SwarmGame;
        for (int i = 0; i < 300 && swarm != null && !swarm.Controllable; i++) yield return null;
        float sx0 = swarm != null ? swarm.PlayerPos.x : 0, sMax = 0;
        for (int i = 0; i < 900 && swarm != null && !swarm.GameOver; i++)
        {
            // Sweep left and right across the field, holding A for a few steps in every ten
            // so the fighter keeps firing.
            int dir = (i / 120) % 2 == 0 ? Pad.Left : Pad.Right;
            if (i % 10 < 3) Hold(dir, Pad.A);
            else Hold(dir);
            yield return null;
            sMax = Mathf.Max(sMax, Mathf.Abs(swarm.PlayerPos.x - sx0));
        }
        Hold();
        int shots = swarm != null ? swarm.Actions : 0, hits = swarm != null ? swarm.Hits : 0;
        bool swarmHud = Gfx.TextSeen.Contains("SCORE") && Gfx.TextSeen.Contains("STAGE");
        // Returns to the menu directly, even if the swarm game is still running.
        ToMenu();

        // ... and give each remaining game a fixed spell of scripted play with random
        // directions, short bursts of A and occasional presses of B.
        var other = new List<string>();
        bool othersOk = true;
        // Plays every game from index 2 onward, the same way for each.
        for (int gi = 2; gi < games.Length; gi++)
        {
            sel = gi;
            Hold(Pad.A);
            yield return null;
            Hold();
            yield return null;
            var g = game;
            int errBefore = errors.Count;
            // Waits at most 300 steps for control or game over.
            for (int i = 0; i < 300 && !g.Controllable && !g.GameOver; i++) yield return null;
            var q0 = g.PlayerPos;
            float qMax = 0;
            // Seeded by the game index so each game gets the same input sequence on every run.
            var rnd = new System.Random(gi);
            int[] dirs = { Pad.Left, Pad.Right, Pad.Up, Pad.Down };
            int cur = Pad.Left;
            for (int i = 0; i < 1200 && !g.GameOver; i++)
            {
                // A new random direction every 45 steps, A on the first 2 of every 20 steps, and B
                // on step 30 of every 60.
                if (i % 45 == 0) cur = dirs[rnd.Next(4)];
                bool push = i % 20 < 2;
                bool brake = i % 60 == 30;
                if (push && brake) Hold(cur, Pad.A, Pad.B);
                else if (push) Hold(cur, Pad.A);
                else if (brake) Hold(cur, Pad.B);
                else Hold(cur);
                yield return null;
                // Distance only counts while the game reports it is controllable.
                if (g.Controllable) qMax = Mathf.Max(qMax, Vector2.Distance(q0, g.PlayerPos));
            }
            Hold();
            // A game passes only with no new errors, more than 5 px of movement and at least one
            // action.
            bool ok = errors.Count == errBefore && qMax > 5 && g.Actions > 0;
            othersOk &= ok;
            other.Add(g.Title + ": moved " + qMax.ToString("0") + " px, " + g.Actions +
                      " actions, " + g.Hits + " scoring hits, score " + g.Score +
                      (errors.Count > errBefore ? ", ERROR " + errors[errors.Count - 1] : ""));
            ToMenu();
            yield return null;
        }

        AddResult("move", mazeOk && sMax > 20,
            mazeMove + "; Star Swarm: fighter slid " + sMax.ToString("0") + " px");
        // maze is non-null here because the early exit above ends the test when it is null.
        AddResult("act", maze.DotsEaten > 0 && shots > 0,
            mazeAct + "; Star Swarm: fired " + shots + " shots, " + hits + " hits");
        AddResult("hud", hud && swarmHud, hudDetail + "; Star Swarm shows SCORE and STAGE");
        AddResult("menu", backToMenu, backToMenu ? "pause menu returned to the cabinet menu" : "pause menu did not return to the menu");
        AddResult("other-games", othersOk, string.Join("; ", other));
        // Passes only if no exception was recorded anywhere during the run, including draw errors.
        AddResult("no-errors", errors.Count == 0, errors.Count == 0 ? "no exceptions while playing" : string.Join(" | ", errors));
        FinishSelfTest(null);
    }

    void FinishSelfTest(string extra)
    {
        Pad.Scripted = false;
        var sb = new StringBuilder();
        // Wraps the result objects in a version-1 envelope with a steps array.
        sb.Append("{\"version\": 1, \"steps\": [");
        sb.Append(string.Join(", ", results));
        sb.Append("]}");
        try
        {
            string full = Path.GetFullPath(testPath);
            string dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(full, sb.ToString());
        }
        catch (Exception e) { Debug.LogException(e); }
        // Quits after the attempt to write, whether it succeeded or not.
        Application.Quit();
    }
}

/// <summary>Procedural pixel-art sprite: rows of characters, one colour per run.</summary>
public sealed class Spr
{
    /// <summary>
    /// W is the longest row's length and H the number of rows.
    /// </summary>
    public readonly int W, H;
    public readonly List<Run> Runs = new List<Run>();

    /// <summary>
    /// One run: row y, start column x, length len and the character c that picks its colour.
    /// </summary>
    public struct Run { public int y, x, len; public char c; }

    public Spr(params string[] rows)
    {
        H = rows.Length;
        foreach (var r in rows) W = Mathf.Max(W, r.Length);
        for (int y = 0; y < H; y++)
        {
            string row = rows[y];
            int x = 0;
            while (x < row.Length)
            {
                char ch = row[x];
                // Dots and spaces are transparent and produce no run.
                if (ch == '.' || ch == ' ') { x++; continue; }
                int x0 = x;
                while (x < row.Length && row[x] == ch) x++;
                Runs.Add(new Run { y = y, x = x0, len = x - x0, c = ch });
            }
        }
    }
}
