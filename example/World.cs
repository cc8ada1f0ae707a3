// The game world the example and the tests run in: moons, items with their prefabs, four players in the
// ship, the terminal, the chat and the round, with the game already started.
using System;
using System.Linq;
using GameNetcodeStuff;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using WesleyMoonScripts.Components;

/// <summary>
/// Builds the test world in one call and then feeds it the player's input. Build needs the network
/// already started, because StartOfRound's Awake subscribes to NetworkManager.Singleton and every
/// item prefab goes into its Prefabs list. It must also run before the first Engine.Frame, since
/// that frame runs the queued connect callback, which claims a player and, for this process's own
/// client id, sets the local player controller. Build puts the terminal, chat and round on one
/// Systems object and registers seven moons and six items, four of which carry a cassette. Input
/// works only once that callback has run, because every branch goes through the local player
/// controller.
/// </summary>
public static class World
{
    // Needs the network started.
    public static void Build()
    {
        var systems = new GameObject("Systems");
        systems.AddComponent<EventSystem>();
        systems.AddComponent<GameNetworkManager>().gameHasStarted = true;
        systems.AddComponent<HUDManager>();
        var other = ScriptableObject.CreateInstance<TerminalNode>();
        other.displayText = "\nOther commands:\n\n>SCAN\nTo count the items left on the moon.\n\n";
        other.clearPreviousText = true;
        // This is the terminal's only keyword. The stub trims and lowercases the typed word before
        // matching, so OTHER shows this node and any other word gets a not-a-command node.
        var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        keyword.word = "other";
        keyword.specialKeywordResult = other;
        var nodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        nodes.allKeywords = new[] { keyword };
        systems.AddComponent<Terminal>().terminalNodes = nodes;

        var round = systems.AddComponent<StartOfRound>();
        round.elevatorTransform = new GameObject("Elevator").transform;
        round.propsContainer = new GameObject("Props").transform;
        // Connected gives each new client the first player not yet controlled. On a host, the host
        // takes Player #0 and joining clients take #1 to #3, and a fifth client finds none, so
        // First throws. In a client's own process, its single callback takes Player #0.
        round.allPlayerScripts = Enumerable.Range(0, 4).Select(i =>
        {
            var p = new GameObject("Player" + i).AddComponent<PlayerControllerB>();
            p.playerUsername = "Player #" + i;
            p.isInHangarShipRoom = true;
            return p;
        }).ToArray();
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();

        foreach (var name in new[] { "Experimentation", "Titan", "Galetry", "Atlantica", "Roart", "Asteroid-13", "Gordion" })
        {
            var level = ScriptableObject.CreateInstance<ExtendedLevel>();
            level.NumberlessPlanetName = name;
            level.SelectableLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            level.SelectableLevel.sceneName = name + "Scene";
            level.IsRouteLocked = name == "Asteroid-13";
            level.IsRouteHidden = name == "Gordion";
            PatchedContent.ExtendedLevels.Add(level);
        }

        AddItem(round, "Shovel", null, null);
        AddItem(round, "Titan Videotape", "Galetry", "TitanScene");
        AddItem(round, "Atlantica Videotape", "Galetry", "AtlanticaScene");
        AddItem(round, "Asteroid-13 Videotape", "Galetry", "Asteroid-13Scene");
        AddItem(round, "Bury the Child Videotape", null, null);
        AddItem(round, "Experimentation Videotape", "Vesper", "ExperimentationScene");
    }

    // An item with its prefab, which carries a cassette when a loader is named.
    private static void AddItem(StartOfRound round, string name, string loader, string scene)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        // The prefab takes the item's name, and a client finds the prefab of a spawn by that name,
        // so item names must differ.
        item.name = item.itemName = name;
        item.spawnPrefab = new GameObject(name);
        item.spawnPrefab.AddComponent<GrabbableObject>().itemProperties = item;
        item.spawnPrefab.AddComponent<NetworkObject>().AutoObjectParentSync = false;
        if (loader != null)
        {
            var cassette = item.spawnPrefab.AddComponent<LevelCassetteItem>();
            cassette.LoaderName = loader;
            cassette.LevelSceneName = scene;
            cassette.unlockLevel = true;
        }
        round.allItemsList.itemsList.Add(item);
        NetworkManager.Singleton.Prefabs.Add(item.spawnPrefab);
    }

    // One line of the player's input: `chat TEXT` opens the chat, types TEXT and submits it; `items`
    // prints the four slots; any other line is typed at the terminal, which the player then leaves.
    public static void Input(string line)
    {
        var player = StartOfRound.Instance.localPlayerController;
        if (line.StartsWith("chat "))
        {
            player.isTypingChat = true;
            // Program trims each line first, so a bare "chat " arrives as "chat" and goes to the
            // terminal instead; "chat x" posts x.
            HUDManager.Instance.chatTextField.text = line[5..];
            // SubmitChat_performed returns at once unless performed is set and the player is
            // typing, which is why both are set first.
            HUDManager.Instance.SubmitChat_performed(new InputAction.CallbackContext { performed = true });
        }
        else if (line == "items")
        {
            for (var i = 0; i < player.ItemSlots.Length; i++)
            {
                var item = player.ItemSlots[i];
                Console.WriteLine($"slot {i + 1}: " + (item == null ? "empty" : $"{item.itemProperties.itemName}, value {item.scrapValue}"));
            }
        }
        else
        {
            player.inTerminalMenu = true;
            UnityEngine.Object.FindObjectOfType<Terminal>().Submit(line);
            player.inTerminalMenu = false;
        }
    }
}
