using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Watches the keys, the player's health and the combat words, and fires the powers set to each trigger.
    /// </summary>
    internal static class Triggers
    {
        /// <summary>
        /// These strings are matched against PowerDef.trigger, so renaming one breaks every power
        /// saved with the old name.
        /// </summary>
        internal const string Key = "key";
        internal const string Bar = "bar";
        internal const string Parry = "parry";
        internal const string Kill = "kill";
        internal const string Nth = "nth";
        internal const string Low = "low";

        /// <summary>The number of swings a Nth power counts to.</summary>
        internal const int Every = 4;

        /// <summary>The share of health a Low is struck below, and the share to climb over before another.</summary>
        internal const float LowShare = 0.30f;
        /// <summary>
        /// Raising the rearm share above LowShare leaves a gap between the two, so health that
        /// wobbles around 30% fires only once until it climbs back to 35%.
        /// </summary>
        internal const float LowRearm = 0.35f;

        /// <summary>
        /// There is one swing count per power slot, four slots in all.
        /// </summary>
        private static readonly int[] Swings = new int[4];
        private static bool _lowArmed = true;

        /// <summary>An owned bar loosed within a short while strikes once, the blow riding it.</summary>
        private const float Together = 0.75f;
        /// <summary>
        /// Starting at -10 lets the very first bar fire at once.
        /// </summary>
        private static float _barAt = -10f;

        private const string WordSwing = "swing";
        private const string WordParry = "parry";
        private const string WordKill = "kill";
        private const string WordFullBar = "full_bar";

        /// <summary>The key the gather is held against, -1 once nothing is.</summary>
        private static int _holdSlot = -1;
        /// <summary>
        /// The start time is checked against the shape's hold time in Tick.
        /// </summary>
        private static float _holdAt;

        /// <summary>True when the shortcut is pressed this frame together with its modifiers.</summary>
        internal static bool Down(KeyboardShortcut shortcut)
        {
            // The key has to go down this frame, while the modifiers only have to be held.
            KeyCode key = shortcut.MainKey;
            if (key == KeyCode.None || !Input.GetKeyDown(key))
            {
                return false;
            }
            bool heldControl = false;
            bool heldAlt = false;
            bool heldShift = false;
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
                heldControl |= modifier == KeyCode.LeftControl || modifier == KeyCode.RightControl;
                heldAlt |= modifier == KeyCode.LeftAlt || modifier == KeyCode.RightAlt;
                heldShift |= modifier == KeyCode.LeftShift || modifier == KeyCode.RightShift;
            }

            // Every other modifier has to be let go, so Home is not Control+Shift+Home.
            foreach (KeyCode modifier in ModifierKeys)
            {
                if (modifier == key)
                {
                    continue;
                }
                bool control = modifier == KeyCode.LeftControl || modifier == KeyCode.RightControl;
                bool alt = modifier == KeyCode.LeftAlt || modifier == KeyCode.RightAlt;
                bool shift = modifier == KeyCode.LeftShift || modifier == KeyCode.RightShift;
                // A stray key on the same side as a held modifier kind is allowed, such as right
                // Shift while left Shift is the modifier. Any key that is neither Control nor Alt
                // counts as Shift.
                if ((control && heldControl) || (alt && heldAlt) || (!control && !alt && heldShift))
                {
                    continue;
                }
                if (Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }


        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl,
            KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt
        };

        /// <summary>True when the chat, a menu or a text field has the keys.</summary>
        internal static bool Typing()
        {
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true;
            }
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen()
                || Hud.InRadial() || Hud.IsPieceSelectionVisible() || MeginBook.IsOpen
                || QuestBoard.IsOpen || TalkMenu.IsOpen)
            {
                return true;
            }
            return FieldFocused();
        }

        /// <summary>True when the EventSystem holds a focused text field, Unity's InputField and TextMesh Pro's alike.</summary>
        private static bool FieldFocused()
        {
            EventSystem system = EventSystem.current;
            GameObject selected = system != null ? system.currentSelectedGameObject : null;
            if (selected == null)
            {
                return false;
            }

            InputField field = selected.GetComponent<InputField>();
            if (field != null && field.isFocused)
            {
                return true;
            }

            TMPro.TMP_InputField tmp = selected.GetComponent<TMPro.TMP_InputField>();
            return tmp != null && tmp.isFocused;
        }

        /// <summary>
        /// Polls while the Lodge is on: the low health trigger, the held gather, the power keys and the stance keys.
        /// </summary>
        internal static void Tick(Player player)
        {
            // Death rearms the low trigger, so a low-health power can fire again after respawning.
            if (player == null || player.IsDead())
            {
                _lowArmed = true;
                return;
            }

            // The low check runs before Typing, so it still fires while a menu or the chat is
            // open.
            float health = player.GetHealthPercentage();
            if (health >= LowRearm)
            {
                _lowArmed = true;
            }
            else if (health < LowShare && _lowArmed)
            {
                _lowArmed = false;
                Fire(player, Low, null, Vector3.zero);
            }

            if (Typing())
            {
                return;
            }

            // A held gather ends on the release, or when the shape's hold time has run down, for then the cast goes of itself.
            if (_holdSlot >= 0)
            {
                // Find is called again on every frame while a gather is held, so a power moved out
                // of the slot cancels the gather.
                ConfigEntry<KeyboardShortcut> held = CastSettings.Keys[_holdSlot];
                PowerDef heldPower = Caster.Find(player, _holdSlot);
                ShapeInfo heldShape = heldPower != null ? Catalog.Shape(heldPower.shape) : null;
                // Letting go early, or losing the power or its shape, cancels with a "too short"
                // message that gives the hold time, as in 1.5 to one decimal.
                if (held == null || heldShape == null || !Input.GetKey(held.Value.MainKey))
                {
                    if (heldPower != null && heldShape != null)
                    {
                        Caster.Say(player, Api.TextApi.T("lodge_cast_hold_short",
                            Caster.NameOf(heldPower),
                            heldShape.hold.ToString("0.#", CultureInfo.InvariantCulture)));
                    }
                    _holdSlot = -1;
                }
                else if (Time.time - _holdAt >= heldShape.hold)
                {
                    // The slot is cleared before Cast so that a cast which reenters here cannot
                    // start the same gather twice.
                    int casting = _holdSlot;
                    _holdSlot = -1;
                    Caster.Cast(casting);
                }
            }

            for (int i = 0; i < 4; i++)
            {
                if (CastSettings.Keys[i] == null || !Down(CastSettings.Keys[i].Value))
                {
                    continue;
                }

                // A power whose shape has a hold time is gathered while its key is held, and cast once that time has run.
                PowerDef pending = Caster.Find(player, i);
                ShapeInfo holding = pending != null ? Catalog.Shape(pending.shape) : null;
                if (holding != null && holding.hold > 0f)
                {
                    // A second key pressed during a gather replaces the first, and no message
                    // about the earlier one is given.
                    _holdSlot = i;
                    _holdAt = Time.time;
                    PowerFx.Gather(player, MeginFx.Tone(Lodge.AffinityOf(player)), holding.hold);
                    // Other clients get the gather direction scaled to at least 1.05, so a short
                    // hold still sends a non-zero length.
                    LodgeNet.SendLook("fx.gather", string.IsNullOrEmpty(pending.element) ? "megin" : pending.element, player.transform.position, player.transform.forward * Mathf.Max(1.05f, holding.hold));
                    Caster.Say(player, Api.TextApi.T("lodge_cast_hold", Caster.NameOf(pending)));
                    continue;
                }

                Caster.Cast(i);
            }

            for (int i = 0; i < CastSettings.StanceKeys.Length; i++)
            {
                if (CastSettings.StanceKeys[i] == null || !Down(CastSettings.StanceKeys[i].Value))
                {
                    continue;
                }
                // Stance keys count from one, so the first key is order 1.
                StanceInfo stance = Growth.StanceAt(i + 1);
                if (stance != null)
                {
                    Stances.Toggle(stance.id);
                }
            }
        }


        /// <summary>
        /// The combat words: a swing struck, a parry made, a kill, and a full bar loosed with a legendary item.
        /// </summary>
        internal static void Heard(Player player, ItemDrop.ItemData item, string word, Character target, Vector3 point)
        {
            // Only the local player's own combat words are counted, and only while the Lodge is
            // on.
            if (!Lodge.On || player == null || player != Player.m_localPlayer)
            {
                return;
            }

            switch (word)
            {
                case WordSwing:
                    Swung(player);
                    break;
                case WordParry:
                    Fire(player, Parry, target, point);
                    break;
                case WordKill:
                    Fire(player, Kill, target, point);
                    break;
                case WordFullBar:
                    // A full bar counts only for an item that has a legend id.
                    if (item != null && !string.IsNullOrEmpty(Api.PowerApi.LegendId(item)))
                    {
                        Loosed(player, target, point);
                    }
                    break;
            }
        }

        /// <summary>
        /// A finished finisher looses the bar for the local player.
        /// </summary>
        internal static void Finisher(string legend, bool done)
        {
            Player player = Player.m_localPlayer;
            if (done && Lodge.On && player != null)
            {
                Loosed(player, null, Vector3.zero);
            }
        }

        /// <summary>
        /// Fires the bar trigger, once within a short while.
        /// </summary>
        private static void Loosed(Player player, Character target, Vector3 point)
        {
            // Blows within 0.75 s count as one loosing. The second clause lets it fire again if
            // Time.time has gone back below the last mark, as on a new world.
            if (Time.time - _barAt < Together && Time.time >= _barAt)
            {
                return;
            }
            _barAt = Time.time;
            Fire(player, Bar, target, point);
        }

        /// <summary>
        /// A swing counts for each power set to Nth, until the count is reached and it begins again.
        /// </summary>
        private static void Swung(Player player)
        {
            for (int i = 0; i < 4; i++)
            {
                PowerDef power = Caster.Find(player, i);
                if (power == null || power.trigger != Nth)
                {
                    // A slot whose power is not set to Nth starts its count over at zero, so
                    // changing the power resets the count.
                    Swings[i] = 0;
                    continue;
                }
                Swings[i]++;
                // Every fourth swing fires, and the count then starts again at zero.
                if (Swings[i] >= Every)
                {
                    Swings[i] = 0;
                    Caster.Try(i, Nth, null, Vector3.zero, false);
                }
            }
        }

        private static void Fire(Player player, string trigger, Character target, Vector3 point)
        {
            for (int i = 0; i < 4; i++)
            {
                PowerDef power = Caster.Find(player, i);
                if (power == null || power.trigger != trigger)
                {
                    continue;
                }
                // Every slot that matches the trigger is tried, so one trigger can fire several
                // powers.
                Caster.Try(i, trigger, target, point, false);
            }
        }

        /// <summary>
        /// Clears the swing counts and the held gather, and arms the low health trigger again.
        /// </summary>
        internal static void Forget()
        {
            for (int i = 0; i < Swings.Length; i++)
            {
                Swings[i] = 0;
            }
            _lowArmed = true;
            // A gather held during the reset is dropped without casting.
            _holdSlot = -1;
        }
    }
}
