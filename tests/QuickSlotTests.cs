/*
 * Checks where the plug-in puts the second hotkey bar: under the HUD root, scaled to 0.8, at a
 * fixed spot left of the health orb. All three tests expect the same spot. It is reached from a
 * normal start, after the bar has been moved away, and for a bar created after wake. Because the
 * moved bar returns within one frame, placement is redone every frame.
 */
using UnityEngine;
using Xunit;

namespace LanviLin.Tests
{
    // Job 4: the second hotkey bar beside the health orb.
    public class QuickSlotTests
    {
        /// <summary>
        /// This is the expected spot for every test here; the sum that gives it is traced in the
        /// first test.
        /// </summary>
        static readonly Vector2 Home = new Vector2(-381.36f, 62.4f);

        /// <summary>
        /// The expected spot is a sum of scaled float offsets, so the position is compared within
        /// 0.01 and not for exact equality.
        /// </summary>
        static void AssertNear(Vector2 want, Vector2 got) => Assert.True((want - got).magnitude < 0.01f, want + " != " + got);

        [Fact]
        public void LateUpdatePlacesTheQuickBarLeftOfTheHealthOrb()
        {
            using (var s = new Session())
            {
                s.Run(3);
                var bar = s.Scene.QuickBar.GetComponent<RectTransform>();
                Assert.Contains("LanviLin quick slots: QuickSlotsBar under GUI", s.Log);
                Assert.Equal(s.Scene.Hud.m_rootObject.transform, bar.parent);
                // Row left -156.8, orb 48: -156.8 - 14 - 58.56 - 12 - 28 - 3 x 44.8 + 22.4, on the hotbar's row.
                AssertNear(Home, bar.anchoredPosition);
                // The bar gets the same 0.8 scale as the main hotbar.
                Assert.Equal(0.8f, bar.localScale.x, 3);
            }
        }

        [Fact]
        public void AMovedBarIsPutBack()
        {
            using (var s = new Session())
            {
                s.Run(3);
                var bar = s.Scene.QuickBar.GetComponent<RectTransform>();
                bar.anchoredPosition = new Vector2(300f, 500f);
                // One frame puts the bar back at its spot.
                s.Run(1);
                AssertNear(Home, bar.anchoredPosition);
            }
        }

        [Fact]
        public void ABarThatAppearsLaterIsAdopted()
        {
            // The bar is destroyed before wake, so the first search logs "not found".
            using (var s = new Session(x => Object.Destroy(x.Scene.QuickBar.gameObject)))
            {
                s.Run(3);
                Assert.Contains("LanviLin quick slots: not found", s.Log);
                var late = new GameObject("LateBar", typeof(RectTransform));
                late.transform.SetParent(s.Scene.Canvas, false);
                var bar = late.AddComponent<HotkeyBar>();
                bar.m_elementPrefab = s.Scene.Hotbar.m_elementPrefab;
                bar.m_elementSpace = 56f;
                bar.m_elementCount = 3;
                // Within two frames, the bar created under the canvas is found and moved under the
                // HUD root. It lands at the same spot even though it has only 3 elements.
                s.Run(2);
                Assert.Equal(s.Scene.Hud.m_rootObject.transform, late.transform.parent);
                AssertNear(Home, late.GetComponent<RectTransform>().anchoredPosition);
            }
        }
    }
}
