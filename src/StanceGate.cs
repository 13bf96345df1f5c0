namespace MidgardPlus.Lodge
{
    /// <summary>Tracks a held stance: who holds it, whether it forbids casting, and why it should end. A status that has not shown up within the grace period, or that was seen and is gone again, ends the stance.</summary>
    internal sealed class StanceGate
    {
        /// <summary>Seconds after entering before a missing status ends the stance.</summary>
        internal const float Grace = 1.5f;

        /// <summary>No reason: the stance is not held, or still stands.</summary>
        internal const string WhyNone = "";
        /// <summary>The player is gone.</summary>
        internal const string WhyGone = "player gone";
        /// <summary>Another character in it.</summary>
        internal const string WhyOther = "another character";
        /// <summary>And a death, which is told of separately.</summary>
        internal const string WhyDead = "death";
        /// <summary>The status effect is no longer shown.</summary>
        internal const string WhyStatus = "status effect gone";
        /// <summary>The clock ran out.</summary>
        internal const string WhyTime = "time ran out";

        private int _owner;
        private bool _seen;
        /// <summary>
        /// Taken from the caller's clock, so Stale must be given times from the same clock.
        /// </summary>
        private float _enteredAt;

        internal bool Held { get; private set; }
        internal bool NoCast { get; private set; }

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
            _seen = false;
        }

        /// <summary>Why a held stance should end now, or <see cref="WhyNone"/> while it still stands.</summary>
        internal string Stale(bool player, int owner, bool dead, bool statusShown, float now, float until)
        {
            if (!Held)
            {
                return WhyNone;
            }
            if (!player)
            {
                return WhyGone;
            }
            if (owner != _owner)
            {
                return WhyOther;
            }
            if (dead)
            {
                return WhyDead;
            }
            // Once the status has been seen, its loss ends the stance at once, with no grace.
            if (statusShown)
            {
                _seen = true;
            }
            else if (_seen || now - _enteredAt > Grace || now < _enteredAt)
            {
                return WhyStatus;
            }
            // The clock is checked last, so a lost status is reported ahead of an expiry on the
            // same call.
            if (now > until)
            {
                return WhyTime;
            }
            return WhyNone;
        }

        /// <summary>Whether this body's prohibition is what the player cannot do now: theirs, still shown and still in force.</summary>
        internal bool Blocks(int owner, bool statusShown)
        {
            // Blocks only while the status still shows, so a stance Stale has yet to clear stops
            // blocking once its status goes.
            return Held && NoCast && owner == _owner && statusShown;
        }
    }
}
