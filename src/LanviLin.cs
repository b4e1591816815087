/*
 * Builds two kinds of status gauge from Unity UI images and TextMeshPro labels: a round orb and a
 * flat bar. Each class's static Make creates the child objects once, under a given parent, and
 * keeps references to the parts it must change later. Set is then called with a current and a
 * maximum value. It turns their ratio into a fill fraction, a blended colour and, if present, a
 * number label. Set uses the fields that Make assigns, so an instance must come from Make before
 * Set is called.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    // ------------------------------------------------------------------
    // UI primitives
    // ------------------------------------------------------------------

    // A liquid-filled orb (health or stamina). The liquid image sits between
    // a back and a glass image and is fill-masked from the bottom so the
    // colour "rises". A thin semi-transparent line marks the liquid surface.
    class Orb
    {
        public RectTransform Root;
        public Image Liquid;
        public Image Surface;
        /// <summary>
        /// Make always assigns this, so the null check in Set guards only instances built some
        /// other way.
        /// </summary>
        public TMP_Text Text;                  // optional number, see NumbersInOrb
        public Color Top, Bottom;

        public static Orb Make(string name, Transform parent, Vector2 pos, float size,
                               Color top, Color bottom, TMP_Text template)
        {
            Orb o = new Orb { Top = top, Bottom = bottom };
            // Anchor (.5, 0) with a centred pivot makes pos an offset from the parent's
            // bottom-centre. Every layer is 1.22 times the nominal size.
            o.Root = Plugin.Rt(name, parent, new Vector2(.5f, 0f), new Vector2(.5f, .5f), pos, new Vector2(size * 1.22f, size * 1.22f));

            Plugin.Img(Plugin.Rt("back", o.Root, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(size * 1.22f, size * 1.22f)),
                       "orb_back", Color.white);

            // liquid (clipped to circle via sprite shape, filled bottom-up)
            RectTransform liqRt = Plugin.Rt("liquid", o.Root, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(size * 1.22f, size * 1.22f));
            o.Liquid = Plugin.Img(liqRt, "orb_liquid", top, Image.Type.Filled);
            o.Liquid.fillMethod = Image.FillMethod.Vertical;
            o.Liquid.fillOrigin = (int)Image.OriginVertical.Bottom;
            o.Liquid.fillAmount = 1f;

            // meniscus line
            o.Surface = Plugin.Img(Plugin.Rt("surface", o.Root, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(size * .84f, 2f)),
                                   "surface", new Color(1f, 1f, 1f, .55f));

            // The layers are created back, liquid, surface, glass, so the glass overlays the
            // liquid and the meniscus.
            Plugin.Img(Plugin.Rt("glass", o.Root, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(size * 1.22f, size * 1.22f)),
                       "orb_glass", Color.white);

            o.Text = Plugin.Label("num", o.Root, template, size * .28f, Plugin.Paper,
                                  TextAlignmentOptions.Center, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                                  Vector2.zero, new Vector2(size, size * .5f));
            return o;
        }

        public void Set(float value, float max, float size)
        {
            // A max of zero or less gives an empty orb instead of dividing by zero.
            float t = max > 0 ? Mathf.Clamp01(value / max) : 0f;
            Liquid.fillAmount = t;
            // Even an empty orb keeps 35% of the way from Bottom toward Top. For example, t = 0.5
            // gives a blend factor of 0.675.
            Liquid.color = Color.Lerp(Bottom, Top, 0.35f + 0.65f * t);

            // place the meniscus on the circle's chord at the fill height
            float r = size * .42f;
            // y runs from -r when empty to +r when full. With size 100, r = 42, and t = 0.75 gives
            // y = 21.
            float y = -r + 2f * r * t;
            // This is the half-chord of the circle at height y. Continuing the example, sqrt(42² −
            // 21²) ≈ 36.4, so the line is about 72.7 wide. Max guards against rounding making the
            // root argument negative.
            float half = Mathf.Sqrt(Mathf.Max(0f, r * r - y * y));
            Surface.rectTransform.anchoredPosition = new Vector2(0f, y);
            Surface.rectTransform.sizeDelta = new Vector2(half * 2f, 2f);
            // The line is hidden when the orb is nearly empty or full, where the chord shrinks to
            // almost nothing.
            Surface.enabled = t > 0.02f && t < 0.98f;

            if (Text != null)
            {
                Text.enabled = Plugin.NumbersInOrb.Value;
                // The text updates even while the config hides it. Rounding up means 12.1 shows as
                // "13", so any remaining amount never shows 0.
                Text.text = Mathf.CeilToInt(value).ToString();
            }
        }
    }

    // Flat rectangular status bar with tick marks.
    class Bar
    {
        public RectTransform Root;
        public Image Fill;
        public TMP_Text LabelL, LabelR;
        public Color Top, Bottom;

        public static Bar Make(string name, Transform parent, Vector2 anchor, Vector2 pivot,
                               Vector2 pos, float w, float h, Color top, Color bottom, Color acc,
                               TMP_Text template, string label)
        {
            Bar b = new Bar { Top = top, Bottom = bottom };
            b.Root = Plugin.Rt(name, parent, anchor, pivot, pos, new Vector2(w, h));

            Plugin.Img(b.Root, "bar_frame", Color.white, Image.Type.Sliced);

            // Anchored at the left middle, shifted 1 px right and 2 px smaller than the frame, the
            // fill sits inset inside the frame border.
            RectTransform fillRt = Plugin.Rt("fill", b.Root, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(1f, 0f), new Vector2(w - 2f, h - 2f));
            b.Fill = Plugin.Img(fillRt, "bar_fill", top, Image.Type.Filled);
            b.Fill.fillMethod = Image.FillMethod.Horizontal;
            b.Fill.fillOrigin = (int)Image.OriginHorizontal.Left;

            // notches at 25/50/75 % — drawn as dark 1px slits over the fill
            foreach (float f in new[] { .25f, .5f, .75f })
            {
                // Anchor x = f places each slit at that fraction of the bar's width, whatever w
                // is.
                RectTransform n = Plugin.Rt("q", b.Root, new Vector2(f, 0.5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1f, h - 2f));
                Image ni = n.gameObject.AddComponent<Image>();
                ni.color = new Color(0, 0, 0, .7f);
                ni.raycastTarget = false;
            }

            // The caps are centred on the left and right ends, so half of each overhangs the bar.
            Plugin.Img(Plugin.Rt("capL", b.Root, new Vector2(0, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(h + 1f, h + 1f)), "cap", acc);
            Plugin.Img(Plugin.Rt("capR", b.Root, new Vector2(1, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(h + 1f, h + 1f)), "cap", acc);

            if (label != null)
            {
                // A top anchor with a bottom pivot places the labels 2 px above the bar rather
                // than over it.
                b.LabelL = Plugin.Label("l", b.Root, template, 11, acc,
                                        TextAlignmentOptions.BottomLeft, new Vector2(0, 1), new Vector2(0, 0), new Vector2(6f, 2), new Vector2(200, 16));
                b.LabelL.text = label;
                b.LabelL.characterSpacing = 8f;
                b.LabelR = Plugin.Label("r", b.Root, template, 11, Plugin.Paper,
                                        TextAlignmentOptions.BottomRight, new Vector2(1, 1), new Vector2(1, 0), new Vector2(-6f, 2), new Vector2(200, 16));
            }
            return b;
        }

        public void Set(float value, float max)
        {
            // As in Orb.Set, a non-positive max reads as empty.
            float t = max > 0 ? Mathf.Clamp01(value / max) : 0f;
            Fill.fillAmount = t;
            Fill.color = Color.Lerp(Bottom, Top, 0.4f + 0.6f * t);
            // LabelR exists only when Make received a label. Both numbers are rounded up, for
            // example 12.1 of 100 shows "13 / 100".
            if (LabelR != null) LabelR.text = $"{Mathf.CeilToInt(value)} / {Mathf.CeilToInt(max)}";
        }
    }
}
