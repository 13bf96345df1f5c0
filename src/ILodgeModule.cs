/*
 * Declares the contract every lodge module implements: ordering, plugin setup, world hooks.
 */
using BepInEx;

namespace MidgardPlus.Lodge
{
    public interface ILodgeModule
    {
        int Order { get; }
        void Init(BaseUnityPlugin plugin);
        void WorldStart();
        void WorldEnd();
    }
}
