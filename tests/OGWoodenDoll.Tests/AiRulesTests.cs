/*
 * Checks the doll's AI rules through the test harness. Each test builds a round with
 * Game.NewRound, changing its configuration in the callback, then spawns a doll and places players
 * at fixed spots. It lets simulated time pass with Wait or WaitUntil and asserts on the doll's
 * state, target or destination, or on the players' health. Engaged is the shared setup for the
 * tests of weighted moves.
 */
using GameNetcodeStuff;
using Host;
using LethalLib.Modules;
using UnityEngine;
using Xunit;

namespace OGWoodenDoll.Tests
{
    public class AiRulesTests
    {
        [Fact]
        public void TheFieldOfViewRangeAndWallsHideAPlayer()
        {
            // With a 90 degree field of view the doll sees 45 degrees either side of forward, and
            // the doll spawned at the origin faces +z: player 0, straight ahead at z 8, is the one
            // detected.
            Round round = Game.NewRound(c => c.DetectionFOV.Value = 90f);
            var sight = new DollMovement(round.Spawn(0f, 0f), Plugin.Settings);
            PlayerControllerB[] players = round.Players;
            round.PlacePlayer(0, 0f, 8f);
            // 60 degrees off forward, outside the 45 either side.
            round.PlacePlayer(1, 6.9f, 4f);
            // Player 2 stands 20 away, beyond the range detection reaches but within the doubled
            // range that kept sight allows.
            round.PlacePlayer(2, 0f, 20f);
            // Player 3 is only about 27 degrees off forward and in range, but the line from the
            // origin to it crosses x -2 exactly at z 4, inside the box placed next, so a wall
            // hides it from both kinds of sight.
            round.PlacePlayer(3, -4f, 8f);
            round.Box(new Vector3(-2f, 1.5f, 4f), new Vector3(1f, 3f, 1f));
            Assert.Equal((true, false, false, false),
                (sight.CanDetect(players[0]), sight.CanDetect(players[1]), sight.CanDetect(players[2]), sight.CanDetect(players[3])));
            // Kept sight needs no field of view and reaches twice as far.
            Assert.Equal((true, true, false),
                (sight.CanKeepSightOf(players[1]), sight.CanKeepSightOf(players[2]), sight.CanKeepSightOf(players[3])));
        }

        /// <summary>
        /// Spawns a doll at the origin with player 0 six metres ahead, and fails the test unless
        /// within 2 s the doll leaves both Wandering and Alert; the doll is returned just as it has
        /// chosen how to engage.
        /// </summary>
        private static OGWoodenDollAI Engaged(Round round)
        {
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            round.PlacePlayer(0, 0f, 6f);
            Assert.True(Game.WaitUntil(() => doll.State != DollState.Wandering && doll.State != DollState.Alert, 2f));
            return doll;
        }

        [Fact]
        public void WithEveryWeightZeroItFlails()
        {
            OGWoodenDollAI doll = Engaged(Game.NewRound(c => Game.Weights(c, 0f, 0f, 0f, 0f)));
            Assert.Equal(DollState.Chasing, doll.State);
        }

        [Fact]
        public void AStareIsNeverFollowedByAnotherStare()
        {
            Round round = Game.NewRound(c =>
            {
                Game.Weights(c, 1f, 0f, 0f, 0f);
                c.StareSeconds.Value = 1f;
            });
            OGWoodenDollAI doll = Engaged(round);
            Assert.Contains(doll.State, new[] { DollState.Staring, DollState.Pointing });
            // With only the first weight set and a stare of 1 s, the stare is over by 1.1 s, and
            // the doll must then chase rather than stare again.
            round.Wait(1.1f);
            Assert.Equal(DollState.Chasing, doll.State);
        }

        [Fact]
        public void MaxHitsPerAttackThinsTheClipsStrikes()
        {
            Round round = Game.NewRound(c =>
            {
                Game.Weights(c, 0f, 0f, 1f, 0f);
                c.FlingForce.Value = 0f;
                c.FlingUpForce.Value = 0f;
            });
            OGWoodenDollAI doll = Engaged(round);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Attacking, 3f));
            // The first wait sees the attack begin and the second sees it end, so health is read
            // only after the whole clip has played.
            Assert.True(Game.WaitUntil(() => doll.State != DollState.Attacking, 2f));
            // Two of the clip's four strikes, as MaxHitsPerAttack is 2.
            Assert.Equal(50, round.Players[0].health);
        }

        [Fact]
        public void ATwerkCoolsDownSoAStareAfterItLeadsToAChase()
        {
            Round round = Game.NewRound(c =>
            {
                Game.Weights(c, 1f, 1f, 0f, 0f);
                c.StareSeconds.Value = 1f;
                c.TwerkDuration.Value = 1f;
            });
            OGWoodenDollAI doll = Engaged(round);
            // Pointing counts as part of a stare here, as the plain stare test also accepts it.
            bool Staring() => doll.State == DollState.Staring || doll.State == DollState.Pointing;
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Twerking, 3f));
            Assert.True(Game.WaitUntil(Staring, 2f));
            // The twerk weight is still 1 when the stare ends, so a chase here shows the twerk was
            // cooling down and could not be picked.
            Assert.True(Game.WaitUntil(() => !Staring(), 2f));
            Assert.Equal(DollState.Chasing, doll.State);
        }

        [Fact]
        public void WithTwerkingOffADollThatCannotReachItsTargetFlanks()
        {
            Round round = Game.NewRound(c =>
            {
                Game.Weights(c, 0f, 0f, 1f, 0f);
                c.EnableTwerking.Value = false;
            });
            // A wall 20 wide and 1 high across z 3 stands between the doll at the origin and the
            // player at z 6.
            round.Box(new Vector3(0f, 0.5f, 3f), new Vector3(20f, 1f, 0.5f));
            OGWoodenDollAI doll = Engaged(round);
            Assert.True(Game.WaitUntil(() => !doll.movingTowardsTargetPlayer, 4f));
            // Once the doll stops heading straight at the player, its destination must lie near
            // the player but not on it: between 0.01 and 8 m away.
            Assert.InRange(Vector3.Distance(doll.destination, round.Players[0].transform.position), 0.01f, 8f);
        }

        [Fact]
        public void AfterAThrowTheGrabCoolsDownSoTheNextPickIsAFlail()
        {
            Round round = Game.NewRound(c => Game.Weights(c, 0f, 0f, 0f, 1f));
            OGWoodenDollAI doll = Engaged(round);
            // With the fourth weight alone the doll grabs; up to 6 s is allowed for the grab to
            // lead to a throw.
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Throwing, 6f));
            Assert.True(Game.WaitUntil(() => doll.State != DollState.Throwing, 2f));
            Assert.Equal(DollState.Chasing, doll.State);
        }

        [Fact]
        public void ALowCeilingLowersTheHold()
        {
            Round round = Game.NewRound(c => Game.Weights(c, 0f, 0f, 0f, 1f));
            // The slab's underside is at 2.6 - 0.1 = 2.5, and it spans 60 m each way, so it is
            // overhead throughout the carry.
            round.Box(new Vector3(0f, 2.6f, 0f), new Vector3(60f, 0.2f, 60f));
            OGWoodenDollAI doll = Engaged(round);
            Assert.True(Game.WaitUntil(() => doll.State == DollState.Carrying, 4f));
            round.Wait(0.5f);
            // Ceiling 2.5 above the floor, less the player's 2 m and 0.1 m of room.
            Assert.Equal(0.4f, round.Players[0].transform.position.y - doll.transform.position.y, 2);
        }

        [Fact]
        public void AStrikeHurtsAndPushesOnlyThisMachinesOwnPlayer()
        {
            Round round = Game.NewRound();
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            round.PlacePlayer(0, 0f, 1f);
            round.PlacePlayer(1, 1f, 0f);
            var push = new Vector3(5f, 2f, 0f);
            // Index 1 is a player on another machine, so the strike sent for it leaves that player
            // at 100 health with no push. Only player 0, this machine's own player, loses 25
            // health and gets the push as its fading external force.
            doll.StrikePlayerClientRpc(1, 25, push);
            doll.StrikePlayerClientRpc(0, 25, push);
            Assert.Equal((100, Vector3.zero), (round.Players[1].health, round.Players[1].externalForceAutoFade));
            Assert.Equal((75, push), (round.Players[0].health, round.Players[0].externalForceAutoFade));
        }

        [Fact]
        public void AHitProvokesAChaseFromAnUnawareDoll()
        {
            Round round = Game.NewRound(c =>
            {
                c.DetectionFOV.Value = 10f;
                Game.Weights(c, 0f, 0f, 1f, 0f);
            });
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            // The view is 10 degrees wide and the player stands 6 m behind the doll, so the doll
            // cannot see the player and only the hit can start the chase.
            round.PlacePlayer(0, 0f, -6f);
            round.Wait(0.05f);
            round.Hit(1);
            Assert.Equal(DollState.Chasing, doll.State);
            Assert.Same(round.Players[0], doll.targetPlayer);
        }

        [Fact]
        public void ASecondKillIsIgnored()
        {
            Round round = Game.NewRound();
            OGWoodenDollAI doll = round.Spawn(0f, 0f);
            round.Wait(0.05f);
            doll.KillEnemy();
            doll.KillEnemy();
            // Each sound is counted once although KillEnemy ran twice, so the second call played
            // nothing.
            Assert.Equal((1, 1), (Game.Played(doll, "silence"), Game.Played(doll, "death")));
        }

        [Fact]
        public void ADisabledEnemyIsRegisteredWithRarityAndCapZero()
        {
            // The round is made only to set EnemyEnabled to false in the configuration that
            // registration reads.
            Game.NewRound(c => c.EnemyEnabled.Value = false);
            // The plug-in registers at load, before a round's scene has brought the lit shader.
            Engine.Reset();
            (EnemyType, GameObject, TerminalNode) registered =
                (EnemyRegistration.EnemyType, EnemyRegistration.Prefab, EnemyRegistration.InfoNode);
            // The static registration results are saved before Register overwrites them. In the
            // finally block they are put back and the added spawn entry is removed, so later tests
            // keep the plug-in's own registration.
            try
            {
                EnemyRegistration.Register();
                Enemies.SpawnableEnemy entry = Enemies.spawnableEnemies[Enemies.spawnableEnemies.Count - 1];
                Assert.Equal((0, 0), (entry.rarity, entry.enemy.MaxCount));
            }
            finally
            {
                Enemies.spawnableEnemies.RemoveAt(Enemies.spawnableEnemies.Count - 1);
                (EnemyRegistration.EnemyType, EnemyRegistration.Prefab, EnemyRegistration.InfoNode) = registered;
            }
        }
    }
}
