/*
 * xUnit tests that build a Session from a setup callback of settings, then check which sprite each
 * UI Image ends up with and what the log records. Window backgrounds in the inventory, store and
 * large map are expected to become the "window" sprite with the configured alpha, while a HUD
 * panel keeps its sprite and only appears in the sprite dump. Bars of slots are expected to get a
 * sliced "slot" sprite, with rescans tied to a change in child count and slot alpha held at 1.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LanviLin.Tests
{
    // Jobs 10 and 11: window panels and slot frames.
    public class WindowSlotTests
    {
        /// <summary>
        /// Builds a 300x200 centred rect under parent with an Image using the named sprite; that
        /// size is what the dump reports as "300x200".
        /// </summary>
        static Image Pic(Transform parent, string name, string sprite)
        {
            var rt = Example.Scene.Ui(name, parent, new Vector2(300f, 200f), Vector2.zero, Vector2.one * 0.5f, Vector2.one * 0.5f);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = Example.Scene.Art(sprite);
            return img;
        }

        [Fact]
        public void WindowBackgroundsBecomeTheWindowSpriteAndTheHudIsOnlyDumped()
        {
            Image hudPanel = null;
            using (var s = new Session(x =>
            {
                x.Setting("Windows", "DumpSprites", true);
                x.Setting("Windows", "Alpha", 0.8f);
                // The HUD panel is made inside the setup callback, so it is already in the scene
                // the session works on.
                hudPanel = Pic(x.Scene.Hud.m_rootObject.transform, "hudpanel", "woodpanel_hud");
            }))
            {
                foreach (var name in new[] { "inventory", "interior", "bkg", "panel" })
                {
                    // Only "bkg" is looked up under the large map root; the other names pass a
                    // null root.
                    Image img = s.Get<Image>(name, name == "bkg" ? s.Scene.Minimap.m_largeRoot.transform : null);
                    Assert.Equal("window", s.SpriteOf(img));
                    // Compared to 3 decimal places, so the float read back still matches the 0.8
                    // setting.
                    Assert.Equal(0.8f, img.color.a, 3);
                }
                Assert.Equal("large_mask", s.SpriteOf(s.Get<Image>("selected", s.Scene.Minimap.m_largeRoot.transform)));
                // The HUD panel keeps its own sprite; it is only expected in the dump checked
                // below.
                Assert.Equal("woodpanel_hud", s.SpriteOf(hudPanel));
                foreach (var why in new[] { "InventoryGui", "StoreGui", "LargeMap" })
                    Assert.Contains("panels swapped (" + why + ")", s.Log);
                // Each dump line gives sprite, path and size, e.g. interior nested under inventory
                // at 580x320.
                Assert.Contains("LanviLin sprites in InventoryGui (2):\n  panel_interior_bkg @ inventory/interior 580x320\n  woodpanel_a @ inventory 620x360", s.Log);
                Assert.Contains("woodpanel_hud @ hudpanel 300x200", s.Log);
            }
        }

        [Fact]
        public void SkipSpritesWinsOverSprites()
        {
            using (var s = new Session(x => x.Setting("Windows", "Sprites", "woodpanel*,large_mask")))
                Assert.Equal("large_mask", s.SpriteOf(s.Get<Image>("selected", s.Scene.Minimap.m_largeRoot.transform)));
        }

        [Fact]
        public void AChangeToSpritesTakesEffectOnTheNextRestyle()
        {
            using (var s = new Session(x => x.Setting("Windows", "Sprites", "woodpanel*")))
            {
                // With only woodpanel* listed, panel_interior_bkg is not matched and keeps its
                // sprite.
                Assert.Equal("panel_interior_bkg", s.SpriteOf(s.Get<Image>("interior")));
                s.Setting("Windows", "Sprites", "woodpanel*,panel_interior_bkg*");
                // Changing the setting alone is never asserted on; the new pattern is checked only
                // after Show.
                s.Scene.Inventory.Show();
                Assert.Equal("window", s.SpriteOf(s.Get<Image>("interior")));
            }
        }

        [Fact]
        public void HotbarQuickBarAndInventorySlotsGetTheSlotSprite()
        {
            using (var s = new Session())
            {
                s.Run(2);
                s.Scene.Inventory.Show();
                foreach (var bar in new Component[] { s.Scene.Hotbar, s.Scene.QuickBar, s.Scene.Inventory.m_playerGrid })
                    foreach (Transform slot in bar.transform)
                    {
                        Assert.Equal("slot", s.SpriteOf(slot.GetComponent<Image>()));
                        Assert.Equal(Image.Type.Sliced, slot.GetComponent<Image>().type);
                    }
                // Confirms the grid has 8 slots, so the loop above did check real children.
                Assert.Equal(8, s.Scene.Inventory.m_playerGrid.transform.childCount);
            }
        }

        [Fact]
        public void ABarIsRescannedOnlyWhenItsChildCountChanges()
        {
            using (var s = new Session())
            {
                s.Run(2);
                // "deep" is a grandchild of the hotbar, so adding it leaves the hotbar's child
                // count unchanged.
                Image deep = Pic(s.Scene.Hotbar.transform.GetChild(0), "deep", "item_background");
                s.Run(1);
                Assert.Equal("item_background", s.SpriteOf(deep));
                // Adding a direct child changes the count, so the next run rescans and restyles
                // both images.
                Image added = Pic(s.Scene.Hotbar.transform, "added", "item_background");
                s.Run(1);
                Assert.Equal("slot", s.SpriteOf(deep));
                Assert.Equal("slot", s.SpriteOf(added));
            }
        }

        [Fact]
        public void SlotAlphaIsClamped()
        {
            // 1.5 is above the top of the range, so the slot alpha is expected to come out as 1.
            using (var s = new Session(x => x.Setting("Slots", "Alpha", 1.5f)))
                Assert.Equal(1f, s.Run(2).Scene.Hotbar.transform.GetChild(0).GetComponent<Image>().color.a);
        }
    }
}
