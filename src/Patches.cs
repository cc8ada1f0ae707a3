/*
 * Harmony hooks that connect the commands to the game. The terminal and chat hooks run the command
 * first and skip the game's own handling only when the command gives a reply. The "other" terminal
 * page gets a line about the command, and the message handlers are registered when a round object
 * starts and removed when it is destroyed.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace CymeLia;

internal static class Patches
{
    private const string OtherEntry = ">TAPE [name]\nType tapes for more info.";

    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    static bool Parse(Terminal __instance, ref TerminalNode __result)
    {
        if (!Plugin.Enabled.Value) return true;
        var screen = __instance.screenText?.text ?? "";
        var added = __instance.textAdded;
        // textAdded is the number of characters the player typed, and the command is read from the
        // end of the screen text. For example, with a screen of 500 characters and 9 added, it
        // reads from index 491.
        if (added <= 0 || added > screen.Length) return true;
        var reply = Commands.Run(screen.Substring(screen.Length - added), false);
        // With a null reply the game parses the sentence as usual.
        if (reply == null) return true;
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = "\n" + reply.TrimEnd() + "\n\n";
        node.clearPreviousText = true;
        __result = node;
        return false;
    }

    [HarmonyPatch(typeof(HUDManager), "SubmitChat_performed")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    static bool Chat(HUDManager __instance, InputAction.CallbackContext context)
    {
        if (!Plugin.Enabled.Value || !context.performed) return true;
        var p = GameNetworkManager.Instance?.localPlayerController;
        if (p == null || !p.isTypingChat || __instance.chatTextField == null) return true;
        var text = (__instance.chatTextField.text ?? "").TrimStart();
        // Only chat messages that start with "/" are treated as commands, and the slash is dropped
        // before parsing.
        if (!text.StartsWith("/", StringComparison.Ordinal)) return true;
        var reply = Commands.Run(text.Substring(1), true);
        if (reply == null) return true;
        // The game's submit handler is skipped, so its cleanup is done here: typing ends, the
        // field empties, and focus and the typing indicator go away.
        p.isTypingChat = false;
        __instance.chatTextField.text = "";
        EventSystem.current?.SetSelectedGameObject(null);
        if (__instance.typingIndicator != null) __instance.typingIndicator.enabled = false;
        Net.Say(reply, true);
        return false;
    }

    [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
    [HarmonyPostfix]
    static void Other(Terminal __instance, TerminalNode node, ref string __result)
    {
        // The Contains check keeps the entry from being added twice when the text is processed
        // again.
        if (!Plugin.Enabled.Value || node == null || __result == null || __result.Contains(OtherEntry)) return;
        // Only the node that the "other" keyword opens gets the entry.
        if (node != __instance.terminalNodes?.allKeywords?.FirstOrDefault(k => k != null && k.word == "other")?.specialKeywordResult) return;
        __result = __result.TrimEnd() + "\n\n" + OtherEntry + "\n\n";
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    static void Start() => Net.Register();

    [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    [HarmonyPostfix]
    static void Stop() => Net.Unregister();
}
