using System.IO;
using HarmonyLib;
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
    }
}
