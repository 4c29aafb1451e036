/*
 * Finds types by name across the loaded assemblies, then reads, writes and calls their members
 * through reflection. Failures come back as null or false rather than as exceptions, so callers
 * can probe for members without their own try/catch. The PhotonNetwork type is resolved once and
 * cached, even when it is not found. Get checks a property before a field, Set checks a field
 * before a property, and Set converts the value to the member's type first.
 */
using System;
using System.Linq;
using System.Reflection;

namespace RoundsLanRejoin
{
    /// <summary>Assembly lookup and reflection, kept separate from the behaviour.</summary>
    internal static class Ref
    {
        internal static Type PhotonNetwork
        {
            get
            {
                if (!_resolved)
                {
                    // The flag is set before the lookup, so a miss is cached as well: NOT FOUND is
                    // logged once and the lookup is never retried.
                    _resolved = true;
                    _photonNetwork = Find("Photon.Pun.PhotonNetwork") ?? Find("PhotonNetwork");
                    Plugin.Log.LogInfo("[REJOIN] PhotonNetwork: " +
                        (_photonNetwork == null ? "NOT FOUND" : _photonNetwork.Assembly.GetName().Name));
                }
                return _photonNetwork;
            }
        }
        private static Type _photonNetwork;
        private static bool _resolved;

        internal static Type Find(string fullName)
        {
            // Each loaded assembly is asked in turn, and the first match wins; an assembly that
            // throws is skipped.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            // This is a fallback for Photon types whose assembly may not be loaded yet: it loads
            // that assembly by name, so "Photon.Realtime.X" loads PhotonRealtime. Other names,
            // such as NetworkConnectionHandler, get no hint and return null.
            var hint = fullName.StartsWith("Photon.Pun") ? "PhotonUnityNetworking"
                     : fullName.StartsWith("Photon.Realtime") ? "PhotonRealtime"
                     : fullName.StartsWith("ExitGames") ? "Photon3Unity3D" : null;
            if (hint != null)
            {
                try { var t = Assembly.Load(hint).GetType(fullName, false); if (t != null) return t; }
                catch { }
            }
            return null;
        }

        internal static object GetStatic(Type t, string name) { return Get(t, name, true); }

        internal static bool GetStaticBool(Type t, string name)
        {
            object v = Get(t, name, true);
            // Returns true only for a boxed true; a missing member, a null or any non-bool value
            // all give false.
            return v is bool && (bool)v;
        }

        internal static object Get(object target, string name, bool isStatic = false)
        {
            if (target == null) return null;
            // When isStatic is set, the target must be the Type itself, not an instance.
            var type = isStatic ? (Type)target : target.GetType();
            const BindingFlags baseFlags = BindingFlags.Public | BindingFlags.NonPublic;
            try
            {
                var p = type.GetProperty(name, baseFlags | (isStatic ? BindingFlags.Static : BindingFlags.Instance));
                // A property that cannot be read falls through to a field of the same name.
                if (p != null && p.CanRead) return p.GetValue(isStatic ? null : target, null);
                var f = type.GetField(name, baseFlags | (isStatic ? BindingFlags.Static : BindingFlags.Instance));
                if (f != null) return f.GetValue(isStatic ? null : target);
            }
            catch { }
            return null;
        }

        internal static bool Set(object target, string name, object value, bool isStatic = false)
        {
            if (target == null) return false;
            var type = isStatic ? (Type)target : target.GetType();
            const BindingFlags baseFlags = BindingFlags.Public | BindingFlags.NonPublic;
            try
            {
                // Set checks the field first, the opposite order to Get. It returns true only when
                // a write actually happened; any exception, including one from Coerce, is logged
                // and ends in false.
                var f = type.GetField(name, baseFlags | (isStatic ? BindingFlags.Static : BindingFlags.Instance));
                if (f != null) { f.SetValue(isStatic ? null : target, Coerce(f.FieldType, value)); return true; }
                var p = type.GetProperty(name, baseFlags | (isStatic ? BindingFlags.Static : BindingFlags.Instance));
                if (p != null && p.CanWrite) { p.SetValue(isStatic ? null : target, Coerce(p.PropertyType, value), null); return true; }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[REJOIN] could not set " + name + ": " + ex.Message); }
            return false;
        }

        internal static void SetStatic(Type t, string name, object value) { Set(t, name, value, true); }

        internal static object CallStatic(Type t, string name, Type[] types, object[] args)
        {
            try
            {
                // Only public static methods with exactly these parameter types are matched. A
                // missing method, a failed call and a void method all return null, so callers
                // cannot tell these apart.
                var m = t.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, types, null);
                if (m == null) return null;
                return m.Invoke(null, args);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[REJOIN] " + name + " failed: " + ex.Message);
                return null;
            }
        }

        private static object Coerce(Type target, object value)
        {
            // Null passes through unchanged. A string going into an enum is parsed without regard
            // to case. Anything else goes through Convert.ChangeType, so an int 5 aimed at a float
            // field becomes 5f. If that conversion fails, the original value is returned, and
            // SetValue then throws inside Set's try.
            if (value == null) return null;
            if (target.IsInstanceOfType(value)) return value;
            if (target.IsEnum && value is string) return Enum.Parse(target, (string)value, true);
            try { return Convert.ChangeType(value, target); }
            catch { return value; }
        }
    }
}
