// Stand-in for Jotunn's CommandManager (the Jotunn modding library, not available here): hands a
// plug-in's console commands to the game's console, so that a typed line runs them and "help"
// lists them.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>Keeps the plug-ins' console commands and registers them with the game.</summary>
    public class CommandManager
    {
        private static CommandManager _instance;
        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public static CommandManager Instance { get { return _instance ?? (_instance = new CommandManager()); } }

        /// <summary>Registers the command with the game's console; a name already taken is refused.</summary>
        public void AddConsoleCommand(ConsoleCommand command)
        {
            string name = command.Name.ToLowerInvariant();
            if (Terminal.commands.ContainsKey(name) || _commands.Any(c => c.Name.ToLowerInvariant() == name))
            {
                Main.Logger.LogWarning("A console command named " + command.Name + " already exists; the new one is left out.");
                return;
            }
            _commands.Add(command);
            Terminal.InitTerminal();
            // The game hands over every typed word with the command's name first; the command
            // hears only the words after it.
            new Terminal.ConsoleCommand(name, command.Help, args => command.Run(args.Args.Skip(1).ToArray()),
                command.IsCheat, optionsFetcher: command.CommandOptionList);
        }
    }
}
