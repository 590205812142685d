/*
 * Stand-in for the one HarmonyX member the plugin calls that Lib.Harmony lacks:
 * Harmony.PatchAll(Type), which applies every method-level [HarmonyPatch] of one class. Each such
 * method is handed to Lib.Harmony's Patch as a prefix or postfix of the method its attributes name.
 */
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var method in type.GetMethods(all))
            {
                var info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromMethod(method));
                if (info?.declaringType == null || info.methodName == null) continue;
                bool prefix = method.GetCustomAttributes(typeof(HarmonyPrefix), false).Any();
                bool postfix = method.GetCustomAttributes(typeof(HarmonyPostfix), false).Any();
                if (!prefix && !postfix) continue;
                var original = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes)
                    ?? throw new MissingMethodException(info.declaringType.FullName, info.methodName);
                harmony.Patch(original,
                    prefix: prefix ? new HarmonyMethod(method) : null,
                    postfix: postfix ? new HarmonyMethod(method) : null);
            }
        }
    }
}
