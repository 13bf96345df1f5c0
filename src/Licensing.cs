using Jotunn.Entities;

namespace MidgardPlus.Lodge
{
    /// <summary>Answers whether a player holds Ullr's tablet.</summary>
    internal interface IHuntLicense
    {
        bool Licensed(long player);
    }

    /// <summary>The tablet check the server asks; with none set, no one holds the tablet.</summary>
    internal static class HuntLicense
    {
        internal static IHuntLicense Check { get; set; }

        internal static bool Has(long player) => Check != null && Check.Licensed(player);
    }

    internal sealed class UllrLicense : IHuntLicense
    {
        /// <summary>
        /// Both the contracts setting and the server's record must hold.
        /// </summary>
        public bool Licensed(long player) => HuntSettings.ContractsOn && HuntNet.LicensedOnServer(player);
    }
}
