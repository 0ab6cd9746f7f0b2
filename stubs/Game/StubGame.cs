// The stand-in's own setup (not the game's): builds the game's players once, and on each call the next
// small level in a fresh scene, as the game's network manager and level generation would.
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public static class StubGame
{
    static readonly string[] LevelNames = { "Level - Manor", "Level - Foundry", "Level - Archive" };
    static readonly string[] EnemyNames = { "Ghoul", "Wraith", "Brute" };
    static readonly string[] ValuableNames = { "Vase", "Clock", "Goblet", "Painting" };
    static int levels;

    // Where the truck stands, by the floor's south edge.
    public static readonly Vector3 TruckPosition = new Vector3(0f, 0f, -17f);

    public static List<PlayerAvatar> Players => GameDirector.instance.PlayerList;

    public static void Start(int players)
    {
        GameObject game = new GameObject("Game");
        Object.DontDestroyOnLoad(game);
        game.AddComponent<RunManager>();
        GameDirector director = game.AddComponent<GameDirector>();
        director.CameraShake = game.AddComponent<CameraShake>();
        game.AddComponent<PlayerController>();
        game.AddComponent<PostProcessing>();
        game.AddComponent<CameraNoise>();
        game.AddComponent<CameraGlitch>();
        game.AddComponent<AudioScare>();
        GameObject prefab = BuildPlayerPrefab();
        game.AddComponent<NetworkManager>().playerAvatarPrefab = prefab;
        if (players > 1) PhotonNetwork.HostOpenRoom(players);
        for (int i = 1; i <= players; i++)
        {
            PlayerAvatar p = Object.Instantiate(prefab).GetComponent<PlayerAvatar>();
            p.name = p.playerName = "Player" + i;
            p.photonView.ViewID = i * 1000 + 1;
            // each player's text-to-speech speaks as that player
            GameObject voice = Object.Instantiate(p.voiceChat.TTSprefab);
            voice.GetComponent<TTSVoice>().playerAvatar = p;
            StubEngine.MakeAsset(voice);
            p.voiceChat.TTSprefab = voice;
            Object.DontDestroyOnLoad(p.gameObject);
            director.PlayerList.Add(p);
        }
        PlayerAvatar.instance = director.PlayerList[0];
    }

    static GameObject BuildPlayerPrefab()
    {
        GameObject root = new GameObject("PlayerAvatar");
        PlayerAvatar a = root.AddComponent<PlayerAvatar>();
        a.photonView = root.AddComponent<PhotonView>();
        a.RoomVolumeCheck = root.AddComponent<RoomVolumeCheck>();

        GameObject vis = Child(root, "Player Visuals", Vector3.zero);
        PlayerAvatarVisuals v = a.playerAvatarVisuals = vis.AddComponent<PlayerAvatarVisuals>();
        var clips = new List<AnimationClip>();
        // In Unity, AnimationClip.length and RuntimeAnimatorController.animationClips are
        // read-only; this stub lets both be set, so the animator here gets its four one-second
        // clips by plain assignment.
        foreach (string n in new[] { "Idle", "Walk", "Sprint", "Crouch_Idle" }) clips.Add(new AnimationClip { name = n, length = 1f });
        vis.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { animationClips = clips.ToArray() };
        GameObject mesh = v.meshParent = Child(vis, "Mesh", Vector3.zero);
        Material body = Mat("Player Avatar - Body", new Color(0.8f, 0.4f, 0.2f)), eye = Mat("Player Avatar - Eye", Color.white),
            pupil = Mat("Player Avatar - Pupil", Color.black);
        Shape<SkinnedMeshRenderer>(mesh, "Body", new Vector3(0f, 0.6f, 0f), new Vector3(0.6f, 1.2f, 0.4f), body);
        GameObject head = Shape<MeshRenderer>(mesh, "Head", new Vector3(0f, 1.45f, 0f), Vector3.one * 0.5f, body).gameObject;
        PlayerEyes eyes = v.playerEyes = head.AddComponent<PlayerEyes>();
        eyes.eyeLeft = Shape<MeshRenderer>(head, "Eye L", new Vector3(-0.1f, 0.05f, 0.24f), Vector3.one * 0.1f, eye).transform;
        eyes.eyeRight = Shape<MeshRenderer>(head, "Eye R", new Vector3(0.1f, 0.05f, 0.24f), Vector3.one * 0.1f, eye).transform;
        eyes.pupilLeft = Shape<MeshRenderer>(eyes.eyeLeft.gameObject, "Pupil L", new Vector3(0f, 0f, 0.04f), Vector3.one * 0.05f, pupil).transform;
        eyes.pupilRight = Shape<MeshRenderer>(eyes.eyeRight.gameObject, "Pupil R", new Vector3(0f, 0f, 0.04f), Vector3.one * 0.05f, pupil).transform;
        v.TTSTransform = Child(head, "TTS", Vector3.zero).transform;
        GameObject arm = Shape<MeshRenderer>(mesh, "Arm R", new Vector3(0.35f, 1.1f, 0f), new Vector3(0.12f, 0.6f, 0.12f), body).gameObject;
        PlayerAvatarRightArm r = v.playerAvatarRightArm = arm.AddComponent<PlayerAvatarRightArm>();
        r.rightArmTransform = arm.transform;
        r.mapPose = new Vector3(-60f, 0f, 0f);
        r.grabberPose = new Vector3(-80f, 0f, 0f);
        r.grabberTransform = Child(arm, "Grabber", new Vector3(0f, -0.35f, 0.1f)).transform;
        r.grabberTransformTarget = Child(arm, "Grabber Target", new Vector3(0f, -0.35f, 0.1f)).transform;
        r.grabberClawParent = Shape<MeshRenderer>(r.grabberTransform.gameObject, "Claws", Vector3.zero, Vector3.one * 0.1f, body).transform;

        GameObject map = Child(root, "Map Tool", Vector3.zero);
        a.mapToolController = map.AddComponent<MapToolController>();
        a.mapToolController.FollowTransformClient = Child(arm, "Map Anchor", new Vector3(0f, -0.3f, 0.2f)).transform;
        a.mapToolController.VisualTransform = Shape<MeshRenderer>(map, "Map Visual", Vector3.zero, new Vector3(0.3f, 0.2f, 0.02f), body).transform;
        a.mapToolController.VisualTransform.gameObject.SetActive(false);

        GameObject col = Child(root, "Collision", Vector3.zero);
        CapsuleCollider capsule = col.AddComponent<CapsuleCollider>();
        capsule.height = 1.7f;
        capsule.radius = 0.3f;
        capsule.center = new Vector3(0f, 0.85f, 0f);
        (a.playerAvatarCollision = col.AddComponent<PlayerAvatarCollision>()).Collider = capsule;

        FlashlightController flash = a.flashlightController = Child(root, "Flashlight", new Vector3(0.2f, 1.2f, 0.2f)).AddComponent<FlashlightController>();
        flash.spotlight = Child(flash.gameObject, "Spot", Vector3.zero).AddComponent<Light>();
        flash.spotlight.type = LightType.Spot;

        a.playerDeathEffects = Child(root, "Death Effects", Vector3.zero).AddComponent<PlayerDeathEffects>();
        GameObject smoke = Child(a.playerDeathEffects.gameObject, "Smoke", new Vector3(0f, 0.8f, 0f));
        smoke.AddComponent<ParticleSystemRenderer>();
        a.playerDeathEffects.smokeParticles = smoke.AddComponent<ParticleSystem>();
        a.playerDeathHead = Child(root, "Death Head", new Vector3(0f, 1.45f, 0f)).AddComponent<PlayerDeathHead>();

        a.voiceChat = Child(root, "Voice", Vector3.zero).AddComponent<PlayerVoiceChat>();
        a.voiceChat.mixerTTSSound = new AudioMixerGroup { name = "TTS" };
        GameObject tts = new GameObject("TTS Voice");
        tts.AddComponent<TTSVoice>();
        tts.AddComponent<AudioSource>();
        StubEngine.MakeAsset(tts);
        a.voiceChat.TTSprefab = tts;
        StubEngine.MakeAsset(root);
        return root;
    }

    public static void GenerateLevel()
    {
        StubEngine.ClearScene();
        RunManager run = RunManager.instance;
        run.levelsCompleted = levels;
        run.levelCurrent = ScriptableObject.CreateInstance<Level>();
        string name = run.levelCurrent.name = LevelNames[levels++ % LevelNames.Length];

        GameObject level = new GameObject("Level");
        LevelGenerator gen = level.AddComponent<LevelGenerator>();
        EnemyDirector enemies = level.AddComponent<EnemyDirector>();
        level.AddComponent<RoundDirector>();
        Shape<MeshRenderer>(level, "Floor", Vector3.zero, new Vector3(40f, 0f, 40f), Mat("Floor", Color.gray));
        for (float x = -18f; x <= 18f; x += 4f)
            for (float z = -18f; z <= 18f; z += 4f)
                gen.LevelPathPoints.Add(Child(level, "Level Path Point", new Vector3(x, 0f, z)).AddComponent<LevelPoint>());

        // lamps on an 8 m grid, every third with a halo; torches and glowing windows scattered
        int n = 0;
        for (float x = -16f; x <= 16f; x += 8f)
            for (float z = -16f; z <= 16f; z += 8f)
            {
                GameObject lamp = Child(level, "Lamp " + ++n, new Vector3(x + Random.Range(-1f, 1f), 2.6f, z + Random.Range(-1f, 1f)));
                lamp.AddComponent<Light>().range = 7f;
                if (n % 3 == 0) lamp.AddComponent<Halo>();
            }
        Material flame = Glow("Fire", new Color(1f, 0.5f, 0.1f)), window = Glow("Window", new Color(0.9f, 0.9f, 0.6f));
        for (int i = 1; i <= 8; i++)
            Shape<MeshRenderer>(Child(level, "Torch " + i, RandomSpot(1.8f)), "Torch_Flame", Vector3.zero, Vector3.one * 0.2f, flame);
        for (int i = 1; i <= 6; i++)
            Shape<MeshRenderer>(level, "Glowing Window " + i, RandomSpot(1.5f), new Vector3(1.2f, 1f, 0.05f), window);

        for (int i = 0; i < 2 + levels % 2; i++)
        {
            GameObject e = Child(level, "Enemy - " + EnemyNames[i], RandomSpot(0f));
            EnemyParent ep = e.AddComponent<EnemyParent>();
            ep.enemyName = EnemyNames[i];
            ep.EnableObject = Shape<MeshRenderer>(e, "Enable", new Vector3(0f, 1f, 0f), new Vector3(0.8f, 2f, 0.8f), Mat("Enemy", Color.black)).gameObject;
            ep.EnableObject.SetActive(false);
            enemies.enemiesSpawned.Add(ep);
            ep.Spawn();
        }
        for (int i = 0; i < 3 + levels % 2; i++)
        {
            PhysGrabObject o = Grabbable(level, "Valuable " + ValuableNames[i], RandomSpot(0.2f), Random.Range(0.5f, 4f));
            o.gameObject.AddComponent<ValuableObject>().physGrabObject = o;
        }
        PhysGrabObject cart = Grabbable(level, "Cart", TruckPosition + new Vector3(3f, 0.5f, 4f), 8f);
        cart.gameObject.AddComponent<PhysGrabCart>().handlePoint = Child(cart.gameObject, "Handle", new Vector3(0f, 0.4f, -0.8f)).transform;
        foreach (float x in new[] { -14f, 14f })
            Shape<MeshRenderer>(level, "Extraction Point", new Vector3(x, 0f, 12f), new Vector3(3f, 0.1f, 3f), Mat("Extraction", Color.green))
                .gameObject.AddComponent<ExtractionPoint>();

        GameObject truck = Shape<MeshRenderer>(level, "Truck", TruckPosition, new Vector3(3f, 3f, 5f), Mat("Truck", Color.white)).gameObject;
        GameObject screen = Child(truck, "Truck Screen", new Vector3(0f, 1.5f, 2f));
        screen.AddComponent<Canvas>();
        TruckScreenText truckText = screen.AddComponent<TruckScreenText>();
        truckText.textMesh = Child(screen, "Text", Vector3.zero).AddComponent<TextMeshProUGUI>();
        truckText.textMesh.text = "Welcome, team. Next stop: " + name + ".";
        truckText.started = true;
        truckText.newLineSound = new Sound { Sounds = new[] { AudioClip.Create("Truck Screen New Line", 4410, 1, 44100, false) } };

        GameObject hud = new GameObject("HUD Canvas");
        hud.AddComponent<Canvas>();
        GameObject health = Child(hud, "Health", Vector3.zero), energy = Child(hud, "Energy", Vector3.zero);
        health.AddComponent<TextMeshProUGUI>().text = "100";
        health.AddComponent<HealthUI>();
        energy.AddComponent<TextMeshProUGUI>().text = "40";
        energy.AddComponent<EnergyUI>();

        // everyone starts the level alive, in the truck
        PlayerController.instance.EnergyCurrent = 40f;
        for (int i = 0; i < Players.Count; i++)
        {
            PlayerAvatar p = Players[i];
            p.deadSet = p.isDisabled = p.playerDeathHead.triggered = false;
            p.RoomVolumeCheck.inTruck = true;
            p.transform.SetPositionAndRotation(TruckPosition + new Vector3((i - (Players.Count - 1) * 0.5f) * 1.2f, 0f, 1.5f), Quaternion.identity);
        }
        gen.Generated = true;
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        System.Console.WriteLine($"[Game] {name} generated (levels completed: {run.levelsCompleted})");
    }

    static Vector3 RandomSpot(float y) => new Vector3(Random.Range(-18f, 18f), y, Random.Range(-10f, 18f));

    static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    // A renderer on a box-shaped mesh of the given size.
    static T Shape<T>(GameObject parent, string name, Vector3 localPosition, Vector3 size, Material material) where T : Renderer
    {
        GameObject go = Child(parent, name, localPosition);
        Mesh mesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        T r = go.AddComponent<T>();
        if (r is SkinnedMeshRenderer s) s.sharedMesh = mesh;
        else go.AddComponent<MeshFilter>().sharedMesh = mesh;
        r.sharedMaterial = material;
        return r;
    }

    static PhysGrabObject Grabbable(GameObject parent, string name, Vector3 at, float mass)
    {
        GameObject go = Shape<MeshRenderer>(parent, name, at, Vector3.one * 0.4f, Mat(name, Color.yellow)).gameObject;
        PhysGrabObject o = go.AddComponent<PhysGrabObject>();
        o.rb = go.AddComponent<Rigidbody>();
        o.rb.mass = mass;
        return o;
    }

    static Material Mat(string name, Color color) => new Material(Shader.Find("Standard")) { name = name, color = color };

    static Material Glow(string name, Color color)
    {
        Material m = Mat(name, color);
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", color);
        return m;
    }
}
