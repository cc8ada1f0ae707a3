/*
 * Parses a typed line and returns the reply to show for the tape commands, or null for any other
 * text so that the caller lets the game handle it. Errors are logged and turned into a short
 * message.
 */
using System;
using LethalLevelLoader;

namespace CymeLia;

internal static class Commands
{
    internal static string Run(string input, bool chat)
    {
        // The input is split into the command word and everything after it, so a name with spaces
        // stays whole.
        var words = (input ?? "").Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        var verb = words[0].ToLowerInvariant();
        if (verb != "tape" && verb != "tapes") return null;
        try
        {
            return Resolve(words.Length > 1 ? words[1] : "", chat);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError(e);
            return "Tape command failed, see the BepInEx log.";
        }
    }

    /// <summary>
    /// An empty key lists the tapes. Otherwise Find returns a Tape, a moon that has no tape, or
    /// null, and a key that is a number with no match gets its own message.
    /// </summary>
    private static string Resolve(string arg, bool chat)
    {
        var key = Tapes.Key(arg);
        if (key == "") return Tapes.List(chat);
        var found = Tapes.Find(key, Tapes.Keys(), Tapes.Ordered());
        if (found == null)
        {
            if (int.TryParse(key, out var number)) return $"No tape #{number}. Type TAPES for the list.";
            return "No tape or moon matches \"" + arg.Trim().ToUpperInvariant() + "\".";
        }
        if (found is ExtendedLevel m) return m.NumberlessPlanetName + " doesn't have a tape.";
        var t = (Tape)found;
        if (!Tapes.Unlocked(t)) return "That tape isn't unlocked yet.";
        return Net.Request(t, chat);
    }
}
