/*
 * Runs one started game for every test class in the "game" collection. The fixture sends console
 * output into a StringWriter, starts the host in English and keeps the start-up text. Run returns
 * only the text its own commands added. Test parallelization is turned off for the assembly, so no
 * two tests touch the shared writer or game state at once. Each GameTest constructor calls Reset,
 * which clears pieces, ground drops, inventories, the shift key and the settings, so a test starts
 * from fixed values and not from what the test before it left.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MimirsWell.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MimirsWell.Tests
{
    /// <summary>One loaded plugin and game for the whole run, started as the example starts it.</summary>
    public sealed class GameFixture
    {
        public readonly Host Host = new();
        public readonly StringWriter Output = new();
        public readonly string StartLog;

        public GameFixture()
        {
            // Redirected before Start so that StartLog also holds whatever Start prints.
            Console.SetOut(Output);
            Host.Start("English");
            StartLog = Output.ToString();
        }

        /// <summary>Runs example commands and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            // Marks where this call's output begins; if 120 characters were already written, the
            // result is the text from index 120 on.
            int start = Output.GetStringBuilder().Length;
            foreach (string command in commands) Host.Execute(command);
            return Output.ToString()[start..];
        }

        public void Reset()
        {
            // Closes any window a previous test left open before its pieces are destroyed.
            InventoryGui.instance.Hide();
            foreach (GameObject piece in Host.Pieces)
            {
                // Unity's bool check skips pieces that are already gone, for example chests a test
                // removed with the "remove" command.
                if (piece) piece.GetComponent<ZNetView>().Destroy();
            }
            Host.Pieces.Clear();
            // Removes items lying on the ground, such as the overflow a test drops at the player's
            // feet.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) UnityEngine.Object.Destroy(drop.gameObject);
            foreach (Player player in Game.Players)
            {
                player.GetInventory().RemoveAll();
                // Clears the non-public right-hand field, so an item such as the chisel equipped
                // by an earlier test does not stay held after the inventory is emptied.
                typeof(Humanoid).GetField("m_rightItem", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(player, null);
                player.SetHoverObject(null);
            }
            // The radius of 20 and glow of true match the defaults that LoadTests asserts.
            ZInput.Hold(KeyCode.LeftShift, false);
            MimirsWellPlugin.NetworkRadius.Value = 20f;
            MimirsWellPlugin.RuneGlow.Value = true;
            Localization.instance.SetLanguage("English");
            MessageHud.instance.m_lastMessage = "";
            // Empties the captured text; StartLog keeps its own copy taken in the constructor.
            Output.GetStringBuilder().Clear();
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    [Collection("game")]
    public abstract class GameTest
    {
        protected readonly GameFixture Game;

        /// <summary>
        /// xUnit builds a new instance for each test, so Reset runs before every test.
        /// </summary>
        protected GameTest(GameFixture game)
        {
            Game = game;
            game.Reset();
        }

        protected string Run(params string[] commands) => Game.Run(commands);

        /// <summary>The printed line that starts with the prefix, trimmed.</summary>
        protected static string Line(string output, string prefix) =>
            output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(prefix));

        /// <summary>
        /// Tests number pieces from 1, as in "#2", so piece n is Pieces[n - 1].
        /// </summary>
        protected Inventory Inventory(int piece) => Game.Host.Pieces[piece - 1].GetComponent<Container>().GetInventory();

        /// <summary>
        /// An empty inventory gives ""; otherwise, for example, "Wood 50, Wood 20".
        /// </summary>
        protected static string Items(Inventory inventory) =>
            string.Join(", ", inventory.GetAllItems().Select(i => $"{i.m_dropPrefab.name} {i.m_stack}"));
    }
}
