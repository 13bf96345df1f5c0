using BepInEx;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    public sealed class BuilderModule : ILodgeModule
    {
        public int Order => 40;

        public void Init(BaseUnityPlugin plugin)
        {
            // Reading Ready triggers the first catalogue load. The panel still listens even when
            // that load finds no shapes.
            if (!Catalog.Ready)
            {
                Plugin.Log.LogError("The Lodge power catalog could not be read, so no power can be sworn.");
            }

            BuilderPanel.Listen();
            // The look is the player's own choice, read each time the builder is built.
            BuilderLook.Bind(plugin.Config);
        }

        public void WorldStart()
        {
        }

        public void WorldEnd()
        {
            BuilderPanel.Close();
        }
    }
}
