// Stand-in for Valheim's ZDOID (the game's assembly, not available here), written for this project:
// the id of a networked object, made of the creating session's id and a running number.
using System;

/// <summary>The id of one ZDO: who made it and its number in that session.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 397);

    public override string ToString() => UserID + ":" + ID;

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}
