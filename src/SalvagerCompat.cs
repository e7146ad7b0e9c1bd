using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace TorvoZo
{
    // Enigma's Item Salvager patches some of the methods this plugin patches. When it is loaded, its
    // patches on those methods are put back to run after this plugin's, so the station boxes'
    // routing and guards decide first. Without it nothing is touched.
    internal static class SalvagerCompat
    {
        private const string SalvagerGuid = "DallaNo.EnigmasItemSalvager";

        internal static bool Active => Chainloader.PluginInfos.ContainsKey(SalvagerGuid);

        internal static void Apply(Harmony harmony)
        {
            if (!Active) return;
            Assembly salvager = Chainloader.PluginInfos[SalvagerGuid].Instance?.GetType().Assembly;
            foreach (MethodBase method in harmony.GetPatchedMethods().ToList())
            {
                Patches info = Harmony.GetPatchInfo(method);
                RunAfter(harmony, method, salvager, info.Prefixes, (h, m) => h.Patch(method, prefix: m));
                RunAfter(harmony, method, salvager, info.Postfixes, (h, m) => h.Patch(method, postfix: m));
                RunAfter(harmony, method, salvager, info.Transpilers, (h, m) => h.Patch(method, transpiler: m));
                RunAfter(harmony, method, salvager, info.Finalizers, (h, m) => h.Patch(method, finalizer: m));
            }
        }

        private static void RunAfter(Harmony ours, MethodBase method, Assembly salvager, IEnumerable<Patch> patches,
            Action<Harmony, HarmonyMethod> patch)
        {
            foreach (Patch p in patches.Where(p => p.owner != ours.Id && p.PatchMethod.DeclaringType?.Assembly == salvager).ToList())
            {
                var theirs = new Harmony(p.owner);
                theirs.Unpatch(method, p.PatchMethod);
                patch(theirs, new HarmonyMethod(p.PatchMethod, p.priority, p.before, p.after.Append(ours.Id).ToArray()));
                Plugin.Log.LogInfo($"Salvager patch {p.PatchMethod.DeclaringType?.Name}.{p.PatchMethod.Name} on {method.DeclaringType?.Name}.{method.Name} now runs after this plugin's.");
            }
        }
    }
}
