/*
 * Checks three HUD parts: the build menu, the message stack and the click drag threshold. Each
 * test drives a `Session` through whole frames and reads positions, alpha values, sprite names and
 * log lines afterwards. The build menu test shows that opening and closing moves the build panel
 * and fades the messages, and that the panel restyling happens only on the first opening. The
 * message tests run no frames, so what they check is done while the scene is waking. The threshold
 * tests change the screen or the setting before wake and count frames to time the periodic
 * recheck.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace LanviLin.Tests
{
    // Jobs 7, 8 and 9: the build menu, the message text and the click drag threshold.
    public class HudPartsTests
    {
        [Fact]
        public void TheBuildMenuDropsThePanelFadesTheMessagesAndIsRestyledOnce()
        {
            using (var s = new Session())
            {
                // Two frames run before anything is read, so the panel's starting position comes
                // from a HUD the plug-in has already laid out.
                s.Run(2);
                var panel = s.Scene.Hud.m_buildHud.GetComponent<RectTransform>();
                // `fade` holds the `GetComponent<CanvasGroup>` method group, not its result. Each
                // `fade()` call below looks the component up again, so the check still works if
                // the group is added only when the menu opens.
                var fade = s.Find("messages").GetComponent<CanvasGroup>;
                s.Scene.Hud.m_buildUi.SetActive(true);
                s.Run(1);
                Assert.Equal(new Vector2(0f, 70f), panel.anchoredPosition);
                // While the build menu is open, the messages are hidden through the group's alpha,
                // not by deactivating them.
                Assert.Equal(0f, fade().alpha);
                // The "2 panels" in this line counts only sprites that were swapped, so the images
                // that are skipped below are not included in it.
                Assert.Contains("LanviLin windows: 2 panels swapped (BuildMenu.open).", s.Log);
                // Panel-like sprites are swapped only at 120x60 or more; *_mask never.
                Assert.Equal("window", s.SpriteOf(s.Get<UnityEngine.UI.Image>("tabs")));
                Assert.Equal("panel_icon", s.SpriteOf(s.Get<UnityEngine.UI.Image>("iconframe")));
                Assert.Equal("selection_mask", s.SpriteOf(s.Get<UnityEngine.UI.Image>("selected", s.Find("PieceSelection"))));
                s.Scene.Hud.m_buildUi.SetActive(false);
                s.Run(1);
                // Closing puts the panel back at its resting y of 128.8, the same value the strip
                // test checks right after wake.
                Assert.Equal(new Vector2(0f, 128.8f), panel.anchoredPosition);
                Assert.Equal(1f, fade().alpha);
                s.Scene.Hud.m_buildUi.SetActive(true);
                s.Run(1);
                // `Count` finds every occurrence of the text in the log. A count of 1 after a
                // second opening means the restyle is not repeated for the same menu.
                Assert.Equal(1, s.Count("(BuildMenu.open)"));
            }
        }

        [Fact]
        public void MessageHudAwakeAnchorsTheSharedParentAndStartsTheTextAfterTheIcon()
        {
            using (var s = new Session())
            {
                // No frames are run: `Session` activates the scene in its constructor, so these
                // values are set when the message HUD wakes.
                var stack = s.Rect("messages");
                var text = s.Scene.Messages.m_messageText;
                Assert.Equal(new Vector2(0f, 0.5f), stack.anchorMin);
                Assert.Equal(new Vector2(40f, 60f), stack.anchoredPosition);
                Assert.Equal(Vector2.zero, s.Scene.Messages.m_messageIcon.rectTransform.anchoredPosition);
                // The icon sits at the parent's origin and the text starts 40 px to its right. The
                // shared parent carries the (40, 60) offset from its left-middle anchor.
                Assert.Equal(new Vector2(40f, 0f), text.rectTransform.anchoredPosition);
                Assert.Equal(new Vector2(640f, 60f), text.rectTransform.sizeDelta);
                Assert.Equal(20f, text.fontSize);
                Assert.Contains("LanviLin: message text moved (messages).", s.Log);
            }
        }

        [Fact]
        public void AMessageTextWithItsIconElsewhereIsAnchoredItself()
        {
            // Before wake, the icon is moved straight under the message HUD, so it no longer
            // shares a parent with the text. The (40, 60) offset then goes onto the text itself,
            // and the log tag changes from "messages" to "text".
            using (var s = new Session(x => x.Scene.Messages.m_messageIcon.transform.SetParent(x.Scene.Messages.transform, false)))
            {
                Assert.Equal(Vector2.zero, s.Rect("messages").anchoredPosition);
                Assert.Equal(new Vector2(40f, 60f), s.Scene.Messages.m_messageText.rectTransform.anchoredPosition);
                Assert.Contains("LanviLin: message text moved (text).", s.Log);
            }
        }

        [Fact]
        public void TheDragThresholdScalesToTheScreenEveryTwoSeconds()
        {
            using (var s = new Session())
            {
                s.Run(1);
                Assert.Equal(27, EventSystem.current.pixelDragThreshold);
                // With the default setting of 0, the threshold is worked out from the screen
                // height: 27 px at 1080 px high.
                Assert.Contains("click drag threshold 10 -> 27 px (screen 1080 px high)", s.Log);
                EventSystem.current.pixelDragThreshold = 10;
                // The manual reset to 10 lasts 60 frames, one second at `Run`'s 1/60 step. It is
                // undone within the next 70, so the recheck comes between about one and two and a
                // sixth seconds.
                s.Run(60);
                Assert.Equal(10, EventSystem.current.pixelDragThreshold);
                s.Run(70);
                Assert.Equal(27, EventSystem.current.pixelDragThreshold);
            }
        }

        [Fact]
        public void ASetDragThresholdIsUsedAsIsAndASmallScreenGetsAtLeastEight()
        {
            // A threshold set before wake is used as it is, even when it is below the minimum
            // applied to a computed value.
            using (var s = new Session(x => x.Setting("Skin", "DragThreshold", 5)))
                { s.Run(1); Assert.Equal(5, EventSystem.current.pixelDragThreshold); }
            // At 240 px high the scaled value would be small, and it is raised to the floor of 8.
            using (var s = new Session(x => Screen.SetResolution(320, 240, false)))
                { s.Run(1); Assert.Equal(8, EventSystem.current.pixelDragThreshold); }
        }
    }
}
