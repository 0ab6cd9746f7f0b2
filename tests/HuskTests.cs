/*
 * Checks the husks that rise from possessed bodies: how one is built, hunts or stalks, gives up
 * and falls apart, runs after extraction, and is cleared when its player revives or the mod is
 * turned off. Raise sets up three players with no hidden ones and no stalking unless the config
 * says otherwise, places them, and kills Player2 while possessed. Most tests then advance time
 * with Wait and read the log, named objects and HuskVisual state. Network behaviour is checked
 * through events 173 and 176 and a guest client.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static VashtaNerada.Tests.World;

namespace VashtaNerada.Tests
{
    public class HuskTests
    {
        /// <summary>
        /// Single throws unless exactly one husk exists, so each use also asserts that count.
        /// </summary>
        static HuskVisual Husk => All<HuskVisual>().Single();

        // Three players: a dead, possessed Player2 out in the level, this player and Player3 out of the truck.
        static void Raise(params (string key, object value)[] config)
        {
            // The caller's config is appended after the two defaults, and tests such as the
            // stalker one pass StalkChance again and expect their own value to apply.
            New(3, new (string, object)[] { ("SpawnChance", 0f), ("StalkChance", 0f) }.Concat(config).ToArray());
            Level();
            // Player2 is placed out in the level, and this player and Player3 at other spots,
            // before Player2 dies, so the husk has a distance to cover to reach anyone.
            Put(Player(2), new Vector3(8f, 0f, 8f));
            Put(Me, new Vector3(0f, 0f, -8f));
            Put(Player(3), new Vector3(-16f, 0f, -16f));
            DiePossessed(Player(2));
        }

        [Fact]
        public void APossessedBodyRisesFromItsStandingCopyWithFourShadows()
        {
            Raise();
            Wait(1f);
            Assert.Equal("NeradaHusk_2001", Husk.name);
            Assert.Contains("Husk 2001 built from Player2's standing copy.", Output);
            Assert.Contains("Husk clips -> idle: Idle, walk: Walk, run: Sprint", Output);
            // The risen husk brings 4 shadow twins with it.
            Assert.Equal(4, All<ShadowTwin>().Count);
            Assert.NotNull(Husk.GetComponentInChildren<CapsuleCollider>());
            // The husk rises within 4.6 units of the dead player's body.
            Assert.True(Vector3.Distance(Husk.Position, Player(2).transform.position) < 4.6f);
            // A possessed body rises without bursting.
            Assert.DoesNotContain("bursts", Output);
            Wait(30f);
            // About 31 s after the death, the husk speaks as Player2.
            Assert.Contains("[Speech] Player2: ", Output);
        }

        [Fact]
        public void AHunterLightsItsEyesChasesTheNearestAndPossessesOnTouch()
        {
            Raise(("HuskWalkSpeed", 4f));
            Wait(1f);
            Assert.Single(Named("Husk Eye Glow"));
            float before = Vector3.Distance(Husk.Position, Me.transform.position);
            Wait(2f);
            // With a walk speed of 4, two seconds must close the gap to this player by more than 5
            // units.
            Assert.True(Vector3.Distance(Husk.Position, Me.transform.position) < before - 5f);
            Wait(4f);
            // After 4 more seconds it has reached this player, and the touch possesses them.
            Assert.Contains(NeradaDirector.Key(Me), Director.Possessed);
        }

        [Fact]
        public void AStalkerKeepsItsEyesDarkDoesChoresThenTurnsBlue()
        {
            Raise(("StalkChance", 1f), ("StalkSeconds", 40f));
            Wait(1f);
            Assert.True(Husk.Stalking);
            Assert.Empty(Named("Husk Eye Glow"));
            // At 39 s of the 40 allowed, the stalker is busy with a chore.
            Wait(38f);
            Assert.Matches("Stalker 2001 goes to pick up", Output);
            // At 41 s the 40-second stalk is over and it stops pretending.
            Wait(2f);
            Assert.Contains("Husk 2001 stops pretending - eyes turn blue.", Output);
            // Half a second later it is hunting, with its single eye glow lit.
            Wait(0.5f);
            Assert.False(Husk.Stalking);
            Assert.Single(Named("Husk Eye Glow"));
        }

        [Fact]
        public void AHuskThatCatchesNobodyFallsApartAndDropsTheHead()
        {
            Raise(("HuskGiveUpSeconds", 3f));
            // With a give-up time of 3 s, a husk that catches nobody falls apart by 4 s.
            Wait(4f);
            Assert.Contains("Husk 2001 caught nobody for 3s - falling apart.", Output);
            Assert.Matches("Husk 2001 fell apart into [1-9]", Output);
            Assert.Contains("Player2's head drops", Output);
            // The head must land more than 2 units from the body.
            Assert.True(Vector3.Distance(Player(2).playerDeathHead.transform.position, Player(2).transform.position) > 2f);
            Assert.NotEmpty(Named("Body (piece)"));
            // By 22 s the body pieces and the husk are all gone.
            Wait(18f);
            Assert.Empty(Named("Body (piece)"));
            Assert.Empty(Named("NeradaHusk_"));
        }

        [Fact]
        public void ACatchNearTheHuskResetsItsGiveUpTimer()
        {
            Raise(("HuskGiveUpSeconds", 4f));
            Wait(3f);
            Put(Player(3), Husk.Position);
            // Event 173 from Player3, sent at 3 s while standing on the husk, counts as a catch
            // near it.
            Director.OnNet(173, NeradaDirector.Key(Player(3)), 3);
            Wait(3f);
            // 3 s after the catch, 6 s in, the 4-second timer has not run out because the catch
            // restarted it.
            Assert.DoesNotContain("falling apart", Output);
            Wait(2f);
            // At 8 s, 5 s after the catch, it has run out.
            Assert.Contains("falling apart", Output);
        }

        [Fact]
        public void AfterExtractionHusksRunACopyAppearsAndTheTruckEndsThem()
        {
            Raise(("DoppelChance", 1f));
            Wait(1f);
            RoundDirector.instance.allExtractionPointsCompleted = true;
            // The husk's position is taken at the moment extraction completes, to measure how far
            // it moves in the next second.
            Vector3 from = All<HuskVisual>().Single(h => h.name == "NeradaHusk_2001").Position;
            Wait(1f);
            // Moving more than 3 units in one second means it is now running.
            Assert.True(Vector3.Distance(from, All<HuskVisual>().Single(h => h.name == "NeradaHusk_2001").Position) > 3f);
            Assert.Contains("A possessed copy of", Output);
            // DoppelChance 1 adds a possessed copy, so two husks exist.
            Assert.Equal(2, All<HuskVisual>().Count);
            // Once both living players are in the truck, every husk must collapse.
            foreach (PlayerAvatar p in new[] { Me, Player(3) }) p.RoomVolumeCheck.inTruck = true;
            Wait(1f);
            Assert.All(All<HuskVisual>(), h => Assert.True(h.Collapsed));
        }

        [Fact]
        public void TheCopyIsRolledOncePerLevel()
        {
            Raise(("DoppelChance", 0f));
            RoundDirector.instance.allExtractionPointsCompleted = true;
            Wait(1f);
            // The chance is raised only after the first roll, so no copy may appear because the
            // roll is made once per level.
            Plugin.DoppelChance.Value = 1f;
            Wait(1f);
            Assert.DoesNotContain("A possessed copy of", Output);
        }

        [Fact]
        public void ARevivedPlayersHuskGoesAndANewLevelClearsTheRest()
        {
            Raise(("SpawnChance", 1f));
            // Player3 also dies possessed, so there are two husks: 2001 and 3001.
            DiePossessed(Player(3));
            Wait(1f);
            Assert.Equal(2, All<HuskVisual>().Count);
            // Clearing deadSet and isDisabled revives Player2, whose husk must then go, leaving
            // only 3001.
            Player(2).deadSet = Player(2).isDisabled = false;
            Wait(1f);
            Assert.Equal("NeradaHusk_3001", Husk.name);
            // The revived player's eye no longer carries a property block.
            Assert.False(Player(2).playerAvatarVisuals.playerEyes.eyeLeft.GetComponent<Renderer>().HasPropertyBlock());
            // Turning the mod off clears the remaining husk, all shadow twins and all standing
            // copies.
            Plugin.Enabled.Value = false;
            Wait(1f);
            Assert.Empty(Named("NeradaHusk_"));
            Assert.Empty(All<ShadowTwin>());
            Assert.Empty(Named("NeradaStanding_"));
        }

        [Fact]
        public void OnlyTheHostRaisesAndOnlyThePossessed()
        {
            New(3, ("SpawnChance", 0f));
            Level();
            // Player2 dies an ordinary death while this client is still host, so the body bursts.
            Player(2).PlayerDeath(-1);
            // From here this client is a guest, so Player3's possessed death must raise no husk.
            PhotonNetwork.HostOpenRoom(3, isMaster: false);
            DiePossessed(Player(3));
            Wait(1f);
            Assert.Contains("Player2's body bursts", Output);
            Assert.Empty(All<HuskVisual>());
        }

        [Fact]
        public void HuskUpdatesCarryIdsAndPositionYawModePerHusk()
        {
            object[] last = null;
            // Only event 176 is kept; its data is an int array of husk ids followed by a float
            // array of values.
            System.Action<EventData> keep = e => { if (e.Code == 176) last = (object[])e.CustomData; };
            PhotonNetwork.NetworkingClient.EventReceived += keep;
            try
            {
                Raise(("StalkChance", 1f));
                Wait(1f);
            }
            finally { PhotonNetwork.NetworkingClient.EventReceived -= keep; }
            float[] v = (float[])last[1];
            Assert.Equal(new[] { 2001 }, (int[])last[0]);
            // There are 5 floats for one husk; the first three are its position, which is compared
            // below.
            Assert.Equal(5, v.Length);
            Assert.True(Vector3.Distance(new Vector3(v[0], v[1], v[2]), Husk.Position) < 0.5f);
            // With StalkChance at 1, the last value must have its 32 bit set.
            Assert.Equal(32, (int)v[4] & 32);
        }
    }
}
