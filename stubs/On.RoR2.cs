// Stand-in for the MMHOOK On.RoR2 hooks: an event of hook delegates per hooked method. The game's
// method runs its hooks in the order that they were added; the innermost orig is its own body.
// Not the real library.
using System;
using RoR2;

namespace On.RoR2
{
    internal static class HookChain
    {
        // Wraps the body in each hook, the first one added outermost.
        internal static T Build<T>(Delegate hooks, T body, Func<Delegate, T, T> wrap) where T : Delegate
        {
            Delegate[] list = hooks?.GetInvocationList() ?? new Delegate[0];
            for (int i = list.Length - 1; i >= 0; i--) body = wrap(list[i], body);
            return body;
        }
    }

    public static class PickupPickerController
    {
        public delegate void orig_OnInteractionBegin(global::RoR2.PickupPickerController self, Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.PickupPickerController self, Interactor activator);
        public static event hook_OnInteractionBegin OnInteractionBegin;

        internal static orig_OnInteractionBegin Chain(orig_OnInteractionBegin body) =>
            HookChain.Build(OnInteractionBegin, body, (h, inner) => (s, a) => ((hook_OnInteractionBegin)h)(inner, s, a));
    }

    public static class CraftingController
    {
        public delegate void orig_OnConfirmServer(global::RoR2.CraftingController self);
        public delegate void hook_OnConfirmServer(orig_OnConfirmServer orig, global::RoR2.CraftingController self);
        public static event hook_OnConfirmServer OnConfirmServer;

        internal static orig_OnConfirmServer Chain(orig_OnConfirmServer body) =>
            HookChain.Build(OnConfirmServer, body, (h, inner) => s => ((hook_OnConfirmServer)h)(inner, s));
    }

    public static class MealPrepController
    {
        public delegate void orig_BeginCookingServer(global::RoR2.MealPrepController self, Interactor actor,
            PickupIndex[] ingredients, PickupIndex reward, int quantity);
        public delegate void hook_BeginCookingServer(orig_BeginCookingServer orig, global::RoR2.MealPrepController self,
            Interactor actor, PickupIndex[] ingredients, PickupIndex reward, int quantity);
        public static event hook_BeginCookingServer BeginCookingServer;

        internal static orig_BeginCookingServer Chain(orig_BeginCookingServer body) =>
            HookChain.Build(BeginCookingServer, body, (h, inner) => (s, a, p, r, q) => ((hook_BeginCookingServer)h)(inner, s, a, p, r, q));
    }
}
