// Stand-in for the game's helper functions and its screen, camera, HUD and scare-sound effects: the
// effects accept their calls and change nothing visible.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levelCurrent;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
    public static string EmojiText(string text) => text;
}

public class SemiUI : MonoBehaviour
{
    public void SemiUISpringShakeX(float amount, float frequency, float time) { }
    public void SemiUITextFlashColor(Color color, float time) { }
}

public class HealthUI : SemiUI
{
    public static HealthUI instance;
    void Awake() => instance = this;
}

public class EnergyUI : SemiUI
{
    public static EnergyUI instance;
    void Awake() => instance = this;
}

public class CameraShake : MonoBehaviour
{
    public void Shake(float strength, float time) { }
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    void Awake() => Instance = this;

    public void LensDistortionOverride(float amount, float introSpeed, float outroSpeed, float time, GameObject obj) { }
    public void VignetteOverride(Color color, float intensity, float smoothness, float introSpeed, float outroSpeed,
        float time, GameObject obj, int priority = 0) { }
}

public class CameraNoise : MonoBehaviour
{
    public static CameraNoise Instance;
    void Awake() => Instance = this;

    public void Override(float strength, float time) { }
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;
    void Awake() => Instance = this;

    public void PlayShort() { }
    public void PlayTiny() { }
}

// The game's scare stings: heard, so printed like every played sound.
public class AudioScare : MonoBehaviour
{
    public static AudioScare instance;
    void Awake() => instance = this;

    public void PlaySoft() => Console.WriteLine("[Sound] soft scare");
}
