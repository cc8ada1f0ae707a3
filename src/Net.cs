/*
 * Implements the tape request from a player's command up to the grab. The host spawns the copy
 * itself; a guest sends a named message to the server, which spawns it and answers with the object
 * id or an error text. Each spawn also sends every client the copy's value and its ship and
 * factory flags. The Grab coroutine then waits for the object and steps the local player through
 * the game's own grab by setting private player fields through reflection. Register must run
 * before any message arrives, and only one guest request may be pending at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CymeLia;

internal static class Net
{
    private const string Req = "WTT.Req";
    private const string Res = "WTT.Res";
    private const string Val = "WTT.Val";

    /// <summary>
    /// Host-side record of each client id's last successful spawn time, in realtime seconds; Spawn
    /// refuses another spawn within 2 seconds of it.
    /// </summary>
    private static readonly Dictionary<ulong, float> lastSpawn = new();
    /// <summary>
    /// Realtime at which this guest sent its request, or -1 when none is pending. Request refuses
    /// new requests while it is set and under 5 seconds old, and Timeout and OnRes reset it.
    /// </summary>
    private static float pendingSince = -1f;
    /// <summary>
    /// Only changes which message Timeout shows; it becomes true once any reply comes from the
    /// host.
    /// </summary>
    private static bool hostHasMod;
    /// <summary>
    /// The messaging manager whose handlers are currently registered, so a repeated Start with the
    /// same manager does not register them twice.
    /// </summary>
    private static CustomMessagingManager registered;

    /// <summary>
    /// Private PlayerControllerB members that Busy and Grab read, write or invoke through
    /// reflection.
    /// </summary>
    private static readonly FieldInfo grabbing = AccessTools.Field(typeof(PlayerControllerB), "currentlyGrabbingObject");
    private static readonly FieldInfo invalidated = AccessTools.Field(typeof(PlayerControllerB), "grabInvalidated");
    private static readonly FieldInfo grabRoutine = AccessTools.Field(typeof(PlayerControllerB), "grabObjectCoroutine");
    private static readonly FieldInfo throwing = AccessTools.Field(typeof(PlayerControllerB), "throwingObject");
    private static readonly FieldInfo dropping = AccessTools.Field(typeof(PlayerControllerB), "waitingToDropItem");
    private static readonly FieldInfo switched = AccessTools.Field(typeof(PlayerControllerB), "timeSinceSwitchingSlots");
    private static readonly MethodInfo firstEmpty = AccessTools.Method(typeof(PlayerControllerB), "FirstEmptyItemSlot");
    private static readonly MethodInfo specialGrab = AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool");
    private static readonly MethodInfo grabRpc = AccessTools.Method(typeof(PlayerControllerB), "GrabObjectServerRpc");
    private static readonly MethodInfo grabObject = AccessTools.Method(typeof(PlayerControllerB), "GrabObject");
    private static readonly MethodInfo addChat = AccessTools.Method(typeof(HUDManager), "AddChatMessage");

    private static NetworkManager Nm => NetworkManager.Singleton;
    private static bool IsServer => Nm != null && Nm.IsServer;

    /// <summary>
    /// Returns the game's first free slot index for the item, where -1 means the inventory is full.
    /// </summary>
    private static int FirstEmpty(PlayerControllerB p, GrabbableObject g) => (int)firstEmpty.Invoke(p, new object[] { g });

    /// <summary>
    /// In the terminal, the text is appended as a new node without clearing the screen. Otherwise
    /// each non-blank line becomes its own chat message, so "A\n\nB " gives the two lines "A" and
    /// "B".
    /// </summary>
    internal static void Say(string msg, bool chat)
    {
        var h = HUDManager.Instance;
        if (h == null || string.IsNullOrEmpty(msg)) return;
        var local = StartOfRound.Instance?.localPlayerController;
        var term = local != null && local.inTerminalMenu ? UnityEngine.Object.FindObjectOfType<Terminal>() : null;
        if (term != null)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = msg.TrimEnd() + "\n\n";
            node.clearPreviousText = false;
            term.LoadNewNode(node);
        }
        else if (addChat != null)
        {
            foreach (var l in msg.Split('\n').Select(l => l.TrimEnd()).Where(l => l != ""))
                addChat.Invoke(h, new object[] { l, "", -1, false });
        }
    }

    internal static void Register()
    {
        var m = Nm?.CustomMessagingManager;
        if (m == null || m == registered) return;
        registered = m;
        hostHasMod = IsServer; // a host is always its own server
        // Clearing these stops a pending request or cooldown from an earlier session from blocking
        // the new one.
        pendingSince = -1f;
        lastSpawn.Clear();
        m.RegisterNamedMessageHandler(Req, OnReq);
        m.RegisterNamedMessageHandler(Res, OnRes);
        m.RegisterNamedMessageHandler(Val, OnVal);
    }

    internal static void Unregister()
    {
        // The field is cleared first so that a later Register runs again even if it gets the same
        // manager back; errors while unregistering are swallowed.
        var m = registered;
        registered = null;
        if (m == null) return;
        foreach (var n in new[] { Req, Res, Val })
        {
            try { m.UnregisterNamedMessageHandler(n); } catch { }
        }
    }

    private static void Send(string name, ulong to, Action<FastBufferWriter> write)
    {
        var m = Nm?.CustomMessagingManager;
        if (m == null) return;
        // The buffer starts at 256 bytes and can grow to 4096 bytes; it is disposed when the
        // method returns.
        using var w = new FastBufferWriter(256, Allocator.Temp, 4096);
        write(w);
        m.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
    }

    private static void SendAll(string name, Action<FastBufferWriter> write)
    {
        var m = Nm?.CustomMessagingManager;
        if (m == null) return;
        using var w = new FastBufferWriter(256, Allocator.Temp, 4096);
        write(w);
        m.SendNamedMessageToAll(name, w, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// A local pre-check that returns the message to show, or null when a grab looks possible. It
    /// checks the free slot against the prefab's GrabbableObject because no copy exists yet. The
    /// host checks again in Spawn and Grab checks again before grabbing.
    /// </summary>
    private static string CantGrab(PlayerControllerB p, Item item)
    {
        if (p == null || p.isPlayerDead || !p.isPlayerControlled) return "You can't carry a tape right now.";
        if (!GameNetworkManager.Instance.gameHasStarted && !item.canBeGrabbedBeforeGameStart)
            return "Items can't be picked up before the game starts.";
        if (p.twoHanded) return "Drop your two-handed item first.";
        if (FirstEmpty(p, item.spawnPrefab.GetComponent<GrabbableObject>()) == -1) return "No free inventory slot. Nothing spawned.";
        return null;
    }

    /// <summary>
    /// Returns the status text to show at once. On the host, Spawn runs directly and its null
    /// result becomes "Spawning ...". Example: a guest requests at 10.0 s, so a second request at
    /// 12.0 s is refused; at 14.0 s Timeout clears the pending time if no answer came.
    /// </summary>
    internal static string Request(Tape t, bool chat)
    {
        var p = StartOfRound.Instance?.localPlayerController;
        var bad = CantGrab(p, t.Item);
        if (bad != null) return bad;
        var now = Time.realtimeSinceStartup;
        if (pendingSince >= 0f && now - pendingSince < 5f) return "Still waiting for the last tape.";
        if (IsServer)
            return Spawn(p, Tapes.Spaced(t.ItemName), chat) ?? "Spawning " + t.Label + "...";
        pendingSince = now;
        // The host looks the tape up by the same Tapes.Spaced key, so both sides must build the
        // key the same way.
        Send(Req, NetworkManager.ServerClientId, w => { w.WriteValueSafe(Tapes.Spaced(t.ItemName), false); w.WriteValueSafe(chat); });
        p.StartCoroutine(Timeout(now, chat));
        return "Spawning " + t.Label + "...";
    }

    private static System.Collections.IEnumerator Timeout(float started, bool chat)
    {
        yield return new WaitForSecondsRealtime(4f);
        // The start time acts as a token: if a reply cleared the pending time or a newer request
        // replaced it, this timeout stays silent.
        if (pendingSince != started) yield break;
        pendingSince = -1f;
        Say(hostHasMod ? "No answer from the host. Try again." : "No answer from the host. The host needs CymeLia.", chat);
    }

    private static void OnReq(ulong sender, FastBufferReader r)
    {
        if (!IsServer) return;
        r.ReadValueSafe(out string itemKey, false);
        r.ReadValueSafe(out bool chat);
        // The sender is matched to a controlled player through actualClientId; with no match, the
        // guest still gets an error reply.
        var p = StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(x => x != null && x.isPlayerControlled && x.actualClientId == sender);
        var err = p == null ? "You can't carry a tape right now." : Spawn(p, itemKey, chat);
        if (err != null)
            // Failures still answer so the guest never sits out the timeout.
            Send(Res, sender, w => { w.WriteValueSafe(false); w.WriteValueSafe(0UL); w.WriteValueSafe(err, false); w.WriteValueSafe(chat); });
    }

    /// <summary>
    /// Runs only on the server and returns an error text or null on success. The host repeats its
    /// own checks because a guest's state may have changed since it asked. Example: after a spawn
    /// at 30.0 s, a request from the same client at 31.5 s is refused and one at 32.1 s goes
    /// through.
    /// </summary>
    private static string Spawn(PlayerControllerB p, string itemKey, bool chat)
    {
        var cid = p.actualClientId;
        if (!Plugin.Enabled.Value) return "Videotape spawning is off on the host.";
        if (p.isPlayerDead) return "You can't carry a tape right now.";
        if (lastSpawn.TryGetValue(cid, out var last) && Time.realtimeSinceStartup - last < 2f)
            return "Wait a moment before the next tape.";
        var t = Tapes.All.FirstOrDefault(x => Tapes.Spaced(x.ItemName) == itemKey);
        if (t == null) return "The host's tape table doesn't have that tape.";
        if (!Tapes.Unlocked(t)) return "That tape isn't unlocked yet.";
        // The time is stored before the prefab is instantiated, so a prefab that fails the
        // component check still starts the cooldown.
        lastSpawn[cid] = Time.realtimeSinceStartup;
        var sor = StartOfRound.Instance;
        // A copy made in the ship is parented to the elevator so that it moves with the ship; any
        // other copy goes under the props container.
        var inShip = p.isInHangarShipRoom;
        var obj = UnityEngine.Object.Instantiate(t.Item.spawnPrefab, p.transform.position + Vector3.up * 0.5f,
            Quaternion.identity, inShip ? sor.elevatorTransform : sor.propsContainer);
        var g = obj.GetComponent<GrabbableObject>();
        var no = obj.GetComponent<NetworkObject>();
        if (g == null || no == null) { UnityEngine.Object.Destroy(obj); return "That item can't be spawned."; }
        g.fallTime = 0f;
        g.isInFactory = p.isInsideFactory;
        g.isInElevator = inShip;
        g.isInShipRoom = inShip;
        no.Spawn(false);
        var value = Plugin.ScrapValue.Value;
        g.SetScrapValue(value);
        // The value and the flags were set on the host's copy only, so every client gets them
        // along with the network id.
        SendAll(Val, w => { w.WriteValueSafe(no.NetworkObjectId); w.WriteValueSafe(value); w.WriteValueSafe(inShip); w.WriteValueSafe(g.isInFactory); });
        // The host's own player grabs at once; a guest gets the id in a success reply and grabs on
        // its side.
        if (cid == Nm.LocalClientId)
            p.StartCoroutine(Grab(p, no.NetworkObjectId, chat));
        else
            Send(Res, cid, w => { w.WriteValueSafe(true); w.WriteValueSafe(no.NetworkObjectId); w.WriteValueSafe("", false); w.WriteValueSafe(chat); });
        return null;
    }

    private static void OnRes(ulong sender, FastBufferReader r)
    {
        // Only a guest acts on a reply, and only on one that comes from the server.
        if (IsServer || sender != NetworkManager.ServerClientId) return;
        r.ReadValueSafe(out bool ok); r.ReadValueSafe(out ulong id); r.ReadValueSafe(out string err); r.ReadValueSafe(out bool chat);
        // Any reply proves the host runs the add-on, so later timeouts show the shorter message.
        hostHasMod = true;
        pendingSince = -1f;
        var p = StartOfRound.Instance?.localPlayerController;
        if (!ok) { Say(err, chat); return; }
        if (p != null) p.StartCoroutine(Grab(p, id, chat));
    }

    private static void OnVal(ulong sender, FastBufferReader r)
    {
        if (IsServer || sender != NetworkManager.ServerClientId) return;
        r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int value); r.ReadValueSafe(out bool inShip); r.ReadValueSafe(out bool factory);
        // If the copy has not spawned on this client yet, the message is dropped and the copy
        // keeps its default value and flags.
        if (!Nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) return;
        if (!no.TryGetComponent<GrabbableObject>(out var g)) return;
        g.SetScrapValue(value);
        g.isInFactory = factory;
        g.isInElevator = inShip;
        g.isInShipRoom = inShip;
        // The copy is moved under the elevator here only when the network does not sync its parent
        // and nobody holds it.
        if (inShip && !no.AutoObjectParentSync && StartOfRound.Instance != null && !g.isHeld)
            g.transform.SetParent(StartOfRound.Instance.elevatorTransform, true);
    }

    /// <summary>
    /// True while the player is in any state that a new grab would clash with: menus, typing,
    /// animations, throwing, dropping, jetpack use, the ship pulling players out, or switching
    /// slots less than 0.2 seconds ago.
    /// </summary>
    private static bool Busy(PlayerControllerB p)
    {
        return p.inTerminalMenu || p.isTypingChat || p.inSpecialMenu || p.quickMenuManager.isMenuOpen
            || p.isGrabbingObjectAnimation || p.inSpecialInteractAnimation || (bool)throwing.GetValue(p) || p.IsInspectingItem
            || p.inAnimationWithEnemy != null || p.jetpackControls || p.disablingJetpackControls
            || StartOfRound.Instance.suckingPlayersOutOfShip || p.activatingItem || (bool)dropping.GetValue(p) || (float)switched.GetValue(p) < 0.2f;
    }

    /// <summary>
    /// First waits up to 5 seconds for the object to spawn locally, then up to 120 seconds for the
    /// player to stop being busy. It checks every condition again, because anything may have
    /// changed while it waited. It then copies the game's grab sequence: it sets the grabbed
    /// object, calls InteractItem, resets the animator, adds weight, calls the server RPC and
    /// starts the game's GrabObject coroutine.
    /// </summary>
    private static System.Collections.IEnumerator Grab(PlayerControllerB p, ulong obj, bool chat)
    {
        NetworkObject no = null;
        for (var t = 0f; t < 5f && !Nm.SpawnManager.SpawnedObjects.TryGetValue(obj, out no); t += Time.deltaTime)
            yield return null;
        var g = no != null ? no.GetComponent<GrabbableObject>() : null;
        if (g == null) { Say("The tape didn't arrive.", chat); yield break; }
        for (var t = 0f; t < 120f && !p.isPlayerDead && Busy(p); t += Time.deltaTime)
            yield return null; // don't start a grab in the middle of one
        // Unity's null check turns true if the copy was destroyed during the wait.
        if (g == null) yield break;
        var name = g.itemProperties.itemName;
        // A player sinking past 0.73 is also refused, along with a copy that someone else already
        // holds or pockets.
        if (p.isPlayerDead || !p.isPlayerControlled || Busy(p) || g.isHeld || g.isPocketed || p.twoHanded || p.sinkingValue > 0.73f || FirstEmpty(p, g) == -1)
        { Say(name + " was left on the floor.", chat); yield break; }
        grabbing.SetValue(p, g);
        invalidated.SetValue(p, false);
        g.InteractItem();
        // InteractItem can make the item ungrabbable, so the grab target is cleared again to avoid
        // a stale reference.
        if (!g.grabbable || FirstEmpty(p, g) == -1) { grabbing.SetValue(p, null); Say(name + " was left on the floor.", chat); yield break; }
        var a = p.playerBodyAnimator;
        a.SetBool("GrabInvalidated", false);
        a.SetBool("GrabValidated", false);
        a.SetBool("cancelHolding", false);
        a.ResetTrigger("Throw");
        specialGrab.Invoke(p, new object[] { true, null });
        p.isGrabbingObjectAnimation = true;
        p.cursorIcon.enabled = false;
        p.cursorTip.text = "";
        p.twoHanded = g.itemProperties.twoHanded;
        // Weight above 1 is added and the total is kept between 1 and 10, so a carry weight of 1.0
        // with an item weight of 1.05 gives 1.05.
        p.carryWeight = Mathf.Clamp(p.carryWeight + (g.itemProperties.weight - 1f), 1f, 10f);
        StartOfRound.Instance.SendChangedWeightEvent();
        p.grabObjectAnimationTime = g.itemProperties.grabAnimationTime > 0f ? g.itemProperties.grabAnimationTime : 0.4f;
        grabRpc.Invoke(p, new object[] { (NetworkObjectReference)g.NetworkObject });
        var r = grabRoutine.GetValue(p) as Coroutine;
        // Any grab coroutine that is still running is stopped first, so two never run at once.
        if (r != null) p.StopCoroutine(r);
        grabRoutine.SetValue(p, p.StartCoroutine((System.Collections.IEnumerator)grabObject.Invoke(p, null)));
        Say(name + " added to your inventory.", chat);
    }
}
