/*
 * Checks the bottom strip of health, stamina and eitr gauges. The tests cover how it is built when
 * the HUD wakes, how it lines up with the hotbar slots, how it reads the player's values each
 * frame, how it hides, and how it is rebuilt for a new `Hud`. Most tests run a few frames and then
 * read fill amounts, text and positions. Some change the player, the HUD flags or the scene
 * between frames and check the next frame's result.
 */
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LanviLin.Tests
{
    // Jobs 2, 3 and 14: the bottom strip, its live gauges, and a rebuild for a new Hud.
    public class StripTests
    {
        /// <summary>
        /// Finds the image named `part` under the object named `root`. This works because parts
        /// such as "liquid" appear under more than one gauge.
        /// </summary>
        static Image Fill(Session s, string root, string part) => s.Get<Image>(part, s.Find(root));

        [Fact]
        public void HudAwakeBuildsTheStripAndAlignsItToTheSlots()
        {
            using (var s = new Session())
            {
                s.Run(3);
                Transform root = s.Scene.Hud.m_rootObject.transform;
                // The strip is the root's first child, so it draws behind the rest of the HUD.
                Assert.Equal("VH_Strip", root.GetChild(0).name);
                Assert.Equal("panel", s.SpriteOf(s.Get<Image>("VH_Strip")));
                Assert.Equal(0.8f, s.Scene.Hotbar.transform.localScale.x, 3);
                foreach (var part in new[] { "VH_Stamina", "VH_Health", "VH_Eitr" }) Assert.Equal(root, s.Find(part).parent);
                // The game's own bars are hidden with alpha 0; they are not deactivated.
                Assert.Equal(0f, s.Scene.Hud.m_healthBarRoot.GetComponent<CanvasGroup>().alpha);
                Assert.Equal(0f, s.Scene.Hud.m_staminaBar2Root.GetComponent<CanvasGroup>().alpha);
                Assert.Equal(root, s.Scene.Hud.m_gpRoot.parent);
                Assert.Equal(new Vector2(0f, 128.8f), s.Scene.Hud.m_buildHud.GetComponent<RectTransform>().anchoredPosition);
                Assert.Equal(new Vector2(-30f, 124f), KeyHints.instance.GetComponent<RectTransform>().anchoredPosition);
                // Align measured the 8 slots (cell 50, pitch 56, scale 0.8): row -156.8 .. 196.8.
                Assert.Contains("LanviLin aligned to slots: centre y 62.4, slot 40x40, row -156.8..196.8", s.Log);
                // The strip's x of 20 is the middle of the measured row: (-156.8 + 196.8) / 2 =
                // 20.
                Assert.Equal(20f, s.Rect("VH_Strip").anchoredPosition.x, 3);
                Assert.Equal(3, s.Find("VH_FoodRow").childCount);
                Assert.Contains("LanviLin food row: 3 slots, parent of icon 0 = food0", s.Log);
            }
        }

        [Fact]
        public void EachHudUpdateShowsThePlayersValues()
        {
            using (var s = new Session())
            {
                s.Run(2);
                // Health 70 gives a fill of 0.7 and the number "70"; stamina 45 of 60 gives 0.75.
                Assert.Equal(0.7f, Fill(s, "VH_Health", "liquid").fillAmount, 3);
                Assert.Equal("70", s.Get<TMP_Text>("num", s.Find("VH_Health")).text);
                Assert.Equal(0.25f, Fill(s, "VH_Eitr", "liquid").fillAmount, 3);
                Assert.Equal(0.75f, Fill(s, "VH_Stamina", "fill").fillAmount, 3);
                Assert.Equal("45 / 60", s.Get<TMP_Text>("r", s.Find("VH_Stamina")).text);
                // Changing the player's health alone is enough to update the fill and the number
                // on the next frame.
                s.Scene.Player.m_health = 30f;
                s.Run(1);
                Assert.Equal(0.3f, Fill(s, "VH_Health", "liquid").fillAmount, 3);
                Assert.Equal("30", s.Get<TMP_Text>("num", s.Find("VH_Health")).text);
            }
        }

        [Fact]
        public void FillsClampAndAnEmptyMaxGivesAnEmptyGauge()
        {
            using (var s = new Session())
            {
                // Health 150 clamps the fill to 1 and eitr -5 clamps to 0. A maximum stamina of 0
                // gives an empty gauge instead of dividing by zero.
                s.Scene.Player.m_health = 150f;
                s.Scene.Player.m_stamina = 10f; s.Scene.Player.m_maxStamina = 0f;
                s.Scene.Player.m_eitr = -5f;
                s.Run(2);
                Assert.Equal(1f, Fill(s, "VH_Health", "liquid").fillAmount);
                Assert.Equal(0f, Fill(s, "VH_Stamina", "fill").fillAmount);
                Assert.Equal(0f, Fill(s, "VH_Eitr", "liquid").fillAmount);
            }
        }

        [Fact]
        public void TheSurfaceLineShowsOnlyBetweenTwoAndNinetyEightPercent()
        {
            using (var s = new Session())
            {
                // At health 1 and 99, the surface line is hidden; at 50 it shows. With a fill of
                // 0.7 for health 70, these values stand for 1, 50 and 99 percent.
                foreach (var (hp, shown) in new[] { (1f, false), (50f, true), (99f, false) })
                {
                    s.Scene.Player.m_health = hp;
                    s.Run(1);
                    Assert.Equal(shown, Fill(s, "VH_Health", "surface").enabled);
                }
            }
        }

        [Fact]
        public void TheEitrOrbHidesWithoutEitr()
        {
            using (var s = new Session())
            {
                // With no maximum eitr the orb is deactivated. It comes back one frame after a
                // maximum is set again.
                s.Scene.Player.m_maxEitr = 0f;
                s.Run(1);
                Assert.False(s.Active("VH_Eitr"));
                s.Scene.Player.m_maxEitr = 80f;
                s.Run(1);
                Assert.True(s.Active("VH_Eitr"));
            }
        }

        [Fact]
        public void TheHudHidesWhileHiddenOrWhileTheLargeMapIsOpen()
        {
            // These parts hide together and come back together. The cause can be the user hiding
            // the HUD or the large map being open, and each change takes effect within one frame.
            string[] parts = { "VH_Strip", "VH_Health", "VH_Stamina", "VH_MapPanel", "VH_Compass", "VH_FoodRow" };
            using (var s = new Session())
            {
                s.Run(2);
                s.Scene.Hud.m_userHidden = true;
                s.Run(1);
                foreach (var p in parts) Assert.False(s.Active(p), p);
                s.Scene.Hud.m_userHidden = false;
                s.Run(1);
                foreach (var p in parts) Assert.True(s.Active(p), p);
                s.Scene.Minimap.m_largeRoot.SetActive(true);
                s.Run(1);
                foreach (var p in parts) Assert.False(s.Active(p), p);
                s.Scene.Minimap.m_largeRoot.SetActive(false);
                s.Run(1);
                foreach (var p in parts) Assert.True(s.Active(p), p);
            }
        }

        [Fact]
        public void HotbarSlotOverridesTheGamesSpacing()
        {
            // A slot of 60 makes the hotbar 8 × 60 = 480 wide. The logged 384 is 480 at the 0.8
            // scale.
            using (var s = new Session(x => x.Setting("Skin", "HotbarSlot", 60f)))
            {
                Assert.Contains("LanviLin strip built (hotbar 384, orb 48).", s.Log);
                Assert.Equal(new Vector2(480f, 60f), s.Scene.Hotbar.GetComponent<RectTransform>().sizeDelta);
            }
        }

        [Fact]
        public void ANewHudIsRebuiltOnceWithOneStrip()
        {
            using (var s = new Session())
            {
                s.Run(3);
                s.Scene.Hud.m_buildUi.SetActive(true);
                s.Run(1);
                // The old canvas is destroyed while its build menu is still open, and a new scene
                // is built and woken.
                Object.Destroy(s.Scene.Canvas.gameObject);
                Scene again = Scene.Build().Activate();
                s.Run(3);
                // The new canvas has exactly one strip and one compass, and the log shows one
                // build and one alignment for each `Hud`.
                Assert.Equal(1, s.CountNamed("VH_Strip", again.Canvas));
                Assert.Equal(1, s.CountNamed("VH_Compass", again.Canvas));
                Assert.Equal(2, s.Count("LanviLin strip built"));
                Assert.Equal(2, s.Count("LanviLin aligned to slots"));
                Assert.Equal("VH_Strip", again.Hud.m_rootObject.transform.GetChild(0).name);
                Assert.Equal(0.7f, s.Get<Image>("liquid", s.Find("VH_Health", again.Canvas)).fillAmount, 3);
                // The new build menu is restyled and moves its panel, though the old one was open.
                again.Hud.m_buildUi.SetActive(true);
                s.Run(1);
                // The second log line comes from the new menu. The old menu's restyle does not
                // stop it from being restyled or from moving its panel to 70.
                Assert.Equal(2, s.Count("(BuildMenu.open)"));
                Assert.Equal(new Vector2(0f, 70f), again.Hud.m_buildHud.GetComponent<RectTransform>().anchoredPosition);
            }
        }
    }
}
