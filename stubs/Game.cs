// Stand-in for the game itself, which can't run here: its items, levels, players, round, terminal and
// chat, with the members the plugin calls and patches, under the names and parameter names it uses.
// The terminal parses and shows text, the chat posts lines, and a player grabs into four slots; what the
// game would draw is printed instead.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Keeps static Instance references that the other types read, so GameNetworkManager must wake
/// before any client connects, and StartOfRound's Awake needs NetworkManager.Singleton already set.
/// Each connecting client claims the first uncontrolled entry of allPlayerScripts, and First throws
/// once none is left. Terminal.Submit appends the sentence and sets textAdded so
/// ParsePlayerSentence reads only that tail, trimmed and lowercased, against each keyword's word.
/// If nothing matches, it returns an error node that clears the screen, and textAdded is reset to
/// zero before the node is shown. Chat is posted only for a performed action while the local player
/// is typing, and empty text is dropped.
/// </summary>
public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool twoHanded, canBeGrabbedBeforeGameStart;
    public float weight = 1f, grabAnimationTime;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class SelectableLevel : ScriptableObject
{
    public string sceneName;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, isHeld, isPocketed, isInFactory, isInElevator, isInShipRoom;
    public float fallTime;
    public int scrapValue;

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    // A plain item does nothing of its own when it is picked up.
    public virtual void InteractItem() { }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public bool gameHasStarted;

    private void Awake() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;
    public AllItemsList allItemsList;
    public Transform elevatorTransform, propsContainer;
    public bool suckingPlayersOutOfShip;

    private void Awake()
    {
        Instance = this;
        NetworkManager.Singleton.OnClientConnectedCallback += Connected;
    }

    // Each client that connects gets a controlled player; this game's own client gets the local one.
    private void Connected(ulong clientId)
    {
        var p = allPlayerScripts.First(x => !x.isPlayerControlled);
        p.isPlayerControlled = true;
        p.actualClientId = clientId;
        if (clientId == NetworkManager.Singleton.LocalClientId) localPlayerController = GameNetworkManager.Instance.localPlayerController = p;
    }

    // The weight display is not drawn here.
    public void SendChangedWeightEvent() { }

    private void Start() { }

    private void OnDestroy() { }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords;
}

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText = new();
    public int textAdded;
    public TerminalNodesList terminalNodes;

    // Types the line at the end of the screen and submits it.
    public void Submit(string sentence)
    {
        screenText.text += sentence;
        textAdded = sentence.Length;
        var node = ParsePlayerSentence();
        textAdded = 0;
        LoadNewNode(node);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private TerminalNode ParsePlayerSentence()
    {
        var word = screenText.text.Substring(screenText.text.Length - textAdded).Trim().ToLowerInvariant();
        var keyword = terminalNodes.allKeywords.FirstOrDefault(k => k.word == word);
        if (keyword != null) return keyword.specialKeywordResult;
        var error = ScriptableObject.CreateInstance<TerminalNode>();
        error.displayText = "\n[The word \"" + word + "\" is not a command.]\n\n";
        error.clearPreviousText = true;
        return error;
    }

    public void LoadNewNode(TerminalNode node)
    {
        var shown = TextPostProcess(node.displayText, node);
        screenText.text = node.clearPreviousText ? shown : screenText.text + shown;
        Console.Write(shown);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string TextPostProcess(string modifiedDisplayText, TerminalNode node) => modifiedDisplayText;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public TMP_InputField chatTextField = new();
    public TextMeshProUGUI typingIndicator = new();
    public readonly List<string> chatLines = new();

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitChat_performed(InputAction.CallbackContext context)
    {
        var p = GameNetworkManager.Instance.localPlayerController;
        if (!context.performed || p == null || !p.isTypingChat) return;
        if (chatTextField.text != "") AddChatMessage(chatTextField.text, p.playerUsername);
        p.isTypingChat = false;
        chatTextField.text = "";
        typingIndicator.enabled = false;
    }

    private void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        var line = nameOfUserWhoTyped == "" ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage;
        chatLines.Add(line);
        Console.WriteLine("[chat] " + line);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong actualClientId;
        public bool isPlayerControlled, isPlayerDead, twoHanded, isTypingChat, inTerminalMenu, inSpecialMenu, isGrabbingObjectAnimation,
            inSpecialInteractAnimation, IsInspectingItem, jetpackControls, disablingJetpackControls, activatingItem, isInHangarShipRoom, isInsideFactory;
        public MonoBehaviour inAnimationWithEnemy;
        public QuickMenuManager quickMenuManager = new();
        public Animator playerBodyAnimator = new();
        public Image cursorIcon = new();
        public TextMeshProUGUI cursorTip = new();
        public float sinkingValue, carryWeight = 1f, grabObjectAnimationTime;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];

        private GrabbableObject currentlyGrabbingObject;
        private bool grabInvalidated, throwingObject, waitingToDropItem;
        private Coroutine grabObjectCoroutine;
        private float timeSinceSwitchingSlots = 1f;

        private int FirstEmptyItemSlot(GrabbableObject item) => Array.FindIndex(ItemSlots, s => s == null);

        private void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null) => playerBodyAnimator.SetBool("grabSpecial", setTrue);

        // The server's side of a grab (ownership, what the other players see) is not modelled here.
        private void GrabObjectServerRpc(NetworkObjectReference grabbedObject) { }

        // After the grab animation the item goes into the first free slot and is held.
        private IEnumerator GrabObject()
        {
            yield return new WaitForSecondsRealtime(grabObjectAnimationTime);
            var slot = FirstEmptyItemSlot(currentlyGrabbingObject);
            if (!grabInvalidated && currentlyGrabbingObject != null && slot != -1)
            {
                ItemSlots[slot] = currentlyGrabbingObject;
                currentlyGrabbingObject.isHeld = true;
            }
            isGrabbingObjectAnimation = false;
        }
    }
}
