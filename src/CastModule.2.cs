using HarmonyLib;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    internal sealed class CastModule : ILodgeModule
    {
        private static Harmony _harmony;

        // Whether the hit watch is in place. Without it a held cast would
        // complete without its harm, so nothing here may loose one.
        internal static bool Watching { get; private set; }

        /// <summary>
        /// Sets where this module runs among the Lodge's modules.
        /// </summary>
        public int Order { get { return 50; } }

        public void Init(BepInEx.BaseUnityPlugin plugin)
        {
            CastSettings.Bind(plugin);
            Statuses.Register();
            _harmony = new Harmony("midgardplus.lodge.cast");
            try
            {
                _harmony.PatchAll(typeof(HitWatch));
                // Watching is set only after HitWatch patched; if it throws, nothing below is
                // hooked and casting stays refused.
                Watching = true;
                // The shots' own colour is a garnish. A build whose shared
                // hit classes no longer carry these hooks keeps its plain
                // bolts rather than refusing to cast at all.
                try { _harmony.PatchAll(typeof(PowerFx)); }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning(
                        "Megin shots keep their plain look in this game build: "
                        + e.Message);
                }
                // The ears are a garnish too: without them a stance still
                // hides its wearer, only its own steps are heard.
                try { _harmony.PatchAll(typeof(StanceWatch)); }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning(
                        "The hidden stance cannot quiet your steps in this game build: "
                        + e.Message);
                }
                // And its quiet end to a death. A build whose hit classes moved
                // keeps its stances working: they clear on respawn either way.
                try { _harmony.PatchAll(typeof(StanceDeath)); }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning(
                        "Stances cannot watch for your death in this game build, "
                        + "they still drop on respawn: " + e.Message);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError(
                    "The Lodge could not watch its own hits, so oath powers are off: "
                    + e.Message);
                // Returning here leaves every event and frame hook below unregistered.
                return;
            }
            PowerApi.Triggered += Triggers.Heard;
            PowerApi.FinisherLoosed += Triggers.Finisher;
            LodgeNet.Looked += Looks.Seen;
            LodgeNet.Used += Combos.Used;
            LodgeNet.Verdict += Rebuilt;
            Plugin.Frame += Frame;
            Plugin.Frame += Aura.Step;
            // The growth table is only reported here; casting stays on without it.
            if (!Growth.Ready)
                Plugin.Log.LogError(
                    "The Lodge growth table could not be read, so tiers, stances and mastery are off.");
        }

        public void WorldStart()
        {
            Statuses.WorldStart();
        }

        public void WorldEnd()
        {
            Caster.Forget();
            Chant.Forget();
            HitWatch.Forget();
            Riders.Forget();
            Triggers.Forget();
            OathChecks.Forget();
            Stances.Forget();
            Combos.Forget();
            Echo.Forget();
            Ultimate.Forget();
            Aura.Forget();
            MeginFx.Forget();
            PowerFx.Forget();
        }

        private static void Rebuilt(int slot, bool ok, string reason)
        {
            // A slot approved anew starts its combos from nothing.
            if (ok) Combos.Reset(slot);
        }

        private static void Frame(float dt)
        {
            if (!Lodge.On) return;
            Player player = Player.m_localPlayer;
            OathChecks.Tick(player);
            // With no local player the stances are told they are gone before anything else runs.
            if (player == null) { Stances.Gone(); return; }
            Chant.Tick(player);
            Stances.Tick(player, dt);
            Triggers.Tick(player);
        }
    }
}
