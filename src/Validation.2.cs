using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MidgardPlus.Lodge
{
    // The server's reading of what a client is allowed to hold and use, per character.

    // One character's record. World agnostic: affinity, rank and level describe the character.
    [Serializable]
    public sealed class LedgerRecord
    {
        public long player;
        public string name = "";
        public int rank;
        public int aff;
        public int changes;
        public long changedAt;
        public long swornAt;
        public int level = -1;       // the settled Megin level, -1 until one has been accepted
        public long levelAt;         // when that level had been reached, for the distance it can climb by
        public int peak;
        public List<string> trials = new List<string>();
        public long seenAt;
        public int paidSlots;        // bit per slot already paid for with the current affinity
        public int fees;             // spent in fees since then, for the halving on the next one
        public int lastLost;         // the levels the last change lost
        public int lastCoin;         // the coin the last change drew out of the character
        public int lastRefund;      // and the part returned into the bag
        public int lastLevel;        // the level the account dropped to, when a loss was dealt
        public int v = 2;
        public int master = -1;
        public List<string> powers = new List<string>();
        public List<string> mastery = new List<string>();
        public string path = "";
        public List<string> perks = new List<string>();
        public List<string> stats = new List<string>();
        public int pathChanges;
        public long pathAt;
        public int burned;
        public List<string> arts = new List<string>();
        public List<string> artTrials = new List<string>();
        public List<string> artBurned = new List<string>();
        public List<string> artSpent = new List<string>();
        public List<string> eaten = new List<string>();
        public List<string> techMastery = new List<string>();
    }

    // The rules this server plays by.
    public sealed class ServerRules
    {
        public bool On = true;
        public bool ServerRecord;
        public bool Paths;
        public int Slots = 4;
        public float Growth = 1f;
        public int PathCoin = 300;
        public double PathWait = 259200d;
        public int PathBurn = 3;
    }

    // When each slot's card was last used here, and the last accepted use for the follow-through, for the server's echo.
    public sealed class UseLog
    {
        /// <summary>
        /// Start times far in the past, so a slot's first use is never inside its cooldown.
        /// </summary>
        public readonly double[] At = new double[Validation.SlotCount] { -100000, -100000, -100000, -100000 };
        public readonly bool[] Counted = new bool[Validation.SlotCount];
        public int Last = -1;
        public double LastAt = -100000;
        public double ComboAt = -100000;
    }

    // The server's decision about one client hello, with what it corrected and what it refused said out loud.
    public sealed class HelloVerdict
    {
        public LodgeState State = new LodgeState();
        public PowerSet Powers = new PowerSet();
        public LedgerRecord Record;
        public int Level;                 // the reading the account keeps
        public bool Pending;              // the client does not yet carry the server's corrections
        public List<string> Notes = new List<string>();
        public List<string> Refused = new List<string>();
    }
}
