// Stand-in for MonoMod's runtime detours (MonoMod.RuntimeDetour), which no registry here serves. It
// hands each detour on to Lib.Harmony. Only methods returning void are hooked, and one hook a method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    /// <summary>
    /// Once applied, every call of the method, reflection included, goes to the delegate instead. The
    /// delegate gets an orig delegate that runs the original method, then the instance, then the call's
    /// arguments.
    /// </summary>
    public class Hook
    {
        private static readonly Dictionary<RuntimeMethodHandle, Hook> applied = new Dictionary<RuntimeMethodHandle, Hook>();

        // The method whose next call runs its original body, set while an orig delegate calls it.
        [ThreadStatic]
        private static MethodBase runningOriginal;

        private readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.Hook." + Guid.NewGuid());
        private Delegate orig;

        public Hook(MethodBase from, Delegate to)
        {
            Method = from;
            Target = to;
        }

        internal MethodBase Method { get; }

        internal Delegate Target { get; }

        public void Apply()
        {
            orig = CreateOrig(Target.Method.GetParameters()[0].ParameterType);
            applied[Method.MethodHandle] = this;
            harmony.Patch(Method, prefix: new HarmonyMethod(typeof(Hook).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        internal void Undo()
        {
            harmony.Unpatch(Method, HarmonyPatchType.Prefix, harmony.Id);
            applied.Remove(Method.MethodHandle);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (runningOriginal != null && runningOriginal.MethodHandle == __originalMethod.MethodHandle)
            {
                runningOriginal = null;
                return true;
            }
            Hook hook = applied[__originalMethod.MethodHandle];
            object[] origSelfAndArguments = new object[] { hook.orig, __instance }.Concat(__args).ToArray();
            LetThrough(() => hook.Target.DynamicInvoke(origSelfAndArguments));
            return false;
        }

        // An orig delegate of the type that the hook's first parameter declares: (self, arguments...) runs
        // the original method.
        private Delegate CreateOrig(Type origType)
        {
            ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            Expression selfAndArguments = Expression.NewArrayInit(typeof(object), parameters.Select(parameter => Expression.Convert(parameter, typeof(object))));
            Expression body = Expression.Call(Expression.Constant(this), typeof(Hook).GetMethod(nameof(RunOriginal), BindingFlags.Instance | BindingFlags.NonPublic), selfAndArguments);
            return Expression.Lambda(origType, body, parameters).Compile();
        }

        private void RunOriginal(object[] selfAndArguments)
        {
            runningOriginal = Method;
            try
            {
                LetThrough(() => Method.Invoke(selfAndArguments[0], selfAndArguments.Skip(1).ToArray()));
            }
            finally
            {
                runningOriginal = null;
            }
        }

        // Makes a reflective call, letting the called code's own exception through rather than the wrapper.
        private static void LetThrough(Action call)
        {
            try
            {
                call();
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly List<Hook> hooks = new List<Hook>();

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            var hook = new Hook(method, hookDelegate);
            hook.Apply();
            hooks.Add(hook);
        }

        // Takes off the hook that Add put on the same method with an equal delegate.
        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            Hook hook = hooks.FirstOrDefault(added => added.Method.MethodHandle == method.MethodHandle && added.Target.Equals(hookDelegate));
            if (hook != null)
            {
                hook.Undo();
                hooks.Remove(hook);
            }
        }
    }
}
