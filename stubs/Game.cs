// Stand-in for the game's own classes that Television touches: the TV, the ship, the TV's trigger, the local
// player and the input settings. Without the plug-in the TV plays its own clips one after another.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Video;

public class TVScript : MonoBehaviour
{
    public bool tvOn;
    public bool wasTvOnLastFrame;
    public VideoPlayer video;
    public VideoClip[] tvClips;
    public AudioClip[] tvAudioClips;
    public AudioSource tvSFX;
    public AudioClip switchTVOn;
    public AudioClip switchTVOff;
    int currentClip;

    void Start() => video.loopPointReached += TVFinishedClip;

    public void SetTVScreenMaterial(bool on)
    {
        // This only prints when the screen goes dark, while the game's method swaps the screen's
        // material for both states.
        if (!on) System.Console.WriteLine($"{name} screen dark");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TurnTVOnOff(bool on)
    {
        tvOn = on;
        tvSFX.PlayOneShot(on ? switchTVOn : switchTVOff);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (tvOn == wasTvOnLastFrame) return;
        wasTvOnLastFrame = tvOn;
        SetTVScreenMaterial(tvOn);
        if (tvOn) PlayClip();
        else
        {
            video.Stop();
            tvSFX.Stop();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void TVFinishedClip(VideoPlayer source)
    {
        if (!tvOn) return;
        currentClip = (currentClip + 1) % tvClips.Length;
        PlayClip();
    }

    void PlayClip()
    {
        video.clip = tvClips[currentClip];
        video.Play();
        tvSFX.clip = tvAudioClips[currentClip];
        tvSFX.time = 0;
        tvSFX.Play();
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public int randomMapSeed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => Instance = this;
}

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip;
    public UnityEvent<PlayerControllerB> onInteract = new();
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public PlayerInput playerInput;

    void Awake() => Instance = this;
}

public class WalkieTalkie : MonoBehaviour
{
    // There are no walkie-talkies here to carry the sound
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isInsideFactory;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public InteractTrigger hoveringOverTrigger;
    }
}
