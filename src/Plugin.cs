/*
 * BepInEx entry point. On load it binds the config values that the commands and the host read,
 * sets the path of the tape table file, and applies the Harmony patches. Other parts read these
 * static entries, so they assume Awake has already run.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace CymeLia;

[BepInPlugin(Guid, "CymeLia", Version)]
[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("JacobG5.WesleyMoonScripts", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "cymelia";
    public const string Version = "0.2.0";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled, ShowLocked;
    internal static ConfigEntry<int> ScrapValue;
    internal static ConfigEntry<ListOrder> Order;
    internal static string TablePath;

    private void Awake()
    {
        Log = Logger;
        // Autosave stays off while the entries are bound, so the file is written once by the Save
        // below and then autosave is switched back on.
        Config.SaveOnConfigSet = false;
        Enabled = Config.Bind("General", "Enabled", true, "Turns the TAPE / TAPES terminal and chat commands on or off.");
        Order = Config.Bind("General", "ListOrder", ListOrder.Alphabetical,
            "Alphabetical: list sorted by moon name. Table: list follows the line order of CymeLia.tapes.txt.");
        ShowLocked = Config.Bind("General", "ShowLocked", true, "Show a ??? line in place of each locked tape.");
        // Values outside 0 to 10000 are held to that range by the config's acceptable-value check.
        ScrapValue = Config.Bind("General", "ScrapValue", 0, new ConfigDescription("Scrap value of a spawned tape copy (set by the host).",
            new AcceptableValueRange<int>(0, 10000)));
        Config.Save();
        Config.SaveOnConfigSet = true;
        // The table file sits in the BepInEx config folder, under the name the ListOrder
        // description uses.
        TablePath = Path.Combine(Paths.ConfigPath, "CymeLia.tapes.txt");
        new Harmony(Guid).PatchAll(typeof(Patches));
        Log.LogInfo($"CymeLia {Version} loaded");
    }
}

/// <summary>
/// Joins a moon's tape item with its level. Label shows the moon alone when Name is empty;
/// otherwise Moon "A" and Name "B" give "A (B)".
/// </summary>
internal class Tape
{
    public string Moon, Name, ItemName;
    public Item Item;
    public LethalLevelLoader.ExtendedLevel Level;
    public string Label => Name == "" ? Moon : $"{Moon} ({Name})";
}
