using HarmonyLib;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    // The 14 Megin forms: beasts called to your side, a hall of your own,
    // a gate between places, copies of you, and a curse laid on a foe. This
    // module binds their settings, applies their patches, registers their
    // network calls and steps them every frame.
    internal sealed class FormsModule : ILodgeModule
    {
        private static Harmony _harmony;

        public int Order { get { return 37; } }

        public void Init(BepInEx.BaseUnityPlugin plugin)
        {
            FormSettings.Bind(plugin);
            _harmony = new Harmony("midgardplus.lodge.forms");
            // Each patch is applied on its own, so one failure leaves the others in place and logs
            // how the game will behave without it.
            Patch(typeof(FormHitPatch), "Megin forms cannot weaken the blows of spirit beasts in this game build, so they hit at their full strength");
            Patch(typeof(FormNidPatch), "The nid curse cannot feel the blows you take in this game build, so its striking condition never wakes");
            Patch(typeof(FormHallPatch), "The hollow hall cannot guard its door in this game build, so it stays shut");
            Patch(typeof(FormChestPatch), "The bound chest cannot keep other hands out in this game build, so it stays shut");

            Plugin.Frame += Step;
        }

        private static void Patch(System.Type type, string words)
        {
            try
            {
                _harmony.PatchAll(type);
                // The hall and chest count as guarded only once their patch has applied.
                if (type == typeof(FormHallPatch)) HollowHall.Guarded = true;
                if (type == typeof(FormChestPatch)) FormChest.Guarded = true;
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"{words}: {ex.Message}"); }
        }

        public void WorldStart()
        {
            FormNet.Register();
        }

        public void WorldEnd()
        {
            HollowHall.Forget();
            FormChest.Forget();
            FormBeings.Forget();
            BifrostGate.Forget();
            Nid.Forget();
            FormNet.Forget();
            FormLooks.Forget();
        }

        // One sweep a frame: the beings always, and while the Lodge is on,
        // the local player's hall, chest, gate and curses.
        private static void Step(float dt)
        {
            try
            {
                // Register costs nothing for the same instance and picks up a new one as soon as
                // it exists.
                FormNet.Register();
                // Beings step even when the Lodge is off, so those already spawned keep running
                // down their time.
                FormBeings.Step(dt);
                if (!Lodge.On) return;
                Player local = Player.m_localPlayer;
                HollowHall.Step(local, dt);
                FormChest.Step(local);
                BifrostGate.Step(local);
                Nid.Step(local);
            }
            catch (System.Exception ex) { Forms.Warn("step", ex); }
        }
    }
}
