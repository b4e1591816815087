// Stand-in for Unity's engine services (UnityEngine): time, screen, textures, sprites, PNG size
// reading, canvases, and one entry of its own, Engine.Step, the frame loop that calls Update and
// LateUpdate. There is no renderer: nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }

    // The host's frame loop: time advances, then every enabled MonoBehaviour of an active
    // GameObject gets Update, then all of them LateUpdate.
    public static class Engine
    {
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var m in Running()) m.Invoke("Update");
            foreach (var m in Running()) m.Invoke("LateUpdate");
        }

        static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.s_live.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.m_components)
                        if (c is MonoBehaviour m && m.enabled) list.Add(m);
            return list;
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum SpriteMeshType { FullRect }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        static readonly byte[] s_png = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Takes the size from the PNG header (no pixels are decoded); false for data that is not PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < s_png.Length; i++)
                if (data[i] != s_png[i]) return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public class Material : Object { }

    public sealed class Canvas : Behaviour { }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
        public bool interactable = true;
    }
}
