// Stand-in for Valheim's panels (the game's assembly, not available here), written for this project:
// InventoryGui (with the container open in it), Hud (its root objects), EnemyHud (which asks ShowHud
// for each creature near the player), SkillsDialog (a row per skill with its tooltip), TextInput
// (a text asked of the player), Menu, StoreGui, InventoryGrid and UITooltip.
// They keep their state; nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The inventory and container panel.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Button m_craftButton;
    public Button m_tabCraft;
    public InventoryGrid m_playerGrid;

    private static bool s_visible;
    private Container m_currentContainer;

    protected virtual void Awake()
    {
        instance = this;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => s_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        s_visible = true;
    }

    public void Hide()
    {
        m_currentContainer = null;
        s_visible = false;
    }

    public bool IsContainerOpen() => m_currentContainer != null;
}

/// <summary>A grid of inventory slots, made from its element prefab.</summary>
public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

/// <summary>The heads-up display.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public RectTransform m_statusEffectListRoot;

    private static bool s_pieceSelection;
    private static bool s_radial;

    protected virtual void Awake()
    {
        instance = this;
        if (m_rootObject == null)
        {
            m_rootObject = new GameObject("hudroot");
            m_rootObject.transform.SetParent(transform);
        }
        if (m_statusEffectListRoot == null)
        {
            var list = new GameObject("StatusEffects", typeof(RectTransform));
            list.transform.SetParent(m_rootObject.transform);
            m_statusEffectListRoot = (RectTransform)list.transform;
        }
    }

    protected virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsPieceSelectionVisible() => s_pieceSelection;

    public static bool InRadial() => s_radial;
}

/// <summary>The health bars over creatures near the player.</summary>
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public float m_maxShowDistance = 10f;
    private readonly HashSet<Character> m_huds = new HashSet<Character>();

    protected virtual void Awake()
    {
        instance = this;
    }

    protected virtual void Update()
    {
        Player player = Player.m_localPlayer;
        m_huds.RemoveWhere(c => c == null || c.IsDead());
        if (player == null)
        {
            return;
        }
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != player && !c.IsDead() && Vector3.Distance(c.transform.position, player.transform.position) < m_maxShowDistance)
            {
                ShowHud(c, false);
            }
        }
    }

    /// <summary>Gives the creature a health bar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        m_huds.Add(c);
    }
}

/// <summary>A hover text on a UI element.</summary>
public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}

/// <summary>The skills panel: one row per skill of the player, in GetSkillList's order.</summary>
public class SkillsDialog : MonoBehaviour
{
    private readonly List<GameObject> m_elements = new List<GameObject>();

    /// <summary>Builds the rows for the player's skills, each with its tooltip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        foreach (GameObject row in m_elements)
        {
            Destroy(row);
        }
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            var row = new GameObject("SkillElement");
            row.transform.SetParent(transform);
            row.AddComponent<UITooltip>().Set(skill.m_info.m_skill.ToString(), skill.m_info.m_description);
            m_elements.Add(row);
        }
    }
}

/// <summary>A box that asks the player for a line of text.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private TextReceiver m_queuedSign;
    private string m_topic = "";
    private int m_charLimit;

    protected virtual void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_queuedSign != null;

    public void RequestText(TextReceiver sign, string topic, int charactersLimit)
    {
        m_queuedSign = sign;
        m_topic = topic ?? "";
        m_charLimit = charactersLimit;
        System.Console.WriteLine("[input] " + m_topic);
    }
}

/// <summary>The game's pause menu.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    private static bool s_visible;

    protected virtual void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => s_visible;
}

/// <summary>The trader's shop panel.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    private static bool s_visible;

    protected virtual void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => s_visible;
}
