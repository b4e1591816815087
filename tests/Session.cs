// One game session for a test: the plug-ins loaded from the test folder as the example's host
// loads them, the example's scene built (a test may change it before it wakes), frames run through
// the Unity stand-in, and the plug-in's log captured. A new session starts as a new process would:
// no objects, no patches, the plug-in's statics as loaded, and (unless kept) no config file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using UnityEngine;

namespace LanviLin.Tests
{
    public sealed class Session : IDisposable
    {
        static readonly string Folder = Path.GetDirectoryName(typeof(Session).Assembly.Location);
        readonly StringWriter m_log = new StringWriter();
        readonly TextWriter m_out = Console.Out;
        public readonly BaseUnityPlugin Plugin;
        public readonly Scene Scene;

        public Session(Action<Session> beforeWake = null, bool keepConfig = false)
        {
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>(true))
                if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
            new Harmony(LanviLin.Plugin.Guid).UnpatchAll(LanviLin.Plugin.Guid);
            foreach (var type in typeof(LanviLin.Plugin).Assembly.GetTypes())
            {
                if (type.IsGenericTypeDefinition) continue;
                foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                type.TypeInitializer?.Invoke(null, null);
            }
            Screen.SetResolution(1920, 1080, false);
            DraravoPins.Plugin.S.Clear();
            DraravoZoneMeter.Plugin.s_level = 3;
            DraravoZoneMeter.Plugin.s_kills = 17;
            DraravoZoneMeter.Plugin.s_per = 5;
            DraravoZoneMeter.Plugin.s_stamp = Time.time;
            Environment.CurrentDirectory = Folder;
            if (!keepConfig) File.Delete(ConfigPath);
            Console.SetOut(m_log);
            Plugin = Host.LoadPlugins(Folder).Find(p => p.Info.Metadata.Name == "LanviLin");
            Scene = Scene.Build();
            DraravoPins.Plugin.S["ore"] = Scene.Glyph;
            DraravoPins.Plugin.S["glow"] = Scene.Art("glow");
            beforeWake?.Invoke(this);
            Scene.Activate();
        }

        public static string ConfigPath => Path.Combine(Paths.ConfigPath, LanviLin.Plugin.Guid + ".cfg");

        // The plug-in's setting, bound again through its own config file.
        public ConfigEntry<T> Setting<T>(string section, string key, T value)
        {
            var e = Plugin.Config.Bind(section, key, value, "");
            e.Value = value;
            return e;
        }

        public Session Run(int frames)
        {
            for (int i = 0; i < frames; i++) Engine.Step(1f / 60f);
            return this;
        }

        public string Log => m_log.ToString();
        public int Count(string text)
        {
            int n = 0;
            for (int at = Log.IndexOf(text, StringComparison.Ordinal); at >= 0; at = Log.IndexOf(text, at + 1, StringComparison.Ordinal)) n++;
            return n;
        }

        public Dictionary<string, Sprite> Sprites => Tree.SpritesOf(Plugin);
        public string SpriteOf(UnityEngine.UI.Image img) => Tree.SpriteName(img.sprite, Sprites);

        // The first object of that name under the canvas (or under the given root), or null.
        public Transform Find(string name, Transform under = null)
        {
            foreach (var t in (under ?? Scene.Canvas).GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
        public RectTransform Rect(string name, Transform under = null) => Find(name, under) as RectTransform;
        public T Get<T>(string name, Transform under = null) where T : Component => Find(name, under).GetComponent<T>();
        public int CountNamed(string name, Transform under = null)
        {
            int n = 0;
            foreach (var t in (under ?? Scene.Canvas).GetComponentsInChildren<Transform>(true))
                if (t.name == name) n++;
            return n;
        }
        public bool Active(string name) => Find(name).gameObject.activeSelf;

        public void Dispose() => Console.SetOut(m_out);
    }
}
