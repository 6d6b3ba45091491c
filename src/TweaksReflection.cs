using System;
using System.Reflection;
using Mafi;

namespace TweaksPP
{
    /// <summary>
    /// Reflection lookups for host members that may be missing in another game version. Each
    /// returns the member or, when it is not there, logs one warning naming the feature that needs
    /// it and returns null; none of them throws.
    /// </summary>
    public static class TweaksReflection
    {
        public static Type GetTypeOrWarn(string assemblyQualifiedName, string feature)
        {
            Type type = null;
            try { type = Type.GetType(assemblyQualifiedName, false); }
            catch (Exception) { }
            return type ?? Warn<Type>(feature, "type " + assemblyQualifiedName);
        }

        public static FieldInfo GetFieldOrWarn(Type type, string name, BindingFlags flags, string feature)
        {
            FieldInfo field = null;
            try { field = type?.GetField(name, flags); }
            catch (Exception) { }
            return field ?? Warn<FieldInfo>(feature, "field " + type?.Name + "." + name);
        }

        /// <summary>With <paramref name="paramTypes"/> null the first method of that name is taken.</summary>
        public static MethodInfo GetMethodOrWarn(Type type, string name, BindingFlags flags, string feature, Type[] paramTypes)
        {
            MethodInfo method = null;
            try
            {
                if (type != null && paramTypes != null)
                {
                    method = type.GetMethod(name, flags, null, paramTypes, null);
                }
                else if (type != null)
                {
                    method = Array.Find(type.GetMethods(flags), m => m.Name == name);
                }
            }
            catch (Exception) { }
            return method ?? Warn<MethodInfo>(feature, "method " + type?.Name + "." + name);
        }

        public static PropertyInfo GetPropertyOrWarn(Type type, string name, BindingFlags flags, string feature)
        {
            PropertyInfo property = null;
            try { property = Array.Find(type?.GetProperties(flags) ?? new PropertyInfo[0], p => p.Name == name); }
            catch (Exception) { }
            return property ?? Warn<PropertyInfo>(feature, "property " + type?.Name + "." + name);
        }

        private static T Warn<T>(string feature, string what) where T : class
        {
            try { Log.Warning(feature + ": " + what + " not found, the feature stays off."); }
            catch (Exception) { }
            return null;
        }
    }
}
