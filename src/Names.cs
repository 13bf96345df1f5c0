/*
 * Holds the shared string constants for the lodge code: keys, ZDO field names, a skill identifier,
 * prefab names and RPC names. Every value except the skill identifier starts with "MPL_". Because
 * they are const fields, any assembly that references them compiles the literal value in, so
 * changing a value means rebuilding those assemblies too.
 */
namespace MidgardPlus.Lodge
{
    public static class Names
    {
        public const string StateKey   = "MPL_State";
        public const string PowersKey  = "MPL_Powers";
        public const string GreetedKey = "MPL_Greeted";

        /// <summary>
        /// ZDO field names; ZdoAura is the third, declared further down.
        /// </summary>
        public const string ZdoAff  = "MPL_Aff";
        public const string ZdoRank = "MPL_Rank";
        /// <summary>
        /// Dotted lowercase form, unlike the other values, and without the shared prefix.
        /// </summary>
        public const string SkillId = "midgardplus.lodge.megin";

        public const string RingPrefab     = "MPL_Eidbaugr";
        public const string TwigPrefab     = "MPL_Hlautteinn";
        public const string MasterPrefab   = "MPL_Hringvordr";
        public const string WellPrefab     = "MPL_Mimisbrunnr";
        public const string LocationPrefab = "MPL_Loc_Ydalir";

        public const string RpcHello    = "MPL_Hello";
        public const string RpcWelcome  = "MPL_Welcome";
        public const string RpcSubmit   = "MPL_Submit";
        public const string RpcVerdict  = "MPL_Verdict";
        public const string RpcSwear    = "MPL_Swear";
        public const string RpcSworn    = "MPL_Sworn";
        public const string RpcChange   = "MPL_Change";
        public const string RpcChanged  = "MPL_Changed";
        public const string RpcLook     = "MPL_Look";
        public const string RpcUse      = "MPL_Use";
        public const string RpcUsed     = "MPL_Used";
        /// <summary>
        /// ZdoAura sits among the RPC names but uses the Zdo prefix, like ZdoAff and ZdoRank.
        /// </summary>
        public const string ZdoAura     = "MPL_Aura";
        public const string RpcPath     = "MPL_Path";
        public const string RpcPathed   = "MPL_Pathed";
        public const string RpcAdmin    = "MPL_Admin";
        public const string RpcAdmined  = "MPL_Admined";
    }
}
