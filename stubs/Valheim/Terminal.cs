// Stand-in for Valheim's Terminal (the game's assembly, not available here), written for this project:
// the base of the console and the chat, and the game's register of console commands. A typed line is
// split into words and runs the command named by the first word; the game's own "help" lists every
// command with its description; devcommands turns on the cheats goto and setkey. Mods register commands
// by making a Terminal.ConsoleCommand (Jotunn's CommandManager does so for each of its commands).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A text window that runs console commands.</summary>
public class Terminal : MonoBehaviour
{
    /// <summary>What a command is run with: the words typed (the command's name first) and the window.</summary>
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];

        public bool TryParameterFloat(int parameterIndex, out float value, float defaultValue = 0f)
        {
            value = defaultValue;
            return Args.Length > parameterIndex && float.TryParse(Args[parameterIndex], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    /// <summary>A console command; making one registers it under its name.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsSecret;
        private readonly ConsoleEvent action;
        private readonly ConsoleOptionsFetcher optionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description ?? "";
            IsCheat = isCheat;
            IsSecret = isSecret;
            this.action = action;
            this.optionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        /// <summary>Runs the command; a cheat needs cheats on.</summary>
        public void RunAction(ConsoleEventArgs args)
        {
            if (IsCheat && (Console.instance == null || !Console.instance.IsCheatsEnabled()))
            {
                args.Context.AddString("Cheats are not enabled");
                return;
            }
            action(args);
        }
    }

    /// <summary>Every command, by its lower-case name.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    protected bool m_focused;
    protected readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake()
    {
        InitTerminal();
    }

    protected virtual void OnDestroy()
    {
    }

    /// <summary>Registers the game's own commands once.</summary>
    public static void InitTerminal()
    {
        if (commands.ContainsKey("help"))
        {
            return;
        }
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command))
            {
                args.Context.AddString(c.Command + " - " + c.Description);
            }
        });
        new ConsoleCommand("devcommands", "Turns cheats on or off", args =>
        {
            Console.instance.m_cheat = !Console.instance.m_cheat;
            args.Context.AddString("Dev commands: " + Console.instance.m_cheat);
        });
        new ConsoleCommand("goto", "[x,z] Teleport", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null || !args.TryParameterFloat(1, out float x) || !args.TryParameterFloat(2, out float z))
            {
                return;
            }
            Vector3 at = new Vector3(x, ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) : 0f, z);
            player.TeleportTo(at, player.transform.rotation, true);
        }, isCheat: true);
        new ConsoleCommand("setkey", "[name] Sets a world key, as a felled boss does", args =>
        {
            if (args.Length > 1 && ZoneSystem.instance != null)
            {
                ZoneSystem.instance.SetGlobalKey(args[1]);
                args.Context.AddString("Setting global key " + args[1]);
            }
        }, isCheat: true);
    }

    /// <summary>Shows a line in the window.</summary>
    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
    }

    /// <summary>Runs the typed line as a command; an unknown word is reported.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0)
        {
            return;
        }
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            try
            {
                command.RunAction(args);
            }
            catch (Exception e)
            {
                AddString("Command failed: " + e.Message);
            }
        }
        else if (!silentFail)
        {
            AddString("Unknown command: " + args[0]);
        }
    }
}
