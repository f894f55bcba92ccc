/*
 * Drives the mod end to end through the Game and Round helpers. Most tests start a round with
 * Game.NewRound, optionally passing a lambda that edits the config before play. They then spawn a
 * doll, place players by x and z, advance time with Wait or WaitUntil, and check states,
 * transforms, health and sounds. Settings, registration and dolls are read through static members
 * such as Plugin.Settings, Enemies.spawnableEnemies and Round.Dolls. Game.Weights sets four
 * behaviour weights: across these tests the second slot leads to twerking, the third to a flail
 * chase and the fourth to a grab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Host;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace OGWoodenDoll.Tests
{
    // One test a job, played through the plug-in as the game joins it.
    public class JobTests
    {
        [Fact]
        public void Start_BindsLoadsRegistersAndPatches()
        {
            Game.NewRound();
            Assert.True(File.Exists(Game.ConfigPath));
            Assert.NotNull(DollAssets.Data);
            Assert.Contains(Enemies.spawnableEnemies, e => e.enemy == EnemyRegistration.EnemyType);
            // Only method names are compared, so any patched method called Start satisfies the
            // first check.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.Name).ToList();
            Assert.Contains("Start", patched);
            Assert.Contains("OnShipLandedMiscEvents", patched);
        }

        [Fact]
        public void Config_WritesEveryEntryAndUsesTheFilesValues()
        {
            string path = Game.TempFile();
            // The ConfigFile is told not to save on creation, so the text read next is what
            // ModConfig's binding writes.
            new ModConfig(new ConfigFile(path, false));
            string text = File.ReadAllText(path);
            // Every public ConfigEntry field of ModConfig must appear as exactly one uncommented
            // key = value line; a field left unbound or a key with no field changes the count.
            int entries = typeof(ModConfig).GetFields().Count(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType));
            Assert.Equal(entries, text.Split('\n').Count(line => !line.StartsWith("#") && line.Contains(" = ")));
            Assert.StartsWith("[Spawning]", text);
            // Carriage returns are stripped so the expected block matches with either line ending.
            Assert.Contains("## Spawn weight among indoor enemies on every moon.\n# Setting type: Int32\n"
                + "# Default value: 20\n# Acceptable value range: From 0 to 1000\nSpawnRarity = 20\n", text.Replace("\r", ""));
            Assert.Contains("ConfigVersion = 4", text);

            // Changing only the written value and rebuilding ModConfig from the same file shows
            // the stored 55 wins over the default 20.
            File.WriteAllText(path, text.Replace("SpawnRarity = 20", "SpawnRarity = 55"));
            Assert.Equal(55, new ModConfig(new ConfigFile(path, false)).SpawnRarity.Value);
        }

        [Fact]
        public void Assets_LoadTheModelTexturesAndSounds()
        {
            Game.NewRound();
            Assert.Equal("Hips", DollAssets.Data.BoneNames[0]);
            Assert.Equal(12, DollAssets.Data.Clips.Count);
            // The tuple compares the wood texture's width and the head texture's height, each
            // against 4.
            Assert.Equal((4, 4), (DollAssets.WoodTexture.width, DollAssets.HeadTexture.height));
            Assert.All(new[] { DollAssets.StepClip, DollAssets.AttackClip, DollAssets.DeathClip, DollAssets.GrabClip,
                DollAssets.WalkingClip }, clip => Assert.Equal(0.25f, clip.length, 3));
        }

        [Fact]
        public void Registration_RegistersThePrefabTypeAndBestiaryIndoorsOnAllMoons()
        {
            Game.NewRound();
            GameObject prefab = EnemyRegistration.Prefab;
            var ai = prefab.GetComponent<OGWoodenDollAI>();
            Assert.NotNull(prefab.GetComponent<NavMeshAgent>());
            // Passing true counts audio sources on inactive children too; three are expected.
            Assert.Equal(3, prefab.transform.GetComponentsInChildren<AudioSource>(true).Length);
            Assert.Equal("Eye", ai.eye.name);
            Assert.NotNull(prefab.transform.Find(DollRig.ModelRootName));
            Assert.True(ai.collisionCollider.isTrigger);
            Assert.Equal("OG Wooden Doll", ai.scanNode.headerText);
            // Index 13 of enemyBehaviourStates must be named Dead, so the list's order matters.
            Assert.Equal("Dead", ai.enemyBehaviourStates[13].name);
            Enemies.SpawnableEnemy entry = Enemies.spawnableEnemies.Single(e => e.enemy == EnemyRegistration.EnemyType);
            // Rarity 20 matches the SpawnRarity default; the doll spawns indoors on all moons with
            // the default spawn type and a MaxCount of two.
            Assert.Equal((20, Levels.LevelTypes.All, Enemies.SpawnType.Default, 2, false),
                (entry.rarity, entry.spawnLevels, entry.spawnType, entry.enemy.MaxCount, entry.enemy.isOutsideEnemy));
            Assert.True(entry.terminalNode.creatureFileID > 0);
        }

        [Fact]
        public void Materials_AreMadeWhenTheRoundStarts()
        {
            Game.NewRound();
            MeshRenderer[] renderers = EnemyRegistration.Prefab.transform.GetComponentsInChildren<MeshRenderer>(true);
            // Four distinct shared materials are expected across all renderers, inactive ones
            // included, so renderers share materials rather than each getting its own.
            Assert.Equal(4, renderers.Select(r => r.sharedMaterial).Distinct().Count());
            Material wood = renderers.First(r => r.sharedMaterial.name == "OGWoodenDoll_Wood").sharedMaterial;
            // The wood material's texture is named OGWoodenDoll_wood, with a lower-case w, unlike
            // the material itself.
            Assert.Equal("OGWoodenDoll_wood", wood.GetTexture("_BaseColorMap").name);
            // A rig built after the materials exist gets them as well.
            Transform later = DollRig.Build(new GameObject("Later").transform, DollAssets.Data);
            Assert.All(later.GetComponentsInChildren<MeshRenderer>(true), r => Assert.NotNull(r.sharedMaterial));
        }

        [Fact]
        public void Wander_RoamsAtItsWalkingPaceAndRollsItsWalkingSound()
        {
            Round round = Game.NewRound(c => c.WalkingSoundChance.Value = 1f);
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            round.Wait(2f);
            Assert.Equal(4.6f * 0.65f, doll.agent.speed, 3);
            // At 4.6 × 0.65 = 2.99 m/s, two seconds cover at most about 6 m, so more than 3 m from
            // the spawn means it kept moving.
            Assert.True(Vector3.Distance(doll.transform.position, Vector3.zero) > 3f);
            round.Wait(9f);
            // A walking chance of 1 makes every roll succeed, yet only one play is counted over
            // eleven seconds.
            Assert.Equal(1, Game.Played(doll, "walking"));
        }

        [Fact]
        public void Detect_HaltsAndTurnsToANoticedPlayer()
        {
            Round round = Game.NewRound();
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            // The player stands 8 m along +x from the doll at the origin.
            round.PlacePlayer(0, 8f, 0f);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Alert, 1f));
            Assert.Same(round.Players[0], doll.targetPlayer);
            round.Wait(0.25f);
            Assert.Equal(0f, doll.agent.speed);
            // A yaw of 90 degrees faces +x, straight at the player.
            Assert.Equal(90f, doll.transform.eulerAngles.y, 1);
        }

        [Fact]
        public void BehaviourPick_RollsAmongTheWeightedBehaviours()
        {
            var picked = new HashSet<DollState>();
            for (int seed = 1; seed <= 8; seed++)
            {
                Round round = Game.NewRound(c => Game.Weights(c, 0f, 0f, 1f, 1f));
                // Seeding after NewRound and before Spawn makes each run's pick follow its seed.
                UnityEngine.Random.InitState(seed);
                OGWoodenDollAI doll = round.Spawn(0f, 0f);
                round.PlacePlayer(0, 0f, 8f);
                Assert.True(Game.WaitUntil(() => doll.State != DollState.Wandering && doll.State != DollState.Alert, 2f));
                picked.Add(doll.State);
            }
            // With the third and fourth weights equal, eight seeds must yield both chase states
            // and nothing else; sorting by enum value fixes the order compared.
            Assert.Equal(new[] { DollState.Chasing, DollState.ChasingToGrab }, picked.OrderBy(state => state));
        }

        [Fact]
        public void Flail_StrikesFlingThePlayerAndACooldownFollows()
        {
            Round round = Game.NewRound(c => Game.Weights(c, 0f, 0f, 1f, 0f));
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            PlayerControllerB player = round.Players[0];
            round.PlacePlayer(0, 0f, 4f);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Attacking, 3f));
            Vector3 struckAt = player.transform.position;
            Assert.True(Game.WaitUntil(() => doll.State != DollState.Attacking, 2f));
            // The first strike flings the player out of the second's reach.
            Assert.Equal(75, player.health);
            Assert.True(Vector3.Distance(player.transform.position, struckAt) > 2f);
            float ended = Time.time;
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Attacking, 6f));
            // The next attack begins at least one second after the last one ended: the cooldown.
            Assert.True(Time.time - ended >= 1f);
        }

        [Fact]
        public void Grab_CarriesThePlayerOverheadAndThrowsThem()
        {
            Round round = Game.NewRound(c => Game.Weights(c, 0f, 0f, 0f, 1f));
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            PlayerControllerB player = round.Players[0];
            round.PlacePlayer(0, 0f, 4f);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Carrying, 4f));
            // Off to the farthest node it can reach: a corner of the floor.
            Assert.Equal((20f, 20f), (Mathf.Abs(doll.destination.x), Mathf.Abs(doll.destination.z)));
            round.Wait(1f);
            Assert.Same(doll, player.inAnimationWithEnemy);
            // The held player rides 1.95 m above the doll's origin.
            Assert.Equal(1.95f, player.transform.position.y - doll.transform.position.y, 2);
            Assert.True(Game.Raised(doll, "UpperArmL"));
            // The head does not look up at the player it holds.
            Assert.Equal(0f, Game.Head(doll).Pitch, 1);
            Assert.True(Game.WaitUntil(() => player.inAnimationWithEnemy == null, 3f));
            Vector3 thrownAt = player.transform.position;
            Assert.Equal(60, player.health);
            round.Wait(1f);
            // Within a second of the throw, the player has moved over 2 m and is back at floor
            // height 0.
            Assert.True(Vector3.Distance(player.transform.position, thrownAt) > 2f);
            Assert.Equal(0f, player.transform.position.y);
        }

        [Fact]
        public void Twerk_TurnsItsBackAndDancesForTwerkDuration()
        {
            Round round = Game.NewRound(c =>
            {
                Game.Weights(c, 0f, 1f, 0f, 0f);
                c.TwerkDuration.Value = 1f;
            });
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            round.PlacePlayer(0, 0f, 6f);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Twerking, 1f));
            float began = Time.time;
            round.Wait(0.7f);
            // The player stands at +z, yaw 0 from the doll, so turning its back heads the body
            // toward 180; 150 after 0.7 s pins the turn's progress to within a degree.
            Assert.Equal(150f, doll.transform.eulerAngles.y, 1);
            Assert.True(Game.WaitUntil(() => doll.State != DollState.Twerking, 2f));
            // With TwerkDuration at 1, the dance ends 0.95 to 1.1 s after it began.
            Assert.InRange(Time.time - began, 0.95f, 1.1f);
        }

        [Fact]
        public void Taunt_ADollThatCannotReachItsTargetDances()
        {
            Round round = Game.NewRound(c => Game.Weights(c, 0f, 0f, 1f, 0f));
            // A box 20 m wide, 1 m high and 0.5 m thick at z = 3 walls the doll at z = 0 off from
            // the player at z = 6.
            round.Box(new Vector3(0f, 0.5f, 3f), new Vector3(20f, 1f, 0.5f));
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            round.PlacePlayer(0, 0f, 6f);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Chasing, 2f));
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Twerking, 20f));
            // The doll ends still on its own side of the wall.
            Assert.True(doll.transform.position.z < 3f);
        }

        [Fact]
        public void Search_FollowsALostPlayerThenWandersAgain()
        {
            Round round = Game.NewRound(c =>
            {
                Game.Weights(c, 0f, 0f, 1f, 0f);
                c.LoseSightSeconds.Value = 2f;
            });
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            round.PlacePlayer(0, 0f, 8f);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Chasing, 2f));
            round.PlacePlayer(0, 15f, 15f);
            // The player is moved to (15, 15) and enclosed in a 2 × 2 m box, 3 m tall.
            round.Box(new Vector3(15f, 1.5f, 15f), new Vector3(2f, 3f, 2f));
            float lost = Time.time;
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Searching, 1f));
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Wandering, 4f));
            // Searching gives way to wandering 2 to 2.5 s after sight was lost, matching
            // LoseSightSeconds of 2.
            Assert.InRange(Time.time - lost, 2f, 2.5f);
            // It kept after the player, not only to where it last saw them.
            Assert.True(Vector3.Distance(doll.transform.position, new Vector3(15f, 0f, 15f)) < 12f);
        }

        [Fact]
        public void HeadTracking_TurnsTheHeadToTheSeenPlayerWithinItsLimits()
        {
            Round round = Game.NewRound(c =>
            {
                Game.Weights(c, 0f, 1f, 0f, 0f);
                c.TwerkDuration.Value = 5f;
                c.MaxHeadYaw.Value = 90f;
            });
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            round.PlacePlayer(0, 0f, 6f);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Twerking, 1f));
            round.Wait(1.5f);
            // With its back to the player, the player is more than 90 degrees off, so the head
            // stops at the MaxHeadYaw limit, on the negative side.
            Assert.Equal(-90f, Game.Head(doll).Yaw, 1);
        }

        [Fact]
        public void Animation_SwingsTheLegsWiderWhenRunningAndSoundsTwoFootstepsAStride()
        {
            Round round = Game.NewRound(c => Game.Weights(c, 0f, 0f, 1f, 0f));
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            round.Wait(0.5f);
            Transform leg = Game.Bone(doll, "LegL");
            // Samples every 0.05 s and keeps the largest swing of the left leg about its local x
            // axis; DeltaAngle turns 0 to 360 readings into signed ones, so 350 counts as 10.
            float Widest(float seconds)
            {
                float widest = 0f;
                for (float t = 0f; t < seconds; t += 0.05f)
                {
                    round.Wait(0.05f);
                    widest = Mathf.Max(widest, Mathf.Abs(Mathf.DeltaAngle(0f, leg.localRotation.eulerAngles.x)));
                }
                return widest;
            }
            int steps = Game.Played(doll, "step");
            Assert.InRange(Widest(2f), 15f, 26f);
            float speed = 4.6f * 0.65f;
            // Expected footsteps are two per stride: 2 s at 2.99 m/s covers 5.98 m, which is
            // divided by the walking stride length and doubled, with 1.5 of slack either way.
            Assert.InRange(Game.Played(doll, "step") - steps, 2f * 2f * speed / DollAnimator.StrideLength(speed, false) - 1.5f,
                2f * 2f * speed / DollAnimator.StrideLength(speed, false) + 1.5f);
            // The walk clip swings 25 degrees, the run clip 45.
            round.PlacePlayer(0, doll.transform.position.x, doll.transform.position.z + 13f);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Chasing, 2f));
            Assert.True(Widest(1f) > 35f);
        }

        [Fact]
        public void HitAndDeath_ShovelHitsKillTheDollWhichLetsItsHeldPlayerGo()
        {
            Round round = Game.NewRound(c => Game.Weights(c, 0f, 0f, 0f, 1f));
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            PlayerControllerB player = round.Players[0];
            round.PlacePlayer(0, 0f, 4f);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Carrying, 4f));
            round.Hit(3);
            Assert.Equal((1, false), (doll.enemyHP, doll.isEnemyDead));
            round.Hit(1);
            Assert.True(doll.isEnemyDead);
            // Death frees the carried player and switches off both the collision and scan
            // colliders.
            Assert.Null(player.inAnimationWithEnemy);
            Assert.False(doll.collisionCollider.enabled || doll.scanCollider.enabled);
            Assert.Equal(1, Game.Played(doll, "death"));
            Assert.Equal(DollState.Dying, doll.State);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Dead, 2f));
        }

        [Fact]
        public void NetworkSync_AClientCopyTakesTheHostsSettingsStatesAndGrabs()
        {
            // The round runs as a client, and the doll below is driven by the RPCs the test sends.
            Round round = Game.NewRound(asHost: false);
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            PlayerControllerB player = round.Players[0];
            round.PlacePlayer(0, 3f, 0f);
            // All of these arrive before the copy's Start, as they do for a client that joins late.
            doll.SyncSettingsClientRpc(true, 180f, 180f, 30f, 15f, 7, 1.2f);
            doll.SetHeadTargetClientRpc(0);
            doll.SetStateClientRpc((int)DollState.Carrying);
            round.Wait(0.6f);
            // The player's eyes, 1.6 m up and 3 m off, are about 9 degrees below the head's centre.
            (float yaw, float pitch) = Game.Head(doll);
            // Rounding to whole degrees leaves yaw 90, toward the player at +x, and pitch 9,
            // downward.
            Assert.Equal((90f, 9f), (MathF.Round(yaw), MathF.Round(pitch)));
            Assert.True(Game.Raised(doll, "UpperArmL"));
            doll.GrabPlayerClientRpc(0);
            round.Wait(0.5f);
            Assert.Equal((7, DollState.Carrying), (doll.enemyHP, doll.State));
            Assert.Equal(1.2f, player.transform.position.y, 2);
            doll.ReleasePlayerClientRpc(0, Vector3.zero, 30);
            // Releasing with 30 leaves the player at 70 health and clears the hold at once,
            // without waiting a frame.
            Assert.Equal((70, null), (player.health, player.inAnimationWithEnemy));
            doll.SetStateClientRpc(12);
            Assert.Equal(DollState.Carrying, doll.State);
        }

        [Fact]
        public void DebugSpawn_TheHostSpawnsADollAtTheEntranceEachLandingWhileOn()
        {
            Round round = Game.NewRound();
            round.Land();
            Assert.Empty(Round.Dolls);
            Plugin.Settings.DebugSpawnOnLanding.Value = true;
            round.Land();
            round.Land();
            // Two landings with the setting on give two dolls: one per landing.
            Assert.Equal(2, Round.Dolls.Count);
            // The second doll stands exactly at the entrance, (0, 0, -20).
            Assert.Equal(0f, Vector3.Distance(Round.Dolls[1].transform.position, new Vector3(0f, 0f, -20f)));
            // Only the host spawns.
            round = Game.NewRound(c => c.DebugSpawnOnLanding.Value = true, asHost: false);
            round.Land();
            Assert.Empty(Round.Dolls);
        }

        [Fact]
        public void DebugLogs_StateChangesPicksAndStrikesAreLoggedWhileOn()
        {
            Round round = Game.NewRound(c => Game.Weights(c, 0f, 0f, 1f, 0f));
            TextWriter console = Console.Out;
            var log = new StringWriter();
            // Console output is captured so the test can read the plug-in's log lines; the finally
            // block restores it even when an assertion fails.
            Console.SetOut(log);
            try
            {
                OGWoodenDollAI doll = round.Spawn(0f, 0f);
                round.PlacePlayer(0, 0f, 4f);
                Assert.True(Game.WaitUntil(() => doll.State == DollState.Alert, 1f));
                Assert.Equal("", log.ToString());
                // Logging is switched on mid-round, and the later lines must still appear, so the
                // setting takes effect while the doll runs.
                Plugin.Settings.EnableDebugLogs.Value = true;
                Assert.True(Game.WaitUntil(() => log.ToString().Contains("strike hits player 0 for 25"), 3f));
                Assert.Contains("Alert -> Chasing", log.ToString());
                Assert.Contains("behaviour pick: Flail", log.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void Despawn_StopsTheDollsSoundsAndLetsAHeldPlayerGo()
        {
            Round round = Game.NewRound(c => Game.Weights(c, 0f, 0f, 1f, 0f));
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            round.PlacePlayer(0, 0f, 4f);
            Assert.True(Game.WaitUntil(() => doll.creatureSFX.isPlaying, 3f));
            doll.NetworkObject.Despawn();
            // Despawning stops the sound at once, before any further frame.
            Assert.False(doll.creatureSFX.isPlaying);

            round = Game.NewRound(c => Game.Weights(c, 0f, 0f, 0f, 1f));
            doll = round.Spawn(0f, 0f);
            round.PlacePlayer(0, 0f, 4f);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Carrying, 4f));
            // Ending the round while the doll is carrying removes the doll and clears both of the
            // player's held flags.
            round.End();
            Assert.Empty(Round.Dolls);
            Assert.False(round.Players[0].inSpecialInteractAnimation);
            Assert.Null(round.Players[0].inAnimationWithEnemy);
        }
    }
}
