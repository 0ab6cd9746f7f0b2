/*
 * Checks how chat messages are routed. The words hidden, spawn and ug act as mod commands even
 * with surrounding spaces or mixed case, and anything else reaches the game chat. Each test builds
 * a fresh world with New, loads a level, sends messages as the local player, and then reads the
 * log in Output or the director's state. Further tests cover enemy replacement, where one spawned
 * enemy is banished for good, and the flashlight, which goes dark near a hidden one and comes back
 * when the player leaves or the mod is disabled.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using static VashtaNerada.Tests.World;

namespace VashtaNerada.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Single throws unless exactly one banner object exists, so a missing or duplicated banner
        /// fails the test, not just a wrong text.
        /// </summary>
        static string Banner() => Named("NeradaShadowMessage").Single().GetComponent<TextMeshProUGUI>().text;

        [Fact]
        public void ChatCommandsReachTheModAndOtherMessagesTheChat()
        {
            New(1, ("SpawnChance", 1f), ("StalkChance", 0f));
            Level();
            // The count is taken first so the check below proves that one command adds exactly one
            // hidden one.
            int before = Director.Entities.Count;
            Me.ChatMessageSend("hidden", null);
            Assert.Equal(before + 1, Director.Entities.Count);
            Me.ChatMessageSend("spawn", null);
            // The husk is looked up only after half a second of simulated time, so the test does
            // not need it to appear at once.
            Wait(0.5f);
            Assert.Equal("NeradaHusk_" + (16777216 * 2 + 1001), All<HuskVisual>().Single().name);
            Me.ChatMessageSend("ug", null);
            // The first ug turns immunity on; the second, below, turns it off again, so ug works
            // as a toggle.
            Assert.True(NeradaDirector.Immune);
            Assert.Equal("The Shadows Ignore You...", Banner());
            Me.ChatMessageSend("ug", null);
            Wait(0.1f);
            Assert.False(NeradaDirector.Immune);
            Assert.Equal("The Shadows See You...", Banner());
            Me.ChatMessageSend("hello there", null);
            // Single requires exactly one [Chat] line, so none of the command messages before it
            // may have reached the chat.
            Assert.Equal("[Chat] Player1: hello there", Output.Split('\n').Single(l => l.StartsWith("[Chat]")).Trim());
        }

        [Fact]
        public void CommandsIgnoreCaseAndSpacesButNotOtherWords()
        {
            New(1, ("SpawnChance", 1f));
            Level();
            // Leading and trailing spaces and mixed case still count as the command.
            Me.ChatMessageSend("  HiDDen ", null);
            // An extra word makes it plain chat, so only the whole message is matched.
            Me.ChatMessageSend("hidden now", null);
            Assert.Contains("Chat spawn: one more hides", Output);
            Assert.Contains("[Chat] Player1: hidden now", Output);
            // The command as typed must never be echoed to the log.
            Assert.DoesNotContain("HiDDen", Output);
        }

        [Fact]
        public void HiddenWithNoFreeSpotSaysSoAndOnACleanMapInfestsIt()
        {
            // MaxPerLevel 0 means no cap, as the theory in HiddenOnesTests shows, so a BaseCount
            // of 1000 takes every hiding spot and the command finds none left.
            New(1, ("SpawnChance", 1f), ("MaxPerLevel", 0), ("BaseCount", 1000));
            Level();
            Me.ChatMessageSend("hidden", null);
            Assert.Contains("Chat spawn: no free hiding spot left.", Output);
            // The second half starts over on a clean map with SpawnChance 0.
            New(1, ("SpawnChance", 0f));
            Level();
            Me.ChatMessageSend("hidden", null);
            Assert.Contains("Chat spawn: the map is now infested.", Output);
            // Infesting through the command places 2, the same count an infested first level gets
            // in LoadedPluginRunsALevelThroughTheDirector.
            Assert.Equal(2, Director.Entities.Count);
            Assert.True(NeradaDirector.Infested);
        }

        [Fact]
        public void TheReplacedEnemyStaysAwayWhenTheEnemiesRespawn()
        {
            New(1, ("SpawnChance", 1f), ("ReplaceEnemy", true));
            Level();
            // Single asserts that exactly one enemy was banished when ReplaceEnemy is on.
            EnemyParent gone = EnemyBanishPatch.Banished.Single();
            Assert.Contains("The Vashta Nerada replaced enemy: " + gone.enemyName, Output);
            // Every enemy is told to spawn again; only the banished one must stay unspawned.
            foreach (EnemyParent e in EnemyDirector.instance.enemiesSpawned) e.Spawn();
            Assert.False(gone.Spawned);
            Assert.All(EnemyDirector.instance.enemiesSpawned.Where(e => e != gone), e => Assert.True(e.Spawned));
        }

        [Fact]
        public void WithNoEnemyTheHostLooksForThirtySecondsThenSaysSo()
        {
            New(1, ("SpawnChance", 1f), ("ReplaceEnemy", true));
            // Only the level is generated here, and the spawned enemies are then removed, so the
            // host has nothing to replace.
            StubGame.GenerateLevel();
            EnemyDirector.instance.enemiesSpawned.Clear();
            // Checking at 32 s and again at 33 s pins the message to that one-second window.
            Wait(32f);
            Assert.DoesNotContain("No enemy on this map to replace.", Output);
            Wait(1f);
            Assert.Contains("No enemy on this map to replace.", Output);
        }

        [Fact]
        public void AFlashlightGoesDarkNearTheHiddenAndComesBackAsItWas()
        {
            New(1, ("SpawnChance", 1f));
            Level();
            Light light = Me.flashlightController.spotlight;
            Vector3 start = Me.transform.position;
            Assert.True(light.enabled);
            // The player is moved 2.5 units along x from the first hidden one.
            Put(Me, Director.Entities[0] + new Vector3(2.5f, 0f, 0f));
            Wait(1f);
            Assert.False(light.enabled);
            Put(Me, start);
            // One engine step after leaving is enough for the spotlight to come back.
            StubEngine.Step();
            Assert.True(light.enabled);
        }

        [Fact]
        public void AFlashlightComesBackWhenTheModIsTurnedOff()
        {
            New(1, ("SpawnChance", 1f));
            Level();
            Put(Me, Director.Entities[0] + new Vector3(2.5f, 0f, 0f));
            StubEngine.Step();
            // Turning the mod off must give the spotlight back on the very next step, even while
            // the player still stands near the hidden one.
            Plugin.Enabled.Value = false;
            StubEngine.Step();
            Assert.True(Me.flashlightController.spotlight.enabled);
        }
    }
}
