/*
 * Checks the panel the plug-in builds around the small map, and its readouts. In the usual layout,
 * the panel is a sibling placed just before the map holder, with day, zone and ring text. A holder
 * stretched by its anchors gets the panel as its own first child instead. The readouts are
 * refreshed each frame: a night flag adds a suffix, and a stale zone reading hides the zone bar.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LanviLin.Tests
{
    // Job 5: the panel round the small map and its readouts.
    public class MapTests
    {
        [Fact]
        public void BuildMapWrapsTheSmallMapWithItsReadouts()
        {
            using (var s = new Session())
            {
                s.Run(2);
                RectTransform holder = s.Scene.MapHolder, panel = s.Rect("VH_MapPanel");
                // The holder sits at (-20, -20) and the panel at (-12, -12), so the panel reaches
                // 8 px further out toward the corner than the map.
                Assert.Equal(new Vector2(-20f, -20f), holder.anchoredPosition);
                Assert.Equal(holder.parent, panel.parent);
                // The panel is the sibling just before the holder, so it is drawn behind the map.
                Assert.Equal(panel.GetSiblingIndex() + 1, holder.GetSiblingIndex());
                Assert.Equal(new Vector2(216f, 282f), panel.sizeDelta);
                Assert.Equal(new Vector2(-12f, -12f), panel.anchoredPosition);
                // The holder's own image and the map frame are turned off so that only the new
                // panel shows as a frame.
                Assert.False(holder.GetComponent<Image>().enabled);
                Assert.False(s.Get<Image>("MapFrame").enabled);
                Assert.Equal("DAY 12", s.Get<TMP_Text>("VH_Day").text);
                // "ZONE 3" and the 0.4 fill come from the zone meter statics that `Session` sets
                // on every start: level 3, 17 kills, 5 per step.
                Assert.Equal("ZONE 3", s.Get<TMP_Text>("l", s.Find("VH_Zone")).text);
                Assert.Equal(0.4f, s.Get<Image>("fill", s.Find("VH_Zone")).fillAmount, 3);
                Assert.Equal("RING 2", s.Get<TMP_Text>("VH_Ring").text);
                Assert.Equal(12f, s.Scene.Minimap.m_biomeNameSmall.fontSize);
                Assert.Equal(new Vector2(-272f, -40f), s.Scene.Hud.m_statusEffectListRoot.anchoredPosition);
                Assert.Equal(0.5f, s.Scene.Hud.m_statusEffectListRoot.localScale.x);
                Assert.Equal(new Vector2(-28f, -306f), s.Rect("VH_FoodRow").anchoredPosition);
                s.Scene.Env.m_night = true;
                // One frame is enough for the night flag to show in the day text.
                s.Run(1);
                Assert.Equal("DAY 12  ·  NIGHT", s.Get<TMP_Text>("VH_Day").text);
            }
        }

        [Fact]
        public void AStretchedHolderGetsItsPanelInside()
        {
            using (var s = new Session(x =>
            {
                x.Scene.MapHolder.anchorMin = new Vector2(0.75f, 0.7f);
                x.Scene.MapHolder.anchorMax = new Vector2(0.875f, 0.9f);
                // With different anchors and a zero size delta, the holder's size comes only from
                // its anchors. This is what makes the plug-in put the panel inside the holder.
                x.Scene.MapHolder.sizeDelta = Vector2.zero;
            }))
            {
                s.Run(2);
                RectTransform panel = s.Rect("VH_MapPanel");
                Assert.Equal(s.Scene.MapHolder, panel.parent);
                // At child index 0 the panel draws behind everything else in the holder. Its
                // offsets extend 8 px on each side and 74 px below.
                Assert.Equal(0, panel.GetSiblingIndex());
                Assert.Equal(new Vector2(-8f, -74f), panel.offsetMin);
                Assert.Equal(new Vector2(8f, 8f), panel.offsetMax);
                Assert.Contains("LanviLin map panel built (240x216).", s.Log);
            }
        }

        [Fact]
        public void AStaleZoneReadingHidesTheZoneBarAndEmptiesTheRing()
        {
            using (var s = new Session())
            {
                s.Run(2);
                Assert.True(s.Active("VH_Zone"));
                // A reading 30 seconds old counts as stale. After 20 frames the zone bar is hidden
                // and the ring text is emptied.
                DraravoZoneMeter.Plugin.s_stamp = Time.time - 30f;
                s.Run(20);
                Assert.False(s.Active("VH_Zone"));
                Assert.Equal("", s.Get<TMP_Text>("VH_Ring").text);
            }
        }
    }
}
