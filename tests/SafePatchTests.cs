/*
 * Checks `SafePatch`. `Apply` applies each Harmony-attributed method in a patch class. It warns
 * about every target it cannot resolve to a single method, and returns how many it skipped.
 * `FieldRef` and `StaticFieldRef` return a field accessor when the field exists, or null with a
 * warning when it does not.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LanviLin.Tests
{
    // Job 13: SafePatch, the plug-in's public patching helper.
    public class SafePatchTests
    {
        /// <summary>
        /// `Fine` and `Typed` are marked not to be inlined so that calls reach the patched method
        /// bodies. `Over` has two overloads, so its name alone does not identify one method.
        /// </summary>
        public class Target
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public int Fine() => 1;
            [MethodImpl(MethodImplOptions.NoInlining)] public int Typed() => 1;
            public void Over(int a) { }
            public void Over(string a) { }
        }

        static class TargetPatches
        {
            [HarmonyPatch(typeof(Target), "Fine"), HarmonyPostfix]
            static void Fine(ref int __result) { __result = 2; }

            /// <summary>
            /// `Target` has no `Gone` method, so this patch is skipped.
            /// </summary>
            [HarmonyPatch(typeof(Target), "Gone"), HarmonyPostfix]
            static void Gone() { }

            /// <summary>
            /// This attribute gives no parameter types, so it cannot pick between the two `Over`
            /// overloads. It is reported as not found.
            /// </summary>
            [HarmonyPatch(typeof(Target), "Over"), HarmonyPostfix]
            static void Over() { }
        }

        // The target type named once on the class, the method name on the method.
        [HarmonyPatch(typeof(Target))]
        static class TypedPatches
        {
            /// <summary>
            /// The method name given here is combined with the target type taken from the class
            /// attribute.
            /// </summary>
            [HarmonyPatch("Typed"), HarmonyPostfix]
            static void Typed(ref int __result) { __result = 3; }
        }

        [Fact]
        public void ApplyPatchesWhatItFindsAndCountsAndWarnsAboutTheRest()
        {
            var warnings = new List<string>();
            var harmony = new Harmony("tests.safepatch");
            try
            {
                // The 2 counts the skipped patches (`Gone` and `Over`), not the applied one.
                // `Fine` still returns 2 because of its postfix.
                Assert.Equal(2, SafePatch.Apply(harmony, typeof(TargetPatches), warnings.Add));
                Assert.Equal(2, new Target().Fine());
                // Nothing is skipped, so the result is 0 while the patch takes effect.
                Assert.Equal(0, SafePatch.Apply(harmony, typeof(TypedPatches), warnings.Add));
                Assert.Equal(3, new Target().Typed());
                Assert.Equal(new[]
                {
                    "TargetPatches: Target.Gone not found (game update?) - Gone is OFF.",
                    "TargetPatches: Target.Over not found (game update?) - Over is OFF.",
                }, warnings);
            }
            finally { harmony.UnpatchAll("tests.safepatch"); }
        }

        [Fact]
        public void FieldRefsGiveAnAccessorOrNullWithAWarning()
        {
            using (var s = new Session())
            {
                var warnings = new List<string>();
                var pins = SafePatch.FieldRef<Minimap, List<Minimap.PinData>>("m_pins", warnings.Add);
                Assert.Equal(7, pins(s.Scene.Minimap).Count);
                var hud = SafePatch.StaticFieldRef<Hud>(typeof(Hud), "instance", warnings.Add);
                Assert.Same(s.Scene.Hud, hud());
                Assert.Empty(warnings);
                // A missing field gives null, not a throwing accessor.
                Assert.Null(SafePatch.FieldRef<Minimap, int>("m_gone", warnings.Add));
                Assert.Null(SafePatch.StaticFieldRef<Hud>(typeof(Hud), "gone", warnings.Add));
                Assert.Equal(2, warnings.Count);
                // The instance-field warning only starts with this text, while the static one is
                // matched exactly.
                Assert.StartsWith("Minimap.m_gone not found (game update?)", warnings[0]);
                Assert.Equal("Hud.gone not found (game update?).", warnings[1]);
            }
        }
    }
}
