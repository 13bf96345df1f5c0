using System;
using System.IO;
using System.Text;
using MidgardPlus.Lodge.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidgardPlus.Lodge.Tests
{
    [CollectionDefinition("world")]
    public class WorldCollection : ICollectionFixture<World> { }

    /// <summary>
    /// One hosted world for the whole run, started as the example starts it, from a config folder that
    /// turns the Lodge and its parts on as a player does. Everything shown goes to standard output,
    /// which is kept so that a test reads what its own lines printed.
    /// </summary>
    public sealed class World
    {
        public static readonly string Config = Path.Combine(Path.GetTempPath(), "mpl-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly StringBuilder Shown = new StringBuilder();

        public World()
        {
            Directory.CreateDirectory(Config);
            File.WriteAllText(Path.Combine(Config, "midgardplus.lodge.cfg"), string.Join("\n",
                "[Lodge]", "The Lodge = true", "Oath runes = true", "Lodge tales = true",
                "New Megin shapes = true", "New Megin oaths = true", "New Megin combos = true", "Mimirs wheel = true",
                "Bound will forms = true", "Galdr song forms = true", "Draugr oath forms = true",
                "Vengeance store forms = true", "Cleansing fire forms = true",
                "[Lodge - Hamskipti]", "Hamskipti = true", "Hamskipti wait days = 7",
                "[Lodge - Paths]", "Megin paths = true", "Path change wait days = 5",
                "[Lodge - Quests]", "Lodge quests = true", "New hunter contracts = true", "Bounty chains = true",
                "[Lodge - Himinbjorg]", "Himinbjorg = true",
                "[Lodge - Signatures]", "Signature powers = true", "Utility powers = true",
                "[Lodge - Forms]", "Fylgja = true", "Hollow hall = true", "Bifrost gate = true", "Fetch = true", "Nid curse = true",
                "[Lodge - Veidithing]", "Veidithing = true", "Ullr tablet = true", "Ullr contracts = true",
                "[Spellcraft]", "Spellcraft = true", ""));
            File.WriteAllText(Path.Combine(Config, "midgardplus.cfg"),
                "[Admins]\nAdmin ids = " + new PlayerProfile("Ask").GetPlayerID() + "\n");
            System.Console.SetOut(new Tee(System.Console.Out));
            Host.Start(Config);
        }

        /// <summary>Sets a setting of the plug-in's config as a player or admin changes it while the world runs.</summary>
        public static void Set(string section, string key, object value)
        {
            Host.Plugin.Config[new BepInEx.Configuration.ConfigDefinition(section, key)].BoxedValue = value;
        }

        /// <summary>Takes up a sword unless one is in hand and eats, so the foes' blows do not keep the player staggered.</summary>
        public void FedAndArmed()
        {
            if (Player.m_localPlayer.GetCurrentWeapon().m_dropPrefab?.name != "SwordIron") Run("!spawn SwordIron", "!item SwordIron");
            Run("!spawn Sausages", "!item Sausages", "!spawn CookedDeerMeat", "!item CookedDeerMeat", "!wait 200");
        }

        /// <summary>Runs typed lines and hands back what they printed.</summary>
        public string Run(params string[] lines)
        {
            int from;
            lock (Shown) from = Shown.Length;
            foreach (string line in lines) Host.Line(line);
            lock (Shown) return Shown.ToString(from, Shown.Length - from);
        }

        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _to;
            public Tee(TextWriter to) { _to = to; }
            public override Encoding Encoding => _to.Encoding;
            public override void Write(char value) { lock (Shown) Shown.Append(value); _to.Write(value); }
            public override void Write(string value) { lock (Shown) Shown.Append(value); _to.Write(value); }
            public override void WriteLine(string value) { Write(value + "\n"); }
        }
    }
}
