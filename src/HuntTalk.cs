/*
 * Builds the lodge talk window from the latest HuntView the client holds: a status line picked by
 * phase, a line about the player's licence or signing, and menu choices that send a request
 * through HuntNet.Ask or show the licence card. Offered is true when HuntSettings.ThingOn is set,
 * or when licences are on and this player is licensed. Status reads the muster clock from
 * HuntNet.Left rather than from the view. Each choice closes the menu before it acts.
 */
using System;
using System.Text;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    /// <summary>The lodge as one stands and asks about it: where the hunt stands, and signing up, withdrawing,
    /// showing a licence and carving one.</summary>
    internal static class HuntTalk
    {
        internal static bool Offered
        {
            get { return HuntSettings.ThingOn || (HuntSettings.LicenseOn && HuntNet.Licensed); }
        }

        internal static string When(float seconds)
        {
            // A negative count, such as the -1 default of nextIn, gives an empty string.
            if (seconds < 0)
            {
                return "";
            }

            int whole = (int)seconds;
            // At a day or more, the count rounds to the nearest day: 129600 s, a day and a half,
            // gives (129600 + 43200) / 86400 = 2. Below a day it shows hours and minutes: 5400 s
            // gives 1 and 30.
            if (whole >= 86400)
            {
                return TextApi.T("lodgeh_in_days", (whole + 43200) / 86400);
            }

            return TextApi.T("lodgeh_in_hours", whole / 3600, whole % 3600 / 60);
        }

        internal static string Status(HuntView view)
        {
            switch (view.phase)
            {
                case HuntRules.PhaseMuster:
                    return TextApi.T("lodgeh_talk_muster", HuntRules.Clock(HuntNet.Left), view.candidates);

                case HuntRules.PhaseStage:
                case HuntRules.PhaseRest:
                    // An empty stage falls back to the first entry of HuntRules.Stages.
                    return TextApi.T("lodgeh_talk_running", HuntField.StageName(view.stage.Length > 0 ? view.stage : HuntRules.Stages[0]), view.standing);
            }

            if (!HuntSettings.ThingOn)
            {
                return TextApi.T("lodgeh_talk_off");
            }

            // nextIn is counted from HuntNet.ViewAt, so the unscaled time since then is taken off,
            // clamped at zero.
            return view.nextIn >= 0
                ? TextApi.T("lodgeh_talk_next", When(Math.Max(0, view.nextIn - (UnityEngine.Time.unscaledTime - HuntNet.ViewAt))))
                : TextApi.T("lodgeh_talk_unscheduled");
        }

        internal static void View()
        {
            var player = global::Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            HuntView view = HuntNet.View;
            var body = new StringBuilder();
            body.Append(TextApi.T("lodgeh_talk_about")).Append("\n\n").Append(Status(view));
            if (HuntNet.Licensed)
            {
                body.Append("\n\n").Append(TextApi.T("lodgeh_talk_licensed", HuntRules.Number(HuntNet.Mine.number)));
            }
            else if (view.signed && view.phase == HuntRules.PhaseMuster)
            {
                body.Append("\n\n").Append(TextApi.T("lodgeh_talk_signed"));
            }

            var options = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Action>>();
            if (view.phase == HuntRules.PhaseMuster && !view.signed && !HuntNet.Licensed)
            {
                options.Add(TalkMenu.Choice("lodgeh_menu_sign", () => { TalkMenu.Close(); HuntNet.Ask("sign", ""); }));
            }

            // Withdraw is offered at any time during muster, but in later phases only while
            // view.outed is false.
            if (view.signed && (view.phase == HuntRules.PhaseMuster || !view.outed))
            {
                options.Add(TalkMenu.Choice("lodgeh_menu_withdraw", () => { TalkMenu.Close(); HuntNet.Ask("leave", ""); }));
            }

            if (HuntNet.Licensed && HuntSettings.LicenseOn)
            {
                options.Add(TalkMenu.Choice("lodgeh_menu_show", () => { TalkMenu.Close(); LicenseCard.ShowMine(); }));
                // Carving is offered only when LicenseItem.Own finds nothing for this player.
                if (LicenseItem.Own(player) == null)
                {
                    options.Add(TalkMenu.Choice("lodgeh_menu_carve", () => { TalkMenu.Close(); HuntNet.Ask("carve", ""); }));
                }
            }

            options.Add(TalkMenu.Choice("lodgew_menu_back", TalkMenu.Home));
            TalkMenu.Say(TalkMenu.Speaker, TextApi.T("lodgeh_thing_name"), body.ToString(), options.ToArray());
        }
    }
}
