// Stand-in for Jotunn's ConsoleCommand (the Jotunn modding library, not available here): a console
// command a plug-in writes by overriding its name, help line and Run.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    /// <summary>A command typed in the game's console.</summary>
    public abstract class ConsoleCommand
    {
        /// <summary>The word typed to run it.</summary>
        public abstract string Name { get; }

        /// <summary>The line that help shows for it.</summary>
        public abstract string Help { get; }

        /// <summary>Whether it runs only with cheats on.</summary>
        public virtual bool IsCheat { get { return false; } }

        /// <summary>Runs it with the words typed after its name.</summary>
        public abstract void Run(string[] args);

        /// <summary>The words the console offers after its name.</summary>
        public virtual List<string> CommandOptionList()
        {
            return new List<string>();
        }
    }
}
