/*
 * Opens the well through example commands and tests its shared window. It covers which nearby
 * chests it gathers, how taking, storing and dropping move stacks between chests and the player,
 * and how search, filter and sort reorder the grid and relabel their controls. Open puts building
 * the well at 0,0 before each test's setup, then waits, uses the well and waits again, so the well
 * is always #1. Mirror is the grid the window shows and Bag is player 1's inventory. Tests check
 * the chests' own inventories only after a further wait.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MimirsWell.Tests
{
    public class WindowTests : GameTest
    {
        public WindowTests(GameFixture game) : base(game) { }

        /// <summary>
        /// For example, Open("fill #2 Wood 5") runs "build MW_MimirsWell 0 0", "fill #2 Wood 5",
        /// "wait 2", "use #1", "wait 1".
        /// </summary>
        private void Open(params string[] setup) => Run(setup.Prepend("build MW_MimirsWell 0 0").Concat(new[] { "wait 2", "use #1", "wait 1" }).ToArray());

        private static Inventory Mirror => InventoryGui.instance.GetContainerGrid().GetInventory();
        private Inventory Bag => Game.Host.Local.GetInventory();

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        /// give the left and right world x.
        /// </summary>
        private static (float min, float max) Span(Component control)
        {
            Vector3[] corners = new Vector3[4];
            ((RectTransform)control.transform).GetWorldCorners(corners);
            return (corners[0].x, corners[2].x);
        }

        [Fact]
        public void OpeningTheWellGathersTheChestsInRangeIntoOneGrid()
        {
            // Chest #5 stands beside player 2's ward (#4). Its Tar does not show, and its light
            // differs from that of the two gathered chests.
            Open("build MW_RuneChest_Wood 3 0", "build MW_RuneChest_Iron 0 4", "build guard_stone 10 10 as 2", "build MW_RuneChest_Wood 10 9",
                "fill #2 Wood 120", "fill #3 Stone 30", "fill #3 AxeBronze 2", "fill #2 Stone 5", "fill #5 Tar 5");
            string show = Run("show");
            Assert.Equal("window: Mímir's Well (1 in use) (name hidden, weight 159 hidden)", Line(show, "window:"));
            Assert.Equal("buttons: take all hidden, stack all hidden", Line(show, "buttons:"));
            Assert.Equal("controls: search \"\" (Search...), All, Sort: Name", Line(show, "controls:"));
            (float left, float right) = (Span(InventoryGui.instance.m_takeAllButton).max, Span(InventoryGui.instance.m_stackAllButton).min);
            HoardControls controls = InventoryGui.instance.m_container.GetComponentInChildren<HoardControls>();
            Assert.All(controls.GetComponentsInChildren<InputField>().Concat<Component>(controls.GetComponentsInChildren<Button>()),
                c => Assert.True(Span(c).min >= left && Span(c).max <= right, $"{c.name} at {Span(c)} overlaps the vanilla buttons"));
            // Stone 30 from #3 and 5 from #2 merge into one slot of 35. The two axes keep separate
            // slots, and the default sort is by name.
            Assert.Equal("slots: Bronze axe - @0,0, Bronze axe - @1,0, Stone 35 @2,0, Wood 120 @3,0", Line(show, "slots:"));
            Assert.Equal(new[] { 1.3f, 1.3f, 0.45f }, new[] { 2, 3, 5 }.Select(n => Game.Host.Pieces[n - 1].GetComponentInChildren<Light>().intensity));
        }

        [Fact]
        public void TakingOutMovesAtMostAStackAndQuickMovesLeaveWholeStacks()
        {
            Open("build MW_RuneChest_Wood 3 0", "fill #2 Wood 120");
            // A request for 80 moves only one stack of 50, so chest 120 leaves 50 and 20.
            Assert.Contains("window: 50 moved", Run("take Wood 80", "wait 1"));
            Assert.Equal("Wood 50, Wood 20", Items(Inventory(2)));
            Run("give Stone 1500", "take Wood shift", "wait 1");
            // The shift take moves two whole stacks of 50 and leaves the chest's 20 behind.
            Assert.Equal(new[] { 50, 50 }, Bag.GetAllItems().Where(i => i.m_dropPrefab.name == "Wood").Select(i => i.m_stack));
            Assert.Equal("Wood 20", Items(Inventory(2)));
        }

        [Fact]
        public void PuttingInFillsChestsHoldingTheItemFirstAndRefusesWhenFull()
        {
            // Chest #3 already holds Tar, so the stored Tar goes there: 1 + 5 gives 6. Both chests
            // are filled with Stone so no Wood fits.
            Open("build MW_RuneChest_Wood 3 0", "build MW_RuneChest_Wood 0 3", "fill #3 Tar 1", "fill #2 Stone 500", "fill #3 Stone 450", "give Tar 5", "give Wood 30");
            Run("store Tar", "wait 1");
            Assert.Equal("Tar 6", Items(Inventory(3)).Split(", ")[0]);
            string stored = Run("store Wood", "wait 1");
            Assert.Contains("message to Player 1: The rune chests are full", stored);
            // The refused Wood stays in the bag untouched.
            Assert.Equal("Wood 30", Items(Bag));
        }

        [Fact]
        public void SearchFilterAndSortReorderTheGridAndRelabelTheirControls()
        {
            Open("build MW_RuneChest_Wood 3 0", "fill #2 Wood 40", "fill #2 Stone 30", "fill #2 TrophyBoar 25", "fill #2 CookedMeat 5");
            // Only Stone contains "st". A bare "search" then clears the search text.
            Assert.Equal("slots: Stone 30 @0,0", Line(Run("search st", "show"), "slots:"));
            Run("search");
            Assert.Equal("filter: Materials", Line(Run("filter"), "filter:"));
            Assert.Equal("slots: Stone 30 @0,0, Wood 40 @1,0", Line(Run("show"), "slots:"));
            // There are seven filter states: Materials is the first press, then five more, and the
            // seventh press returns to All.
            Run("filter", "filter", "filter", "filter", "filter");
            Assert.Equal("filter: All", Line(Run("filter"), "filter:"));
            Assert.Equal("slots: Boar trophy 25 @0,0, Cooked boar meat 5 @1,0, Stone 30 @2,0, Wood 40 @3,0", Line(Run("show"), "slots:"));
            // Sort cycles Name, Amount, Weight, then Name again. Amount orders 40, 30, 25, 5 from
            // largest down.
            Assert.Equal("sort: Sort: Amount", Line(Run("sort"), "sort:"));
            Assert.Equal("slots: Wood 40 @0,0, Stone 30 @1,0, Boar trophy 25 @2,0, Cooked boar meat 5 @3,0", Line(Run("show"), "slots:"));
            Assert.Equal("sort: Sort: Weight", Line(Run("sort"), "sort:"));
            Assert.Equal("slots: Boar trophy 25 @0,0, Wood 40 @1,0, Stone 30 @2,0, Cooked boar meat 5 @3,0", Line(Run("show"), "slots:"));
            Assert.Equal("sort: Sort: Name", Line(Run("sort"), "sort:"));
        }

        [Fact]
        public void ClosingOrSwitchingWritesBackEmptiesTheWellAndUnlocksTheChests()
        {
            Open("build MW_RuneChest_Wood 3 0", "build piece_chest_wood 5 5", "fill #2 Wood 30");
            // Closing writes the take back: the chest keeps 20, the well's inventory and "items"
            // string are emptied, and player 2 is no longer locked out.
            Run("take Wood 10", "close");
            Assert.Equal("Wood 20", Items(Inventory(2)));
            Assert.Empty(Inventory(1).GetAllItems());
            Assert.Equal("", Game.Host.Pieces[0].GetComponent<ZNetView>().GetZDO().GetString("items"));
            Assert.False(RuneChest.IsLockedByOther(Game.Host.Pieces[1].GetComponent<Container>(), Game.Host.Second.GetPlayerID()));
            // Opening plain chest #3 while the well is open switches windows. The chest's window
            // has the normal title and buttons and none of the well's controls.
            string show = Run("use #1", "wait 1", "use #3", "wait 0.2", "show");
            Assert.Equal("window: Wooden chest (name shown, weight 0 shown)", Line(show, "window:"));
            Assert.Equal("buttons: take all shown, stack all shown", Line(show, "buttons:"));
            Assert.Equal("controls: none", Line(show, "controls:"));
        }

        [Fact]
        public void SlotsGroupStacksAcrossChestsButKeepUnstackablesApartByDurability()
        {
            Open("build MW_RuneChest_Wood 3 0", "build MW_RuneChest_Wood 0 3", "fill #2 Wood 30", "fill #3 Wood 45", "fill #2 AxeBronze 1", "fill #3 AxeBronze 1");
            // Wearing one axe down to 40 makes the two axes differ. Closing and reopening gathers
            // them again.
            Inventory(3).GetAllItems().Last().m_durability = 40f;
            Run("close", "use #1", "wait 1");
            Assert.Equal("slots: Bronze axe - @0,0, Bronze axe - @1,0, Wood 75 @2,0", Line(Run("show"), "slots:"));
            ItemDrop.ItemData worn = Mirror.GetAllItems().First(i => i.m_durability == 40f);
            // Moves the worn axe onto the player's first cell. Afterwards #3 holds only Wood and
            // #2's axe is still at 100, so the worn one was taken from #3.
            InventoryGui.instance.GetContainerGrid().OnLeftClick(worn.m_gridPos, InventoryGrid.Modifier.Select);
            InventoryGui.instance.m_playerGrid.OnLeftClick(new Vector2i(0, 0), InventoryGrid.Modifier.Select);
            Run("wait 1");
            Assert.Equal("Wood 45", Items(Inventory(3)));
            Assert.Equal(100f, Inventory(2).GetAllItems().Last().m_durability);
        }

        [Fact]
        public void EachFilterShowsItsItemTypes()
        {
            // One item of each kind, so each of the six filters shows a single item and the
            // seventh press returns to All.
            Open("build MW_RuneChest_Blackmetal 3 0", "fill #2 Wood 1", "fill #2 CookedMeat 1", "fill #2 AxeBronze 1", "fill #2 HelmetLeather 1", "fill #2 Hammer 1", "fill #2 TrophyBoar 1");
            var shown = new List<string>();
            for (int i = 0; i < 7; i++) shown.Add(Line(Run("filter", "show"), "slots:"));
            Assert.Equal(new[]
            {
                "slots: Wood 1 @0,0", "slots: Cooked boar meat 1 @0,0", "slots: Bronze axe - @0,0", "slots: Leather helmet - @0,0", "slots: Hammer - @0,0",
                "slots: Boar trophy 1 @0,0", "slots: Boar trophy 1 @0,0, Bronze axe - @1,0, Cooked boar meat 1 @2,0, Hammer - @3,0, Leather helmet - @4,0, Wood 1 @5,0",
            }, shown);
        }

        [Fact]
        public void DropsAreCappedByTheRoomLeftAcrossTheChests()
        {
            Open("build MW_RuneChest_Wood 3 0", "build MW_RuneChest_Wood 0 3", "fill #2 Stone 450", "fill #2 Wood 30", "fill #3 Stone 450", "fill #3 Wood 40", "give Wood 50");
            // Only 30 of the 50 Wood fit. The bag keeps 20, and the two chests' 30 + 40 become
            // 100.
            Assert.Contains("window: 30 moved", Run("store Wood", "wait 1"));
            Assert.Equal("Wood 20", Items(Bag));
            Assert.Equal(100, Inventory(2).CountItems("$item_wood") + Inventory(3).CountItems("$item_wood"));
        }

        [Fact]
        public void DropsMergeFillTheCellOrTheFirstFreeOneAndGrowAFullGrid()
        {
            Open("build MW_RuneChest_Blackmetal 3 0", "fill #2 Wood 10", "give Wood 20", "give Stone 10", "give Tar 5", "give Iron 3");
            // Picks up the first bag stack of the item and clicks the given cell of the well's
            // grid.
            void Drop(string item, int x, int y)
            {
                InventoryGui.instance.m_playerGrid.OnLeftClick(Bag.GetAllItems().First(i => i.m_dropPrefab.name == item).m_gridPos, InventoryGrid.Modifier.Select);
                InventoryGui.instance.GetContainerGrid().OnLeftClick(new Vector2i(x, y), InventoryGrid.Modifier.Select);
            }
            Drop("Wood", 0, 0);
            Drop("Stone", 5, 2);
            Drop("Tar", 0, 0);
            Assert.Equal("Wood 30, Stone 10, Tar 5", Items(Mirror));
            // Wood dropped on Wood merges to 30 at 0,0. Stone lands on the free cell 5,2. Tar
            // dropped on the occupied 0,0 goes to the first free cell, 1,0.
            Assert.Equal(new[] { new Vector2i(0, 0), new Vector2i(5, 2), new Vector2i(1, 0) }, Mirror.GetAllItems().Select(i => i.m_gridPos));
            int rows = Mirror.GetHeight();
            var filler = new List<ItemDrop.ItemData>();
            // Fills every free cell with clones. The loop ends when FindEmptySlot returns an x
            // below zero.
            for (Vector2i free = Mirror.FindEmptySlot(); free.x >= 0; free = Mirror.FindEmptySlot())
            {
                ItemDrop.ItemData dummy = Mirror.GetAllItems()[0].Clone();
                dummy.m_gridPos = free;
                Mirror.GetAllItems().Add(dummy);
                filler.Add(dummy);
            }
            Drop("Iron", 0, 0);
            // A drop on a full grid adds one row and puts Iron at its first cell, (0, rows).
            Assert.Equal((rows + 1, new Vector2i(0, rows)), (Mirror.GetHeight(), Mirror.GetAllItems().Last().m_gridPos));
            // The fillers are removed before the wait, so only the four real stacks reach the
            // chest.
            Mirror.GetAllItems().RemoveAll(filler.Contains);
            Run("wait 1");
            Assert.Equal("Wood 30, Stone 10, Tar 5, Iron 3", Items(Inventory(2)));
            Assert.Empty(Bag.GetAllItems());
        }

        [Fact]
        public void WhatTheChestsCannotTakeGoesBackToThePlayerOrToTheGround()
        {
            Open("build MW_RuneChest_Wood 3 0", "fill #2 Stone 350", "fill #2 Wood 150", "give Tar 5");
            // The chest, holding 350 Stone and 150 Wood, takes no Tar, and the 5 Tar stay in the
            // bag.
            Assert.Contains("message to Player 1: The rune chests are full", Run("store Tar shift", "wait 1"));
            Assert.Equal("Tar 5", Items(Bag));
            // With the bag loaded with Stone, all the Wood is taken out and then chest #2 is
            // removed. After the wait, 50 Wood are in the bag and the other 100 lie on the ground.
            Run("give Stone 1500", "take Wood shift", "remove #2");
            Assert.Contains("message to Player 1: The rune chests are full, dropped at your feet", Run("wait 1"));
            Assert.Equal(new[] { 50 }, Bag.GetAllItems().Where(i => i.m_dropPrefab.name == "Wood").Select(i => i.m_stack));
            Assert.Equal("ground: Wood 100 at (0.00, 1.00, -1.00)", Line(Run("show"), "ground:"));
        }
    }
}
