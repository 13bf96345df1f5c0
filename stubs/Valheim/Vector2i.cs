// Stand-in for Valheim's Vector2i and Vector2s (the game's assembly, not available here), written for
// this project: integer grid positions (inventory slots) and short zone coordinates.
using System;

/// <summary>A whole-number grid position, such as an inventory slot.</summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;

    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);

    public override int GetHashCode() => x * 73856093 ^ y * 19349663;

    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>A zone (64 m square) of the world, by its column and row.</summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;

    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);

    public override int GetHashCode() => x * 73856093 ^ y * 19349663;

    public override string ToString() => "(" + x + ", " + y + ")";
}
