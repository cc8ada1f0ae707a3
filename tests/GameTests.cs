// The plugin in the example's world as host, loaded once for the whole run, driven by the player's
// input as the example gives it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using CymeLia;
using GameNetcodeStuff;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test shares the one host world built by the static constructor, and test parallelization
/// is turned off for the assembly, so each test depends on the instance constructor undoing what
/// earlier tests changed.
/// </summary>
public class GameTests
{
    /// <summary>
    /// Console output is redirected here, so the plugin's log lines end up in it. The writer is
    /// static and collects text from the whole run, which is why the tests check it with Contains
    /// rather than Equal.
    /// </summary>
    private static readonly StringWriter log = new();

    /// <summary>
    /// Runs once, before the first test. The order of steps matters: the temporary folder becomes
    /// the working directory so the relative config path lands inside it; the config and the
    /// console redirect must exist before the plugin is added, so that it reads the edited value
    /// and its load message is captured.
    /// </summary>
    static GameTests()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("cymelia").FullName);
        Directory.CreateDirectory("BepInEx/config");
        // 50000 lies outside the allowed range. The first test expects the plugin to read it as
        // 10000 and to write 10000 back into the file.
        File.WriteAllText("BepInEx/config/cymelia.cfg", "[General]\nScrapValue = 50000\n");
        Console.SetOut(log);
        new NetworkManager().StartHost(0);
        World.Build();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Engine.Frame();
    }

    // Each test starts in a new round (which ends the spawn cooldown), with no copies left from an
    // earlier one, empty slots, the default settings and no table file.
    public GameTests()
    {
        NewRound(true);
        foreach (var copy in NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values) UnityEngine.Object.Destroy(copy.gameObject);
        Array.Clear(Player.ItemSlots);
        // Config values live on the plugin and carry over between tests, and some tests switch
        // these settings off.
        Plugin.Enabled.Value = Plugin.ShowLocked.Value = true;
        Plugin.Order.Value = ListOrder.Alphabetical;
        // Deleting the table means the next command writes it again from the game's items.
        // File.Delete does not throw when the file is missing.
        File.Delete(Plugin.TablePath);
    }

    private static PlayerControllerB Player => StartOfRound.Instance.localPlayerController;
    /// <summary>
    /// Gives an empty string when there are no chat lines, so EndsWith calls in wait conditions
    /// never see null.
    /// </summary>
    private static string LastChat => HUDManager.Instance.chatLines.LastOrDefault() ?? "";

    /// <summary>
    /// Calls StartOfRound's non-public lifecycle methods through reflection. With endOld true,
    /// OnDestroy runs before Start. With false, only Start runs again, and the last test shows the
    /// tape cooldown survives that.
    /// </summary>
    private static void NewRound(bool endOld)
    {
        foreach (var step in endOld ? new[] { "OnDestroy", "Start" } : new[] { "Start" })
            typeof(StartOfRound).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(StartOfRound.Instance, null);
    }

    /// <summary>
    /// Returns the terminal screen as it stands once World.Input returns, so the input must be
    /// fully handled by then.
    /// </summary>
    private static string Type(string line)
    {
        World.Input(line);
        return UnityEngine.Object.FindObjectOfType<Terminal>().screenText.text;
    }

    /// <summary>
    /// Runs a frame every 10 ms until the condition holds or 5 real seconds pass. The condition is
    /// checked before each frame, so no frame runs if it already holds. A timeout does not fail
    /// here; the asserts after the call catch it.
    /// </summary>
    private static void FramesUntil(Func<bool> done)
    {
        for (var end = Time.realtimeSinceStartup + 5f; !done() && Time.realtimeSinceStartup < end; Thread.Sleep(10)) Engine.Frame();
    }

    /// <summary>
    /// Every slot gets the same prefab component. Each slot is then non-null and counts as taken.
    /// </summary>
    private static void FillSlots() =>
        Array.Fill(Player.ItemSlots, StartOfRound.Instance.allItemsList.itemsList[0].spawnPrefab.GetComponent<GrabbableObject>());

    [Fact]
    public void LoadBindsTheConfigWithEditedValuesHeldToTheirRange()
    {
        Assert.Contains("[Info : CymeLia] CymeLia 0.2.0 loaded", log.ToString());
        Assert.Equal(10000, Plugin.ScrapValue.Value);
        var cfg = File.ReadAllText("BepInEx/config/cymelia.cfg");
        // The rewritten file holds all four keys, including the three that were missing from the
        // file written at startup.
        foreach (var line in new[] { "Enabled = true", "ListOrder = Alphabetical", "ShowLocked = true", "ScrapValue = 10000" }) Assert.Contains(line, cfg);
        Assert.Equal(Path.Combine(Paths.ConfigPath, "CymeLia.tapes.txt"), Plugin.TablePath);
    }

    [Fact]
    public void TapesListsTheTableByListOrderAndShowLocked()
    {
        var screen = Type("tapes");
        // Four rows, three of them unlocked. The locked row shows as ??? and keeps number 1, which
        // the refusal test then uses.
        Assert.StartsWith("\nVIDEOTAPES (3/4 unlocked)\n\n 1  ???\n 2  Atlantica\n 3  Roart (Bury the child)\n 4  Titan\n\n", screen);
        // Upper case gives the same screen, and TAPE with no name lists the tapes.
        Assert.Equal(screen, Type("TAPE"));
        Plugin.ShowLocked.Value = false;
        Plugin.Order.Value = ListOrder.Table;
        File.WriteAllText(Plugin.TablePath, "Titan | | Titan Videotape\nAsteroid-13 | | Asteroid-13 Videotape\nAtlantica | | Atlantica Videotape\n");
        // Table order follows the file. The locked row 2 is hidden but still counted in 2/3, and
        // Atlantica keeps its number 3.
        Assert.StartsWith("\nVIDEOTAPES (2/3 unlocked)\n\n 1  Titan\n 3  Atlantica\n\n", Type("tapes"));
        File.WriteAllText(Plugin.TablePath, "# no tapes\n");
        // A file holding only a comment gives zero rows; it is not replaced with a written table.
        Assert.Contains("(0/0 unlocked)\n\nNo videotapes found.", Type("tapes"));
    }

    [Fact]
    public void TapeSpawnsTheCopyAndGrabsItOnceThePlayerLeavesTheTerminal()
    {
        // The spawn message names the moon, not the item.
        Assert.EndsWith("\nSpawning Titan...\n\n", Type("tape Titan Videotape"));
        FramesUntil(() => Player.ItemSlots[0] != null);
        var tape = Player.ItemSlots[0];
        Assert.Equal("Titan Videotape", tape.itemProperties.itemName);
        // The copy's value is the clamped config value, not 50000.
        Assert.Equal(10000, tape.scrapValue);
        Assert.True(tape.isHeld && tape.isInShipRoom);
        Assert.Same(StartOfRound.Instance.elevatorTransform, tape.transform.parent);
        Assert.Equal("Titan Videotape added to your inventory.", LastChat);
    }

    [Fact]
    public void TapeRefusesUnknownLockedAndUntapedNames()
    {
        // The unmatched word is echoed back in upper case.
        Assert.Contains("No tape or moon matches \"PLUTO\".", Type("tape pluto"));
        Assert.Contains("No tape #9. Type TAPES for the list.", Type("tape 9"));
        // The moon exists but has no table row.
        Assert.Contains("Experimentation doesn't have a tape.", Type("tape experimentation"));
        Assert.Contains("That tape isn't unlocked yet.", Type("tape 1"));
    }

    [Fact]
    public void TapeRefusesAPlayerWhoCanNotCarryIt()
    {
        // Each blocking state is set and cleared in turn, so each command meets only one cause for
        // refusal.
        Player.isPlayerDead = true;
        Assert.Contains("You can't carry a tape right now.", Type("tape titan"));
        Player.isPlayerDead = false;
        GameNetworkManager.Instance.gameHasStarted = false;
        Assert.Contains("Items can't be picked up before the game starts.", Type("tape titan"));
        GameNetworkManager.Instance.gameHasStarted = true;
        Player.twoHanded = true;
        Assert.Contains("Drop your two-handed item first.", Type("tape titan"));
        Player.twoHanded = false;
        FillSlots();
        Assert.Contains("No free inventory slot. Nothing spawned.", Type("tape titan"));
    }

    [Fact]
    public void ASecondTapeWaitsTwoSecondsAndACopyWithNoFreeSlotStaysOnTheFloor()
    {
        // The first tape starts the cooldown.
        Type("tape atlantica");
        Assert.Contains("Wait a moment before the next tape.", Type("tape titan"));
        // The slots fill up before the first copy arrives, so it has nowhere to go.
        FillSlots();
        FramesUntil(() => LastChat.EndsWith("floor."));
        Assert.Equal("Atlantica Videotape was left on the floor.", LastChat);
        // Waits out the cooldown, then frees the slots so the next tape can be taken.
        Thread.Sleep(2000);
        Array.Clear(Player.ItemSlots);
        Assert.EndsWith("Spawning Titan...\n\n", Type("tape titan"));
    }

    [Fact]
    public void ChatCommandsReplyInChatAndOtherChatGoesToTheGame()
    {
        World.Input("chat /tapes");
        // Chat lists names in list order, with the locked one as ???. Roart appears without its
        // tape name.
        Assert.Equal("Tapes 3/4: ???, Atlantica, Roart, Titan", LastChat);
        World.Input("chat hello");
        Assert.Equal("Player #0: hello", LastChat);
        World.Input("chat /tape atlantica");
        Assert.Equal("Spawning Atlantica...", LastChat);
        // The chat command also closes the chat box.
        Assert.False(Player.isTypingChat);
        FramesUntil(() => Player.ItemSlots[0] != null);
        Assert.Equal("Atlantica Videotape added to your inventory.", LastChat);
    }

    [Fact]
    public void TheOtherPageEndsWithTheTapeEntryOnce()
    {
        var screen = Type("other");
        Assert.EndsWith("\n\n>TAPE [name]\nType tapes for more info.\n\n", screen);
        // Exactly one >TAPE entry appears on the page.
        Assert.Equal(2, screen.Split(">TAPE").Length);
    }

    [Fact]
    public void TheTableIsWrittenFromTheCassettesOrElseFromTheBuiltInTable()
    {
        Type("tapes");
        // Columns are padded to the widest value: 11 characters for Asteroid-13 and 14 for Bury
        // the child.
        Assert.EndsWith("\nAsteroid-13 |                | Asteroid-13 Videotape\nAtlantica   |                | Atlantica Videotape\n"
            + "Roart       | Bury the child | Bury the Child Videotape\nTitan       |                | Titan Videotape\n", File.ReadAllText(Plugin.TablePath));
        var items = StartOfRound.Instance.allItemsList.itemsList;
        var all = items.ToList();
        // The item list is shared by every later test, so the finally block puts the same items
        // back in their old order.
        try
        {
            items.RemoveAll(i => i.itemName.EndsWith("Videotape"));
            File.Delete(Plugin.TablePath);
            Type("tapes");
            // With no videotape items, only the built-in Roart row is written, padded to its own
            // widths.
            Assert.EndsWith("\nRoart | Bury the child | Bury the Child Videotape\n", File.ReadAllText(Plugin.TablePath));
            Assert.Contains("No videotape items found in the game, writing the built-in tape table.", log.ToString());
        }
        finally
        {
            items.Clear();
            items.AddRange(all);
        }
    }

    [Fact]
    public void AnEditedTableAppliesOnTheNextCommandAndBadLinesAreSkipped()
    {
        Type("tapes");
        File.WriteAllText(Plugin.TablePath, string.Join("\n", "Titan | | Titan Videotape", "Pluto | | Titan Videotape",
            "Atlantica | | Nothing", "Titan | | Atlantica Videotape", "Atlantica | titan | Atlantica Videotape", "Roart | Bury | Bury the Child Videotape",
            "Galetry | bury | Asteroid-13 Videotape", "Asteroid-13 | | Titan Videotape", "Atlantica | Atlantica Videotape", "", "# note"));
        var screen = Type("tapes");
        Assert.StartsWith("\nVIDEOTAPES (2/2 unlocked)\n\n 1  Roart (Bury)\n 2  Titan\n", screen);
        Assert.Contains("7 table lines skipped, see the BepInEx log.", screen);
        // Traced line by line: 2 Pluto is not a moon; 3 names no real item; 4 repeats Titan; 5
        // uses titan as a tape name; 7 "bury" matches "Bury" regardless of case; 8 reuses Titan's
        // item; 9 has only two fields.
        var reasons = new[] { "unknown moon", "item not found", "duplicate moon", "tape name is another moon's name",
            "duplicate tape name", "duplicate item", "needs: Moon | Tape name | Item" };
        var lines = new[] { 2, 3, 4, 5, 7, 8, 9 };
        for (var i = 0; i < reasons.Length; i++) Assert.Contains($"tapes.txt line {lines[i]} skipped ({reasons[i]})", log.ToString());
    }

    [Fact]
    public void FindTakesExactNamesPrefixesOfThreeLettersAndListNumbers()
    {
        var keys = Tapes.Keys();
        var ordered = Tapes.Ordered();
        object Find(string word) => Tapes.Find(Tapes.Key(word), keys, ordered);
        // List numbers start at 1, so 4 picks ordered[3].
        Assert.Same(ordered[3], Find("4"));
        Assert.Same(ordered[3], Find("titan"));
        Assert.Same(ordered[2], Find("bury the child"));
        // A three-letter prefix of a tape name is enough.
        Assert.Same(ordered[2], Find("bur"));
        // A moon with no tape row comes back as its level, not as a tape.
        Assert.IsType<ExtendedLevel>(Find("galetry"));
        // Two letters are too few for a prefix, 0 is out of range, and gordion matches nothing.
        Assert.Null(Find("ti"));
        Assert.Null(Find("0"));
        Assert.Null(Find("gordion"));
    }

    [Fact]
    public void KeyIgnoresCasePunctuationSpacingAndTheTapeSuffix()
    {
        // Spaced lowercases the text, drops the apostrophe, joins runs of whitespace into one
        // space and trims the ends.
        Assert.Equal("titans videotape", Tapes.Spaced("  Titan's \t Videotape "));
        Assert.Equal("titans", Tapes.Key("Titan's Videotape"));
        Assert.Equal("burythechild", Tapes.Key("Bury the Child tape"));
        // Key drops a trailing "videotape" or "tape" word, but a name that is only "Videotape"
        // stays as it is.
        Assert.Equal("videotape", Tapes.Key("Videotape"));
    }

    [Fact]
    public void WhenDisabledTheCommandsGoToTheGame()
    {
        Plugin.Enabled.Value = false;
        // With the plugin off, the terminal answers with the game's own unknown-word text.
        Assert.Contains("[The word \"tapes\" is not a command.]", Type("tapes"));
        Assert.DoesNotContain(">TAPE", Type("other"));
        World.Input("chat /tape titan");
        Assert.Equal("Player #0: /tape titan", LastChat);
    }

    [Fact]
    public void RoundStartRegistersOncePerManagerAndRoundEndUnregisters()
    {
        Type("tape titan");
        // Start alone leaves the cooldown from the first tape in place; a full round end and start
        // clears it.
        NewRound(false);
        Assert.Contains("Wait a moment before the next tape.", Type("tape atlantica"));
        NewRound(true);
        Assert.EndsWith("Spawning Atlantica...\n\n", Type("tape atlantica"));
    }
}
