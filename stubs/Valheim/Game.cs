// Stand-in for Valheim's Game, PlayerProfile and PlayerStatType (the game's assembly, not available
// here), written for this project: the running game with the local player's profile, which it saves
// to the character's file (in the config folder, beside the worlds) every twenty minutes and at logout
// (where the logout point is kept) and loads at the next start, and the respawn after a death: the
// fallen body's data goes into the profile and a new body takes it up at the world's spawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>What the game counts for a player over its life.</summary>
public enum PlayerStatType
{
    Deaths,
    EnemyKills,
    PlayerKills,
    Builds,
    Crafts,
    Jumps
}

/// <summary>A player's character file: id, name, counted stats and where the player logged out.</summary>
public class PlayerProfile
{
    /// <summary>One set of counted stats.</summary>
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    }

    public List<PlayerStats> m_playerStats = new List<PlayerStats> { new PlayerStats() };

    private readonly long m_playerID;
    private readonly string m_playerName;
    private Vector3? m_logoutPoint;
    private byte[] m_playerData;

    public PlayerProfile(string name)
    {
        m_playerName = name;
        // The same character name is the same profile on every run, with the same file.
        m_playerID = Math.Abs((long)("profile:" + name).GetStableHashCode()) + 1L;
    }

    private string FilePath() => Path.Combine(BepInEx.Paths.ConfigPath, "characters", m_playerName + ".fch");

    /// <summary>Writes the character's file with what was last saved of the character.</summary>
    public void Save()
    {
        if (m_playerData != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath()));
            File.WriteAllBytes(FilePath(), m_playerData);
        }
    }

    /// <summary>Reads the character's file, if the character was saved before.</summary>
    public void Load()
    {
        if (File.Exists(FilePath()))
        {
            m_playerData = File.ReadAllBytes(FilePath());
        }
    }

    public long GetPlayerID() => m_playerID;

    public string GetName() => m_playerName;

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        Dictionary<PlayerStatType, float> stats = m_playerStats[0].m_stats;
        stats.TryGetValue(stat, out float now);
        stats[stat] = now + amount;
    }

    public void SetLogoutPoint(Vector3 point) => m_logoutPoint = point;

    /// <summary>Keeps what the character carries in itself: its skills, custom data and inventory.</summary>
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    /// <summary>Gives a new body what was last saved of the character.</summary>
    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null)
        {
            player.Load(new ZPackage(m_playerData));
        }
    }
}

/// <summary>The running game of the local player.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    // The character the host logs in with.
    internal static string s_playerName = "Ask";

    public float m_saveInterval = 1200f;

    private PlayerProfile m_playerProfile;
    private float m_saveTimer;
    private float m_respawnWait = -1f;

    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(s_playerName);
        m_playerProfile.Load();
    }

    private void Update()
    {
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer > m_saveInterval)
        {
            m_saveTimer = 0f;
            SavePlayerProfile(false);
        }
        if (m_respawnWait >= 0f)
        {
            m_respawnWait -= Time.deltaTime;
            if (m_respawnWait < 0f)
            {
                SpawnPlayer();
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Saves the profile; at logout it also keeps where the player stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (Player.m_localPlayer != null)
        {
            m_playerProfile.SavePlayerData(Player.m_localPlayer);
        }
        if (setLogoutPoint && Player.m_localPlayer != null)
        {
            m_playerProfile.SetLogoutPoint(Player.m_localPlayer.transform.position);
        }
        m_playerProfile.Save();
    }

    /// <summary>Brings the local player back after the delay, as after a death.</summary>
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_respawnWait = Mathf.Max(0f, delay);
    }

    // The fallen body is saved and taken away; a new one rises at the world's spawn with the saved data.
    private void SpawnPlayer()
    {
        Player fallen = Player.m_localPlayer;
        if (fallen != null)
        {
            SavePlayerProfile(false);
            ZNetScene.instance.Destroy(fallen.gameObject);
        }
        Vector3 spawn = new Vector3(0f, ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(Vector3.zero) : 0f, 0f);
        Player player = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawn, Quaternion.identity).GetComponent<Player>();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(player);
        Player.m_localPlayer = player;
    }

    /// <summary>Leaves the world: the profile is saved with the logout point.</summary>
    public void Logout()
    {
        SavePlayerProfile(true);
    }
}
