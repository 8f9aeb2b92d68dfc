/*
 * Applies Harmony patches without a compile-time Harmony reference: the Harmony types are found by
 * name among the loaded assemblies. On first use, one Harmony instance, its Patch method and the
 * HarmonyMethod constructor are fetched and kept in static fields. Callers look up targets with
 * Class, Field and Method, then hand them to Before or After. They wrap each whole setup in Fit,
 * so any exception becomes a logged warning and a false result instead of stopping the other
 * setups.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ValriNex
{
    // patches to parts of the game that are not ours, applied by hand while
    // the game runs, through whichever loaded assembly holds Harmony
    internal static class Patches
    {
        /// <summary>
        /// Both visibilities and both kinds of member, so private or static targets are found as
        /// well as public instance ones.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
                                       | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// FindHarmony sets this together with patch and wrap, and a non-null patch is what marks
        /// the lookup as already done.
        /// </summary>
        private static object harmony;
        private static MethodInfo    patch;
        private static ConstructorInfo wrap;

        // a type, from whichever loaded assembly holds it
        public static Type Class(string name)
        {
            // Assemblies are tried in load order and the first match wins; the result is null when
            // none has the type, so callers check it.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type wanted = assembly.GetType(name, false);
                if (wanted != null) return wanted;
            }
            return null;
        }

        // one piece left out does not take the others with it
        public static bool Fit(string what, Action preparations)
        {
            try { preparations(); return true; }
            catch (Exception ex)
            {
                Debug.LogWarning("[ValriNex] left as it is: " + what + " (" + ex.Message + ")");
                return false;
            }
        }

        public static FieldInfo Field(Type type, string name, Type holds)
        {
            FieldInfo found = type.GetField(name, Any);
            // This throws rather than returning null when the field is missing or its type can't
            // be assigned to holds, so Fit reports the piece by name.
            if (found == null || !holds.IsAssignableFrom(found.FieldType))
                throw new Exception("no " + name + " in " + type.Name);
            return found;
        }

        public static MethodInfo Method(Type type, string name, int parameters)
        {
            // Overloads are told apart only by parameter count; the first method in reflection's
            // order with that name and count is taken.
            foreach (MethodInfo found in type.GetMethods(Any))
                if (found.Name == name && found.GetParameters().Length == parameters) return found;
            throw new Exception("no " + name + " in " + type.Name);
        }

        // ours runs after the method, as a postfix
        public static void After(MethodInfo method, Type from, string ours)
        {
            Add(method, from, ours, 2);
        }

        // ours runs before the method, as a prefix
        public static void Before(MethodInfo method, Type from, string ours)
        {
            Add(method, from, ours, 1);
        }

        /// <summary>
        /// where is an index into Harmony's Patch parameters: 1 is the prefix slot and 2 the
        /// postfix slot. ours must be a non-public static method of from.
        /// </summary>
        private static void Add(MethodInfo method, Type from, string ours, int where)
        {
            if (patch == null) FindHarmony();
            MethodInfo ourMethod = from.GetMethod(ours, BindingFlags.Static | BindingFlags.NonPublic);
            if (ourMethod == null) throw new Exception("no " + ours + " in " + from.Name);

            // Harmony is reached through reflection, so the call and its
            // argument are fetched and handed over
            object[] arguments = new object[patch.GetParameters().Length];
            arguments[0] = method;
            arguments[where] = wrap.Invoke(new object[] { ourMethod });
            try { patch.Invoke(harmony, arguments); }
            catch (TargetInvocationException caught)
            {
                // Reflection wraps whatever Patch throws; the inner exception is rethrown so that
                // Fit logs Harmony's own message.
                throw caught.InnerException ?? caught;
            }
        }

        private static void FindHarmony()
        {
            Type harmonyClass = Class("HarmonyLib.Harmony");
            Type harmonyMethod = Class("HarmonyLib.HarmonyMethod");
            if (harmonyClass == null || harmonyMethod == null) throw new Exception("no Harmony");

            MethodInfo patchMethod = null;
            foreach (MethodInfo m in harmonyClass.GetMethods())
            {
                ParameterInfo[] p = m.GetParameters();
                // The overload wanted takes the original as a MethodBase first and has a parameter
                // named postfix at index 2, which is what makes Add's slot indexes line up.
                if (m.Name == "Patch" && p.Length >= 4
                    && p[0].ParameterType == typeof(MethodBase) && p[2].Name == "postfix") patchMethod = m;
            }
            wrap = harmonyMethod.GetConstructor(new Type[] { typeof(MethodInfo) });
            if (patchMethod == null || wrap == null) throw new Exception("another kind of Harmony");

            // The instance is created only after both lookups succeed, so a failed attempt leaves
            // patch null and the next Add tries again.
            harmony = Activator.CreateInstance(harmonyClass, new object[] { "ValriNex" });
            patch = patchMethod;
        }
    }
}
