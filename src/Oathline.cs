/*
 * Carries oath and affinity-change requests either to a network type found by reflection or to a
 * judgement on this machine. Bind must run first, and it runs at world start: it looks up the send
 * methods, the builder panel and the server counters, and it wires the network events to OnSworn
 * and OnChanged. Swear and Change both need a local player and a free Busy window. On the remote
 * path they send the request and wait up to eight seconds. On the local path they judge a copy of
 * the state, adopt it on success and call the same handlers directly. The handlers clear the busy
 * window and raise Sworn or Changed with a reason that is never null.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    // The road between the bells and the server. When the network
    // module is there, every oath goes out as a packet and the answer
    // comes back on an event. When the module is out, the same
    // judgement runs on this machine.

    internal static class Oathline
    {
        /// <summary>
        /// Full type names looked up in this plugin's own assembly. When one is absent, its feature
        /// falls back: oaths are judged locally, or the builder stays unavailable.
        /// </summary>
        private const string NetType = "MidgardPlus.Lodge.LodgeNet";
        private const string PanelType = "MidgardPlus.Lodge.BuilderPanel";

        private static Type _net;
        private static MethodInfo _swear;
        private static MethodInfo _change;
        private static MethodInfo _open;
        /// <summary>
        /// Static field or property on the network type, read by Number only while Remote holds.
        /// </summary>
        private static MemberInfo _levelsLost;
        private static MemberInfo _coin;
        /// <summary>
        /// Set before any lookup is tried, so Bind's work happens at most once per process, even
        /// when that attempt threw.
        /// </summary>
        private static bool _bound;
        /// <summary>
        /// Deadline in Time.unscaledTime seconds. Zero or any past time means not busy.
        /// </summary>
        private static float _busyUntil;

        /// <summary>
        /// Arguments are kind, ok and reason.
        /// </summary>
        internal static event Action<string, bool, string> Sworn;
        internal static event Action<bool, string> Changed;

        /// <summary>
        /// Both send methods are needed. If either one is missing, swearing and changing both go
        /// local.
        /// </summary>
        internal static bool Remote => _swear != null && _change != null;

        internal static bool HasBuilder => _open != null;

        // One oath at a time, held longer while the answer has to come
        // from the server and back.

        internal static bool Busy => Time.unscaledTime < _busyUntil;

        /// <summary>
        /// Gives 0 when local, and 0 when the member is missing, unreadable or not an int.
        /// </summary>
        internal static int ServerLevelsLost => Remote ? Number(_levelsLost) : 0;
        internal static int ServerCoin => Remote ? Number(_coin) : 0;

        internal static void Bind()
        {
            if (_bound)
            {
                return;
            }
            // Set before the try, so a failed lookup is not retried when a later world starts.
            _bound = true;
            Assembly assembly = Assembly.GetExecutingAssembly();
            BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            try
            {
                // The builder is looked up before the network check, so it can be found even in a
                // build without the network module.
                _open = assembly.GetType(PanelType)?.GetMethod("Open", flags, null, new[] { typeof(int) }, null);
                _net = assembly.GetType(NetType);
                if (_net == null)
                {
                    Plugin.Log.LogInfo("The Lodge has no network module in this build, so oaths are judged on this machine.");
                    return;
                }
                _swear = _net.GetMethod("SendSwear", flags, null, new[] { typeof(string) }, null);
                _change = _net.GetMethod("SendChange", flags, null, new[] { typeof(Affinity) }, null);
                _levelsLost = Member("ChangedLevelsLost");
                _coin = Member("ChangedCoin");
                // Hands Hamskipti.Block to the network module as its ChangeBlock callback. A field
                // is tried first, then a writable property, and each only when its type is exactly
                // Func<string>. If neither matches, nothing is set.
                FieldInfo block = _net.GetField("ChangeBlock", flags);
                if (block != null && block.FieldType == typeof(Func<string>))
                {
                    block.SetValue(null, (Func<string>)Hamskipti.Block);
                }
                else
                {
                    PropertyInfo prop = _net.GetProperty("ChangeBlock", flags);
                    if (prop != null && prop.CanWrite && prop.PropertyType == typeof(Func<string>))
                    {
                        prop.SetValue(null, (Func<string>)Hamskipti.Block, null);
                    }
                }
                // Listen reads _net, so these calls must come after it is resolved.
                Listen("Sworn", "OnSworn");
                Listen("Changed", "OnChanged");
                if (!Remote)
                {
                    Plugin.Log.LogWarning("The Lodge network module lacks SendSwear or SendChange, so oaths are judged on this machine.");
                }
            }
            catch (Exception ex)
            {
                // Clearing both send methods makes Remote false. _open and anything else found
                // before the throw keep their values.
                _swear = null;
                _change = null;
                Plugin.Log.LogWarning("Could not reach the Lodge network module, so oaths are judged on this machine. " + ex.Message);
            }
        }

        internal static void Swear(string kind)
        {
            Player player = Player.m_localPlayer;
            if (player == null || Busy)
            {
                return;
            }
            if (Remote)
            {
                // Busy lasts eight unscaled seconds, or less if the answer reaches OnSworn sooner.
                _busyUntil = Time.unscaledTime + 8f;
                _swear.Invoke(null, new object[] { kind });
                return;
            }
            // Round-tripping through JSON gives a detached copy, so a failed judgement leaves the
            // live state untouched. Only Adopt writes the result back.
            LodgeState state = Lodge.Parse(Wire.ToJson(Lodge.State(player)));
            // The local judgement passes an empty salt and the proof built from the player's
            // current standing.
            bool ok = Progression.Apply(state, kind, player.GetPlayerID(), "",
                Trials.Proof(player), DateTime.UtcNow.Ticks, out string reason);
            if (ok)
            {
                Lodge.Adopt(player, Wire.ToJson(state));
            }
            // Called for success and failure alike, so subscribers see the same flow as with a
            // server answer.
            OnSworn(kind, ok, reason);
        }

        internal static void Change(Affinity to)
        {
            Player player = Player.m_localPlayer;
            if (player == null || Busy)
            {
                return;
            }
            if (Remote)
            {
                _busyUntil = Time.unscaledTime + 8f;
                _change.Invoke(null, new object[] { to });
                return;
            }
            LodgeState state = Lodge.Parse(Wire.ToJson(Lodge.State(player)));
            bool done = Hamskipti.Apply(state, to, DateTime.UtcNow.Ticks, out string reason);
            if (done)
            {
                Lodge.Adopt(player, Wire.ToJson(state));
            }
            OnChanged(done, reason);
        }

        /// <summary>
        /// Returns true only once Open returned without throwing. A missing builder or a thrown
        /// exception gives false.
        /// </summary>
        internal static bool OpenBuilder(int slot)
        {
            if (_open == null)
            {
                return false;
            }
            try
            {
                _open.Invoke(null, new object[] { slot });
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The power builder could not open: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Must stay public and static, because Listen finds it by name with Public and Static
        /// flags. Its parameters must also fit the network event's delegate type.
        /// </summary>
        public static void OnSworn(string kind, bool ok, string reason)
        {
            // Cleared before raising the event, so a subscriber may start the next oath at once.
            _busyUntil = 0f;
            try
            {
                var h = Sworn;
                // A throwing subscriber is logged here, so the exception never reaches the network
                // module that raised the answer.
                h?.Invoke(kind, ok, reason ?? "");
            }
            catch (Exception ex) { Plugin.Log.LogError("A Lodge oath step failed: " + ex); }
        }

        public static void OnChanged(bool ok, string reason)
        {
            _busyUntil = 0f;
            try
            {
                var h = Changed;
                // Same guard as in OnSworn. An empty string stands in for a null reason.
                h?.Invoke(ok, reason ?? "");
            }
            catch (Exception ex) { Plugin.Log.LogError("A Lodge hamskipti step failed: " + ex); }
        }

        /// <summary>
        /// If the handler's signature does not fit the event, CreateDelegate throws. Bind's catch
        /// then turns the remote path off.
        /// </summary>
        private static void Listen(string eventName, string handler)
        {
            EventInfo evt = _net.GetEvent(eventName, BindingFlags.Public | BindingFlags.Static);
            if (evt == null)
            {
                Plugin.Log.LogWarning("The Lodge network module has no " + eventName + " event.");
                return;
            }
            MethodInfo method = typeof(Oathline).GetMethod(handler, BindingFlags.Public | BindingFlags.Static);
            evt.AddEventHandler(null, Delegate.CreateDelegate(evt.EventHandlerType, method));
        }

        private static MemberInfo Member(string name)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            // A field is preferred over a property of the same name. Null when neither exists.
            return (MemberInfo)_net.GetField(name, flags) ?? _net.GetProperty(name, flags);
        }

        private static int Number(MemberInfo member)
        {
            try
            {
                // Any exception, and any value that is not a boxed int, gives 0.
                object value = member is FieldInfo f ? f.GetValue(null) : (member as PropertyInfo)?.GetValue(null, null);
                return value is int number ? number : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
