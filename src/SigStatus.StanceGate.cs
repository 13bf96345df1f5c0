using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Keeps track of a held stance for one owner, and says why it stopped holding: the player is
    /// gone, another character owns it, death, the status went away, or the time ran out. A new
    /// stance is given a short grace before a missing status counts against it.
    /// </summary>
    internal sealed class StanceGate
    {
        /// <summary>A new seat is only trusted once it has been seen held.</summary>
        internal const float Grace = 1.5f;
        internal const string WhyNone = "";
        internal const string WhyGone = "player gone";
        internal const string WhyOther = "another character";
        internal const string WhyDead = "death";
        internal const string WhyStatus = "status effect gone";
        internal const string WhyTime = "time ran out";

        internal bool Held { get; private set; }
        internal bool NoCast { get; private set; }
        private int _owner;
        private bool _seen;
        private float _enteredAt;

        internal void Enter(int owner, bool noCast, float now)
        {
            Held = true;
            NoCast = noCast;
            _owner = owner;
            _seen = false;
            _enteredAt = now;
        }

        internal void Clear()
        {
            Held = false;
            NoCast = false;
            _owner = 0;
            // _enteredAt is left as it was; Enter sets it anew.
            _seen = false;
        }

        /// <summary>The reason this spirit stopped holding, or WhyNone if it is still being held.</summary>
        internal string Stale(bool player, int owner, bool dead, bool statusShown, float now, float until)
        {
            // The reasons are checked in this order, so death is reported before a missing status
            // or the time.
            if (!Held) return WhyNone;
            if (!player) return WhyGone;
            if (owner != _owner) return WhyOther;
            if (dead) return WhyDead;
            // A missing status is forgiven only before it has first been seen and within the
            // grace: entered at 10, still missing at 11 holds, at 11.6 it is gone. A clock before
            // entry also counts as gone.
            if (statusShown) _seen = true;
            else if (_seen || now - _enteredAt > Grace || now < _enteredAt) return WhyStatus;
            if (now > until) return WhyTime;
            return WhyNone;
        }

        /// <summary>True while a cast should be refused rather than carried out.</summary>
        internal bool Blocks(int owner, bool statusShown)
        {
            // Refuses only while the status is actually shown for the same owner.
            return Held && NoCast && owner == _owner && statusShown;
        }
    }
}
