using System;
using System.Collections.Generic;
using Jotunn.Entities;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    /// <summary>mpl_admin, the Megin add-on's admin command: everything only an administrator should do.</summary>
    internal sealed class AdminCommand : ConsoleCommand
    {
        /// <summary>The command word.</summary>
        public override string Name { get { return "mpl_admin"; } }

        /// <summary>The one-line help.</summary>
        public override string Help
        {
            get
            {
                return "Megin add-on, admin only: 'mpl_admin max' gives this character everything Megin has to test it, 'mpl_admin reset' puts it back to a fresh Megin state, 'mpl_admin cleartimers [player]' clears the trial retry, arena wait, path and affinity waits and the contract board for you or a named player online.";
            }
        }

        /// <summary>Send the verb when the sender is the server or a local administrator.</summary>
        public override void Run(string[] args)
        {
            // Verbs are compared in lowercase, but the player name joined on below keeps its own
            // case.
            string verb = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "help";
            if (!AdminRules.Known(verb))
            {
                global::Console.instance.Print(TextApi.T("lodgew_admin_help", new object[0]));
                global::Console.instance.Print(TextApi.T("lodgew_admin_help_timers", new object[0]));
                return;
            }
            if (!Lodge.On) { global::Console.instance.Print(TextApi.T("lodgew_reason_off", new object[0])); return; }
            // A missing network or local player is refused as well, since the command goes out
            // through LodgeNet.
            if (global::ZNet.instance == null || global::Player.m_localPlayer == null
                || (!global::ZNet.instance.IsServer() && !SettingsApi.LocalIsAdmin))
            { global::Console.instance.Print(TextApi.T("lodgew_admin_only", new object[0])); return; }
            // cleartimers carries the remaining words, joined by spaces, as one player name
            if (verb == "cleartimers" && args.Length > 1) verb += ":" + string.Join(" ", args, 1, args.Length - 1);
            // This only sends the request; the rights are checked again on the side that carries
            // it out, outside this method.
            LodgeNet.SendAdmin(verb);
        }

        /// <summary>The verbs for typing completion.</summary>
        public override List<string> CommandOptionList() { return new List<string> { "max", "reset", "cleartimers", "help" }; }
    }
}
