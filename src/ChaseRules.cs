/*
 * Static tables map a level number to chase speeds, mode timing sequences, fright duration, dot
 * thresholds, house release counts and bonus points. Most lookups clamp level minus one into the
 * table's range, so levels below 1 read the first entry and levels past the end reuse the last.
 * SpeedsFor, ModesFor, HouseDots and IdleRelease choose by level cutoffs instead of by index.
 */
using UnityEngine;

/// <summary>
/// Tuning tables for the ghost-chase maze, looked up by level.
/// </summary>
public static class ChaseRules
{
    public const float FullSpeedTilesPerSec = 9.375f;
    public const int DotPts = 10, PowerPts = 50, FirstBugPts = 200;
    public const int BonusAt1 = 70, BonusAt2 = 170;
    public const int WanderRadiusSq = 8 * 8;

    public struct Speeds { public float player, playerFright, bug, bugFright, tunnel, angry1, angry2; }

    static readonly Speeds Group1 = new Speeds { player = .80f, playerFright = .90f, bug = .75f, bugFright = .50f, tunnel = .40f, angry1 = .80f, angry2 = .85f };
    static readonly Speeds Group2 = new Speeds { player = .90f, playerFright = .95f, bug = .85f, bugFright = .55f, tunnel = .45f, angry1 = .90f, angry2 = .95f };
    static readonly Speeds Group3 = new Speeds { player = 1f, playerFright = 1f, bug = .95f, bugFright = .60f, tunnel = .50f, angry1 = 1f, angry2 = 1.05f };
    static readonly Speeds Group4 = new Speeds { player = .90f, playerFright = .90f, bug = .95f, bugFright = .45f, tunnel = .50f, angry1 = 1f, angry2 = 1.05f };
    static readonly float[] Modes1 = { 7, 20, 7, 20, 5, 20, 5 };
    static readonly float[] Modes2 = { 7, 20, 7, 20, 5, 1033.23f, 1f / 60 };
    static readonly float[] Modes3 = { 5, 20, 5, 20, 5, 1037.23f, 1f / 60 };
    static readonly float[] Fright = { 6, 5, 4, 3, 2, 5, 2, 2, 1, 5, 2, 1, 1, 3, 1, 1, 0, 1, 0, 0, 0 };
    /// <summary>
    /// Maps level minus one to a shared index into Angry1 and Angry2, so both thresholds step
    /// together; level 5 reads AngryIdx[4] = 2, giving 40 and 20.
    /// </summary>
    static readonly int[] AngryIdx = { 0, 1, 2, 2, 2, 3, 3, 3, 4, 4, 4, 5, 5, 5, 6, 6, 6, 6, 7, 7, 7 };
    static readonly int[] Angry1 = { 20, 30, 40, 50, 60, 80, 100, 120 };
    static readonly int[] Angry2 = { 10, 15, 20, 25, 30, 40, 50, 60 };
    static readonly int[] Bonus = { 100, 300, 500, 500, 700, 700, 1000, 1000, 2000, 2000, 3000, 3000, 5000 };

    /// <summary>
    /// Level 1 or below uses Group1, 2 to 4 Group2, 5 to 20 Group3, and 21 or above Group4.
    /// </summary>
    public static Speeds SpeedsFor(int level) => level <= 1 ? Group1 : (level <= 4 ? Group2 : (level <= 20 ? Group3 : Group4));
    public static float[] ModesFor(int level) => level <= 1 ? Modes1 : (level <= 4 ? Modes2 : Modes3);
    /// <summary>
    /// Level 17 reads Fright[16] = 0, and level 30 clamps to index 20, also 0.
    /// </summary>
    public static float FrightFor(int level) => Fright[Mathf.Clamp(level - 1, 0, Fright.Length - 1)];
    public static int AngryDots1(int level) => Angry1[AngryIdx[Mathf.Clamp(level - 1, 0, AngryIdx.Length - 1)]];
    public static int AngryDots2(int level) => Angry2[AngryIdx[Mathf.Clamp(level - 1, 0, AngryIdx.Length - 1)]];
    public static int HouseDots(int level, int bugId)
    {
        // On level 1 or below, bugId 1 needs 0, bugId 2 needs 30, and any other id 60; on level 2
        // only bugId 3 needs 50.
        if (level <= 1) return bugId == 2 ? 30 : (bugId == 1 ? 0 : 60);
        if (level == 2) return bugId == 3 ? 50 : 0;
        return 0;
    }
    public static float IdleRelease(int level) => level <= 4 ? 4f : 3f;
    /// <summary>
    /// Level 13 or above returns 5000, and level 0 or below returns 100.
    /// </summary>
    public static int BonusFor(int level) => Bonus[Mathf.Clamp(level - 1, 0, Bonus.Length - 1)];
}
