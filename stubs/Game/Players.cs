// Stand-in for the game's player classes: the avatar and its parts as plain state; death, chat and
// text-to-speech do what the game does, printed instead of shown or said.
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public string playerName;
    public bool isDisabled, deadSet, isCrouching, isCrawling, isTumbling, isSliding;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerDeathEffects playerDeathEffects;
    public PlayerDeathHead playerDeathHead;
    public PlayerVoiceChat voiceChat;
    public MapToolController mapToolController;
    public PlayerAvatarCollision playerAvatarCollision;
    public RoomVolumeCheck RoomVolumeCheck;
    public FlashlightController flashlightController;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSend(string message, string channel)
    {
        Console.WriteLine($"[Chat] {playerName}: {message}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
        playerDeathEffects.Trigger();
        playerDeathHead.Trigger();
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerEyes playerEyes;
    public PlayerAvatarRightArm playerAvatarRightArm;
    public Transform TTSTransform;
    public GameObject meshParent;
}

public class PlayerEyes : MonoBehaviour
{
    public Transform eyeLeft, eyeRight, pupilLeft, pupilRight;
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform rightArmTransform, grabberTransform, grabberTransformTarget, grabberClawParent;
    public Vector3 basePose, mapPose, grabberPose;
}

public class PlayerDeathEffects : MonoBehaviour
{
    public ParticleSystem smokeParticles;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Trigger()
    {
        smokeParticles.Play();
        Console.WriteLine($"[Game] {GetComponentInParent<PlayerAvatar>(true).playerName}'s body bursts");
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public bool triggered;
    public Vector3 triggeredPosition;
    public Quaternion triggeredRotation;

    [NonSerialized] bool dropping;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Trigger()
    {
        PlayerAvatar owner = GetComponentInParent<PlayerAvatar>(true);
        triggered = dropping = true;
        triggeredPosition = owner.transform.position + Vector3.up * 0.4f;
        triggeredRotation = owner.transform.rotation;
    }

    // The head drops at its triggered place on the next frame, so the host may still move that place.
    void Update()
    {
        if (!dropping) return;
        dropping = false;
        transform.SetPositionAndRotation(triggeredPosition, triggeredRotation);
        Vector3 p = triggeredPosition;
        Console.WriteLine($"[Game] {GetComponentInParent<PlayerAvatar>(true).playerName}'s head drops at ({p.x:0.0}, {p.y:0.0}, {p.z:0.0})");
    }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public GameObject TTSprefab;
    public AudioMixerGroup mixerTTSSound;
}

// The voice of a player's text-to-speech; the game sets playerAvatar on each player's own voice.
public class TTSVoice : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    public void TTSSpeakNow(string text, bool crouch, string voice)
    {
        Console.WriteLine($"[Speech] {(playerAvatar ? playerAvatar.playerName : transform.root.name)}: {text}");
    }
}

public class MapToolController : MonoBehaviour
{
    public Transform FollowTransformClient, VisualTransform;
}

public class PlayerAvatarCollision : MonoBehaviour
{
    public CapsuleCollider Collider;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
}

public class PlayerTumble : MonoBehaviour
{
}

// This client's own controls: only the energy that sprinting uses.
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float EnergyCurrent = 40f;

    void Awake() => instance = this;
}

// The game's flashlight code: the light follows LightActive every frame.
public class FlashlightController : MonoBehaviour
{
    public Light spotlight;
    public bool LightActive = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (spotlight) spotlight.enabled = LightActive;
    }
}
