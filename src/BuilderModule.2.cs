using BepInEx;

namespace MidgardPlus.Lodge
{
    // The power builder's module: it checks the catalog on load and closes the panel
    // when the world ends.
    public sealed class BuilderModule : ILodgeModule
    {
        public int Order => 40;

        public void Init(BaseUnityPlugin plugin)
        {
            // The builder is still wired up when the catalog fails; Problem then rejects every
            // power.
            if (!Catalog.Ready)
            {
                Plugin.Log.LogError("The Lodge power catalog could not be read, so no power can be sworn.");
            }

            BuilderPanel.Listen();
        }

        public void WorldStart()
        {
        }

        public void WorldEnd()
        {
            // Closing on world end keeps the panel from outliving the world it edits.
            BuilderPanel.Close();
        }
    }
}
