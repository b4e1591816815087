// The renderer's stand-in: prints a canvas as an indented text tree, one object a line, with its
// place and size, and for an image its sprite, alpha and fill, for a text its text.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class Tree
    {
        // The plug-in's own sprites have no asset name; they are shown under the name it loaded them by.
        public static Dictionary<string, Sprite> SpritesOf(BaseUnityPlugin plugin)
            => (Dictionary<string, Sprite>)plugin.GetType().GetField("S", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        public static string SpriteName(Sprite s, Dictionary<string, Sprite> loaded)
        {
            if (s == null) return "-";
            foreach (var kv in loaded)
                if (kv.Value == s) return kv.Key;
            return s.name;
        }

        public static void Print(Transform t, Dictionary<string, Sprite> loaded, TextWriter o, int depth = 0)
        {
            var line = new System.Text.StringBuilder(new string(' ', depth * 2)).Append(t.name);
            if (!t.gameObject.activeSelf) line.Append(" [off]");
            if (t is RectTransform rt) line.Append(" pos ").Append(rt.anchoredPosition).Append(" size ").Append(rt.sizeDelta);
            foreach (var c in t.GetComponents<Component>())
            {
                if (c is Image img)
                    line.Append(" | image ").Append(SpriteName(img.sprite, loaded))
                        .Append(string.Format(CultureInfo.InvariantCulture, " a {0:0.00}", img.color.a))
                        .Append(img.type == Image.Type.Filled ? string.Format(CultureInfo.InvariantCulture, " fill {0:0.00}", img.fillAmount) : "");
                else if (c is TMP_Text text) line.Append(" | text \"").Append(text.text).Append('"');
                else if (c is CanvasGroup g && g.alpha == 0f) line.Append(" | hidden");
                if (c is Behaviour b && !b.enabled) line.Append(" (off)");
            }
            o.WriteLine(line);
            foreach (Transform child in t) Print(child, loaded, o, depth + 1);
        }
    }
}
