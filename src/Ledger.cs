using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace MidgardPlus.Lodge
{
    /// <summary>The Lodge's own ledger: one small file per character.</summary>
    public static class Ledger
    {
        public const string FolderName = "midgardplus-lodge";

        /// <summary>The ledger folder, one per world, named by the world's id in the invariant culture.</summary>
        // Before a world's id is known the folder rests under the id zero.
        public static string Folder()
        {
            // A change of world changes the folder, so each world's ledgers stay apart.
            long world = global::ZNet.instance != null ? global::ZNet.instance.GetWorldUID() : 0;
            return Path.Combine(BepInEx.Paths.ConfigPath, FolderName, world.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>A character's ledger file, named for the id the game characters hold.</summary>
        public static string PathOf(long player)
        {
            return Path.Combine(Folder(), player.ToString(CultureInfo.InvariantCulture) + ".json");
        }

        /// <summary>A character's ledger, null when none rests.</summary>
        public static LedgerRecord Load(long player)
        {
            // Zero is not a character id here, so it neither loads nor saves a file.
            if (player == 0L) return null;
            try
            {
                LedgerRecord record = SafeFile.Read(PathOf(player), Wire.FromJson<LedgerRecord>, line => Plugin.Log.LogWarning("Lodge ledger of " + player + ": " + line), out _);
                if (record == null) return null;
                // The id comes from the file's name, not from its contents, so a copied file
                // cannot name another character.
                record.player = player;
                // Fields a ledger lacks are filled; the rest is left as found.
                record.trials = record.trials ?? new List<string>();
                record.powers = record.powers ?? new List<string>();
                record.mastery = record.mastery ?? new List<string>();
                record.name = record.name ?? "";
                record.path = record.path ?? "";
                record.perks = record.perks ?? new List<string>();
                record.stats = record.stats ?? new List<string>();
                return record;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read the Lodge ledger of " + player + ": " + e.Message); return null; }
        }

        /// <summary>Save a character's ledger, returning whether it reached the disk.</summary>
        public static bool Save(LedgerRecord record)
        {
            if (record == null || record.player == 0L) return false;
            try { SafeFile.Write(PathOf(record.player), Wire.ToJson(record, true)); return true; }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write the Lodge ledger of " + record.player + ": " + e.Message); return false; }
        }

        /// <summary>The world's secret, cached with the world it belongs to.</summary>
        // The secret is made only when first asked for and kept in its own file beside the ledgers; it is re-read when the
        // world changes. Without a world behind the server record nothing is made.
        private static string _salt;
        private static long _saltWorld;

        /// <summary>The world's secret, created and kept across restarts; empty without a world behind the server record.</summary>
        public static string Salt(bool serverRecord)
        {
            if (!serverRecord || global::ZNet.instance == null) return "";
            long world = global::ZNet.instance.GetWorldUID();
            if (_salt != null && _saltWorld == world) return _salt;
            string stored = "";
            try
            {
                string path = Path.Combine(Folder(), SaltFile);
                // Text shorter than 16 characters after trimming is treated as missing, and a new
                // secret replaces it.
                stored = SafeFile.Read(path, text => text.Trim().Length >= 16 ? text.Trim() : null, line => Plugin.Log.LogWarning("Lodge omen secret: " + line), out _) ?? "";
                if (stored.Length < 16)
                {
                    byte[] fresh = new byte[24];
                    // Twenty-four random bytes make a 32-character Base64 secret, well above the
                    // 16-character floor.
                    using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(fresh);
                    stored = Convert.ToBase64String(fresh);
                    SafeFile.Write(path, stored);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not keep the Lodge omen secret: " + e.Message); }
            // The world id is prefixed, so the same stored text gives a different secret in
            // another world.
            _salt = world.ToString(CultureInfo.InvariantCulture) + "|" + stored;
            _saltWorld = world;
            return _salt;
        }
        private const string SaltFile = "salt.txt";

        /// <summary>Drop the secret the last world remembered, so the freshly applied world re-reads its own.</summary>
        internal static void Forget() { _salt = null; _saltWorld = 0; }
    }
}
