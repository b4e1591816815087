// The start: lays out the game folder, loads the plug-ins as BepInEx would, builds the game's HUD,
// runs a short scripted session frame by frame and prints the HUD canvas.
using System;
using BepInEx;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Engine.Step(1f / 60f);
        }

        public static void Main()
        {
            // The game folder: this program, the plug-ins with assets/ beside LanviLin.dll, and BepInEx/config.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Environment.CurrentDirectory = folder;
            var plugins = Host.LoadPlugins(folder);
            BaseUnityPlugin lanvilin = plugins.Find(p => p.Info.Metadata.Name == "LanviLin");

            Scene scene = Scene.Build();
            // The peers' part: the zone meter's last reading, and the pins plug-in's glyphs.
            DraravoZoneMeter.Plugin.s_level = 3;
            DraravoZoneMeter.Plugin.s_kills = 17;
            DraravoZoneMeter.Plugin.s_per = 5;
            DraravoZoneMeter.Plugin.s_stamp = Time.time;
            DraravoPins.Plugin.S["ore"] = scene.Glyph;
            DraravoPins.Plugin.S["boar"] = Scene.Art("boar");
            DraravoPins.Plugin.S["chest"] = Scene.Art("chest");
            DraravoPins.Plugin.S["glow"] = Scene.Art("glow");
            scene.Activate();
            Run(60);

            // Building: the hammer holds a piece of 8 ingredients made at a station; the menu opens and shuts.
            var piece = new GameObject("piece_stonewall").AddComponent<Piece>();
            piece.m_resources = new Piece.Requirement[8];
            piece.m_craftingStation = new GameObject("stonecutter").AddComponent<CraftingStation>();
            scene.Player.m_selectedPiece = piece;
            scene.Hud.m_buildUi.SetActive(true);
            Run(30);
            scene.Hud.m_buildUi.SetActive(false);
            Run(30);
            scene.Player.m_selectedPiece = null;

            scene.Inventory.Show();
            Run(10);
            scene.Minimap.m_largeRoot.SetActive(true);
            Run(10);
            scene.Minimap.m_largeRoot.SetActive(false);
            scene.Player.m_health = 42f;
            scene.Player.m_stamina = 12f;
            scene.Player.m_eitr = 60f;
            Run(10);

            Tree.Print(scene.Canvas, Tree.SpritesOf(lanvilin), Console.Out);
        }
    }
}
