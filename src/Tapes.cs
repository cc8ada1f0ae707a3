/*
 * Builds and serves the table that ties each moon to a videotape item and an optional spoken tape
 * name. All rereads tapes.txt whenever its write time, the level count or the item count changes,
 * and writes a default file first when none exists; Read resolves each line to a loaded level and
 * item and rejects bad or clashing lines through Skip. WriteDefault seeds that file from Discover,
 * which scans item prefabs for the cassette component found by reflection, or else from the
 * embedded tapes.txt resource. Keys, Resolve and Find turn a terminal word or list number into a
 * Tape or an untaped ExtendedLevel, and List renders the terminal page or one chat line.
 */
using HarmonyLib;
using LethalLevelLoader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CymeLia
{
    /// <summary>How TAPES lists tapes.</summary>
    public enum ListOrder { Alphabetical, Table }

    // The tape table: tapes.txt in the config folder maps each moon to a tape name and the videotape item to spawn.
    internal static class Tapes
    {
        /// <summary>
        /// Read replaces this with a new list instead of clearing it, so a list returned earlier by
        /// All keeps its old rows.
        /// </summary>
        private static List<Tape> table = new List<Tape>();
        /// <summary>
        /// Number of lines the last Read rejected; Read resets it to zero before parsing.
        /// </summary>
        internal static int Skipped;
        /// <summary>
        /// Write time and content counts from the last Read; All compares them to decide whether to
        /// parse the file again.
        /// </summary>
        private static DateTime stamp;
        private static int levelCount, itemCount;

        // found by reflection, so there is no hard dependency on the moon scripts mod
        private static readonly Type cassette = AccessTools.TypeByName("WesleyMoonScripts.Components.LevelCassetteItem");
        /// <summary>
        /// These are null when the cassette type is absent; Unlocks and Discover test cassette
        /// before reading them.
        /// </summary>
        private static readonly FieldInfo sceneField = cassette != null ? AccessTools.Field(cassette, "LevelSceneName") : null;
        private static readonly FieldInfo unlockField = cassette != null ? AccessTools.Field(cassette, "unlockLevel") : null;
        private static readonly FieldInfo loaderField = cassette != null ? AccessTools.Field(cassette, "LoaderName") : null;

        // lowercase letters and digits, whitespace runs collapsed to one space, other characters dropped
        internal static string Spaced(string s)
        {
            StringBuilder b = new StringBuilder();
            string l = (s ?? "").ToLowerInvariant();
            for (int i = 0; i < l.Length; i++)
            {
                char c = l[i];
                // A space is appended only after a letter or digit, so leading and repeated
                // whitespace add nothing; Trim then drops a trailing space. For example, "Titan's
                // Videotape" becomes "titans videotape".
                if (char.IsLetterOrDigit(c)) b.Append(c);
                else if (char.IsWhiteSpace(c) && b.Length > 0 && b[b.Length - 1] != ' ') b.Append(' ');
            }
            return b.ToString().Trim();
        }

        // name/alias key: letters and digits only, a trailing "videotape"/"tape" ignored, so "Titan's Videotape" == "titan"
        internal static string Key(string s)
        {
            string k = Spaced(s);
            // Each suffix includes its leading space, so a bare "videotape" or "tape" is kept, and
            // at most one suffix is removed.
            foreach (string suffix in new[] { " videotape", " tape" })
                if (k.EndsWith(suffix, StringComparison.Ordinal) && k.Length > suffix.Length)
                {
                    k = k.Substring(0, k.Length - suffix.Length);
                    break;
                }
            // Spaces are removed last: "Titan's Videotape" gives "titans", and "Bury the Child"
            // gives "burythechild", which is the literal Discover looks for.
            return k.Replace(" ", "");
        }

        /// <summary>
        /// This falls back to an empty list before StartOfRound exists, so WriteDefault and All see
        /// zero items until the round is loaded.
        /// </summary>
        private static List<Item> Items => StartOfRound.Instance?.allItemsList?.itemsList ?? new List<Item>();
        internal static List<Tape> All
        {
            get
            {
                // WriteDefault writes nothing while items or levels are not loaded yet; the table
                // then comes back as it is, and the next access tries again.
                if (!File.Exists(Plugin.TablePath)) WriteDefault();
                if (!File.Exists(Plugin.TablePath)) return table;
                DateTime t = File.GetLastWriteTimeUtc(Plugin.TablePath);
                int levels = PatchedContent.ExtendedLevels.Count;
                int items = Items.Count;
                // Any change reparses the whole file, so edits apply on the next command, and
                // lines skipped for a moon or item that was not loaded yet get another chance once
                // more content arrives.
                if (t != stamp || levels != levelCount || items != itemCount)
                {
                    stamp = t; levelCount = levels; itemCount = items;
                    Read();
                }
                return table;
            }
        }

        // true when the item is a Galetry videotape that unlocks the level (levelless check: "does Galetry go there at all")
        private static bool Unlocks(Item item, ExtendedLevel level)
        {
            // The item must carry the cassette component, name "Galetry" as its loader and have
            // unlockLevel set to true. A null level accepts any such cassette; otherwise the
            // level's scene name must equal the cassette's LevelSceneName.
            Component c = cassette != null && item != null ? item.spawnPrefab?.GetComponent(cassette) : null;
            if (c == null || loaderField.GetValue(c) as string != "Galetry") return false;
            object unlocks = unlockField.GetValue(c);
            if (!(unlocks is bool) || !(bool)unlocks) return false;
            return level == null || level.SelectableLevel?.sceneName == sceneField.GetValue(c) as string;
        }

        // tapes.txt, one tape per line:  Moon | Tape name | Item
        // moon: the moon's name; tape name: word the terminal hears, empty = moon name;
        // item: the videotape item's name as shown in the game (lines with moons or items the game lacks are skipped, loudly)
        private static void Read()
        {
            // Resetting before the read means a file that can't be read leaves an empty table and
            // zero skipped lines.
            table = new List<Tape>();
            Skipped = 0;
            string[] lines;
            try { lines = File.ReadAllLines(Plugin.TablePath); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Can't read " + Plugin.TablePath + ": " + ex.Message);
                return;
            }
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                // Blank lines and lines starting with # are ignored and do not count toward
                // Skipped.
                if (line == "" || line.StartsWith("#", StringComparison.Ordinal)) continue;
                // A line with extra | characters has more than three fields and is skipped. The
                // tape name may be empty, but the moon and the item may not.
                string[] f = line.Split('|').Select(x => x.Trim()).ToArray();
                if (f.Length != 3 || f[0] == "" || f[2] == "") { Skip("needs: Moon | Tape name | Item", line, ref n); continue; }
                // Moons are compared by Key, so case, punctuation and spacing in the file don't
                // matter.
                ExtendedLevel level = PatchedContent.ExtendedLevels.FirstOrDefault(l => Key(l.NumberlessPlanetName) == Key(f[0]));
                if (level == null) { Skip("unknown moon", line, ref n); continue; }
                List<Item> matches = Items.Where(i => i != null && i.spawnPrefab != null && Spaced(i.itemName) == Spaced(f[2])).ToList();
                // Items are matched first by their display name and then by their object name;
                // items without a spawn prefab never match.
                if (matches.Count == 0) matches = Items.Where(i => i != null && i.spawnPrefab != null && Spaced(i.name) == Spaced(f[2])).ToList();
                // When several items share the name, the one whose cassette unlocks this moon is
                // preferred; otherwise the first match is used.
                Item item = matches.FirstOrDefault(i => Unlocks(i, level)) ?? matches.FirstOrDefault();
                if (item == null) { Skip("item not found", line, ref n); continue; }
                // A tape name that keys the same as the moon is stored as empty, so Keys adds no
                // second, identical key.
                string tape = Key(f[1]) == Key(level.NumberlessPlanetName) ? "" : f[1];
                // The checks run in order and the earlier line always wins: a second line for the
                // same moon, a tape name already used, a tape name equal to another moon's name,
                // or an item already assigned.
                if (table.Any(x => x.Level == level)) Skip("duplicate moon", line, ref n);
                else if (tape != "" && table.Any(x => x.Name != "" && Key(x.Name) == Key(tape))) Skip("duplicate tape name", line, ref n);
                // a tape name that is another moon's name would resolve to two moons
                else if (tape != "" && PatchedContent.ExtendedLevels.Any(l => l != level && Key(l.NumberlessPlanetName) == Key(tape)))
                    Skip("tape name is another moon's name", line, ref n);
                else if (table.Any(x => x.Item == item)) Skip("duplicate item", line, ref n);
                else table.Add(new Tape { Moon = level.NumberlessPlanetName, Name = tape, ItemName = item.itemName, Item = item, Level = level });
            }
            Plugin.Log.LogInfo($"Tape table: {table.Count} tapes, {Skipped} lines skipped");
        }

        private static void Skip(string why, string line, ref int n)
        {
            Skipped++;
            // n is only read here; it is printed 1-based to match line numbers in an editor.
            Plugin.Log.LogWarning($"tapes.txt line {n + 1} skipped ({why}): {line}");
        }

        // the file doesn't exist yet (fresh install, deleted): write one into the config folder.
        // Videotape items found in the loaded content when there are any, else the built-in table.
        private static void WriteDefault()
        {
            // The file is written only when both items and levels are loaded, so discovery doesn't
            // produce an empty or partial default.
            if (Items.Count == 0 || PatchedContent.ExtendedLevels.Count == 0) return;
            List<string[]> rows = Discover();
            if (rows.Count == 0)
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("tapes.txt"))
                using (StreamReader r = new StreamReader(s))
                {
                    // Only lines with exactly three fields are kept. Trim removes the \r left
                    // behind by splitting on \n.
                    rows = r.ReadToEnd().Split('\n')
                        .Select(l => l.Split('|').Select(x => x.Trim()).ToArray())
                        .Where(f => f.Length == 3).ToList();
                    Plugin.Log.LogWarning("No videotape items found in the game, writing the built-in tape table.");
                }
            }
            // Rows are sorted by moon name, ignoring case.
            rows = rows.OrderBy(f => f[0], StringComparer.OrdinalIgnoreCase).ToList();
            // Column widths used for alignment. For moons "Titan" and "Artifice" mw is 8, and the
            // tape column is at least 9 wide.
            int mw = rows.Max(f => f[0].Length), tw = Math.Max(9, rows.Max(f => f[1].Length));
            StringBuilder b = new StringBuilder();
            b.AppendLine("# Moon | Tape name (empty = same as moon) | Item to spawn (item name as scanned in game)");
            b.AppendLine("# Edit freely; changes apply on the next TAPE / TAPES command. Delete this file to get the defaults back.");
            foreach (string[] f in rows) b.AppendLine(f[0].PadRight(mw) + " | " + f[1].PadRight(tw) + " | " + f[2]);
            // A failed write is only logged; because the file is still missing, the next access to
            // All tries again.
            try { File.WriteAllText(Plugin.TablePath, b.ToString()); }
            catch (Exception ex) { Plugin.Log.LogWarning("Can't write " + Plugin.TablePath + ": " + ex.Message); }
        }

        // every loaded item whose cassette component unlocks a level, one row per moon
        private static List<string[]> Discover()
        {
            List<string[]> rows = new List<string[]>();
            // Without the cassette type this returns before the hand-added Roart row, so
            // WriteDefault falls back to the built-in table.
            if (cassette == null) return rows;
            foreach (Item item in Items)
            {
                // any loaded videotape item, in the shop or not
                if (!Unlocks(item, null)) continue;
                // The scene name comes from the same component Unlocks just checked.
                string scene = sceneField.GetValue(item.spawnPrefab.GetComponent(cassette)) as string;
                ExtendedLevel level = PatchedContent.ExtendedLevels.FirstOrDefault(l => l.SelectableLevel != null && l.SelectableLevel.sceneName == scene);
                // Only the first videotape found for each moon is kept; cassettes whose scene
                // matches no loaded level are dropped.
                if (level == null || rows.Any(r => Key(r[0]) == Key(level.NumberlessPlanetName))) continue;
                string name = item.itemName ?? "";
                // The suffix test runs on the lowercased Spaced text, while the Substring cuts the
                // original name.
                if (Spaced(name).EndsWith(" videotape", StringComparison.Ordinal)) name = name.Substring(0, name.Length - " videotape".Length).Trim();
                rows.Add(new[] { level.NumberlessPlanetName, Key(name) == Key(level.NumberlessPlanetName) ? "" : name, item.itemName });
            }
            // the "Bury the Child" tape isn't found by the cassette scan above; add it for Roart by hand
            ExtendedLevel roart = PatchedContent.ExtendedLevels.FirstOrDefault(l => Key(l.NumberlessPlanetName) == "roart");
            // Key("Bury the Child Videotape") also gives "burythechild", so the item matches with
            // or without the suffix.
            Item roartItem = Items.FirstOrDefault(i => i != null && i.spawnPrefab != null && Key(i.itemName) == "burythechild");
            if (roart != null && roartItem != null && !rows.Any(r => Key(r[0]) == Key("roart")))
                rows.Add(new[] { roart.NumberlessPlanetName, "Bury the child", roartItem.itemName });
            return rows;
        }

        // a tape counts as unlocked when its moon's route isn't locked
        internal static bool Unlocked(Tape t)
        {
            // This is read live from the level on every call, so unlocking a route changes the
            // list immediately.
            return !t.Level.IsRouteLocked;
        }

        internal static List<Tape> Ordered()
        {
            IEnumerable<Tape> all = All;
            // Table order keeps the order of the lines in the file, because Read adds rows in file
            // order.
            var q = Plugin.Order.Value == ListOrder.Alphabetical ? all.OrderBy(t => t.Moon, StringComparer.OrdinalIgnoreCase) : all;
            return q.ToList();
        }

        // the unlocked tapes, in list order
        internal static List<Tape> Listed()
        {
            return Ordered().Where(Unlocked).ToList();
        }

        // keys the terminal listens for: each tape's moon name and tape name, plus the name of every other
        // visible moon that has no tape. Value is a Tape or an ExtendedLevel.
        internal static List<(string, object)> Keys()
        {
            var keys = new List<(string, object)>();
            List<Tape> all = All;
            // Unlocked tapes come first, then locked ones. Resolve returns the first hit, so an
            // unlocked tape wins a shared prefix.
            foreach (Tape t in Listed().Concat(all.Where(x => !Unlocked(x))))
            {
                keys.Add((Key(t.Moon), t));
                if (t.Name != "") keys.Add((Key(t.Name), t));
            }
            // Moons without a tape are added after every tape, as ExtendedLevel values, unless
            // their route is hidden.
            foreach (ExtendedLevel l in PatchedContent.ExtendedLevels)
                if (!l.IsRouteHidden && !all.Any(t => t.Level == l))
                    keys.Add((Key(l.NumberlessPlanetName), l));
            // Names made only of punctuation key to an empty string and are dropped here.
            return keys.Where(k => k.Item1 != "").ToList();
        }

        // terminal word to key: an exact key first, else the first key that a query of at least 3 letters
        // is a prefix of; shorter queries only match exactly.
        internal static object Resolve(string q, List<(string, object)> keys)
        {
            if (q == "") return null;
            // q is compared as given, so callers must pass it already in Key form.
            foreach ((string key, object t) in keys) if (key == q) return t;
            if (q.Length < 3) return null;
            // For example, "tit" resolves to the first key starting with "tit", such as "titan",
            // while "ti" only matches a key that is exactly "ti".
            foreach ((string key, object t) in keys) if (key.StartsWith(q, StringComparison.Ordinal)) return t;
            return null;
        }

        // a number picks that position in the ordered list
        internal static object Find(string q, List<(string, object)> keys, List<Tape> ordered)
        {
            // Positions count locked tapes too, matching the numbers List prints. A number outside
            // 1..Count falls through and is resolved as text.
            if (int.TryParse(q, out int n) && n >= 1 && n <= ordered.Count) return ordered[n - 1];
            return Resolve(q, keys);
        }

        // the tape list for the terminal, or one line for chat; locked tapes show as ??? when ShowLocked is on
        internal static string List(bool chat)
        {
            List<Tape> ordered = Ordered();
            int unlocked = ordered.Count(Unlocked);
            bool show = Plugin.ShowLocked.Value;
            StringBuilder b = new StringBuilder();
            if (chat)
            {
                // With ShowLocked off, locked tapes are left out; with it on, they appear as ???
                // so their count shows without their names.
                List<string> names = ordered.Where(t => show || Unlocked(t)).Select(t => Unlocked(t) ? t.Moon : "???").ToList();
                b.Append($"Tapes {unlocked}/{ordered.Count}: ").Append(names.Count > 0 ? string.Join(", ", names) : "none");
                if (ordered.Count == 0) b.Append(" (no tape table, check BepInEx/config/CymeLia.tapes.txt)");
                if (Skipped > 0) b.Append($" ({Skipped} table lines skipped, see log)");
                return b.ToString();
            }
            b.AppendLine($"VIDEOTAPES ({unlocked}/{ordered.Count} unlocked)").AppendLine();
            if (ordered.Count == 0) b.AppendLine("No videotapes found. Check BepInEx/config/CymeLia.tapes.txt.");
            // Numbering runs over the whole ordered list, so hidden locked tapes leave gaps and
            // the shown numbers stay the ones Find accepts.
            for (int i = 0; i < ordered.Count; i++)
            {
                Tape t = ordered[i];
                if (Unlocked(t)) b.AppendLine($"{i + 1,2}  {t.Label}");
                else if (show) b.AppendLine($"{i + 1,2}  ???");
            }
            b.AppendLine().AppendLine("\"TAPE [name]\" puts a tape in a free slot.");
            if (Skipped > 0) b.AppendLine($"{Skipped} table lines skipped, see the BepInEx log.");
            return b.ToString();
        }

    }
}
