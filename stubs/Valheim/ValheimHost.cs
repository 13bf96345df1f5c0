// Stand-in only (no counterpart in Valheim), written for this project: what the game does when a hosted
// game starts and ends, for the example and the tests. It opens a world (network as server, scene, zones,
// weather, the game's managers and HUD), raises Jotunn's vanilla events, lists the game's and the custom locations and
// spawns the local player with its saved character; other players join beside the local one as peers of this process.
using System.Collections.Generic;
using UnityEngine;
using Kind = ItemDrop.ItemData.ItemType;
using Skill = Skills.SkillType;

/// <summary>Opens and closes a hosted world, lets players join and creatures appear.</summary>
public static class ValheimHost
{
    // The game's own creatures: prefab name, shown name, its English word, health, faction, boss.
    private static readonly (string name, string shown, string english, float health, Character.Faction faction, bool boss)[] Creatures =
    {
        ("Boar", "$enemy_boar", "Boar", 10f, Character.Faction.AnimalsVeg, false),
        ("Deer", "$enemy_deer", "Deer", 10f, Character.Faction.AnimalsVeg, false),
        ("Neck", "$enemy_neck", "Neck", 5f, Character.Faction.AnimalsVeg, false),
        ("Crow", "$animal_crow", "Crow", 1f, Character.Faction.AnimalsVeg, false),
        ("Greyling", "$enemy_greyling", "Greyling", 20f, Character.Faction.ForestMonsters, false),
        ("Greydwarf", "$enemy_greydwarf", "Greydwarf", 40f, Character.Faction.ForestMonsters, false),
        ("Greydwarf_Elite", "$enemy_greydwarfbrute", "Greydwarf brute", 150f, Character.Faction.ForestMonsters, false),
        ("Greydwarf_Shaman", "$enemy_greydwarfshaman", "Greydwarf shaman", 60f, Character.Faction.ForestMonsters, false),
        ("Troll", "$enemy_troll", "Troll", 600f, Character.Faction.ForestMonsters, false),
        ("Skeleton", "$enemy_skeleton", "Skeleton", 40f, Character.Faction.Undead, false),
        ("Skeleton_Friendly", "$enemy_skeleton", "Skeleton", 40f, Character.Faction.PlayerSpawned, false),
        ("Draugr", "$enemy_draugr", "Draugr", 100f, Character.Faction.Undead, false),
        ("Draugr_Elite", "$enemy_draugrelite", "Draugr elite", 210f, Character.Faction.Undead, false),
        ("Blob", "$enemy_blob", "Blob", 50f, Character.Faction.Undead, false),
        ("Leech", "$enemy_leech", "Leech", 60f, Character.Faction.Undead, false),
        ("Wraith", "$enemy_wraith", "Wraith", 100f, Character.Faction.Undead, false),
        ("Surtling", "$enemy_surtling", "Surtling", 20f, Character.Faction.Demon, false),
        ("Wolf", "$enemy_wolf", "Wolf", 80f, Character.Faction.MountainMonsters, false),
        ("Hatchling", "$enemy_thehive", "Drake", 100f, Character.Faction.MountainMonsters, false),
        ("StoneGolem", "$enemy_stonegolem", "Stone golem", 1000f, Character.Faction.MountainMonsters, false),
        ("Bjorn", "$enemy_bjorn", "Bear", 300f, Character.Faction.ForestMonsters, false),
        ("Eikthyr", "$enemy_eikthyr", "Eikthyr", 500f, Character.Faction.Boss, true),
        ("gd_king", "$enemy_gdking", "The Elder", 2500f, Character.Faction.Boss, true),
        ("Bonemass", "$enemy_bonemass", "Bonemass", 5000f, Character.Faction.Boss, true),
        ("Dragon", "$enemy_dragon", "Moder", 7500f, Character.Faction.Boss, true)
    };

    // The game's own building pieces and world objects: prefab name, shown name, kind.
    private static readonly (string name, string shown, string kind)[] Things =
    {
        ("wood_floor", "$piece_woodfloor", "piece"),
        ("wood_wall_half", "$piece_woodwallhalf", "piece"),
        ("wood_wall_roof_45", "$piece_woodwallroof45", "piece"),
        ("wood_roof_45", "$piece_woodroof45", "piece"),
        ("wood_pole2", "$piece_woodpole2", "piece"),
        ("wood_door", "$piece_wooddoor", "piece"),
        ("stone_wall_1x1", "$piece_stonewall1x1", "piece"),
        ("stone_wall_2x1", "$piece_stonewall2x1", "piece"),
        ("stone_wall_4x2", "$piece_stonewall4x2", "piece"),
        ("stone_floor_2x2", "$piece_stonefloor2x2", "piece"),
        ("stone_pillar", "$piece_stonepillar", "piece"),
        ("piece_bench01", "$piece_bench", "piece"),
        ("piece_banner01", "$piece_banner01", "piece"),
        ("sign", "$piece_sign", "piece"),
        ("piece_groundtorch_wood", "$piece_groundtorchwood", "fire"),
        ("piece_brazierfloor01", "$piece_brazierfloor01", "fire"),
        ("fire_pit", "$piece_firepit", "fire"),
        ("piece_chest_wood", "$piece_chestwood", "chest"),
        ("TreasureChest_forestcrypt", "$piece_chesttreasure", "chest"),
        ("portal_wood", "$piece_portal", "portal"),
        ("piece_table", "$piece_workbench", "station"),
        ("FirTree", "$prop_fir", "tree"),
        ("Pinetree_01", "$prop_pine", "tree"),
        ("Rock_3", "$prop_rock", "rock"),
        ("Rock_4", "$prop_rock", "rock"),
        ("Rock_7", "$prop_rock", "rock")
    };

    // The game's own items that the plug-in looks up: prefab name, kind, stack size, weight, skill and, for
    // weapons and ammunition, the damage of a blow. Each shows as "$item_" and its name in lower case.
    private static readonly (string name, Kind type, int stack, float weight, Skill skill, HitData.DamageTypes damage)[] Items =
    {
        ("Coins", Kind.Material, 999, 0.01f, Skill.None, default),
        ("SilverNecklace", Kind.Misc, 50, 0.05f, Skill.None, default),
        ("Resin", Kind.Material, 50, 0.3f, Skill.None, default),
        ("FineWood", Kind.Material, 50, 1f, Skill.None, default),
        ("Wood", Kind.Material, 50, 2f, Skill.None, default),
        ("Stone", Kind.Material, 50, 2f, Skill.None, default),
        ("Flint", Kind.Material, 50, 1f, Skill.None, default),
        ("LeatherScraps", Kind.Material, 50, 0.5f, Skill.None, default),
        ("Feathers", Kind.Material, 50, 0.1f, Skill.None, default),
        ("Bloodbag", Kind.Material, 50, 0.5f, Skill.None, default),
        ("Root", Kind.Material, 50, 0.5f, Skill.None, default),
        ("Crystal", Kind.Material, 50, 1f, Skill.None, default),
        ("Chain", Kind.Material, 50, 3f, Skill.None, default),
        ("Iron", Kind.Material, 30, 1f, Skill.None, default),
        ("Flametal", Kind.Material, 30, 1f, Skill.None, default),
        ("SurtlingCore", Kind.Material, 50, 1f, Skill.None, default),
        ("Thunderstone", Kind.Material, 50, 1f, Skill.None, default),
        ("Wisp", Kind.Material, 50, 0.1f, Skill.None, default),
        ("CopperOre", Kind.Material, 30, 10f, Skill.None, default),
        ("TinOre", Kind.Material, 30, 10f, Skill.None, default),
        ("IronScrap", Kind.Material, 30, 10f, Skill.None, default),
        ("WitheredBone", Kind.Material, 50, 1f, Skill.None, default),
        ("AmberPearl", Kind.Misc, 50, 0.1f, Skill.None, default),
        ("Ruby", Kind.Misc, 50, 0.1f, Skill.None, default),
        ("MeadHealthMinor", Kind.Consumable, 10, 1f, Skill.None, default),
        ("MeadHealthMedium", Kind.Consumable, 10, 1f, Skill.None, default),
        ("MeadPoisonResist", Kind.Consumable, 10, 1f, Skill.None, default),
        ("MeadFrostResist", Kind.Consumable, 10, 1f, Skill.None, default),
        ("TrophyEikthyr", Kind.Trophy, 20, 5f, Skill.None, default),
        ("TrophyTheElder", Kind.Trophy, 20, 5f, Skill.None, default),
        ("TrophyBonemass", Kind.Trophy, 20, 5f, Skill.None, default),
        ("TrophyDragonQueen", Kind.Trophy, 20, 5f, Skill.None, default),
        ("TrophyGoblinKing", Kind.Trophy, 20, 5f, Skill.None, default),
        ("TrophySeekerQueen", Kind.Trophy, 20, 5f, Skill.None, default),
        ("TrophyFader", Kind.Trophy, 20, 5f, Skill.None, default),
        ("TrophyDeer", Kind.Trophy, 20, 2f, Skill.None, default),
        ("TrophyDraugr", Kind.Trophy, 20, 2f, Skill.None, default),
        ("Club", Kind.OneHandedWeapon, 1, 2f, Skill.Clubs, Blunt(12)),
        ("MaceBronze", Kind.OneHandedWeapon, 1, 2.5f, Skill.Clubs, Blunt(35)),
        ("MaceIron", Kind.OneHandedWeapon, 1, 2.5f, Skill.Clubs, Blunt(55)),
        ("MaceSilver", Kind.OneHandedWeapon, 1, 2.5f, Skill.Clubs, Blunt(75)),
        ("MaceNeedle", Kind.OneHandedWeapon, 1, 2.5f, Skill.Clubs, Blunt(95)),
        ("SledgeIron", Kind.TwoHandedWeapon, 1, 8f, Skill.Clubs, Blunt(95)),
        ("SwordBronze", Kind.OneHandedWeapon, 1, 0.8f, Skill.Swords, Slash(35)),
        ("SwordIron", Kind.OneHandedWeapon, 1, 1.5f, Skill.Swords, Slash(55)),
        ("SwordSilver", Kind.OneHandedWeapon, 1, 1.5f, Skill.Swords, Slash(75)),
        ("SwordBlackmetal", Kind.OneHandedWeapon, 1, 1.5f, Skill.Swords, Slash(95)),
        ("SwordMistwalker", Kind.OneHandedWeapon, 1, 1.5f, Skill.Swords, Slash(105)),
        ("SwordNiedhogg", Kind.OneHandedWeapon, 1, 1.5f, Skill.Swords, Slash(120)),
        ("KnifeSilver", Kind.OneHandedWeapon, 1, 0.5f, Skill.Knives, Slash(40)),
        ("AxeBronze", Kind.OneHandedWeapon, 1, 2f, Skill.Axes, Slash(32)),
        ("AxeIron", Kind.OneHandedWeapon, 1, 2f, Skill.Axes, Slash(45)),
        ("Battleaxe", Kind.TwoHandedWeapon, 1, 3.5f, Skill.Axes, Slash(70)),
        ("BattleaxeCrystal", Kind.TwoHandedWeapon, 1, 3.5f, Skill.Axes, Slash(90)),
        ("BattleaxeSkullSplittur", Kind.TwoHandedWeapon, 1, 3.5f, Skill.Axes, Slash(120)),
        ("SpearBronze", Kind.OneHandedWeapon, 1, 1.5f, Skill.Spears, Pierce(35)),
        ("SpearElderbark", Kind.OneHandedWeapon, 1, 1.5f, Skill.Spears, Pierce(55)),
        ("SpearWolfFang", Kind.OneHandedWeapon, 1, 1.5f, Skill.Spears, Pierce(70)),
        ("SpearCarapace", Kind.OneHandedWeapon, 1, 1.5f, Skill.Spears, Pierce(95)),
        ("AtgeirIron", Kind.TwoHandedWeapon, 1, 3.5f, Skill.Polearms, Pierce(55)),
        ("BowFineWood", Kind.Bow, 1, 1f, Skill.Bows, Pierce(32)),
        ("BowHuntsman", Kind.Bow, 1, 1f, Skill.Bows, Pierce(42)),
        ("BowDraugrFang", Kind.Bow, 1, 1f, Skill.Bows, Pierce(52)),
        ("BowSpineSnap", Kind.Bow, 1, 1f, Skill.Bows, Pierce(62)),
        ("BowAshlands", Kind.Bow, 1, 1f, Skill.Bows, Pierce(72)),
        ("CrossbowArbalest", Kind.Bow, 1, 3f, Skill.Crossbows, Pierce(100)),
        ("StaffIceShards", Kind.TwoHandedWeapon, 1, 2f, Skill.ElementalMagic, Frost(12)),
        ("StaffFireball", Kind.TwoHandedWeapon, 1, 2f, Skill.ElementalMagic, Fire(90)),
        ("ShieldWood", Kind.Shield, 1, 4f, Skill.Blocking, default),
        ("ShieldBanded", Kind.Shield, 1, 4f, Skill.Blocking, default),
        ("ShieldSerpentscale", Kind.Shield, 1, 4f, Skill.Blocking, default),
        ("ShieldBlackmetal", Kind.Shield, 1, 4f, Skill.Blocking, default),
        ("ArrowFlint", Kind.Ammo, 100, 0.1f, Skill.Bows, Pierce(26)),
        ("ArrowIron", Kind.Ammo, 100, 0.1f, Skill.Bows, Pierce(42)),
        ("ArrowSilver", Kind.Ammo, 100, 0.1f, Skill.Bows, Pierce(52)),
        ("ArrowNeedle", Kind.Ammo, 100, 0.1f, Skill.Bows, Pierce(62)),
        ("ArrowCarapace", Kind.Ammo, 100, 0.1f, Skill.Bows, Pierce(72)),
        ("ArrowCharred", Kind.Ammo, 100, 0.1f, Skill.Bows, Pierce(82)),
        ("BoltBone", Kind.Ammo, 100, 0.1f, Skill.Crossbows, Pierce(32)),
        ("BoltIron", Kind.Ammo, 100, 0.1f, Skill.Crossbows, Pierce(62)),
        ("ArmorRagsChest", Kind.Chest, 1, 5f, Skill.None, default),
        ("ArmorLeatherChest", Kind.Chest, 1, 5f, Skill.None, default),
        ("ArmorTrollLeatherChest", Kind.Chest, 1, 5f, Skill.None, default),
        ("ArmorBronzeChest", Kind.Chest, 1, 5f, Skill.None, default),
        ("ArmorIronChest", Kind.Chest, 1, 5f, Skill.None, default),
        ("ArmorWolfChest", Kind.Chest, 1, 5f, Skill.None, default),
        ("ArmorPaddedCuirass", Kind.Chest, 1, 5f, Skill.None, default),
        ("ArmorCarapaceChest", Kind.Chest, 1, 5f, Skill.None, default),
        ("ArmorFenringChest", Kind.Chest, 1, 5f, Skill.None, default),
        ("ArmorDress1", Kind.Chest, 1, 5f, Skill.None, default),
        ("ArmorDress10", Kind.Chest, 1, 5f, Skill.None, default),
        ("ArmorTunic10", Kind.Chest, 1, 5f, Skill.None, default),
        ("ArmorRagsLegs", Kind.Legs, 1, 5f, Skill.None, default),
        ("ArmorLeatherLegs", Kind.Legs, 1, 5f, Skill.None, default),
        ("ArmorTrollLeatherLegs", Kind.Legs, 1, 5f, Skill.None, default),
        ("ArmorBronzeLegs", Kind.Legs, 1, 5f, Skill.None, default),
        ("ArmorIronLegs", Kind.Legs, 1, 5f, Skill.None, default),
        ("ArmorWolfLegs", Kind.Legs, 1, 5f, Skill.None, default),
        ("ArmorPaddedGreaves", Kind.Legs, 1, 5f, Skill.None, default),
        ("ArmorCarapaceLegs", Kind.Legs, 1, 5f, Skill.None, default),
        ("ArmorFenringLegs", Kind.Legs, 1, 5f, Skill.None, default),
        ("HelmetLeather", Kind.Helmet, 1, 1f, Skill.None, default),
        ("HelmetTrollLeather", Kind.Helmet, 1, 1f, Skill.None, default),
        ("HelmetBronze", Kind.Helmet, 1, 1f, Skill.None, default),
        ("HelmetIron", Kind.Helmet, 1, 1f, Skill.None, default),
        ("HelmetDrake", Kind.Helmet, 1, 1f, Skill.None, default),
        ("HelmetPadded", Kind.Helmet, 1, 1f, Skill.None, default),
        ("HelmetCarapace", Kind.Helmet, 1, 1f, Skill.None, default),
        ("CapeDeerHide", Kind.Shoulder, 1, 1f, Skill.None, default),
        ("CapeTrollHide", Kind.Shoulder, 1, 1f, Skill.None, default),
        ("CapeWolf", Kind.Shoulder, 1, 1f, Skill.None, default),
        ("CapeLox", Kind.Shoulder, 1, 1f, Skill.None, default),
        ("CapeLinen", Kind.Shoulder, 1, 1f, Skill.None, default),
        ("CapeFeather", Kind.Shoulder, 1, 1f, Skill.None, default),
        ("BeltStrength", Kind.Utility, 1, 1f, Skill.None, default),
        ("HairNone", Kind.Customization, 1, 0f, Skill.None, default),
        ("Hair2", Kind.Customization, 1, 0f, Skill.None, default),
        ("Hair6", Kind.Customization, 1, 0f, Skill.None, default),
        ("Hair20", Kind.Customization, 1, 0f, Skill.None, default),
        ("Hair28", Kind.Customization, 1, 0f, Skill.None, default),
        ("Hair34", Kind.Customization, 1, 0f, Skill.None, default),
        ("BeardNone", Kind.Customization, 1, 0f, Skill.None, default),
        ("Beard1", Kind.Customization, 1, 0f, Skill.None, default),
        ("Beard3", Kind.Customization, 1, 0f, Skill.None, default),
        ("Beard11", Kind.Customization, 1, 0f, Skill.None, default),
        ("Beard15", Kind.Customization, 1, 0f, Skill.None, default),
        ("Beard18", Kind.Customization, 1, 0f, Skill.None, default)
    };

    // The game's own foods: prefab name, and the health, stamina and health regeneration they give.
    private static readonly (string name, float health, float stamina, float regen)[] Foods =
    {
        ("CookedMeat", 30f, 10f, 2f),
        ("CookedDeerMeat", 35f, 12f, 2f),
        ("Sausages", 55f, 18f, 3f)
    };

    // The game's own locations that the plug-in looks for: prefab name, biome, how many a world holds.
    private static readonly (string name, Heightmap.Biome biome, int quantity)[] Locations =
    {
        ("Runestone_Meadows", Heightmap.Biome.Meadows, 4),
        ("Runestone_Boars", Heightmap.Biome.Meadows, 4),
        ("Crypt2", Heightmap.Biome.BlackForest, 4),
        ("Crypt3", Heightmap.Biome.BlackForest, 4)
    };

    // The game's own effects that the plug-in's looks ask for: plain objects without a network view, each
    // a particle system, or a sound where the name is "sfx_".
    private static readonly string[] Effects =
    {
        "vfx_sledge_hit", "vfx_perfectblock", "vfx_blocked", "vfx_offering", "vfx_HealthUpgrade", "vfx_StaffShield",
        "vfx_Potion_eitr_minor", "vfx_Potion_health_medium", "vfx_Potion_stamina_medium", "vfx_Wishbone_glow",
        "vfx_ghost_death", "vfx_ghost_hit", "vfx_ghost_spawn", "vfx_troll_groundslam", "vfx_BombBlob_explode_poison",
        "vfx_blob_hit", "vfx_FireAddFuel", "vfx_HearthAddFuel", "vfx_Frost", "vfx_Smoked", "fx_guardstone_activate",
        "fx_guardstone_permitted_add", "fx_perfectdodge", "fx_GP_Activation", "fx_eikthyr_stomp", "fx_fenring_icenova",
        "fx_fireball_staff_explosion", "fx_chainlightning_spread", "fx_summon_spirit_spawn", "fx_WaterImpact_Big",
        "fx_DvergerMage_Support_start", "fx_DvergerMage_Nova_ring", "staff_fireball_projectile",
        "sfx_gui_craftitem_workbench", "sfx_StaffShield_Start", "sfx_lightning_hit", "sfx_blocked",
        "sfx_fireball_staff_explode", "sfx_ice_destroyed", "sfx_blob_attack", "sfx_ghost_death"
    };

    private static GameObject s_vanilla;
    private static GameObject s_root;

    /// <summary>
    /// Starts a hosted game: the network as server with its ZDOs and routed calls, the scene, the
    /// game's databases, zones, weather, map, messages, chat, console and HUD; raises Jotunn's vanilla
    /// prefab and location events, lists the registered locations and spawns the local player. One
    /// frame is run so that the world has started when this returns.
    /// </summary>
    public static Player OpenWorld(string world = "Midgard", string playerName = "Ask")
    {
        if (s_root != null)
        {
            CloseWorld();
        }
        ZNet.s_worldName = world;
        Game.s_playerName = playerName;
        MakeVanillaPrefabs();
        new WorldGenerator(world.GetStableHashCode());

        s_root = new GameObject("_GameMain");
        s_root.AddComponent<ZNet>();
        ZNetScene scene = s_root.AddComponent<ZNetScene>();
        ObjectDB db = s_root.AddComponent<ObjectDB>();
        // Item drops are networked too, so the scene holds the item prefabs as well.
        foreach (GameObject item in db.m_items)
        {
            if (item != null && !scene.HasPrefab(item.name.GetStableHashCode()))
            {
                scene.m_prefabs.Add(item);
                scene.m_namedPrefabs[item.name.GetStableHashCode()] = item;
            }
        }
        ZoneSystem zones = s_root.AddComponent<ZoneSystem>();
        s_root.AddComponent<EnvMan>();
        Game game = s_root.AddComponent<Game>();
        s_root.AddComponent<Minimap>();
        s_root.AddComponent<MessageHud>();
        s_root.AddComponent<Chat>();
        s_root.AddComponent<Console>();
        s_root.AddComponent<Hud>();

        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        // Only these four of the game's location kinds are listed. A world here therefore holds
        // none of its others, such as the start temple, boss altars or traders.
        foreach (var l in Locations)
        {
            zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = l.name, m_hash = l.name.GetStableHashCode(), m_biome = l.biome, m_quantity = l.quantity });
        }
        Jotunn.Managers.ZoneManager.RaiseVanillaLocationsAvailable();
        zones.GenerateLocations(world.GetStableHashCode());

        Vector3 spawn = new Vector3(0f, zones.GetGroundHeight(Vector3.zero), 0f);
        // The local player appears on the ground at the world origin. The game places a new
        // character at its start location, the start temple, instead.
        Player player = MakePlayer(playerName, game.GetPlayerProfile().GetPlayerID(), spawn);
        game.GetPlayerProfile().LoadPlayerData(player);
        Player.m_localPlayer = player;
        Engine.Frame();
        return player;
    }

    /// <summary>Another player joins the world beside the local one, as a peer with its own id and body.</summary>
    public static Player Join(string name)
    {
        var peer = new ZNetPeer { m_uid = ZNet.NewUID(), m_playerName = name };
        int others = ZNet.instance.GetPeers().Count + 1;
        Vector3 at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        at += new Vector3(2f * others, 0f, 0f);
        // The peer's body is its own: made while the peer's session acts, so the peer owns its ZDO.
        long saved = ZDOMan.s_acting;
        ZDOMan.s_acting = peer.m_uid;
        Player player;
        try
        {
            player = MakePlayer(name, new PlayerProfile(name).GetPlayerID(), at);
        }
        finally
        {
            ZDOMan.s_acting = saved;
        }
        peer.m_characterID = player.GetZDOID();
        peer.m_refPos = at;
        ZNet.instance.AddPeer(peer);
        return player;
    }

    /// <summary>
    /// Runs the action as the joined player's session: that player's client, whose local player is
    /// theirs, which is not the server, and whose routed calls carry that peer's id as sender.
    /// </summary>
    public static void As(string name, System.Action action)
    {
        ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_playerName == name);
        if (peer == null)
        {
            throw new System.ArgumentException("No player named " + name + " has joined.");
        }
        long saved = ZDOMan.s_acting;
        ZNetPeer client = ZNet.s_client;
        Player local = Player.m_localPlayer;
        ZDOMan.s_acting = peer.m_uid;
        ZNet.s_client = peer;
        Player.m_localPlayer = Player.GetAllPlayers().Find(p => p.GetZDOID() == peer.m_characterID);
        try
        {
            action();
        }
        finally
        {
            ZDOMan.s_acting = saved;
            ZNet.s_client = client;
            Player.m_localPlayer = local;
        }
    }

    /// <summary>A copy of the networked prefab appears at the spot; null if the scene has no such prefab.</summary>
    public static GameObject Spawn(string prefab, Vector3 at)
    {
        GameObject original = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        return original != null ? Object.Instantiate(original, at, Quaternion.identity) : null;
    }

    /// <summary>Logs out (the profile is saved), destroys the world and runs a frame so the plug-in hears WorldEnd.</summary>
    public static void CloseWorld()
    {
        if (s_root == null)
        {
            return;
        }
        if (Game.instance != null)
        {
            Game.instance.Logout();
        }
        foreach (Player player in new List<Player>(Player.GetAllPlayers()))
        {
            Object.DestroyImmediate(player.gameObject);
        }
        Object.DestroyImmediate(s_root);
        s_root = null;
        WorldGenerator.instance = null;
        Engine.Frame();
    }

    private static Player MakePlayer(string name, long playerID, Vector3 at)
    {
        GameObject made = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity);
        Player player = made.GetComponent<Player>();
        player.SetPlayerID(playerID, name);
        return player;
    }

    // A prefab's or skill's English word from its name: "FineWood" reads "Fine wood".
    private static string Word(string name)
    {
        string word = System.Text.RegularExpressions.Regex.Replace(name, "(?<=[a-z])(?=[A-Z0-9])", " ");
        return word.Substring(0, 1) + word.Substring(1).ToLowerInvariant();
    }

    // The game's own networked prefabs, made once and kept under an inactive holder as assets are.
    private static void MakeVanillaPrefabs()
    {
        if (s_vanilla != null)
        {
            return;
        }
        s_vanilla = new GameObject("_VanillaPrefabs");
        s_vanilla.SetActive(false);
        ZNetScene.s_vanillaPrefabs.Clear();

        GameObject player = Body("Player");
        player.AddComponent<Player>().m_name = "Player";

        foreach (var c in Creatures)
        {
            GameObject go = Body(c.name);
            // Every creature is built as a Humanoid driven by MonsterAI. In the game, animals such
            // as Boar, Deer and Neck are not Humanoids, and the Deer is driven by AnimalAI.
            Humanoid body = go.AddComponent<Humanoid>();
            body.m_name = c.shown;
            Localization.instance.AddWord(c.shown, c.english);
            body.m_health = c.health;
            body.m_faction = c.faction;
            body.m_boss = c.boss;
            // A boss's death sets its world key, named after it without underscores (gd_king: defeated_gdking).
            body.m_defeatSetGlobalKey = c.boss ? "defeated_" + c.name.ToLowerInvariant().Replace("_", "") : "";
            go.AddComponent<MonsterAI>();
        }

        foreach (var i in Items)
        {
            GameObject go = Prefab(i.name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            // Item prefabs carry only a name, kind, stack size, weight, skill, blow damage and a
            // blank 1×1 icon. Armor, shields, meads and weapons here therefore have no armor,
            // block power, consume effect or durability use of their own, unlike the game's items.
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$item_" + i.name.ToLowerInvariant(), m_itemType = i.type, m_maxStackSize = i.stack, m_weight = i.weight,
                m_skillType = i.skill, m_damages = i.damage, m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero) }
            };
            drop.m_itemData.m_dropPrefab = go;
            // The English word comes from the prefab name, not the game's text. ArrowFlint reads
            // "Arrow flint" and MeadHealthMinor reads "Mead health minor", where the game shows
            // "Flint arrow" and "Minor healing mead".
            Localization.instance.AddWord(drop.m_itemData.m_shared.m_name, Word(go.name));
        }

        foreach (var f in Foods)
        {
            GameObject go = Prefab(f.name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$item_" + f.name.ToLowerInvariant(), m_itemType = Kind.Consumable, m_maxStackSize = 20, m_weight = 1f,
                m_food = f.health, m_foodStamina = f.stamina, m_foodRegen = f.regen, m_foodBurnTime = 1800f
            };
            drop.m_itemData.m_dropPrefab = go;
            Localization.instance.AddWord(drop.m_itemData.m_shared.m_name, Word(go.name));
        }

        // The game's words for its skills, for the bosses that have no body here, and for its own messages and tooltips.
        foreach (Skill skill in System.Enum.GetValues(typeof(Skill)))
        {
            Localization.instance.AddWord(Skills.NameToken(skill), Word(skill.ToString()));
        }
        Localization.instance.AddWord("enemy_goblinking", "Yagluth");
        Localization.instance.AddWord("enemy_seekerqueen", "The Queen");
        Localization.instance.AddWord("enemy_fader", "Fader");
        Localization.instance.AddWord("msg_youdied", "You died");
        Localization.instance.AddWord("item_weight", "Weight");
        Localization.instance.AddWord("item_quality", "Quality");
        Localization.instance.AddWord("item_crafter", "Crafter");
        Localization.instance.AddWord("inventory_damage", "Damage");

        foreach (string e in Effects)
        {
            var go = new GameObject(e);
            go.transform.SetParent(s_vanilla.transform, false);
            if (e.StartsWith("sfx_"))
            {
                go.AddComponent<AudioSource>();
            }
            else
            {
                go.AddComponent<ParticleSystem>();
            }
            ZNetScene.s_vanillaPrefabs.Add(go);
        }

        foreach (var t in Things)
        {
            GameObject go = Prefab(t.name);
            go.AddComponent<BoxCollider>();
            go.layer = LayerMask.NameToLayer(t.kind == "tree" || t.kind == "rock" ? "static_solid" : "piece");
            if (t.kind == "tree")
            {
                go.AddComponent<TreeBase>();
                continue;
            }
            if (t.kind == "rock")
            {
                go.AddComponent<Destructible>();
                continue;
            }
            go.AddComponent<Piece>().m_name = t.shown;
            go.AddComponent<WearNTear>();
            switch (t.kind)
            {
                case "fire":
                    go.AddComponent<Fireplace>().m_name = t.shown;
                    break;
                case "chest":
                    go.AddComponent<Container>().m_name = t.shown;
                    break;
                case "portal":
                    go.AddComponent<TeleportWorld>();
                    break;
                case "station":
                    go.AddComponent<CraftingStation>().m_name = t.shown;
                    break;
            }
        }
    }

    // A body stands on the character layer with a capsule that physics queries find.
    private static GameObject Body(string name)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("character");
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 1f, 0f);
        return go;
    }

    private static HitData.DamageTypes Blunt(float d) => new HitData.DamageTypes { m_blunt = d };

    private static HitData.DamageTypes Slash(float d) => new HitData.DamageTypes { m_slash = d };

    private static HitData.DamageTypes Pierce(float d) => new HitData.DamageTypes { m_pierce = d };

    private static HitData.DamageTypes Frost(float d) => new HitData.DamageTypes { m_frost = d };

    private static HitData.DamageTypes Fire(float d) => new HitData.DamageTypes { m_fire = d };

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_vanilla.transform, false);
        go.AddComponent<ZNetView>().m_persistent = true;
        ZNetScene.s_vanillaPrefabs.Add(go);
        return go;
    }
}
