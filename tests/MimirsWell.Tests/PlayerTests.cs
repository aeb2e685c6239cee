/*
 * Drives two players with example commands to test chest locks between them, how long a lock
 * lasts, carving plain chests with the rune chisel, and the German texts. Commands act as player 1
 * unless they end in "as 2". AsSecond instead runs code directly as player 2 through
 * ZNet.instance.RunAs. Each test builds its own pieces, and "#n" is the nth piece built in that
 * test.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MimirsWell.Tests
{
    public class PlayerTests : GameTest
    {
        public PlayerTests(GameFixture game) : base(game) { }

        private void AsSecond(System.Action action) => ZNet.instance.RunAs(Game.Host.Second, action);

        [Fact]
        public void AnOpenWellLocksItsChestsAgainstOtherPlayers()
        {
            Run("build MW_MimirsWell 0 0", "build MW_RuneChest_Wood 3 0", "build MW_RuneChest_Iron 0 3 as 2", "build MW_RuneChest_Wood 3 3",
                "fill #2 Wood 30", "fill #3 Stone 20", "busy #4", "wait 2");
            Assert.Equal("window: Mímir's Well (1 in use) (name hidden, weight 50 hidden)", Line(Run("use #1", "wait 1", "show"), "window:"));
            // Opening the well gives the local peer ownership of chest #3, even though player 2
            // built it.
            Assert.Equal(Game.Host.Local.m_peer, Game.Host.Pieces[2].GetComponent<ZNetView>().GetZDO().GetOwner());
            Assert.Contains("Someone is looking into this chest", Run("hover #2 as 2"));
            Assert.Contains("message to Player 2: Someone is looking into this chest", Run("use #2 as 2"));
            Container chest = Game.Host.Pieces[1].GetComponent<Container>();
            // Player 2 gets a copy of chest #2's first item (Wood 30), so StackAll has something
            // to push into the locked chest.
            Game.Host.Second.GetInventory().AddItem(Inventory(2).GetAllItems()[0].Clone());
            AsSecond(() => chest.TakeAll(Game.Host.Second));
            AsSecond(() => chest.StackAll(Game.Host.Second));
            AsSecond(() => chest.GetComponent<ZNetView>().InvokeRPC("RequestOpen", Game.Host.Second.GetPlayerID()));
            // While the lock holds, player 2's take-all, stack-all and RequestOpen each leave
            // chest #2 at Wood 30 and player 2 at Wood 30, and the chest is not marked in use.
            Assert.Equal(("Wood 30", "Wood 30", false), (Items(Inventory(2)), Items(Game.Host.Second.GetInventory()), chest.IsInUse()));
            Run("close");
            AsSecond(() => chest.TakeAll(Game.Host.Second));
            // After the close, take-all works: the 30 copied plus the 30 taken end up as stacks of
            // 50 and 10.
            Assert.Equal(("", "Wood 50, Wood 10"), (Items(Inventory(2)), Items(Game.Host.Second.GetInventory())));
        }

        [Fact]
        public void ALockThatIsNoLongerRefreshedLapsesAfterFifteenSeconds()
        {
            Run("build MW_MimirsWell 0 0", "build MW_RuneChest_Wood 3 0", "wait 2", "use #1");
            // Deactivating the well stops it refreshing the lock while the chest stays locked.
            Game.Host.Pieces[0].SetActive(false);
            // At 14 s after the last refresh the chest is still locked. At 15.05 s it shows as
            // bound to the well again.
            Assert.Contains("Someone is looking into this chest", Run("wait 14", "hover #2 as 2"));
            Assert.Contains("Bound to Mímir's Well", Run("wait 1.05", "hover #2 as 2"));
            Game.Host.Pieces[0].SetActive(true);
        }

        [Fact]
        public void TheChiselCarvesAPlainChestIntoItsRuneChestInPlace()
        {
            Run("build piece_chest_wood 3 0", "fill #1 Wood 70", "fill #1 AxeBronze 1");
            // The three hover texts cover three states: no chisel, a chisel in the bag but not
            // held, and the chisel equipped.
            Assert.Contains("Carve into a Rune chest: needs the rune chisel", Run("hover #1"));
            Assert.Contains("Carve into a Rune chest: hold the rune chisel", Run("give MW_RuneChisel 1", "hover #1"));
            Assert.Contains("[E] Carve into a Rune chest", Run("equip MW_RuneChisel", "hover #1"));
            Assert.Contains("message to Player 1: The runes take hold", Run("use #1"));
            // The first listed piece is #2: the carved chest at the same place, holding the same
            // 70 wood as 50 and 20, plus the axe.
            Assert.Equal("#2 Rune chest (MW_RuneChest_Wood) at 3, 0; owner Player 1, builder Player 1; light MW_RuneGlow 0; items: Wood 50, Wood 20, Bronze axe 1",
                Line(Run("show"), "#"));
        }

        [Fact]
        public void TheChiselLeavesBusyWardedAndForeignChestsAlone()
        {
            // Sets up three refusals: #1 is marked busy, #3 stands next to player 2's ward (#2),
            // and #4 was built by player 2.
            Run("give MW_RuneChisel 1", "equip MW_RuneChisel", "build piece_chest 6 0", "busy #1", "build guard_stone 20 20 as 2",
                "build piece_chest_blackmetal 21 20", "build piece_chest 0 9 as 2");
            Assert.Contains("Someone is looking into this chest", Run("use #1"));
            Assert.Contains("A ward protects this area", Run("use #3"));
            Assert.Contains("The chest does not answer", Run("use #4"));
            // Still four pieces and no MW_ piece, so nothing was carved.
            Assert.Equal(4, Game.Host.Pieces.Count);
            Assert.DoesNotContain(Game.Host.Pieces, p => p.name.StartsWith("MW_"));
        }

        [Fact]
        public void WithTheGameInGermanThePluginSpeaksGerman()
        {
            // Switched before anything is built; Reset sets English again for the next test.
            Localization.instance.SetLanguage("German");
            Run("build MW_MimirsWell 0 0", "build MW_RuneChest_Wood 3 0", "build piece_chest_wood 1 1", "fill #2 Wood 30", "wait 2");
            Assert.Contains("Mímirs Brunnen\n  [E] Open\n  Gebundene Runentruhen: 1", Run("hover #1"));
            Assert.Contains("Gebunden an Mímirs Brunnen", Run("hover #2"));
            Assert.Contains("Verwandeln in Runentruhe: braucht den Runenmeißel", Run("hover #3"));
            Assert.Contains("Runenmeißel x1", Run("menu"));
            Run("use #1", "wait 1");
            Assert.Contains("message to Player 2: Jemand blickt gerade in diese Truhe", Run("use #2 as 2"));
            // The filter and sort buttons get German labels too.
            Assert.Equal(("filter: Material", "sort: Sort.: Anzahl"), (Line(Run("filter"), "filter:"), Line(Run("sort"), "sort:")));
            Assert.Contains("message to Player 1: Die Runen greifen", Run("close", "give MW_RuneChisel 1", "equip MW_RuneChisel", "use #3"));
        }
    }
}
