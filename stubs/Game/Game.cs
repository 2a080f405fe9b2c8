// Stand-in for the game's own types that the add-on uses: characters with their networked view, the voice handler,
// items and the pause menu's main page.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.UI;

// A character registers itself on Awake; the first one this client owns becomes the local character. Its
// PhotonView is added if missing; spawn it with PhotonNetwork.Spawn on an inactive object so Awake sees the owner.
public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();

    public class CharacterRefs { public PhotonView view; }
    public CharacterRefs refs = new CharacterRefs();
    public string characterName;

    void Awake()
    {
        refs.view = GetComponent<PhotonView>();
        if (refs.view == null) refs.view = gameObject.AddComponent<PhotonView>();
        AllCharacters.Add(this);
        if (localCharacter == null && refs.view.IsMine) localCharacter = this;
    }

    void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
    }
}

// Streams the microphone for the character this client owns, and not for any other.
public class CharacterVoiceHandler : MonoBehaviour
{
    Character m_character;
    Recorder m_Recorder;

    void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_Recorder = GetComponent<Recorder>();
        if (m_Recorder == null) m_Recorder = gameObject.AddComponent<Recorder>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (m_character == null || m_Recorder == null) return;
        bool mine = m_character.refs.view != null && m_character.refs.view.IsMine;
        m_Recorder.TransmitEnabled = mine;
        m_Recorder.RecordingEnabled = mine;
    }
}

// Consume empties the eater's (true holder's) slot; the item leaves the game (released, destroyed) only when no
// override holder still holds it. The split mod makes that override holder a remote puppet, so an item eaten by
// a split player stays held: the bug SplitFixes works around.
public class Item : MonoBehaviour
{
    public Character overrideHolderCharacter;
    public Character trueHolderCharacter;
    public bool released;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Consume(int consumerID)
    {
        trueHolderCharacter = null;
        if (overrideHolderCharacter != null) return;
        released = true;
        Destroy(gameObject);
    }
}

// The pause menu's first page; m_inviteButton is the "invite friends" button (set it by reflection, as the
// game's scene does). Resume closes the page.
public class PauseMenuMainPage : MonoBehaviour
{
    Button m_inviteButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnEnable() { }

    void OnResumeClicked() => gameObject.SetActive(false);
}
