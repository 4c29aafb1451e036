/*
 * Installs Harmony prefixes from Plugin onto two instance methods of the game's
 * NetworkConnectionHandler, which is found by name through Ref.Find. PatchAll creates one Harmony
 * instance keyed by Plugin.Guid and tries each hook on its own, counting the successes. A missing
 * type, a missing method or a failed patch is logged and reported as false instead of thrown, so
 * one hook failing does not stop the other.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RoundsLanRejoin
{
    /// <summary>
    /// Hooks the two game callbacks that sit between us and a LAN match.
    ///
    ///  NetworkConnectionHandler.OnDisconnected - our own connection dropped.
    ///
    ///  NetworkConnectionHandler.OnPlayerLeftRoom - someone else left.
    /// </summary>
    internal static class Patcher
    {
        /// <summary>
        /// Returns how many hooks went in, from 0 to 2, so the caller can tell a partial install
        /// from a full one.
        /// </summary>
        internal static int PatchAll()
        {
            var harmony = new Harmony(Plugin.Guid);

            int patched = 0;
            if (PatchDisconnect(harmony)) patched++;
            if (PatchPlayerLeft(harmony)) patched++;

            Plugin.Log.LogInfo("[REJOIN] patched " + patched + " game callback(s)");
            return patched;
        }

        private static bool PatchDisconnect(Harmony harmony)
        {
            try
            {
                var type = Ref.Find("NetworkConnectionHandler");
                if (type == null)
                {
                    Plugin.Log.LogWarning("[REJOIN] NetworkConnectionHandler not found");
                    return false;
                }

                MethodInfo target = null;
                // Searches public and non-public instance methods and takes the first one named
                // OnDisconnected with exactly one parameter; overloads with any other parameter
                // count are skipped.
                foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (m.Name != "OnDisconnected") continue;
                    if (m.GetParameters().Length != 1) continue;
                    target = m;
                    break;
                }
                if (target == null)
                {
                    Plugin.Log.LogWarning("[REJOIN] no OnDisconnected to patch");
                    return false;
                }

                // The prefix is looked up on Plugin by this exact string as a static non-public
                // method, so renaming that method on Plugin means changing this string too.
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(Plugin).GetMethod(
                        "OnDisconnectedPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                Plugin.Log.LogInfo("[REJOIN] hooked " + Describe(target));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[REJOIN] could not hook OnDisconnected: " + ex.Message);
                return false;
            }
        }

        private static bool PatchPlayerLeft(Harmony harmony)
        {
            try
            {
                var type = Ref.Find("NetworkConnectionHandler");
                // Returns without logging, because PatchAll runs PatchDisconnect first with the
                // same type name, and that call has already logged the missing type.
                if (type == null) return false;

                MethodInfo target = null;
                foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (m.Name != "OnPlayerLeftRoom") continue;
                    if (m.GetParameters().Length != 1) continue;
                    target = m;
                    break;
                }
                if (target == null)
                {
                    Plugin.Log.LogWarning("[REJOIN] no OnPlayerLeftRoom to patch");
                    return false;
                }

                // Same pattern as the disconnect hook, but it binds Plugin's
                // OnPlayerLeftRoomPrefix to the one-parameter OnPlayerLeftRoom.
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(Plugin).GetMethod(
                        "OnPlayerLeftRoomPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                Plugin.Log.LogInfo("[REJOIN] hooked " + Describe(target));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[REJOIN] could not hook OnPlayerLeftRoom: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a log label from short type names, as DeclaringType.Method(ParamType), so the log
        /// shows which overload was hooked.
        /// </summary>
        private static string Describe(MethodBase m)
        {
            return m.DeclaringType.Name + "." + m.Name + "(" +
                   string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name).ToArray()) + ")";
        }
    }
}
