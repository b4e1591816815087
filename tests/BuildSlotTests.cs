/*
 * Checks that the build panel gains extra ingredient slots and that a piece needing more slots
 * than exist is reported, not thrown. Each test opens a Session, sometimes with a hook that edits
 * the scene or sets [Build] RequirementSlots. It then reads the log, Hud.m_requirementItems and
 * the slots' anchored positions.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LanviLin.Tests
{
    // Job 12: extra requirement slots in the build panel, and the overflow the game throws.
    public class BuildSlotTests
    {
        class Row : LayoutGroup { }

        /// <summary>
        /// A negative count leaves m_resources null, which the last test uses to raise a
        /// NullReferenceException.
        /// </summary>
        static Piece Piece(int ingredients, bool station = true)
        {
            var p = new GameObject("piece_wall").AddComponent<Piece>();
            p.m_resources = ingredients < 0 ? null : new Piece.Requirement[ingredients];
            if (station) p.m_craftingStation = new GameObject("workbench").AddComponent<CraftingStation>();
            return p;
        }

        [Fact]
        public void ExtraSlotsAreClonedAndTheOverflowIsLoggedOnce()
        {
            using (var s = new Session())
            {
                // The row widens by the two added slots times the 60-pixel step: 2 × 60 = 120.
                Assert.Contains("build slots: 6 -> 8 ingredient slots (parent 'requirements', width 360, layout none, step (60.00, 0.00)).", s.Log);
                Assert.Contains("build slots: widened by 120 - requirements 360+120 | [bg bkg 380+120] BuildHud 400+120 | ", s.Log);
                GameObject[] slots = s.Scene.Hud.m_requirementItems;
                Assert.Equal(8, slots.Length);
                Assert.Equal("res5_vh6", slots[6].name);
                // Each added slot goes one step past the one before. The last original sits at x
                // 300, as the layout-group test shows, so the new slots land at 360, then 420.
                Assert.Equal(new Vector2(360f, 0f), slots[6].GetComponent<RectTransform>().anchoredPosition);
                Assert.Equal(new Vector2(420f, 0f), slots[7].GetComponent<RectTransform>().anchoredPosition);
                Assert.Equal(s.Scene.RequirementRow, slots[7].transform.parent);
                // Eight ingredients plus the station need nine slots against eight, so the
                // overflow is reported, and only once over 30 frames.
                s.Scene.Player.m_selectedPiece = Piece(8);
                s.Run(30);
                Assert.Equal(1, s.Count("build slots: 'piece_wall' needs more ingredient slots than the panel has (8 ingredients + station); raise [Build] RequirementSlots. Logged once."));
                Assert.True(slots[7].activeSelf);
            }
        }

        [Fact]
        public void TenSlotsFitThePieceAndZeroLeavesTheRowAlone()
        {
            using (var s = new Session(x => x.Setting("Build", "RequirementSlots", 10)))
            {
                // Ten slots cover 8 ingredients plus the station, so nothing overflows and slot 8
                // is active.
                Assert.Equal(10, s.Scene.Hud.m_requirementItems.Length);
                s.Scene.Player.m_selectedPiece = Piece(8);
                s.Run(5);
                Assert.DoesNotContain("needs more ingredient slots", s.Log);
                Assert.True(s.Scene.Hud.m_requirementItems[8].activeSelf);
            }
            using (var s = new Session(x => x.Setting("Build", "RequirementSlots", 0)))
            {
                Assert.Equal(6, s.Scene.Hud.m_requirementItems.Length);
                Assert.DoesNotContain("build slots: 6 ->", s.Log);
            }
        }

        [Fact]
        public void AOneSlotRowStepsByItsWidthPlusFour()
        {
            // With one slot there is no neighbour to measure spacing from, so the expected step of
            // 60 is the slot's own width plus four.
            using (var s = new Session(x => x.Scene.Hud.m_requirementItems = new[] { x.Scene.Hud.m_requirementItems[0] }))
                Assert.Contains("build slots: 1 -> 8 ingredient slots (parent 'requirements', width 360, layout none, step (60.00, 0.00)).", s.Log);
        }

        [Fact]
        public void ARowWithALayoutGroupPlacesNothingAndWidensNothing()
        {
            // With a LayoutGroup on the row nothing is placed by hand: slot 7 keeps the copied x
            // of 300 and the row keeps its 360 × 60 size.
            using (var s = new Session(x => x.Scene.RequirementRow.gameObject.AddComponent<Row>()))
            {
                Assert.Contains("layout Row", s.Log);
                Assert.DoesNotContain("widened", s.Log);
                Assert.Equal(new Vector2(300f, 0f), s.Scene.Hud.m_requirementItems[7].GetComponent<RectTransform>().anchoredPosition);
                Assert.Equal(new Vector2(360f, 60f), s.Scene.RequirementRow.sizeDelta);
            }
        }

        [Fact]
        public void OnlyIndexOutOfRangeIsSwallowed()
        {
            using (var s = new Session(x => x.Setting("Build", "RequirementSlots", 6)))
            {
                MethodInfo setup = AccessTools.Method(typeof(Hud), "SetupPieceInfo");
                // Nine ingredients overflow six slots, yet the call returns. Null requirements
                // throw a NullReferenceException that still escapes, wrapped by reflection.
                setup.Invoke(s.Scene.Hud, new object[] { Piece(9) });
                var e = Assert.Throws<TargetInvocationException>(() => setup.Invoke(s.Scene.Hud, new object[] { Piece(-1) }));
                Assert.IsType<NullReferenceException>(e.InnerException);
                Assert.Equal(1, s.Count("needs more ingredient slots"));
            }
        }
    }
}
