// Engine stand-in (not the Unity engine): the keyboard, read from a key feed on standard input,
// and the preferences file.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum KeyCode
    {
        Backspace, Return, Escape, Space, A, C, D, P, S, W, X, Z,
        Keypad2, Keypad4, Keypad6, Keypad8, KeypadEnter,
        UpArrow, DownArrow, RightArrow, LeftArrow, F11,
        RightControl, LeftControl, LeftShift, LeftAlt,
        JoystickButton0, JoystickButton1, JoystickButton2, JoystickButton3,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    }

    /// <summary>
    /// When standard input is redirected, each line is one frame's held keys: KeyCode names
    /// separated by spaces. After the input ends, and with a terminal, no key is held.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        internal static void NextFrame()
        {
            held.Clear();
            if (!Console.IsInputRedirected) return;
            string line = Console.In.ReadLine();
            if (line == null) return;
            foreach (string name in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (Enum.TryParse(name, out KeyCode k)) held.Add(k);
                else Console.Error.WriteLine("key feed: no key " + name);
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);

        /// <summary>No stick is attached.</summary>
        public static float GetAxisRaw(string axisName) => 0f;
    }

    /// <summary>
    /// key=value lines in arcade/prefs.txt under the user's application-data folder, read on
    /// first use and written by Save.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, int> values;

        static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "arcade", "prefs.txt");

        static Dictionary<string, int> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, int>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0 && int.TryParse(line.Substring(eq + 1), out int v)) values[line.Substring(0, eq)] = v;
                    }
                return values;
            }
        }

        public static int GetInt(string key, int defaultValue = 0)
            => Values.TryGetValue(key, out int v) ? v : defaultValue;

        public static void SetInt(string key, int value) { Values[key] = value; }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var lines = new List<string>();
            foreach (var kv in Values) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(FilePath, lines);
        }
    }
}
