// Stand-in for the MidgardPlus main mod's CoinApi (the main mod is not available here): the coin
// wallet, a count kept with the character when the wallet is turned on in midgardplus.cfg.
using System;
using System.Globalization;

namespace MidgardPlus.Api
{
    /// <summary>The main mod's coin wallet.</summary>
    public static class CoinApi
    {
        /// <summary>Player custom data key holding the coins in the wallet.</summary>
        public const string WalletKey = "midgardplus_wallet";

        /// <summary>Whether the wallet is on; off, coins go to the inventory as usual.</summary>
        public static bool WalletOn
        {
            get { return MidgardConfig.Entry("Wallet", "Coin wallet", false, "Coins paid to a player go into a wallet kept with the character.").Value; }
        }

        /// <summary>The coins in the player's wallet.</summary>
        public static int Wallet(Player player)
        {
            string kept = PlayerDataApi.Get(player, WalletKey);
            return int.TryParse(kept, NumberStyles.Integer, CultureInfo.InvariantCulture, out int coins) ? coins : 0;
        }

        /// <summary>Puts coins into the wallet and says how many went in: none while the wallet is off.</summary>
        public static int GiveToWallet(Player player, int amount)
        {
            if (player == null || amount <= 0 || !WalletOn)
            {
                return 0;
            }
            int room = int.MaxValue - Wallet(player);
            int given = Math.Min(amount, room);
            PlayerDataApi.Set(player, WalletKey, (Wallet(player) + given).ToString(CultureInfo.InvariantCulture));
            return given;
        }
    }
}
