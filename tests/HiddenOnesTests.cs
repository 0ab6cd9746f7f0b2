/*
 * Checks where the hidden ones are placed and the darkness they cast. Tests build a world with
 * New, run Level (optionally with a count of levels done) and inspect Director.Entities, the list
 * of hidden positions, together with lights, markers, the truck screen and the log. SpotFinder is
 * tested directly for spacing, repeatability and distance from players, and Darkness directly for
 * which lights it switches and how Reset restores them. A guest client is shown to place nothing
 * and to take its positions from the host's network event.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static VashtaNerada.Tests.World;

namespace VashtaNerada.Tests
{
    public class HiddenOnesTests
    {
        /// <summary>
        /// A light counts as darkened when it is disabled.
        /// </summary>
        static bool Dark(Light l) => !l.enabled;

        [Fact]
        public void LoadedPluginRunsALevelThroughTheDirector()
        {
            New(1, ("SpawnChance", 1f));
            Level();
            Assert.IsType<Plugin>(World.Loaded);
            Assert.Contains("Map #1 (Level - ", Output);
            // One infested first level with no levels done gives 2 hidden ones.
            Assert.Equal(2, Director.Entities.Count);
        }

        [Fact]
        public void InfestedMapHidesItsCountFarFromPlayersWithMarkersAndTheTruckWarning()
        {
            New(1, ("SpawnChance", 1f), ("DebugMarkers", true));
            Level(done: 2);
            // The expected 10 is written as three terms, in the same way the theory below splits
            // 17 into 2 + 9 + 6 for three levels done.
            Assert.Equal(2 + 4 + 4, Director.Entities.Count);
            // Every hidden one must be at least 10 units from the local player.
            Assert.All(Director.Entities, e => Assert.True(Vector3.Distance(e, Me.transform.position) >= 10f));
            // DebugMarkers is on, so there must be one marker for each hidden one.
            Assert.Equal(Director.Entities.Count, Named("NeradaMarker").Count);
            Assert.Contains("Count the shadows if you want to live", TruckScreenText.instance.textMesh.text);
        }

        [Fact]
        public void CleanMapSaysSoAndStaysLit()
        {
            New(1, ("SpawnChance", 0f));
            Level();
            Assert.Contains("no Vashta Nerada on this map", Output);
            Assert.Empty(Director.Entities);
            Assert.All(All<Light>(), l => Assert.True(l.enabled));
            Assert.DoesNotContain("Count the shadows", TruckScreenText.instance.textMesh.text);
        }

        [Theory]
        [InlineData(5, 3, 3)]      // the cap
        [InlineData(3, 0, 17)]     // no cap: 2 + 9 + 6
        public void CountGrowsWithLevelsDoneUpToTheCap(int done, int cap, int expected)
        {
            // With 5 levels done and a cap of 3, the count is cut to 3; with a cap of 0 nothing is
            // cut, so 3 levels done give the full 17.
            New(1, ("SpawnChance", 1f), ("MaxPerLevel", cap));
            Level(done: done);
            Assert.Equal(expected, Director.Entities.Count);
        }

        [Fact]
        public void SpotsAreSpacedStableAndAwayFromPlayers()
        {
            New();
            // Only the level is generated and no Level run happens, so SpotFinder is called
            // directly on the raw layout.
            StubGame.GenerateLevel();
            var players = new List<Vector3> { new Vector3(0f, 0f, 0f) };
            List<Vector3> spots = SpotFinder.Find(players, 10f);
            Assert.NotEmpty(spots);
            // Two calls with the same input must give the same list in the same order.
            Assert.Equal(spots, SpotFinder.Find(players, 10f));
            // The only player is at the origin, so a magnitude of at least 10 is the distance
            // rule; every spot must also be at y 0.
            Assert.All(spots, s => Assert.True(s.magnitude >= 10f && s.y == 0f));
            // Every pair of spots must be at least 1.5 apart.
            for (int i = 0; i < spots.Count; i++)
                for (int j = i + 1; j < spots.Count; j++)
                    Assert.True(Vector3.Distance(spots[i], spots[j]) >= 1.5f);
            // With no players (a null list) and no minimum distance, more spots qualify than with
            // the 10-unit limit.
            Assert.True(SpotFinder.Find(null, 0f).Count > spots.Count);
            Object.DestroyImmediate(LevelGenerator.Instance.gameObject);
            // Once the level generator is destroyed, no spots are found at all.
            Assert.Empty(SpotFinder.Find(null, 0f));
        }

        [Fact]
        public void AGuestPlacesNoneAndTakesTheHostsFromTheSync()
        {
            New(3, ("SpawnChance", 1f), ("DebugMarkers", true));
            // Reopening the room with isMaster false turns this client into a guest, so Level
            // below must place nothing.
            Photon.Pun.PhotonNetwork.HostOpenRoom(3, isMaster: false);
            Level();
            Assert.Empty(Director.Entities);
            // Event 171 carries a level name, a flat x, y, z float array and a flag; a different
            // level name is ignored.
            Director.OnNet(171, new object[] { "Another level", new[] { 0f, 0f, 0f }, false }, 2);
            Assert.Empty(Director.Entities);
            // The six floats become two positions in the order they were sent.
            Director.OnNet(171, new object[] { RunManager.instance.levelCurrent.name, new[] { 2f, 0f, 2f, -6f, 0f, 6f }, false }, 2);
            Assert.Equal(new[] { new Vector3(2f, 0f, 2f), new Vector3(-6f, 0f, 6f) }, Director.Entities);
            Assert.True(NeradaDirector.Infested);
            // The synced positions get markers too, just as host-placed ones do.
            Assert.Equal(2, Named("NeradaMarker").Count);
        }

        [Fact]
        public void DarknessHoldsNearTheHiddenAndComesBackWhenDisabled()
        {
            New(1, ("SpawnChance", 1f));
            Level();
            float r = Plugin.DarknessRadius.Value;
            // Nearness is measured on x and z only, so height differences do not matter, using the
            // configured DarknessRadius.
            bool Near(Vector3 p) => Director.Entities.Any(e => new Vector2(e.x - p.x, e.z - p.z).magnitude <= r);
            // Spot-type lights are left out of this set.
            List<Light> near = All<Light>().Where(l => l.type != LightType.Spot && Near(l.transform.position)).ToList();
            Assert.NotEmpty(near);
            Assert.All(near, l => Assert.True(Dark(l)));
            Assert.All(All<Light>().Where(l => !Near(l.transform.position)), l => Assert.True(l.enabled));
            near[0].enabled = true;   // the game turns it on again
            StubEngine.Step();
            // The game turned the light back on, but one step later it is dark again, so the
            // darkness is re-applied on each step, not set once.
            Assert.True(Dark(near[0]));
            // The health HUD stays active inside the darkness.
            Assert.True(HealthUI.instance.isActiveAndEnabled);

            Plugin.Enabled.Value = false;
            StubEngine.Step();
            Assert.All(near, l => Assert.True(l.enabled));
            // After disabling, no renderer named Glowing... may keep a property block.
            Assert.All(All<Renderer>(), rd => Assert.False(rd.HasPropertyBlock() && rd.name.StartsWith("Glowing")));
        }

        [Fact]
        public void DarknessLeavesBodiesHudAndTheOffAloneAndRestoresAsItWas()
        {
            New();
            StubGame.GenerateLevel();
            Light lamp = new GameObject("Lamp").AddComponent<Light>();
            Light off = new GameObject("Off lamp").AddComponent<Light>();
            // This lamp is already off before the darkness comes, to check that Reset does not
            // switch it on.
            off.enabled = false;
            Light own = Me.flashlightController.spotlight;
            // The glyph light sits under a Canvas, so it belongs to the UI.
            GameObject ui = new GameObject("UI", typeof(RectTransform));
            ui.AddComponent<Canvas>();
            Light glyph = new GameObject("Glyph").AddComponent<Light>();
            glyph.transform.SetParent(ui.transform, false);
            // All four lights share the player's position, so each is within the radius of 5 used
            // below.
            foreach (Light l in new[] { lamp, off, own, glyph }) l.transform.position = Me.transform.position;
            var darkness = new Darkness();
            darkness.Recompute(new List<Vector3> { Me.transform.position }, 5f);
            // The plain lamp is darkened, and the lamp that was already off stays dark.
            Assert.True(Dark(lamp) && Dark(off));
            // The player's own flashlight and the light under the canvas are left alone.
            Assert.True(own.enabled && glyph.enabled);
            // Reset restores each light to the state it had before: the lamp comes back on and the
            // off lamp stays off.
            darkness.Reset();
            Assert.True(lamp.enabled);
            Assert.False(off.enabled);
        }

        [Fact]
        public void ShadowsCreepTowardsThePlayersAndTheDarknessFollows()
        {
            // TeleportInterval 5 makes the hidden ones move once within the 5-second wait below.
            New(1, ("SpawnChance", 1f), ("TeleportInterval", 5f), ("BaseCount", 4));
            Level();
            bool Near(Vector3 p) => Director.Entities.Any(e => new Vector2(e.x - p.x, e.z - p.z).magnitude <= 5f);
            Vector3 me = Me.transform.position;
            // The sum of all distances to the player is stored to show they moved closer overall.
            float before = Director.Entities.Sum(e => Vector3.Distance(e, me));
            Wait(5f);
            Assert.Contains("The Shadows Are Moving...", Named("NeradaShadowMessage").Single().GetComponent<TMPro.TextMeshProUGUI>().text);
            Assert.True(Director.Entities.Sum(e => Vector3.Distance(e, me)) < before);
            // Even after moving, none may come closer than 3 units to the player.
            Assert.All(Director.Entities, e => Assert.True(Vector3.Distance(e, me) >= 3f));
            // After the move, every non-spot light must be dark exactly when a new position is
            // within 5 units of it, so the darkness has moved with them.
            Assert.All(All<Light>().Where(l => l.type != LightType.Spot), l => Assert.Equal(Near(l.transform.position), Dark(l)));
        }
    }
}
