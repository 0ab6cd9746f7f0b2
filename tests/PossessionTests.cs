/*
 * Checks what happens to a player who steps on a hidden one: possession, the voice mimic, death
 * without a burst, and the shadow twin that follows a body. EyeColor reads the _Color override in
 * the left eye renderer's property block, which is how the black eyes of a possessed player are
 * checked. Voice tests feed simulated microphone input through Microphone.HostSpeak and count the
 * phrases and NeradaMimic sounds logged in Output.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static VashtaNerada.Tests.World;

namespace VashtaNerada.Tests
{
    public class PossessionTests
    {
        internal static Color EyeColor(PlayerAvatar p)
        {
            var block = new MaterialPropertyBlock();
            // The renderer's property block is read into a fresh block, and the colour is taken
            // from that copy.
            p.playerAvatarVisuals.playerEyes.eyeLeft.GetComponent<Renderer>().GetPropertyBlock(block);
            return block.GetColor("_Color");
        }

        [Fact]
        public void SteppingOnAHiddenOnePossessesThenKillsWithoutABurst()
        {
            New(1, ("SpawnChance", 1f), ("PossessionSeconds", 1f));
            Level();
            // 1.5 s of speech is recorded before possession, so the replay below has a phrase to
            // play.
            Microphone.HostSpeak(1.5f);
            Wait(2.5f);
            Put(Me, Director.Entities[0]);
            Wait(2f);
            Assert.Contains(NeradaDirector.Key(Me), Director.Possessed);
            Assert.Equal(Color.black, EyeColor(Me));
            Assert.Single(All<ShadowTwin>());
            // Possession drains the player's energy to 0 and sets a positive Drunk value.
            Assert.Equal(0f, PlayerController.instance.EnergyCurrent);
            Assert.True(NeradaDirector.Drunk > 0f);
            Assert.Single(Named("NeradaPossessionOverlay"));
            Wait(20f);
            int voice = Output.IndexOf("[Sound] NeradaMimic (1.5 s, pitch 0.9)");
            // InRange from 0 requires the mimic sound to be logged at all, and to come no later
            // than the chat line.
            Assert.InRange(voice, 0, Output.IndexOf("[Chat] Player1: hey, who turned out the lights?"));
            // After 20 s the player is dead, but the body neither bursts nor drops its head.
            Assert.True(Me.deadSet);
            Assert.DoesNotContain("bursts", Output);
            Assert.DoesNotContain("head drops", Output);
            Assert.Empty(Named("NeradaPossessionOverlay"));
        }

        [Fact]
        public void WithoutARecordedVoiceTheReplayIsSkipped()
        {
            New(1, ("SpawnChance", 1f), ("PossessionSeconds", 1f));
            // With no microphone devices, nothing is recorded even though speech is fed in.
            Microphone.HostDevices = new string[0];
            Level();
            Microphone.HostSpeak(2f);
            Wait(3f);
            // A replay of 3 phrases cannot start because none were kept.
            Assert.False(VoiceMimic.Current.StartReplay(3));
            Put(Me, Director.Entities[0]);
            Wait(15f);
            Assert.Contains("No recorded voice to mimic", Output);
            Assert.DoesNotContain("[Sound] NeradaMimic", Output);
            // The possession still sends its chat line without the voice.
            Assert.Contains("hey, who turned out the lights?", Output);
        }

        [Fact]
        public void LongSpeechIsCutIntoPhrasesAndTheLastOnesReplay()
        {
            New();
            Level();
            // 9 s of speech is cut into phrases of 4.0, 4.0 and 1.0 s.
            Microphone.HostSpeak(9f);
            Wait(10f);
            Assert.Equal(2, Regex.Matches(Output, "a phrase of 4.0 s").Count);
            Assert.Contains("a phrase of 1.0 s", Output);
            // Replaying the last two plays a 4 s and a 1 s phrase, about 5 s in all, so it is over
            // by the 6 s wait.
            Assert.True(VoiceMimic.Current.StartReplay(2));
            Wait(0.1f);
            Assert.True(VoiceMimic.Current.Replaying);
            Wait(6f);
            Assert.False(VoiceMimic.Current.Replaying);
            // Exactly two mimic sounds are logged, one per replayed phrase.
            Assert.Equal(2, Regex.Matches(Output, @"\[Sound\] NeradaMimic").Count);
            Assert.Contains("NeradaMimic (1 s, pitch 0.9)", Output);
        }

        [Fact]
        public void DyingFirstEndsThePossessionAndNobodyRises()
        {
            New(1, ("SpawnChance", 1f));
            Level();
            Put(Me, Director.Entities[0]);
            Wait(2f);
            // The player dies 2 s into the possession, before it can kill them.
            Me.PlayerDeath(-1);
            Wait(1f);
            Assert.Empty(Named("NeradaPossessionOverlay"));
            Assert.Equal(0f, NeradaDirector.Drunk);
            // An ordinary death still bursts the body.
            Assert.Contains("Player1's body bursts", Output);
            Wait(30f);
            Assert.DoesNotContain("hey, who turned out the lights?", Output);
            // 30 s later there has been no possession chat line and no husk.
            Assert.Empty(Named("NeradaHusk_"));
        }

        [Fact]
        public void SecondShadowFollowsItsBodyAndGoesWithIt()
        {
            New();
            StubGame.GenerateLevel();
            Transform body = Me.playerAvatarVisuals.transform;
            // From the check below, the twin sits 1 unit to the body's right and 0.5 behind it,
            // and turned 14 degrees.
            ShadowTwin twin = ShadowTwin.Create(body, 1f, 0.5f, 14f);
            Assert.StartsWith("Nerada", twin.name);
            // Every renderer of the twin, active or not, casts only shadows.
            Assert.All(twin.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(ShadowCastingMode.ShadowsOnly, r.shadowCastingMode));
            // The twin carries no MonoBehaviour other than itself.
            Assert.DoesNotContain(twin.GetComponentsInChildren<MonoBehaviour>(true), b => b != twin);
            Me.transform.SetPositionAndRotation(new Vector3(4f, 0f, 2f), Quaternion.Euler(0f, 90f, 0f));
            Transform arm = Me.playerAvatarVisuals.playerAvatarRightArm.rightArmTransform;
            arm.localEulerAngles = new Vector3(-80f, 0f, 0f);
            StubEngine.Step();
            Assert.True(Vector3.Distance(body.position + body.right - body.forward * 0.5f, twin.transform.position) < 1e-3f);
            // A body yaw of 90 plus the 14-degree turn gives 104.
            Assert.Equal(104f, twin.transform.eulerAngles.y, 2);
            // The twin's right arm copies the player arm's local rotation.
            Assert.Equal(arm.localRotation, twin.transform.Find("Mesh/Arm R").localRotation);
            Object.Destroy(body.gameObject);
            StubEngine.Step();
            StubEngine.Step();
            // Unity's bool conversion is false for a destroyed object, so the twin went with its
            // body.
            Assert.False(twin);
        }
    }
}
