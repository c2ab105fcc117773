// Stand-in for MonoMod's hook library: HookGen's endpoint manager, handing each hook on to Harmony (Lib.Harmony).
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    /// <summary>
    /// A hook is a delegate (orig, self) that runs in place of the method; orig runs the next hook
    /// added before it, and the method's own body after the first. Each method is patched once with
    /// a prefix that runs the hooks and skips the body, unless orig is calling it.
    /// </summary>
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new();

        [ThreadStatic]
        private static bool runOriginal;

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out var methodHooks))
            {
                hooks[method] = methodHooks = new();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager), nameof(Prefix)));
            }
            methodHooks.Add(hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.TryGetValue(method, out var methodHooks))
            {
                methodHooks.Remove(hookDelegate);
            }
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance)
        {
            if (runOriginal || hooks[__originalMethod].Count == 0)
            {
                runOriginal = false;
                return true;
            }
            Call(__originalMethod, hooks[__originalMethod].Count - 1, __instance);
            return false;
        }

        private static void Call(MethodBase method, int index, object self)
        {
            if (index < 0)
            {
                runOriginal = true;
                method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
            var hook = hooks[method][index];
            Action<object> next = nextSelf => Call(method, index - 1, nextSelf);
            var orig = Delegate.CreateDelegate(hook.Method.GetParameters()[0].ParameterType, next.Target, next.Method);
            hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, new[] { orig, self }, null);
        }
    }
}
