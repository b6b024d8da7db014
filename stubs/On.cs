// Stand-in for MonoMod's HookGen assemblies (On.Celeste, On.Monocle): an event for each method that
// draroNia hooks, with its orig_ and hook_ delegates. The method runs its handlers, the last one
// added outermost, with its own body as the innermost orig.
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Xna.Framework;
using C = Celeste;
using M = Monocle;

namespace On
{
    internal static class HookGen
    {
        /// <summary>
        /// MonoMod patches a hooked method once, when a handler is added. Here the chain is
        /// compiled anew each time the hooked method runs, from the handlers present at that
        /// moment.
        /// </summary>
        internal static T Chain<T>(Delegate hooks, T orig) where T : Delegate
        {
            if (hooks == null) return orig;
            foreach (Delegate hook in hooks.GetInvocationList())
            {
                ParameterExpression[] args = typeof(T).GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                orig = Expression.Lambda<T>(Expression.Invoke(Expression.Constant(hook), args.Prepend<Expression>(Expression.Constant(orig))), args).Compile();
            }
            return orig;
        }
    }
}

namespace On.Monocle
{
    public static class SpriteBank
    {
        public delegate M.Sprite orig_Create(M.SpriteBank self, string id);
        public delegate M.Sprite hook_Create(orig_Create orig, M.SpriteBank self, string id);
        public static event hook_Create Create;
        internal static orig_Create HookedCreate(orig_Create orig) => HookGen.Chain(Create, orig);

        public delegate M.Sprite orig_CreateOn(M.SpriteBank self, M.Sprite sprite, string id);
        public delegate M.Sprite hook_CreateOn(orig_CreateOn orig, M.SpriteBank self, M.Sprite sprite, string id);
        public static event hook_CreateOn CreateOn;
        internal static orig_CreateOn HookedCreateOn(orig_CreateOn orig) => HookGen.Chain(CreateOn, orig);
    }
}

namespace On.Celeste
{
    public static class PlayerSprite
    {
        public delegate void orig_ctor(C.PlayerSprite self, C.PlayerSpriteMode mode);
        public delegate void hook_ctor(orig_ctor orig, C.PlayerSprite self, C.PlayerSpriteMode mode);
        public static event hook_ctor ctor;
        internal static orig_ctor Hookedctor(orig_ctor orig) => HookGen.Chain(ctor, orig);

        public delegate void orig_Render(C.PlayerSprite self);
        public delegate void hook_Render(orig_Render orig, C.PlayerSprite self);
        public static event hook_Render Render;
        internal static orig_Render HookedRender(orig_Render orig) => HookGen.Chain(Render, orig);
    }

    public static class Player
    {
        public delegate void orig_Render(C.Player self);
        public delegate void hook_Render(orig_Render orig, C.Player self);
        public static event hook_Render Render;
        internal static orig_Render HookedRender(orig_Render orig) => HookGen.Chain(Render, orig);

        public delegate void orig_UpdateHair(C.Player self, bool applyGravity);
        public delegate void hook_UpdateHair(orig_UpdateHair orig, C.Player self, bool applyGravity);
        public static event hook_UpdateHair UpdateHair;
        internal static orig_UpdateHair HookedUpdateHair(orig_UpdateHair orig) => HookGen.Chain(UpdateHair, orig);

        public delegate Color orig_GetCurrentTrailColor(C.Player self);
        public delegate Color hook_GetCurrentTrailColor(orig_GetCurrentTrailColor orig, C.Player self);
        public static event hook_GetCurrentTrailColor GetCurrentTrailColor;
        internal static orig_GetCurrentTrailColor HookedGetCurrentTrailColor(orig_GetCurrentTrailColor orig) => HookGen.Chain(GetCurrentTrailColor, orig);

        public delegate int orig_DashUpdate(C.Player self);
        public delegate int hook_DashUpdate(orig_DashUpdate orig, C.Player self);
        public static event hook_DashUpdate DashUpdate;
        internal static orig_DashUpdate HookedDashUpdate(orig_DashUpdate orig) => HookGen.Chain(DashUpdate, orig);
    }

    public static class Lookout
    {
        public delegate void orig_Update(C.Lookout self);
        public delegate void hook_Update(orig_Update orig, C.Lookout self);
        public static event hook_Update Update;
        internal static orig_Update HookedUpdate(orig_Update orig) => HookGen.Chain(Update, orig);
    }

    public static class Payphone
    {
        public delegate void orig_Update(C.Payphone self);
        public delegate void hook_Update(orig_Update orig, C.Payphone self);
        public static event hook_Update Update;
        internal static orig_Update HookedUpdate(orig_Update orig) => HookGen.Chain(Update, orig);
    }

    public static class PlayerDeadBody
    {
        public delegate void orig_Render(C.PlayerDeadBody self);
        public delegate void hook_Render(orig_Render orig, C.PlayerDeadBody self);
        public static event hook_Render Render;
        internal static orig_Render HookedRender(orig_Render orig) => HookGen.Chain(Render, orig);
    }

    public static class WaveDashPlaybackTutorial
    {
        public delegate void orig_Render(C.WaveDashPlaybackTutorial self, Vector2 position, float scale);
        public delegate void hook_Render(orig_Render orig, C.WaveDashPlaybackTutorial self, Vector2 position, float scale);
        public static event hook_Render Render;
        internal static orig_Render HookedRender(orig_Render orig) => HookGen.Chain(Render, orig);

        public delegate void orig_CreateTrail(C.WaveDashPlaybackTutorial self);
        public delegate void hook_CreateTrail(orig_CreateTrail orig, C.WaveDashPlaybackTutorial self);
        public static event hook_CreateTrail CreateTrail;
        internal static orig_CreateTrail HookedCreateTrail(orig_CreateTrail orig) => HookGen.Chain(CreateTrail, orig);
    }
}
