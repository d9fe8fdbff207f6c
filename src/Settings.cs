using UnityEngine;

/// Shared between games and persisted. Lives: 3 or 5. Difficulty scales
/// enemy speed. One file, so there's a single high score per game across
/// everything you play.
public static class Settings
{
    public static bool NoSave;   /// when set, nothing touches disk (toggles are session-only)
    public static int Lives = 3;
    public static int Difficulty = 1;   // 0=Easy 1=Normal 2=Hard
    public static bool Sound = true;
    public static bool Scanlines = true;

    public static void Load() {
        Lives = PlayerPrefs.GetInt("lives", 3);
        // Any stored value other than 3 or 5 falls back to 3.
        if (Lives != 3 && Lives != 5) Lives = 3;
        // An out-of-range difficulty is clamped into 0..2 rather than reset to Normal.
        Difficulty = Mathf.Clamp(PlayerPrefs.GetInt("diff", 1), 0, 2);
        // Only a stored 1 counts as on, and any other value turns the toggle off.
        Sound = PlayerPrefs.GetInt("sound", 1) == 1;
        Scanlines = PlayerPrefs.GetInt("scan", 1) == 1;
    }

    public static void Save() {
        if (NoSave) return;
        PlayerPrefs.SetInt("lives", Lives);
        PlayerPrefs.SetInt("diff", Difficulty);
        PlayerPrefs.SetInt("sound", Sound ? 1 : 0);
        PlayerPrefs.SetInt("scan", Scanlines ? 1 : 0);
        PlayerPrefs.Save();
    }

    public static float SpeedMul => Difficulty == 0 ? 0.85f : Difficulty == 2 ? 1.15f : 1f;
    public static string DifficultyName => Difficulty == 0 ? "EASY" : Difficulty == 2 ? "HARD" : "NORMAL";

    /// <summary>
    /// The "hi_" prefix keeps score keys apart from the settings keys.
    /// </summary>
    public static int GetHi(string key, int def) => PlayerPrefs.GetInt("hi_" + key, def);
    public static void SetHi(string key, int v) {
        // With NoSave set, new highs are dropped, but GetHi still returns scores that were already
        // stored.
        if (NoSave) return;
        PlayerPrefs.SetInt("hi_" + key, v);
        PlayerPrefs.Save();
    }
}
