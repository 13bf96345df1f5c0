using System;
using System.Collections.Generic;

namespace MidgardPlus.Lodge;

[Serializable]
public sealed class PowerSet
{
    /// <summary>
    /// Version of this saved shape.
    /// </summary>
    public int v = 1;
    public List<PowerDef> slots = new List<PowerDef>();
}

[Serializable]
public sealed class PowerDef
{
    public int slot;
    public string name = "";
    public int cost;
    public string trigger = "key";
    public string shape = "";
    public string element = "megin";
    public string arg = "";
    public List<PartRank> mods = new List<PartRank>();
    public List<string> oaths = new List<string>();
    // "" for a plain power, or the oath tier an art is sworn under, such as "daudaeidr".
    public string tier = "";
}

[Serializable]
public sealed class PartRank
{
    public string id = "";
    /// <summary>
    /// A part starts at rank 1.
    /// </summary>
    public int rank = 1;
}
