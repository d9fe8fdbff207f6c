using UnityEngine;
using System.Runtime.InteropServices;

/// Arcade control state (Up/Down/Left/Right/A/B/Start/Back/Fn — see <see cref="Pad"/>).
/// Current-frame only: Pressed() is a single-tick edge, never a
/// latched "went down since last poll" — so nothing can stay armed
/// across a freeze or another game taking the buttons.
///
///   Keyboard:    arrows / WASD / keypad 8-2-4-6 = directions,
///                Space / Z / Ctrl = A, X / C / LeftShift / LeftAlt = B,
///                Enter / P = Start, Esc / Backspace = Back, F11 = Fn
///   XInput:      D-pad, A / RB / RT = A, B / X / LB / LT = B,
///                Start, Back, left stick
///   Legacy Unity joystick buttons and JoyX/JoyY/JoyHatX/JoyHatY axes
///   are read as well when available.
public static class Pad
{
    public const int Up = 0, Down = 1, Left = 2, Right = 3;
    public const int A = 4, B = 5, Start = 6, Back = 7, Fn = 8;
    public const int N = 9;

    /// <summary>
    /// prev holds the previous poll's cur, so Pressed() is true for exactly one poll after a button
    /// goes down.
    /// </summary>
    static readonly bool[] cur = new bool[N], prev = new bool[N];
    public static readonly bool[] Script = new bool[N];
    public static bool Scripted;
    static bool legacyOk = true;
    static bool joyAxesOk = true;
    static readonly bool[] xOn = new bool[4];

    /// A, B or Start went down on this poll.
    public static bool AnyPressed => Pressed(A) || Pressed(B) || Pressed(Start);

    // ---- XInput (direct P/Invoke). Tries whichever flavour is on the
    // system in order; returns 1167 = ERROR_DEVICE_NOT_CONNECTED, 0 = success.

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    static extern uint XGet14(uint i, out XState s);
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    static extern uint XGet91(uint i, out XState s);
    [StructLayout(LayoutKind.Sequential)]
    struct XGamepad { public ushort buttons; public byte lt, rt;
        public short lx, ly, rx, ry; }
    [StructLayout(LayoutKind.Sequential)]
    struct XState { public uint packet; public XGamepad pad; }

    static int xlib;   // 0=unknown, 1=XInput1_4, 2=XInput9_1_0, -1=none
    static uint XGet(uint i, out XState s) {
        s = default;
        // Both unknown and known-working start with 1_4. The first exception moves to 9_1_0 for
        // good, and a second moves to none, after which every call reports not connected.
        if (xlib >= 0 && xlib <= 1)
            try { uint r = XGet14(i, out s); xlib = 1; return r; }
            catch (System.Exception) { xlib = 2; }
        if (xlib == 2)
            try { return XGet91(i, out s); }
            catch (System.Exception) { xlib = -1; }
        return 1167;  // ERROR_DEVICE_NOT_CONNECTED
    }
    static float xRetry;   // seconds until we re-check absent players

    // ---- raw keyboard. Input.GetKey throws InvalidOperationException when
    // the legacy input manager is unavailable. On Windows GetAsyncKeyState
    // works regardless; elsewhere we have nothing better.
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    static extern short GetAsyncKeyState(int vk);

    static bool Key(KeyCode k, int vk) {
        // Once GetKey throws, legacyOk stays false, so every later key read goes to the Windows
        // fallback and the legacy joystick block is skipped.
        if (legacyOk) try { return Input.GetKey(k); }
            catch (System.InvalidOperationException) { legacyOk = false; }
        if (Application.platform != RuntimePlatform.WindowsPlayer
         && Application.platform != RuntimePlatform.WindowsEditor) return false;
        // The high bit is set while the key is down.
        try { return (GetAsyncKeyState(vk) & 0x8000) != 0; }
        catch (System.Exception) { return false; }
    }

    public static bool Held(int b) => cur[b];
    public static bool Pressed(int b) => cur[b] && !prev[b];

    /// -1/0/+1 on an axis, directions only.
    public static int DX => (Held(Right) ? 1 : 0) - (Held(Left) ? 1 : 0);
    public static int DY => (Held(Down) ? 1 : 0) - (Held(Up) ? 1 : 0);

    public static Vector2 Stick;     /// this frame's normalised directional input
    public static bool UsingController = false;
    public static int ControllersConnected = 0;

    public static void Poll(float dt) {
        // The copy must come before the clear, because prev needs last frame's state for edge
        // detection.
        System.Array.Copy(cur, prev, N);
        System.Array.Clear(cur, 0, N);
        Stick = Vector2.zero;

        if (Scripted) {   // scripted mode: Script[] drives, no real input
            for (int i = 0; i < N; i++) cur[i] = Script[i];
            Stick = new Vector2(DX, DY);   // float, like the controller path — never int
            if (Stick.sqrMagnitude > 1f) Stick.Normalize();
            return;
        }
        // While unfocused there is no keyboard or legacy joystick input, and XInput pads are only
        // counted.
        bool foc = Application.isFocused;
        bool any = false;

        // keyboard
        if (foc) {
          if (Key(KeyCode.UpArrow, 38) || Key(KeyCode.W, 87) || Key(KeyCode.Keypad8, 104)) cur[Up] = true;
          if (Key(KeyCode.DownArrow, 40) || Key(KeyCode.S, 83) || Key(KeyCode.Keypad2, 98)) cur[Down] = true;
          if (Key(KeyCode.LeftArrow, 37) || Key(KeyCode.A, 65) || Key(KeyCode.Keypad4, 100)) cur[Left] = true;
          if (Key(KeyCode.RightArrow, 39) || Key(KeyCode.D, 68) || Key(KeyCode.Keypad6, 102)) cur[Right] = true;
          if (Key(KeyCode.Space, 32) || Key(KeyCode.Z, 90) || Key(KeyCode.LeftControl, 162) || Key(KeyCode.RightControl, 163)) cur[A] = true;
          if (Key(KeyCode.X, 88) || Key(KeyCode.LeftAlt, 164) || Key(KeyCode.LeftShift, 160) || Key(KeyCode.C, 67)) cur[B] = true;
          if (Key(KeyCode.Return, 13) || Key(KeyCode.KeypadEnter, 13) || Key(KeyCode.P, 80)) cur[Start] = true;
          if (Key(KeyCode.Escape, 27) || Key(KeyCode.Backspace, 8)) cur[Back] = true;
          if (Key(KeyCode.F11, 122)) cur[Fn] = true;
          // any reflects keyboard activity only and drives the keyboard/controller switch at the
          // end.
          for (int i = 0; i < N; i++) if (cur[i]) any = true;
        }

        // XInput (explicit XBox360 mapping), up to four pads.
        bool xin = false;
        xRetry -= dt;
        // The timer resets to 2 s when it runs out, so retry is true on about one poll in every 2
        // seconds.
        bool retry = xRetry <= 0; if (retry) xRetry = 2.0f;
        int cLive = 0;
        for (uint i = 0; i < 4; i++) {
            // Absent players are re-checked every 2 s so hotplugging
            // mid-session is picked up without polling at 60 Hz.
            if (!xOn[i] && !retry) continue;
            var rc = XGet(i, out var s);
            // A failing pad is marked absent and skipped until the next retry poll.
            if (rc != 0) { xOn[i] = false; continue; }   // not connected

            xOn[i] = true; cLive++;
            // Unfocused: count the pad but read nothing from it.
            if (!foc) continue;
            uint b = s.pad.buttons;
            bool xAny = false;
            void Btn(int idx, bool ok) { if (ok) { cur[idx] = true; xAny = true; } }

            // D-pad (XBox360 XINPUT_GAMEPAD_DPAD_* bits)
            Btn(Up, (b & 0x0001) != 0);
            Btn(Down, (b & 0x0002) != 0);
            Btn(Left, (b & 0x0004) != 0);
            Btn(Right, (b & 0x0008) != 0);
            // Start/Back
            Btn(Start, (b & 0x0010) != 0);
            Btn(Back, (b & 0x0020) != 0);
            // XBox A / RB / RT → our A; XBox B / X / LB / LT → our B
            Btn(A, (b & 0x1000) != 0 || (b & 0x0200) != 0 || s.pad.rt > 100);
            Btn(B, (b & 0x2000) != 0 || (b & 0x4000) != 0 || (b & 0x0100) != 0 || s.pad.lt > 100);

            // Left analog stick with a 30% deadzone.
            float sx = s.pad.lx / 32767f;
            // XInput's stick y is positive upward, so it is negated to match the grid's downward
            // y.
            float sy = -s.pad.ly / 32767f;
            if (Mathf.Abs(sx) > 0.3f || Mathf.Abs(sy) > 0.3f) {
                // All pads and the legacy axes add into one vector, which is clamped below.
                Stick += new Vector2(sx, sy);
                xAny = true;
            }
            if (xAny) xin = true;
        }
        ControllersConnected = cLive;

        // legacy Unity joystick API
        if (foc && legacyOk) try {
            bool js = false;
            // generic pads map Start=7, Back=6 — accept both slots.
            if (Input.GetKey(KeyCode.JoystickButton0) || Input.GetKey(KeyCode.JoystickButton2)) { cur[A] = true; js = true; }
            if (Input.GetKey(KeyCode.JoystickButton1) || Input.GetKey(KeyCode.JoystickButton3)) { cur[B] = true; js = true; }
            if (Input.GetKey(KeyCode.JoystickButton7) || Input.GetKey(KeyCode.JoystickButton9)) { cur[Start] = true; js = true; }
            if (Input.GetKey(KeyCode.JoystickButton6) || Input.GetKey(KeyCode.JoystickButton8)) { cur[Back] = true; js = true; }
            if (joyAxesOk) try {
                float ax = Input.GetAxisRaw("JoyX"), ay = Input.GetAxisRaw("JoyY"),
                      hx = Input.GetAxisRaw("JoyHatX"), hy = Input.GetAxisRaw("JoyHatY");
                if (Mathf.Abs(ax) > 0.3f || Mathf.Abs(ay) > 0.3f) { Stick += new Vector2(ax, ay); js = true; }
                if (hx > 0.5f) { cur[Right] = true; js = true; }
                if (hx < -0.5f) { cur[Left] = true; js = true; }
                if (hy > 0.5f) { cur[Up] = true; js = true; }
                if (hy < -0.5f) { cur[Down] = true; js = true; }
            } catch (System.ArgumentException) { joyAxesOk = false; }   // axis not in InputManager
            if (js) xin = true;
        } catch (System.InvalidOperationException) { legacyOk = false; }

        // Unified axis rule: the combined stick vector snaps to the nearest
        // of 8 directions, whatever it came from.
        if (Stick.sqrMagnitude > 1f) Stick.Normalize();
        // 0.09 is a magnitude of 0.3, the same deadzone the per-source checks use.
        if (Stick.sqrMagnitude > 0.09f) {
            // For example, Stick (0.7, 0.7) gives 45°, which is octant 1, and sets both Right and
            // Down.
            int oct = Mathf.RoundToInt(Mathf.Atan2(Stick.y, Stick.x) * Mathf.Rad2Deg / 45f);
            // Atan2 ranges from -180 to 180, so the octant can be negative; this folds -1 to 7 and
            // -4 to 4.
            oct = ((oct % 8) + 8) % 8;       // 0=R,1=DR,2=D,3=DL,4=L,5=UL,6=U,7=UR
            if (oct == 7 || oct == 0 || oct == 1) cur[Right] = true;
            if (oct == 3 || oct == 4 || oct == 5) cur[Left] = true;
            if (oct == 1 || oct == 2 || oct == 3) cur[Down] = true;
            if (oct == 5 || oct == 6 || oct == 7) cur[Up] = true;
        } else {
            // Without stick input, Stick mirrors the digital directions. A diagonal (1,1) becomes
            // about (0.71, 0.71).
            Stick = new Vector2(DX, DY);
            if (Stick.sqrMagnitude > 1f) Stick.Normalize();
        }
        // The mode changes only when some source is active, so an idle frame keeps the last mode.
        if (xin) UsingController = true;
        else if (any) UsingController = false;
    }
}
