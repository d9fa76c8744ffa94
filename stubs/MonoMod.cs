// Stand-in for MonoMod.RuntimeDetour's Hook, on Lib.Harmony: from then on a call of `from` runs `to`, whose first
// argument is a delegate that runs the original's own body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public sealed class Hook
    {
        static readonly Harmony harmony = new("MonoMod.RuntimeDetour.Hook");
        static readonly Dictionary<MethodBase, Hook> hooks = new();
        readonly Delegate to;
        readonly Delegate original;
        // While `to` runs, a call of the method goes to its own body
        bool inside;

        public Hook(MethodBase from, Delegate to)
        {
            this.to = to;
            original = Delegate.CreateDelegate(to.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType, (MethodInfo)from);
            hooks[from] = this;
            harmony.Patch(from, new HarmonyMethod(typeof(Hook).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            var hook = hooks[__originalMethod];
            if (hook.inside) return true;
            hook.inside = true;
            try { hook.to.DynamicInvoke(new object[] { hook.original, __instance }.Concat(__args).ToArray()); }
            catch (TargetInvocationException e) { throw e.InnerException; }
            finally { hook.inside = false; }
            return false;
        }
    }
}
