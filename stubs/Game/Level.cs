// Stand-in for the game's level and run classes: the generated level, the run, enemies, grabbable
// objects, the truck screen and the managers, as plain state; enemies spawn and despawn as in the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    void Awake() => Instance = this;
}

public class LevelPoint : MonoBehaviour
{
}

public class Level : ScriptableObject
{
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public int levelsCompleted;

    void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }

    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake;

    void Awake() => instance = this;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    void Awake() => instance = this;
}

// An enemy's root; the body under it is active only while the enemy is out.
public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned;
    public float DespawnedTimer;
    public GameObject EnableObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        Spawned = true;
        EnableObject.SetActive(true);
        Console.WriteLine($"[Game] {enemyName} spawns");
    }

    public void Despawn()
    {
        Spawned = false;
        EnableObject.SetActive(false);
        Console.WriteLine($"[Game] {enemyName} despawns");
    }
}

public class ValuableObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
}

public class PhysGrabber : MonoBehaviour
{
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool dead, grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    // The stand-in has no gravity to turn off.
    public void OverrideZeroGravity(float time)
    {
    }
}

public class PhysGrabCart : MonoBehaviour
{
    public bool cartBeingPulled;
    public Transform handlePoint;
}

public class ExtractionPoint : MonoBehaviour
{
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public bool allExtractionPointsCompleted;

    void Awake() => instance = this;
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    public GameObject playerAvatarPrefab;

    void Awake() => instance = this;
}

// The truck's screen: the typed text shows on textMesh.
public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    public TextMeshProUGUI textMesh;
    public bool started, isTyping;
    public int currentPageIndex, currentLineIndex;
    public string nicknameTaxman = "\nTAXMAN: ";
    public Sound newLineSound;

    void Awake() => instance = this;
}

// A game sound; playing it prints a [Sound] line.
[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];

    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        string clip = Sounds.Length > 0 && Sounds[0] ? Sounds[0].name : "sound";
        Console.WriteLine($"[Sound] {clip} at ({position.x:0.0}, {position.y:0.0}, {position.z:0.0})");
    }
}
