/*
 * Drives the game from typed commands. Start loads the plugin assembly through the loader and only
 * then starts the game. Execute splits each line, runs it through Run (as the second player when
 * it ends in "as 2") and then reports every piece that has newly appeared. Pieces is the shared
 * numbering behind "#n": entries are only ever appended, so a number keeps meaning the same
 * object, and a destroyed piece keeps its place and simply stops resolving. Window commands work
 * through InventoryGui's grids and buttons the way clicks would, and Show and Describe print the
 * resulting state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MimirsWell.Example
{
    /// <summary>
    ///     The host's part: loads the plugin through the loader stand-in, starts the game stand-in and plays
    ///     its players by typed commands, printing what each did.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Thrown for a command that cannot run; Execute prints its message and the program goes on
        /// with the next line.
        /// </summary>
        private sealed class CommandError : Exception
        {
            public CommandError(string message) : base(message) { }
        }

        /// <summary>
        /// Length of one simulated frame in seconds; Wait turns a time into a whole number of such
        /// frames.
        /// </summary>
        public const float FrameTime = 0.05f;
        public readonly List<GameObject> Pieces = new();
        /// <summary>
        /// Set by a shift drag so that the next Wait lets go of the held shift key once its frames
        /// have run.
        /// </summary>
        private bool m_releaseShift;

        /// <summary>
        /// Game.Start adds the two players in this order, so index 0 is the player commands act as
        /// unless RunAs switches to another.
        /// </summary>
        public Player Local => Game.Players[0];
        public Player Second => Game.Players[1];

        public void Start(string language)
        {
            // The plugin is loaded first so that it already exists when Game.Start raises the
            // prefabs-available event and builds the Hud, which reads the piece categories.
            Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "MimirsWell.dll"));
            Game.Start(language);
        }

        /// <summary>Runs one command; "as 2" at the end runs it as the second player.</summary>
        public void Execute(string line)
        {
            List<string> words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0) return;
            // The suffix counts only after at least one other word, so a line that is just "as 2"
            // runs as the command "as" and is reported as unknown.
            bool second = words.Count > 2 && words[^2] == "as" && words[^1] == "2";
            if (second) words.RemoveRange(words.Count - 2, 2);
            try
            {
                // RunAs makes the second player both the acting peer and Player.m_localPlayer for
                // the whole command, and restores both afterwards even when the command throws.
                if (second) ZNet.instance.RunAs(Second, () => Run(words));
                else Run(words);
            }
            catch (Exception e) when (e is CommandError || e is FormatException || e is ArgumentOutOfRangeException)
            {
                // A missing word (the list indexer throws ArgumentOutOfRangeException) or a number
                // that does not parse gets a generic message naming the command. Any other
                // exception is not caught here and ends the program's loop.
                Console.WriteLine($"error: {(e is CommandError ? e.Message : "bad arguments for " + words[0])}");
            }
            // Runs after errors too, so pieces made by the plugin or by a failed command still get
            // a number. Pieces already in the list, including those Build just added, are not
            // reported again.
            foreach (Piece piece in Object.FindObjectsOfType<Piece>().Where(p => !Pieces.Contains(p.gameObject)))
            {
                Pieces.Add(piece.gameObject);
                // The number printed is the count after appending, which is the 1-based "#n"
                // reference that PieceAt accepts.
                Console.WriteLine($"#{Pieces.Count} {L(piece.m_name)} appeared at {piece.transform.position.x}, {piece.transform.position.z}");
            }
        }

        private void Run(List<string> w)
        {
            // Words are read by position without a count check; a missing one throws, and Execute
            // reports it as bad arguments.
            switch (w[0])
            {
                case "menu": Menu(); break;
                case "build": Build(w[1], Number(w[2]), Number(w[3])); break;
                case "remove":
                    // The entry stays in Pieces; once the object is destroyed, PieceAt rejects its
                    // number.
                    PieceAt(w[1]).GetComponent<ZNetView>().Destroy();
                    Console.WriteLine($"removed {w[1]}");
                    break;
                // Player.m_localPlayer is the acting player, so with "as 2" the items go to the
                // second player even though the message still says "you".
                case "give": Add(Player.m_localPlayer.GetInventory(), w[1], int.Parse(w[2]), "you"); break;
                case "fill": Add(ContainerAt(w[1]).GetInventory(), w[2], int.Parse(w[3]), w[1]); break;
                case "equip":
                    // Matches the prefab name, such as Wood, not the localized display name.
                    ItemDrop.ItemData item = Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == w[1])
                                             ?? throw new CommandError($"no {w[1]} in the inventory");
                    Player.m_localPlayer.EquipItem(item);
                    Console.WriteLine($"{Player.m_localPlayer.m_name} wields {L(item.m_shared.m_name)}");
                    break;
                case "hover":
                    GameObject piece = PieceAt(w[1]);
                    Player.m_localPlayer.SetHoverObject(piece);
                    Container hovered = piece.GetComponent<Container>();
                    // Containers show their hover text and other pieces their localized name; tags
                    // are stripped and every further line is indented by two spaces.
                    Console.WriteLine($"{w[1]}: {Plain(hovered ? hovered.GetHoverText() : L(piece.GetComponent<Piece>().m_name)).Replace("\n", "\n  ")}");
                    break;
                case "use":
                    Console.WriteLine($"{Player.m_localPlayer.m_name} uses {w[1]}");
                    ContainerAt(w[1]).Interact(Player.m_localPlayer, false, false);
                    break;
                case "busy":
                    Container busy = ContainerAt(w[1]);
                    // Always acts as the second player, whoever runs the command, and then asks
                    // the container whether it counts as in use.
                    ZNet.instance.RunAs(Second, () => busy.Interact(Second, false, false));
                    Console.WriteLine($"{Second.m_name} looks into {w[1]}: {(busy.IsInUse() ? "in use" : "not opened")}");
                    break;
                case "take": Drag(w, true); break;
                case "store": Drag(w, false); break;
                case "search":
                    // The first input field among the window's controls. The remaining words are
                    // joined with single spaces, so extra spaces in the typed line are lost.
                    InputField field = Controls<InputField>().FirstOrDefault() ?? throw new CommandError("no search field is shown");
                    field.text = string.Join(" ", w.Skip(1));
                    Console.WriteLine($"search: \"{field.text}\"");
                    break;
                // Filter and sort are the first and second buttons left once Controls has dropped
                // take-all and stack-all.
                case "filter": Click(0, "filter"); break;
                case "sort": Click(1, "sort"); break;
                case "close":
                    InventoryGui.instance.Hide();
                    Console.WriteLine("closed the window");
                    break;
                case "wait": Wait(Number(w[1])); break;
                case "show": Show(); break;
                default: throw new CommandError($"unknown command '{w[0]}'");
            }
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" parses the same under any system locale; bad text
        /// throws FormatException.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        private static string L(string text) => Localization.instance.Localize(text);
        /// <summary>
        /// Removes every &lt;...&gt; tag, so "&lt;color=yellow&gt;[E]&lt;/color&gt; Open" becomes
        /// "[E] Open".
        /// </summary>
        private static string Plain(string text) => Regex.Replace(text, "<[^>]*>", "");

        public void Wait(float seconds)
        {
            // Rounds to whole frames: 1 s gives 20 frames of 0.05 s, while 0.02 s gives round(0.4)
            // = 0, so no frame runs.
            for (int i = (int)Math.Round(seconds / FrameTime); i > 0; i--) Engine.Frame(FrameTime);
            // Shift is released only after the frames, so a shift drag's key stays down while the
            // game runs them.
            if (m_releaseShift) ZInput.Hold(KeyCode.LeftShift, false);
            m_releaseShift = false;
            Console.WriteLine($"waited {seconds.ToString(CultureInfo.InvariantCulture)} s");
        }

        private GameObject PieceAt(string reference)
        {
            // "#3" gives index 2. Text without '#', text that is not a number, and "#0" all give a
            // negative index, which fails below.
            int index = reference.StartsWith("#") && int.TryParse(reference[1..], out int n) ? n - 1 : -1;
            // Unity's truth test on the entry also rejects pieces that have been destroyed.
            return index >= 0 && index < Pieces.Count && Pieces[index] ? Pieces[index] : throw new CommandError($"no piece {reference}");
        }

        private Container ContainerAt(string reference) =>
            PieceAt(reference).GetComponent<Container>() ?? throw new CommandError($"{reference} holds nothing");

        private void Build(string name, float x, float z)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            // The prefab must exist and carry a Piece component, so item prefabs are refused.
            if (!prefab || !prefab.GetComponent<Piece>()) throw new CommandError($"no piece named {name}");
            GameObject built = Object.Instantiate(prefab, new Vector3(x, 0f, z), Quaternion.identity);
            // The builder is whoever is acting, so "build ... as 2" records the second player's
            // ID.
            built.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
            // Adding it here, before Execute's scan, keeps this piece from being announced a
            // second time.
            Pieces.Add(built);
            Console.WriteLine($"#{Pieces.Count} {L(built.GetComponent<Piece>().m_name)} built at {x}, {z} by {Player.m_localPlayer.m_name}");
        }

        private static void Add(Inventory inventory, string name, int amount, string where)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name) ?? throw new CommandError($"no item named {name}");
            // A clone, so setting the stack does not touch the prefab's own item data.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            // AddItem's result picks the message.
            Console.WriteLine(inventory.AddItem(item) ? $"{amount} {L(item.m_shared.m_name)} added to {where}" : $"no room for {amount} {name} in {where}");
        }

        /// <summary>Drags an item between the open window and the inventory, or quick-moves it with shift.</summary>
        private void Drag(List<string> w, bool take)
        {
            InventoryGui gui = InventoryGui.instance;
            // A container window must be open; a shown inventory without a container is refused as
            // well.
            if (!InventoryGui.IsVisible() || !gui.GetCurrentContainer()) throw new CommandError("no window is open");
            // Runs one zero-length frame first, so whatever the window does per frame has happened
            // before its grids are read.
            Engine.Frame(0f);
            // take moves from the container grid to the player grid, and store moves the other
            // way.
            InventoryGrid from = take ? gui.GetContainerGrid() : gui.m_playerGrid, to = take ? gui.m_playerGrid : gui.GetContainerGrid();
            ItemDrop.ItemData item = from.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == w[1])
                                     ?? throw new CommandError($"no {w[1]} in the {(take ? "window" : "inventory")}");
            string name = L(item.m_shared.m_name);
            if (w.Count > 2 && w[2] == "shift")
            {
                // Shift stays held until the next Wait so it is still down while frames run; the
                // Move click itself does the quick-move.
                ZInput.Hold(KeyCode.LeftShift, true);
                m_releaseShift = true;
                from.OnLeftClick(item.m_gridPos, InventoryGrid.Modifier.Move);
                Console.WriteLine($"shift-clicked {name} {item.m_stack} (shift held through the next wait)");
                return;
            }
            if (w.Count > 2)
            {
                // An amount that is not a number throws FormatException; zero or less is refused
                // before any click is made.
                int amount = int.Parse(w[2]);
                if (amount < 1) throw new CommandError($"the amount must be 1 or more, not {amount}");
                // A split click followed by confirming the split leaves that many on the drag
                // cursor. Without an amount, a plain select picks up the whole stack.
                from.OnLeftClick(item.m_gridPos, InventoryGrid.Modifier.Split);
                gui.OnSplitOk(amount);
            }
            else
            {
                from.OnLeftClick(item.m_gridPos, InventoryGrid.Modifier.Select);
            }
            Inventory target = to.GetInventory();
            int before = target.CountItems(item.m_shared.m_name);
            ItemDrop.ItemData same = target.GetAllItems().FirstOrDefault(i =>
                i.m_shared.m_name == item.m_shared.m_name && (!take || i.m_stack < i.m_shared.m_maxStackSize));
            Vector2i cell = same?.m_gridPos ?? target.FindEmptySlot();
            // A negative x means no slot was found, so nothing is dropped.
            if (cell.x >= 0) to.OnLeftClick(cell, InventoryGrid.Modifier.Select);
            // Anything still on the cursor, because no slot was found or not all of it fit, is
            // clicked back onto its own cell.
            if (gui.GetDragItem() != null) from.OnLeftClick(gui.GetDragItem().m_gridPos, InventoryGrid.Modifier.Select);
            // The count of that item name in the target before and after gives the amount moved:
            // 10 before and 25 after prints 15.
            Console.WriteLine($"dragged {name} {(take ? "from the window" : "into the window")}: {target.CountItems(item.m_shared.m_name) - before} moved");
        }

        /// <summary>
        /// Components under the container window, minus the take-all and stack-all buttons, and an
        /// empty array while the window is hidden. Click indexes into this list.
        /// </summary>
        private static T[] Controls<T>() where T : Component =>
            InventoryGui.IsVisible() ? InventoryGui.instance.m_container.GetComponentsInChildren<T>()
                .Where(c => c != InventoryGui.instance.m_takeAllButton && c != InventoryGui.instance.m_stackAllButton).ToArray() : new T[0];

        private static void Click(int index, string what)
        {
            Button button = Controls<Button>().ElementAtOrDefault(index) ?? throw new CommandError($"no {what} button is shown");
            button.onClick.Invoke();
            // The label is read after the click, so it shows the button's new text.
            Console.WriteLine($"{what}: {button.GetComponentInChildren<Text>().text}");
        }

        private static void Menu()
        {
            // Lists the Hammer's piece table grouped by tab; each tab's index is matched against
            // the category's number.
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Console.WriteLine("Build menu of the Hammer:");
            GameObject[] tabs = Hud.instance.m_pieceCategoryTabs;
            for (int tab = 0; tab < tabs.Length; tab++)
            {
                List<Piece> pieces = table.m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => (int)p.m_category == tab).ToList();
                if (pieces.Count == 0) continue;
                // Tab names are localized, so category tokens show their translation while plain
                // enum names stay as they are.
                Console.WriteLine($"  [{L(tabs[tab].name)}]");
                foreach (Piece piece in pieces) Console.WriteLine($"    {L(piece.m_name)} ({piece.gameObject.name}){Needs(piece.m_resources, piece.m_craftingStation)}");
            }
            Console.WriteLine("Recipes:");
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                Console.WriteLine($"  {L(recipe.m_item.m_itemData.m_shared.m_name)} x{recipe.m_amount}{Needs(recipe.m_resources, recipe.m_craftingStation)}");
            }
            Console.WriteLine("Tools:");
            foreach (ItemDrop.ItemData.SharedData tool in ObjectDB.instance.m_items.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared)
                         .Where(s => s.m_itemType == ItemDrop.ItemData.ItemType.Tool))
            {
                Console.WriteLine($"  {L(tool.m_name)}: {(tool.m_buildPieces ? $"build table {tool.m_buildPieces.name} ({tool.m_buildPieces.m_pieces.Count} pieces)" : "no build table")}");
            }
        }

        /// <summary>
        /// Builds a suffix such as ": Wood 10, Stone 2 at the Workbench"; no requirements and no
        /// station give an empty string.
        /// </summary>
        private static string Needs(Piece.Requirement[] requirements, CraftingStation station) =>
            (requirements.Length > 0 ? ": " + string.Join(", ", requirements.Select(r => $"{L(r.m_resItem.m_itemData.m_shared.m_name)} {r.m_amount}")) : "") +
            (station ? $" at the {L(station.m_name)}" : "");

        /// <summary>
        /// Sorted by row, then column; with amounts set, each entry also gets its grid position
        /// after "@".
        /// </summary>
        private static string Items(Inventory inventory, bool amounts = false) =>
            string.Join(", ", inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .Select(i => $"{L(i.m_shared.m_name)} {i.m_stack}" + (amounts ? $" @{i.m_gridPos}" : "")));

        private void Show()
        {
            InventoryGui gui = InventoryGui.instance;
            Engine.Frame(0f);
            if (InventoryGui.IsVisible() && gui.GetCurrentContainer())
            {
                // Counts as shown only when active in the hierarchy and, for a Behaviour, also
                // enabled.
                string Shown(Component c) => c.gameObject.activeInHierarchy && (c is not Behaviour b || b.enabled) ? "shown" : "hidden";
                Console.WriteLine($"window: {Plain(gui.m_containerName.text)} (name {Shown(gui.m_containerName)}, weight {gui.m_containerWeight.text} {Shown(gui.m_containerWeight)})");
                Console.WriteLine($"  buttons: take all {Shown(gui.m_takeAllButton)}, stack all {Shown(gui.m_stackAllButton)}");
                InputField search = Controls<InputField>().FirstOrDefault();
                Console.WriteLine(search ? $"  controls: search \"{search.text}\" ({search.placeholder.text}), " +
                                           string.Join(", ", Controls<Button>().Select(b => b.GetComponentInChildren<Text>().text)) : "  controls: none");
                InventoryGrid grid = gui.GetContainerGrid();
                // Looks up the item at each grid element's position and lists only occupied ones;
                // "-" marks an element whose amount text is disabled.
                Console.WriteLine("  slots: " + string.Join(", ", grid.GetElements().Select(e => (e, item: grid.GetInventory().GetItemAt(e.Position.x, e.Position.y)))
                    .Where(s => s.item != null).Select(s => $"{L(s.item.m_shared.m_name)} {(s.e.m_amount.enabled ? s.e.m_amount.text : "-")} @{s.e.Position}")));
            }
            else
            {
                Console.WriteLine("window: closed");
            }
            Console.WriteLine($"inventory: {Items(Local.GetInventory(), true)}");
            Console.WriteLine("pieces:");
            for (int i = 0; i < Pieces.Count; i++)
            {
                // Destroyed entries are skipped but keep their number, so the list can have gaps.
                if (Pieces[i]) Console.WriteLine($"  #{i + 1} {Describe(Pieces[i])}");
            }
            Console.WriteLine("ground: " + string.Join(", ", Object.FindObjectsOfType<ItemDrop>().Select(d => $"{L(d.m_itemData.m_shared.m_name)} {d.m_itemData.m_stack} at {d.transform.position}")));
            // MessageHud records only messages sent to the first player.
            Console.WriteLine($"message: {MessageHud.instance.m_lastMessage}");
        }

        private static string Describe(GameObject piece)
        {
            Piece info = piece.GetComponent<Piece>();
            // The owner is the player whose peer ID the ZDO holds. The builder is the player whose
            // ID matches the piece's creator, or "none".
            long owner = piece.GetComponent<ZNetView>().GetZDO().GetOwner();
            var parts = new List<string>
            {
                $"{L(info.m_name)} ({piece.name.Replace("(Clone)", "")}) at {piece.transform.position.x}, {piece.transform.position.z}",
                $"owner {Game.Players.First(p => p.m_peer == owner).m_name}, builder {Game.Players.FirstOrDefault(p => p.GetPlayerID() == info.GetCreator())?.m_name ?? "none"}",
            };
            MeshFilter filter = piece.GetComponentInChildren<MeshFilter>();
            // Mesh details are added only for a mesh named MimirsWell; the game's own pieces get
            // meshes named after the piece.
            if (filter && filter.sharedMesh.name == "MimirsWell")
            {
                parts.Add($"mesh {filter.sharedMesh.name} {filter.sharedMesh.subMeshCount} submeshes [{string.Join(", ", filter.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name))}]");
                // The true argument counts inactive children as well.
                parts.Add($"{piece.GetComponentsInChildren<Collider>(true).Length} colliders, {piece.GetComponentsInChildren<ParticleSystem>(true).Length} particles");
            }
            CircleProjector circle = piece.GetComponentInChildren<CircleProjector>(true);
            if (circle) parts.Add(circle.gameObject.activeInHierarchy ? $"range circle shown, radius {circle.m_radius}" : "range circle hidden");
            parts.AddRange(piece.GetComponentsInChildren<Light>().Select(l => $"light {l.name} {l.intensity.ToString(CultureInfo.InvariantCulture)}"));
            Container container = piece.GetComponent<Container>();
            if (container) parts.Add((container.IsInUse() ? "in use, " : "") + $"items: {Items(container.GetInventory())}");
            return string.Join("; ", parts);
        }
    }
}
