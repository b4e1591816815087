/*
 * Checks what the plug-in does at load. On a normal start it writes every config section with its
 * defaults, loads 12 sprites and patches the HUD. It stays off and leaves the HUD unchanged in two
 * cases: when the skin is turned off in the config, and when the sprite folder is missing.
 * `AssertVanilla` checks both of those cases the same way.
 */
using System.IO;
using HarmonyLib;
using UnityEngine.UI;
using Xunit;

namespace LanviLin.Tests
{
    public class LoadTests
    {
        [Fact]
        public void AwakeBindsEverySectionLoadsTheSpritesAndPatches()
        {
            using (var s = new Session())
            {
                // `Session` deletes the config file before loading unless it is told to keep it,
                // so this file is the one the plug-in wrote when it bound its settings.
                string cfg = File.ReadAllText(Session.ConfigPath);
                foreach (var section in new[] { "[Skin]", "[Windows]", "[Slots]", "[Compass]", "[Compass.Show]", "[Build]" })
                    Assert.Contains(section, cfg);
                Assert.Contains("DragThreshold = 0", cfg);
                Assert.Contains("RequirementSlots = 8", cfg);
                Assert.Equal(12, s.Sprites.Count);
                Assert.Contains("LanviLin 0.3.4 loaded (12 sprites).", s.Log);
                Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(Hud), "SetupPieceInfo")));
            }
        }
    
        // Nothing patched: the game's HUD stays as the game made it, frames and all.
        static void AssertVanilla(Session s)
        {
            // Three frames give any per-frame work a chance to run before the HUD is checked for
            // changes.
            s.Run(3);
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Hud), "Awake"));
            // Either Harmony has no record for `Hud.Awake`, or it has one with no postfixes; both
            // count as not patched.
            Assert.True(info == null || info.Postfixes.Count == 0);
            Assert.Null(s.Find("VH_Strip"));
            Assert.Equal("item_background", s.SpriteOf(s.Scene.Hotbar.transform.GetChild(0).GetComponent<Image>()));
            Assert.Equal("woodpanel_a", s.SpriteOf(s.Get<Image>("inventory")));
            Assert.Equal(6, s.Scene.Hud.m_requirementItems.Length);
        }

        [Fact]
        public void WithTheSkinOffNothingIsPatched()
        {
            // The first session only writes `Enabled = false` to the config file and is then
            // disposed. The second keeps that file, so the plug-in reads the false value when it
            // loads.
            using (var s = new Session()) s.Setting("Skin", "Enabled", false);
            using (var s = new Session(keepConfig: true))
            {
                Assert.Contains("LanviLin off (Skin.Enabled = false).", s.Log);
                AssertVanilla(s);
            }
        }

        [Fact]
        public void WithoutSpriteFilesNothingIsPatched()
        {
            string assets = Path.Combine(Path.GetDirectoryName(typeof(Session).Assembly.Location), "assets");
            // The folder is moved back in `finally`, so a failed assertion cannot leave later
            // tests without sprites.
            Directory.Move(assets, assets + ".away");
            try
            {
                using (var s = new Session())
                {
                    // The 12 warnings, one for each sprite, match the 12 sprites loaded in a
                    // normal start.
                    Assert.Equal(12, s.Count("missing sprite "));
                    Assert.Contains("LanviLin: no sprites found; skin disabled for this session (vanilla HUD).", s.Log);
                    AssertVanilla(s);
                }
            }
            finally { Directory.Move(assets + ".away", assets); }
        }
    }
}
