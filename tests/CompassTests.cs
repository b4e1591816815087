/*
 * Checks the compass strip: each test runs a Session for some frames, then reads the card rects
 * (cN, cNE and so on) and the markers named m under clip. Each marker's first child carries its
 * distance text. Pins starts the map without the scene's stock pins before its setup adds others,
 * and Own adds an Icon1 pin at a bearing and distance. A card's expected x is its angle from the
 * heading times Ppd.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LanviLin.Tests
{
    // Job 6: the compass strip, its cards and its pin markers.
    public class CompassTests
    {
        /// <summary>
        /// 552 pixels span 180 degrees, about 3.07 pixels a degree, so a card 30° left of the
        /// heading sits near −92.
        /// </summary>
        const float Ppd = 552f / 180f;   // pixels per degree at the default width and spread
        static readonly Color Paper = new Color(0.89f, 0.91f, 0.93f);

        // A session whose map holds only the pins that setup adds.
        static Session Pins(Action<Session> setup) => new Session(x =>
        {
            var sc = x.Scene;
            foreach (var p in new[] { sc.NearPin, sc.GlyphPin, sc.FarPin, sc.TooFarPin, sc.OtherPlayer, sc.Ping, sc.Death }) sc.Minimap.RemovePin(p);
            setup(x);
        });

        static Minimap.PinData Own(Session s, float bearing, float dist) => s.Scene.Pin(bearing, dist, Minimap.PinType.Icon1, "pin", true, 0, null);

        static List<Transform> Markers(Session s)
        {
            var list = new List<Transform>();
            foreach (Transform t in s.Find("clip")) if (t.name == "m") list.Add(t);
            return list;
        }

        static TMP_Text Dist(Transform marker) => marker.GetChild(0).GetComponent<TMP_Text>();

        [Fact]
        public void TheStripFollowsTheHeadingAndMarksThePins()
        {
            using (var s = new Session())
            {
                s.Run(2);
                // The default heading is 30°: N is at 0 − 30 = −30° and NE at 45 − 30 = 15°. S, at
                // 150°, lies past the 90° half-spread, so it is hidden.
                Assert.Equal(-30f * Ppd, s.Rect("cN").anchoredPosition.x, 2);
                Assert.Equal(15f * Ppd, s.Rect("cNE").anchoredPosition.x, 2);
                Assert.False(s.Active("cS"));
                var markers = Markers(s);
                Assert.Equal(6, markers.Count);   // all but the own pin past FarRange
                // Player markers always show their distance, so the text picks out this one.
                Transform player = markers.Find(m => Dist(m).text == "400m");
                Assert.Equal(DraravoPins.Players.Of("Ragnhild"), player.GetComponent<Image>().color);
                Assert.Equal(7f, ((RectTransform)player).anchoredPosition.y);
                Assert.Contains(markers, m => m.GetComponent<Image>().sprite == s.Scene.Glyph);
                Assert.Contains("LanviLin compass: pins field True, player colours True", s.Log);
                Assert.Contains("LanviLin compass: 1 glyph toggles in [Compass.Show].", s.Log);
                Assert.Contains("Glyph Ore = true", File.ReadAllText(Session.ConfigPath));
            }
        }

        [Fact]
        public void CardsWrapAcrossNorth()
        {
            using (var s = new Session())
            {
                s.Scene.Camera.transform.eulerAngles = new Vector3(0f, 350f, 0f);
                s.Run(1);
                // At heading 350°, N is at 0 − 350 = −350°, wrapped to +10°, and NW at 315 − 350 =
                // −35°. E wraps to 100°, past the half-spread, so it is hidden.
                Assert.Equal(10f * Ppd, s.Rect("cN").anchoredPosition.x, 2);
                Assert.Equal(-35f * Ppd, s.Rect("cNW").anchoredPosition.x, 2);
                Assert.False(s.Active("cE"));
            }
        }

        [Fact]
        public void OwnPinsGreyPastPinRangeAndVanishPastFarRange()
        {
            // At 300 m the pin keeps its paper colour, at 1000 m it turns grey and at 2000 m it
            // has no marker. With GreyFar off, the 1000 m pin loses its marker too.
            Action<Session> three = x => { Own(x, 0f, 300f); Own(x, 10f, 1000f); Own(x, 20f, 2000f); };
            using (var s = Pins(three))
            {
                s.Run(2);
                var markers = Markers(s);
                Assert.Equal(2, markers.Count);
                Assert.Equal(Paper, markers[0].GetComponent<Image>().color);
                Color grey = markers[1].GetComponent<Image>().color;
                Assert.True(grey.a < 0.85f && grey.r < 0.62f, grey.ToString());
            }
            using (var s = Pins(x => { x.Setting("Compass", "GreyFar", false); three(x); }))
                Assert.Single(Markers(s.Run(2)));
        }

        [Fact]
        public void ToggledOffTypesAndGlyphsGetNoMarker()
        {
            // Here the Icon0 pin falls under Campfire pins, and the pin drawn with the Glyph
            // sprite falls under Glyph Ore.
            using (var s = Pins(x => { x.Scene.Pin(0f, 100f, Minimap.PinType.Icon0, "fire", true, 0, null); x.Setting("Compass.Show", "Campfire pins", false); }))
                Assert.Empty(Markers(s.Run(2)));
            using (var s = Pins(x => { x.Scene.Pin(0f, 100f, Minimap.PinType.Icon3, "ore", true, 0, x.Scene.Glyph); x.Setting("Compass.Show", "Glyph Ore", false); }))
                Assert.Empty(Markers(s.Run(2)));
        }

        [Fact]
        public void PlayersAlwaysShowTheirDistanceOtherMarkersOnlyWhenNear()
        {
            using (var s = Pins(x =>
            {
                x.Scene.Pin(0f, 900f, Minimap.PinType.Player, "Ragnhild", false, 0, null);
                Own(x, 10f, 300f);
                Own(x, 20f, 60f);
            }))
            {
                // Markers come in pin order: the player at 900 m shows its distance, the own pin
                // at 300 m hides it and the one at 60 m shows it.
                var markers = Markers(s.Run(2));
                Assert.Equal("900m", Dist(markers[0]).text);
                Assert.True(Dist(markers[0]).enabled);
                Assert.False(Dist(markers[1]).enabled);
                Assert.Equal("60m", Dist(markers[2]).text);
                Assert.True(Dist(markers[2]).enabled);
            }
        }

        [Fact]
        public void APinWithinTwoMetresGetsNoMarker()
        {
            // 1.5 m is inside the 2 m cut-off, so the pin gets no marker.
            using (var s = Pins(x => Own(x, 0f, 1.5f)))
                Assert.Empty(Markers(s.Run(2)));
        }

        [Fact]
        public void MarkersOfRemovedPinsAreDestroyedAndOfPinsOutOfViewHidden()
        {
            Minimap.PinData gone = null;
            using (var s = Pins(x => { gone = Own(x, 0f, 100f); Own(x, 10f, 200f); }))
            {
                Assert.Equal(2, Markers(s.Run(2)).Count);
                s.Scene.Minimap.RemovePin(gone);
                // The removed pin's marker is gone after 40 frames. Turning to 180° puts the 10°
                // pin at −170°, out of view, so its marker stays but is hidden.
                Assert.Single(Markers(s.Run(40)));
                s.Scene.Camera.transform.eulerAngles = new Vector3(0f, 180f, 0f);
                var left = Markers(s.Run(40));
                Assert.Single(left);
                Assert.False(left[0].gameObject.activeSelf);
            }
        }

        [Fact]
        public void TheDegreeReadoutFoldsARounded360ToZero()
        {
            using (var s = new Session(x => x.Setting("Compass", "Degrees", true)))
            {
                s.Scene.Camera.transform.eulerAngles = new Vector3(0f, 359.7f, 0f);
                s.Run(1);
                // 359.7 rounds to 360, which the readout shows as 0°.
                Assert.Equal("0°", s.Get<TMP_Text>("deg").text);
            }
        }
    }
}
