// Stand-in for Valheim's Player (the game's assembly, not available here), written for this project:
// the player's body: id and name, foods that set the health cap through GetTotalFoodValue and heal, skills,
// carry weight, stealth, PvP, known texts and trophies, custom data, controls read from the keys each
// frame (SetControls starts attacks and crouches), the sit key and the auto-pickup of items lying near, interaction,
// and a death that leaves a tombstone with the inventory and asks the game for a respawn. Messages go through MessageHud.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A player's character.</summary>
public class Player : Humanoid
{
    /// <summary>A food eaten: what it adds and how long it lasts.</summary>
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    protected Skills m_skills;
    protected long m_playerID;
    protected string m_playerName = "";
    protected bool m_pvp;
    protected float m_stamina = 50f;
    protected float m_maxStamina = 50f;
    protected float m_eitr;
    protected float m_maxEitr;
    protected float m_stealthFactor = 1f;
    protected float m_stealthFactorTarget = 1f;
    protected bool m_crouching;
    protected bool m_blocking;
    protected bool m_teleporting;
    protected string m_emote = "";
    protected GameObject m_hovering;
    protected float m_lastDamageTime = -100f;
    protected float m_foodRegenTimer;
    protected readonly List<Food> m_foods = new List<Food>();
    protected readonly List<string> m_trophies = new List<string>();
    protected readonly Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_health = m_baseHP;
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    protected override void Update()
    {
        base.Update();
        if (IsDead())
        {
            return;
        }
        float dt = Time.deltaTime;
        UpdateFood(dt);
        UpdateStealth(dt);
        if (this == m_localPlayer)
        {
            // The keys the host presses stand for the player's hands, as the game's controller reads them.
            SetControls(Vector3.zero, Input.GetMouseButtonDown(0), Input.GetMouseButton(0), Input.GetMouseButtonDown(2),
                Input.GetMouseButton(2), Input.GetMouseButtonDown(1), Input.GetMouseButton(1), false, ZInput.GetButtonDown("Crouch"), false, false, false);
            AutoPickup();
            // The sit key sits down, and stands up again when already sitting.
            if (ZInput.GetButtonDown("Sit"))
            {
                if (IsSitting())
                {
                    StopEmote();
                }
                else
                {
                    StartEmote("sit", false);
                }
            }
        }
    }

    /// <summary>The game's auto-pickup: items lying within reach go into the inventory.</summary>
    private void AutoPickup()
    {
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
        {
            if (drop.m_autoPickup && drop.gameObject.activeInHierarchy && Vector3.Distance(drop.transform.position, transform.position) < m_autoPickupRange)
            {
                drop.Interact(this, false, false);
            }
        }
    }

    // ---- who ----

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID) => s_players.Find(p => p.GetPlayerID() == playerID);

    /// <summary>Gives the body its player's id and name, and writes them to its network object.</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        m_name = m_playerName;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
        }
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public override bool IsPlayer() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetHoverName() => m_playerName;

    public override bool IsPVPEnabled() => m_pvp;

    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
    }

    public Skills GetSkills() => m_skills;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skills.RaiseSkill(skill, value);
    }

    public float GetRandomSkillFactor(Skills.SkillType skill) => m_skills.GetRandomSkillFactor(skill);

    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Message(type, msg, amount, icon, false);
    }

    /// <summary>Shows the message on the local player's screen.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool priority)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    // ---- stamina, food, carry weight ----

    public float GetMaxStamina() => m_maxStamina;

    public override void AddStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    }

    public override void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
    }

    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount || m_maxStamina <= 0f;

    public List<Food> GetFoods() => m_foods;

    /// <summary>The health, stamina and eitr the base and the foods eaten give.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    /// <summary>Ages the foods and sets the caps from GetTotalFoodValue; stamina comes back over time.</summary>
    private void UpdateFood(float dt)
    {
        foreach (Food food in m_foods.ToArray())
        {
            food.m_time -= dt;
            if (food.m_time <= 0f)
            {
                m_foods.Remove(food);
            }
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        if (!Mathf.Approximately(hp, GetMaxHealth()))
        {
            SetMaxHealth(hp);
        }
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        float regen = 6f;
        m_seman.ModifyStaminaRegen(ref regen);
        AddStamina(regen * dt);
        m_eitr = Mathf.Min(m_eitr + dt, m_maxEitr);
        // Every ten seconds the foods eaten heal by their regeneration.
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer >= 10f)
        {
            m_foodRegenTimer = 0f;
            float heal = 0f;
            foreach (Food food in m_foods)
            {
                heal += food.m_item.m_shared.m_foodRegen;
            }
            Heal(heal);
        }
    }

    /// <summary>Eats food or uses a consumable from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
        {
            if (m_foods.Exists(f => f.m_name == shared.m_name) || m_foods.Count >= 3)
            {
                return false;
            }
            m_foods.Add(new Food
            {
                m_name = shared.m_name,
                m_item = item,
                m_time = shared.m_foodBurnTime > 0f ? shared.m_foodBurnTime : 1200f,
                m_health = shared.m_food,
                m_stamina = shared.m_foodStamina,
                m_eitr = shared.m_foodEitr
            });
        }
        return base.ConsumeItem(inventory, item, checkWorldLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    // ---- stealth and states ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStealth(float dt)
    {
        m_stealthFactorTarget = m_crouching ? 0.5f : 1f;
        m_seman.ModifyStealth(m_stealthFactorTarget, ref m_stealthFactorTarget);
        m_stealthFactorTarget = Mathf.Clamp01(m_stealthFactorTarget);
        m_stealthFactor = Mathf.MoveTowards(m_stealthFactor, m_stealthFactorTarget, dt / 4f);
    }

    public override bool IsCrouching() => m_crouching;

    public float GetStealthFactor() => m_stealthFactor;

    public override bool IsBlocking() => m_blocking;

    public override bool IsTeleporting() => m_teleporting;

    /// <summary>Whether a creature has noticed the player: an alerted creature near by.</summary>
    public bool IsSensed()
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            BaseAI ai = c.GetBaseAI();
            if (ai != null && ai.IsAlerted() && Vector3.Distance(c.transform.position, transform.position) < 30f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether a creature has the player as its target.</summary>
    public bool IsTargeted()
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            BaseAI ai = c.GetBaseAI();
            if (ai != null && ai.GetTargetCreature() == this)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Under a roof: a piece overhead within a few metres.</summary>
    public bool InShelter()
    {
        foreach (Piece piece in Piece.GetAllPieces())
        {
            Vector3 d = piece.transform.position - transform.position;
            if (d.y > 1.5f && d.y < 6f && new Vector2(d.x, d.z).magnitude < 2f)
            {
                return true;
            }
        }
        return false;
    }

    public bool InPlaceMode() => false;

    public bool InEmote() => m_emote.Length > 0;

    public bool StartEmote(string emote, bool oneshot = true)
    {
        m_emote = oneshot ? "" : emote ?? "";
        return true;
    }

    public void StopEmote()
    {
        m_emote = "";
    }

    public override bool IsSitting() => m_emote == "sit";

    /// <summary>Writes what the character file keeps of the body: custom data, skills and inventory.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        m_skills.Save(pkg);
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            m_customData[pkg.ReadString()] = pkg.ReadString();
        }
        m_skills.Load(pkg);
        m_inventory.Load(pkg);
        // What was worn and held when saved is put on again.
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (item.m_equipped)
            {
                item.m_equipped = false;
                EquipItem(item, false);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AlwaysRotateCamera() => InAttack();

    public bool IsTeleportable(bool teleportAll = false)
    {
        if (teleportAll)
        {
            return true;
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.m_shared.m_teleportable)
            {
                return false;
            }
        }
        return true;
    }

    // ---- texts and trophies ----

    public void AddKnownText(string label, string text)
    {
        m_knownTexts[label] = text;
    }

    public List<KeyValuePair<string, string>> GetKnownTexts() => new List<KeyValuePair<string, string>>(m_knownTexts);

    public List<string> GetTrophies() => new List<string>(m_trophies);

    public void AddTrophy(string name)
    {
        if (!m_trophies.Contains(name))
        {
            m_trophies.Add(name);
        }
    }

    // ---- controls and interaction ----

    /// <summary>What the player's hands are told this frame: attack and block keys start attacks and blocks, and
    /// the crouch key crouches or stands up again, as the game's crouch toggles.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_blocking = blockHold;
        if (crouch)
        {
            m_crouching = !m_crouching;
        }
        if (attack)
        {
            StartAttack(null, false);
        }
        else if (secondaryAttack)
        {
            StartAttack(null, true);
        }
    }

    public GameObject GetHoverObject() => m_hovering;

    /// <summary>Uses the object: its Interactable (on it or a parent) is asked to interact.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead() || InAttack())
        {
            return false;
        }
        m_hovering = go;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>Places the piece in front of the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null)
        {
            return false;
        }
        GameObject placed = Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        placed.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        return true;
    }

    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting)
        {
            return false;
        }
        return base.TeleportTo(pos, rot, distantTeleport);
    }

    // ---- damage and death ----

    /// <summary>Worn armor takes off part of a blow's damage before it lands.</summary>
    protected override void OnBeforeDamage(HitData hit)
    {
        m_lastDamageTime = Time.time;
        float armor = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
        {
            armor += item.GetArmor();
        }
        m_seman.ModifyArmor(ref armor);
        float total = hit.GetTotalDamage();
        if (armor > 0f && total > 0f)
        {
            float left = total < armor / 2f ? total * total / (armor * 2f) : total - armor / 2f;
            hit.ApplyModifier(left / total);
        }
    }

    /// <summary>The player dies: skills drop, effects end, and a tombstone takes the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        if (m_dead)
        {
            return;
        }
        m_dead = true;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        }
        m_skills.OnDeath();
        m_seman.RemoveAllStatusEffects(true);
        m_foods.Clear();
        CreditKiller(PlayerStatType.PlayerKills);
        CreateTombStone();
        System.Console.WriteLine("[world] " + m_playerName + " died");
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        // The game here is the host's: a joined player's own game, which would raise them again, is not run.
        if (this == m_localPlayer && Game.instance != null && Game.instance.GetPlayerProfile().GetPlayerID() == m_playerID)
        {
            Game.instance.RequestRespawn(10f, true);
        }
    }

    /// <summary>Leaves a tombstone holding everything the player carried.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0)
        {
            return;
        }
        UnequipAllItems();
        var go = new GameObject("Player_tombstone");
        go.transform.position = transform.position;
        go.transform.rotation = transform.rotation;
        Container container = go.AddComponent<Container>();
        container.GetInventory().MoveAll(m_inventory);
        go.AddComponent<TombStone>().Setup(m_playerName, m_playerID);
    }
}
