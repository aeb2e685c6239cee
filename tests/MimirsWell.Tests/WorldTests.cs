/*
 * These tests drive a shared game fixture through text commands with Run, which returns the game's
 * output as text, and check the result against that text or against Game.Host.Pieces. They cover
 * the build menu and its costs, the well's chest count and range circle, the glow and hover text
 * of linked chests, and the search for the nearest well. Pieces are indexed from 0 in build order,
 * while hover targets are numbered from 1, so "hover #2" means Pieces[1].
 */
using UnityEngine;
using Xunit;

namespace MimirsWell.Tests
{
    public class WorldTests : GameTest
    {
        public WorldTests(GameFixture game) : base(game) { }

        [Fact]
        public void BuildMenuHoldsTheWellTheRuneChestsAndTheChiselRecipe()
        {
            string menu = Run("menu");
            Assert.Contains("[Mímir]\n    Mímir's Well (MW_MimirsWell): Stone 20, Fine wood 10, Greydwarf eye 10, Surtling core 2 at the Workbench\n" +
                            "    Rune chest (MW_RuneChest_Wood): Wood 10, Fine wood 4, Greydwarf eye 2 at the Workbench\n" +
                            "    Bound rune chest (MW_RuneChest_Iron): Fine wood 10, Iron 2, Ancient bark 4 at the Workbench\n" +
                            "    Blackmetal rune chest (MW_RuneChest_Blackmetal): Black metal 6, Fine wood 10, Tar 2, Surtling core 1 at the Forge\n", menu);
            Assert.Contains("Rune chisel x1: Fine wood 10, Bronze 3, Greydwarf eye 10, Surtling core 1 at the Workbench", menu);
            Assert.Contains("Hammer: build table _HammerPieceTable (10 pieces)\n  Rune chisel: no build table", menu);
        }

        [Fact]
        public void WellCountsTheChestsInRangeAndShowsItsCircleWhileHovered()
        {
            // The wood chest sits exactly 20 from the well and the iron chest 20.1, so the count
            // of 1 puts the edge between them; the plain piece_chest at 5 is not counted.
            Run("build MW_MimirsWell 0 0", "build MW_RuneChest_Wood 20 0", "build MW_RuneChest_Iron 0 -20.1", "build piece_chest 5 0");
            Assert.Contains("Bound rune chests: 1", Run("hover #1"));
            MimirsWellPlugin.NetworkRadius.Value = 25f;
            Assert.Contains("range circle shown, radius 25", Run("wait 0.3", "show"));
            // With the radius raised to 25, the chest at 20.1 now falls inside and the count
            // becomes 2.
            Assert.Contains("Bound rune chests: 2", Run("hover #1"));
            // Hovering a chest instead of the well hides the circle again.
            Assert.Contains("range circle hidden", Run("hover #2", "wait 0.3", "show"));
        }

        [Fact]
        public void RuneChestsNearAWellLinkAndGlow()
        {
            Run("build MW_MimirsWell 0 0", "build MW_RuneChest_Wood 3 0", "build MW_RuneChest_Iron 30 0", "build piece_chest_wood 2 0", "wait 1.5");
            Assert.Equal(0.45f, Game.Host.Pieces[1].GetComponentInChildren<Light>().intensity);
            Assert.Equal(0f, Game.Host.Pieces[2].GetComponentInChildren<Light>().intensity);
            Assert.Contains("Bound to Mímir's Well", Run("hover #2"));
            Assert.Contains("No well in reach, the runes are silent", Run("hover #3"));
            Assert.DoesNotContain("Mímir", Run("hover #4"));
            MimirsWellPlugin.RuneGlow.Value = false;
            Run("build MW_RuneChest_Wood 4 0");
            // With glow turned off, a chest built afterwards gets no Light at all, rather than one
            // with zero intensity.
            Assert.Null(Game.Host.Pieces[4].GetComponentInChildren<Light>());
        }

        [Fact]
        public void ChestsFindTheNearestWellUpToTheRadiusEdge()
        {
            Run("build MW_MimirsWell 0 0", "build MW_MimirsWell 10 0", "build MW_MimirsWell 0 10");
            Assert.Same(Game.Host.Pieces[1], MimirsWellStation.FindWellFor(new Vector3(7f, 0f, 0f)).gameObject);
            // (5,0,5) lies √50 from all three wells, and the tie goes to the first-built well.
            Assert.Same(Game.Host.Pieces[0], MimirsWellStation.FindWellFor(new Vector3(5f, 0f, 5f)).gameObject);
            Assert.Same(Game.Host.Pieces[1], MimirsWellStation.FindWellFor(new Vector3(30f, 0f, 0f)).gameObject);
            // (30,0,0) lies exactly 20 from the well at (10,0) and still matches, while 30.01 lies
            // just past the edge.
            Assert.Null(MimirsWellStation.FindWellFor(new Vector3(30.01f, 0f, 0f)));
        }
    }
}
