/*
 * Holds one character's lodge progress as public fields and string lists. It is marked
 * Serializable so it can be written and read as a whole. It has no methods, so every rule on these
 * values lives in the code that reads and writes them.
 */
using System;
using System.Collections.Generic;

namespace MidgardPlus.Lodge;

[Serializable]
public sealed class LodgeState
{
    public int v = 1;
    public int rank;
    public int aff;
    public int changes;
    public long changedAt;
    public long swornAt;
    public float megin;
    /// <summary>
    /// Starts at -1 rather than 0, so a fresh state never looks as if it holds index 0.
    /// </summary>
    public int master = -1;
    public List<string> trials = new List<string>();
    public List<string> dayUsed = new List<string>();
    public List<string> mastery = new List<string>();
    // Empty while no path is chosen.
    public string path = "";
    public List<string> perks = new List<string>();
    public List<string> stats = new List<string>();
    public int paidSlots;
    public int pathChanges;
    public long pathAt;
    public int burned;
    // The Mimir's-wheel reading between two affinities, 0 while there is none.
    public int between;
    public List<string> arts = new List<string>();
    public List<string> artTrials = new List<string>();
    public List<string> artBurned = new List<string>();
    public List<string> artSpent = new List<string>();
    public List<string> eaten = new List<string>();
    public List<string> techMastery = new List<string>();
}
