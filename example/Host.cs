using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using MidgardPlus.Lodge;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge.Example
{
    /// <summary>
    /// The game's and the loader's part: loads the plug-in as BepInEx does, opens a hosted world, runs
    /// frames and reads typed lines. A plain line goes to the game's console; a line that starts with
    /// '!' is a host word standing for what the players and the world do.
    /// </summary>
    public static class Host
    {
        public static Plugin Plugin { get; private set; }

        /// <summary>Loads the plug-in with its config folder and opens a world with the local player.</summary>
        public static void Start(string configFolder, string world = "Midgard", string player = "Ask")
        {
            Paths.ConfigPath = configFolder;
            System.IO.Directory.CreateDirectory(configFolder);
            // The loader puts each plug-in on a GameObject of its own, so Awake runs at once.
            GameObject loader = new GameObject("BepInEx_Manager");
            Plugin = loader.AddComponent<Plugin>();
            ValheimHost.OpenWorld(world, player);
            Engine.Run(0.5f);
        }

        /// <summary>Runs one typed line; false when the line asks to quit.</summary>
        public static bool Line(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return true;
            if (!line.StartsWith("!"))
            {
                System.Console.WriteLine("> " + line);
                global::Console.instance.TryRunCommand(line);
                Engine.Run(0.2f);
                return true;
            }
            string[] words = line.Substring(1).Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0].ToLowerInvariant())
            {
                case "key": Key(rest); break;
                case "hold": Hold(rest); break;
                case "click": Click(rest); break;
                case "use": Use(rest); break;
                case "spawn": Spawn(rest); break;
                case "item": Item(rest); break;
                case "map": Map(); break;
                case "call": Call(rest); break;
                case "pvp": Pvp(rest); break;
                case "skills": (UnityEngine.Object.FindObjectsOfType<SkillsDialog>().FirstOrDefault() ?? new GameObject("SkillsDialog").AddComponent<SkillsDialog>()).Setup(Player.m_localPlayer); break;
                case "hover": Hover(rest); break;
                case "join": ValheimHost.Join(rest); Engine.Run(0.2f); break;
                case "hit": Hit(rest); break;
                case "wait": Engine.Run(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "screen": Screen(); break;
                case "quit": return false;
                default: System.Console.WriteLine("[host] unknown word: " + words[0]); break;
            }
            return true;
        }

        // "LeftAlt+J": the keys are held for one frame together.
        private static void Key(string keys)
        {
            KeyCode[] codes = keys.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            UnityEngine.Input.Tap(codes);
            Engine.Frame();
            Engine.Run(0.1f);
        }

        // "Mouse0 0.7": the key is held down while frames run for that many seconds, then let go.
        private static void Hold(string rest)
        {
            string[] words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            KeyCode code = (KeyCode)Enum.Parse(typeof(KeyCode), words[0], true);
            UnityEngine.Input.Press(code);
            Engine.Run(float.Parse(words[1], CultureInfo.InvariantCulture));
            UnityEngine.Input.Release(code);
            Engine.Run(0.1f);
        }

        // Clicks the shown button whose text is the label; "+ beside Mighty" (or "beside Night" for a button
        // without text) clicks the button with that text on the row that shows the other text.
        private static void Click(string label)
        {
            string[] beside = (" " + label).Split(new[] { " beside " }, 2, StringSplitOptions.None);
            Button button = beside.Length == 2 ? Beside(beside[0].Trim(), beside[1].Trim())
                : Shown<Button>().FirstOrDefault(b => Texts(b.gameObject).Any(t => string.Equals(t.Trim(), label, StringComparison.OrdinalIgnoreCase)))
                ?? Shown<Button>().FirstOrDefault(b => Texts(b.gameObject).Any(t => t.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0));
            if (button == null) { System.Console.WriteLine("[host] no shown button: " + label); return; }
            // A button the panel has turned off does nothing when clicked, as in the game.
            if (!button.IsInteractable()) { System.Console.WriteLine("[host] the button is off: " + label); return; }
            button.onClick.Invoke();
            Engine.Run(0.1f);
        }

        private static Button Beside(string label, string row)
        {
            Text name = Shown<Text>().FirstOrDefault(t => string.Equals((t.text ?? "").Trim(), row, StringComparison.OrdinalIgnoreCase))
                ?? Shown<Text>().FirstOrDefault(t => (t.text ?? "").StartsWith(row, StringComparison.OrdinalIgnoreCase));
            for (Transform up = name != null ? name.transform.parent : null; up != null; up = up.parent)
            {
                Button found = up.GetComponentsInChildren<Button>().FirstOrDefault(b => string.Concat(Texts(b.gameObject)).Trim() == label);
                if (found != null) return found;
            }
            return null;
        }

        // Interacts with the nearest object of that name, as the player's use key does.
        private static void Use(string name)
        {
            Player me = Player.m_localPlayer;
            GameObject found = Nearest(name, me.transform.position, go => go.GetComponentInParent<Interactable>() != null);
            if (found == null) { System.Console.WriteLine("[host] nothing to use: " + name); return; }
            me.transform.position = found.transform.position + Vector3.back;
            me.Interact(found, false, false);
            Engine.Run(0.2f);
        }

        // A creature appears a few steps ahead; an item ("Coins 50") lands by the player, whose auto-pickup takes it up.
        private static void Spawn(string rest)
        {
            Transform me = Player.m_localPlayer.transform;
            string[] words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool item = ObjectDB.instance.GetItemPrefab(words[0]) != null;
            GameObject made = ValheimHost.Spawn(words[0], me.position + me.forward * (item ? 1f : 3f));
            if (made == null) System.Console.WriteLine("[host] no prefab: " + words[0]);
            else if (item && words.Length > 1) made.GetComponent<ItemDrop>().m_itemData.m_stack = int.Parse(words[1]);
            Engine.Run(0.1f);
        }

        // Uses an item of the inventory (by prefab or shown name) as a click in the game's inventory does.
        private static void Item(string name)
        {
            Player me = Player.m_localPlayer;
            ItemDrop.ItemData item = Carried(name);
            if (item == null) return;
            me.UseItem(me.GetInventory(), item, true);
            Engine.Run(0.2f);
        }

        // Puts up an inventory item's tooltip, as the game does while the pointer rests on it.
        private static void Hover(string name)
        {
            ItemDrop.ItemData item = Carried(name);
            if (item == null) return;
            GameObject tip = GameObject.Find("InventoryTooltip") ?? new GameObject("InventoryTooltip", typeof(UITooltip));
            tip.GetComponent<UITooltip>().Set(item.m_shared.m_name, item.GetTooltip());
        }

        // The inventory's item of that prefab or shown name, or null when the player carries none.
        private static ItemDrop.ItemData Carried(string name)
        {
            ItemDrop.ItemData item = Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => string.Equals(i.m_dropPrefab?.name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Localization.instance.Localize(i.m_shared.m_name), name, StringComparison.OrdinalIgnoreCase));
            if (item == null) System.Console.WriteLine("[host] no such item: " + name);
            return item;
        }

        // "MidgardPlus.Lodge.Caster.Power1": calls a public static method by its full name, as the main mod's
        // radial menu and custom keys do.
        private static void Call(string name)
        {
            int dot = name.LastIndexOf('.');
            MethodInfo method = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name.Substring(0, Math.Max(dot, 0))))
                .FirstOrDefault(t => t != null)?.GetMethod(name.Substring(dot + 1), BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (method == null) { System.Console.WriteLine("[host] no such method: " + name); return; }
            method.Invoke(null, null);
            Engine.Run(0.2f);
        }

        // "Embla on": sets the named player's PvP switch, as the toggle in the game's inventory does.
        private static void Pvp(string rest)
        {
            string[] words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (!(Who(words[0]) is Player player)) { System.Console.WriteLine("[host] no such player: " + words[0]); return; }
            player.SetPVP(words.Length > 1 && words[1] == "on");
            Engine.Run(0.1f);
        }

        // "who whom": who strikes whom with its weapon, as the game's attack does.
        private static void Hit(string rest)
        {
            string[] names = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Character who = Who(names[0]);
            Character whom = names.Length > 1 ? Who(names[1]) : null;
            if (who == null || whom == null) { System.Console.WriteLine("[host] no one to hit: " + rest); return; }
            who.transform.position = whom.transform.position - whom.transform.forward;
            who.transform.rotation = Quaternion.LookRotation(whom.transform.position - who.transform.position);
            who.StartAttack(whom, false);
            Engine.Run(0.3f);
        }

        private static Character Who(string name)
        {
            if (name == "me") return Player.m_localPlayer;
            Player player = Player.GetAllPlayers().FirstOrDefault(p => string.Equals(p.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase));
            if (player != null) return player;
            // A creature by its prefab name, else anyone by the name shown over its head (a named rival).
            GameObject go = Nearest(name, Player.m_localPlayer.transform.position, g => g.GetComponent<Character>() != null);
            return go != null ? go.GetComponent<Character>()
                : Character.GetAllCharacters().FirstOrDefault(c => string.Equals(c.GetHoverName(), name, StringComparison.OrdinalIgnoreCase));
        }

        // Prints the texts of every shown panel.
        private static void Screen()
        {
            foreach (string text in Shown<Text>().Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)))
                System.Console.WriteLine("[screen] " + text.Replace("\n", " | "));
            foreach (UITooltip tip in Shown<UITooltip>().Where(t => !string.IsNullOrEmpty(t.m_text)))
                System.Console.WriteLine("[tooltip] " + Localization.instance.Localize(tip.m_text).Replace("\n", " | "));
        }

        // Prints the map's pins, name and place, as the game's map shows them.
        private static void Map()
        {
            foreach (Minimap.PinData pin in Minimap.instance.GetPins())
                System.Console.WriteLine("[map] " + pin.m_name + " at " + pin.m_pos.x.ToString("0", CultureInfo.InvariantCulture) + " " + pin.m_pos.z.ToString("0", CultureInfo.InvariantCulture));
        }

        private static IEnumerable<T> Shown<T>() where T : Component
        {
            return UnityEngine.Object.FindObjectsOfType<T>().Where(c => c.gameObject.activeInHierarchy);
        }

        private static IEnumerable<string> Texts(GameObject go)
        {
            return go.GetComponentsInChildren<Text>().Select(t => t.text ?? "");
        }

        private static GameObject Nearest(string name, Vector3 from, Func<GameObject, bool> fits)
        {
            return UnityEngine.Object.FindObjectsOfType<Transform>()
                .Select(t => t.gameObject)
                .Where(go => go.activeInHierarchy && string.Equals(go.name.Replace("(Clone)", "").Trim(), name, StringComparison.OrdinalIgnoreCase) && fits(go))
                .OrderBy(go => Vector3.Distance(go.transform.position, from))
                .FirstOrDefault();
        }
    }
}
