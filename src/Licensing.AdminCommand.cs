/*
 * Checks the typed word and the caller's rights, then passes the admin request to
 * LodgeNet.SendAdmin. The checks run in a fixed order: an unknown word, the feature being off, and
 * then a caller who is neither the server nor an admin. Each failed check prints one message and
 * stops the command.
 */
using Jotunn.Entities;

namespace MidgardPlus.Lodge
{
    internal sealed class AdminCommand : ConsoleCommand
    {
        public override string Name => "mpl_admin";

        public override string Help => "Megin add-on, admin only: 'mpl_admin max' gives this "
            + "character everything Megin has to test it, 'mpl_admin reset' puts it back to a "
            + "fresh Megin state, 'mpl_admin cleartimers [player]' clears the trial retry, "
            + "arena wait, path and affinity waits and the contract board for you or a named "
            + "player online.";

        public override void Run(string[] args)
        {
            // With no arguments the command runs as "help". Lowercasing makes subcommands
            // case-insensitive.
            string sub = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "help";
            // Unknown words print help before any rights check.
            if (!AdminRules.Known(sub))
            {
                Console.instance.Print(MidgardPlus.Api.TextApi.T("lodgew_admin_help"));
                Console.instance.Print(MidgardPlus.Api.TextApi.T("lodgew_admin_help_timers"));
                return;
            }

            if (!Lodge.On)
            {
                Console.instance.Print(MidgardPlus.Api.TextApi.T("lodgew_reason_off"));
                return;
            }
            // On the server the host always passes. A client passes only when SettingsApi reports
            // the local player as admin. A null ZNet or a null local player refuses the command.
            if (ZNet.instance == null || Player.m_localPlayer == null
                || (!ZNet.instance.IsServer() && !MidgardPlus.Api.SettingsApi.LocalIsAdmin))
            {
                Console.instance.Print(MidgardPlus.Api.TextApi.T("lodgew_admin_only"));
                return;
            }

            // Extra words after cleartimers are joined with spaces and attached after a colon, so
            // "cleartimers Old Bear" is sent as "cleartimers:Old Bear". Other subcommands drop any
            // extra words.
            if (sub == "cleartimers" && args.Length > 1)
                sub = sub + ":" + string.Join(" ", args, 1, args.Length - 1);
            LodgeNet.SendAdmin(sub);
        }

        public override System.Collections.Generic.List<string> CommandOptionList()
        {
            return new System.Collections.Generic.List<string> { "max", "reset", "cleartimers", "help" };
        }
    }
}
