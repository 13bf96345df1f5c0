using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>The power builder: the classic panel, the Hall's window, swearing, the coin fee and the preview.</summary>
    [Collection("world")]
    public class BuilderTests
    {
        private readonly World _world;
        public BuilderTests(World world) { _world = world; }

        [Fact]
        public void Classic_builder_swears_the_draft_on_the_servers_verdict_and_unswears_it()
        {
            Fresh();
            string shown = Open("!click Slot 1");
            Assert.Contains("This slot is empty.", shown);
            Type("_name", "Iron Fist");
            shown = _world.Run("!click Bar", "!click Strike", "!click Fire");
            ClickBeside("Mighty", "+");
            ClickBeside("Night", "");
            shown = _world.Run("!screen");
            // The points: strike 2, fire 1, bar 1, mighty 2 = 6, at x0.75 for Styrkr's own family 5, less 2 for the oath.
            Assert.Contains("= 5", shown);
            Assert.Contains("3 / 12", shown);
            // The description names the shape, the element and the oath it is bound by.
            Assert.Contains("A next power of the styrkr family.  Fire: Deals fire harm.", shown);
            Assert.Contains("Bound by Night.", shown);

            shown = _world.Run("!click Swear", "!wait 0.3", "!screen");
            Assert.Contains("Sworn: the power is yours.", shown);
            PowerDef held = LodgeNet.Find(Lodge.Powers(Player.m_localPlayer), 0);
            Assert.Equal(("strike", "Iron Fist", "bar", "fire"), (held.shape, held.name, held.trigger, held.element));
            Assert.Equal("mighty", Assert.Single(held.mods).id);
            Assert.Equal(new[] { "night" }, held.oaths);

            shown = _world.Run("!click Unswear", "!wait 0.3", "!screen");
            Assert.Contains("Unsworn: the slot is empty.", shown);
            Assert.Null(LodgeNet.Find(Lodge.Powers(Player.m_localPlayer), 0));
        }

        [Fact]
        public void Scratch()
        {
            Fresh();
            World.Set(BuilderLook.Section, BuilderLook.Key, BuilderLook.Hall);
            string shown = Open();
            shown += "\n-----\n" + _world.Run("!click Odr", "!screen");
            BuilderPanel.Close();
            World.Set(BuilderLook.Section, BuilderLook.Key, BuilderLook.Classic);
            Open("!click Quake", "!wait 1");
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.position.y < -3000f && t.parent == null))
                shown += "\nROOT " + t.name + " kids " + t.childCount + " at " + t.position;
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent != null && t.parent.name == "MPL_PreviewStage"))
                shown += "\nKID " + t.name + " " + t.gameObject.activeSelf;
            System.IO.File.WriteAllText("/tmp/builder-screen.txt", shown);
        }

        // A hunter of rank 2 at Megin 10 with the omen's affinity, no coins, no powers, the classic look.
        private void Fresh()
        {
            BuilderPanel.Close();
            World.Set(BuilderLook.Section, BuilderLook.Key, BuilderLook.Classic);
            _world.Run("mpl_lodge reset confirm", "mpl_lodge rank 2", "mpl_lodge megin 10");
            Internal("Oathline", "Swear", "omen");
            _world.Run("!wait 0.3");
            Player.m_localPlayer.GetInventory().RemoveItem("$item_coins", 100000);
        }

        // Opens the builder from the ring warden's talk menu, then runs the lines.
        private string Open(params string[] then)
        {
            _world.Run("!spawn MPL_Hringvordr", "!use MPL_Hringvordr", "!click Forge a power");
            Assert.True(BuilderPanel.IsOpen);
            return _world.Run(then.Concat(new[] { "!screen" }).ToArray());
        }

        private static object Internal(string type, string method, params object[] args)
        {
            return typeof(Plugin).Assembly.GetType("MidgardPlus.Lodge." + type)
                .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }

        // Types into one of the panel's fields, as the player does.
        private void Type(string field, string text)
        {
            InputField input = (InputField)typeof(BuilderPanel).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            input.text = text;
            _world.Run("!wait 0.1");
        }

        // Clicks the button with that text on the row that names the label (a mod's stepper, an oath's toggle).
        private void ClickBeside(string label, string button)
        {
            Text name = UnityEngine.Object.FindObjectsOfType<Text>().First(t => t.gameObject.activeInHierarchy && t.text == label);
            for (Transform row = name.transform.parent; row != null; row = row.parent)
            {
                Button found = row.GetComponentsInChildren<Button>().FirstOrDefault(b => (b.GetComponentInChildren<Text>()?.text ?? "") == button);
                if (found == null) continue;
                found.onClick.Invoke();
                _world.Run("!wait 0.1");
                return;
            }
            throw new InvalidOperationException("no button " + button + " beside " + label);
        }
    }
}
