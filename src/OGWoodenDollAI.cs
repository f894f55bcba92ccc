/*
 * The host runs the Wooden Doll's AI, and every peer mirrors it. DoAIInterval handles detection,
 * chasing, flanking and searching. Update runs the timers that end each interlude or grab phase.
 * Every state change goes through HostSetState, which writes the base class state index, plays the
 * entry clips and broadcasts SetStateClientRpc. Clients also receive the head target, head
 * settings, grabs and releases through ClientRpcs, and each peer animates in LateUpdate from a
 * ground speed measured by displacement. Start must bind the rig; if binding fails, the animator
 * stays null and the per-frame methods do nothing.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace OGWoodenDoll
{
    /// <summary>
    /// The Wooden Doll enemy: it roams, notices players, and then stares,
    /// taunts, flails at them or grabs one, carries them off and throws them.
    /// </summary>
    public class OGWoodenDollAI : EnemyAI
    {
        // How long the doll pauses when it first notices a player.
        private const float AlertDuration = 0.35f;
        /// <summary>
        /// UpdateHeadTarget re-evaluates which player the head watches at most this often, in
        /// seconds.
        /// </summary>
        private const float HeadTargetInterval = 0.2f;
        /// <summary>
        /// When line of sight is required, a player stays a head candidate for this many seconds
        /// after last being seen, so brief occlusion does not drop the target.
        /// </summary>
        private const float HeadSightMemory = 1f;
        // Seconds between walking sound rolls.
        private const float WalkingSoundInterval = 10f;

        /// <summary>
        /// Handed to DollAudio in Start as the source for footstep sounds.
        /// </summary>
        public AudioSource footstepSource;
        public Collider collisionCollider;
        public Collider scanCollider;
        /// <summary>
        /// Its creatureScanID is overwritten in Start from the saved registration node.
        /// </summary>
        public ScanNodeProperties scanNode;

        /// <summary>
        /// Read once in Start. The host decides from it; head settings, health and hold height
        /// reach clients through SyncSettingsClientRpc instead.
        /// </summary>
        private ModConfig cfg;
        /// <summary>
        /// Null when DollRig.Bind finds no rig. Start then returns before creating the animator,
        /// and Update and LateUpdate bail out on the null animator.
        /// </summary>
        private Transform[] bones;
        // Index of the HeadPivot bone.
        private int headBone;
        private DollAnimator animator;
        private HeadTrackingController head;
        private DollAudio sound;
        private DollDeathController death;
        private DollGrabController grab;
        /// <summary>
        /// movement, attack and twerk are created only on the host, so they stay null on clients;
        /// Update and DoAIInterval stop on a null movement.
        /// </summary>
        private DollMovement movement;
        private DollAttack attack;
        private DollTwerkController twerk;

        /// <summary>
        /// Host-only time in the current state, advanced in Update. HostSetState zeroes it on every
        /// call, even when the state does not change.
        /// </summary>
        private float stateTimer;
        /// <summary>
        /// lastSeenTime and lastKnownPosition are written only by NoteSeen. Searching uses them to
        /// head for the last sighting and to decide when to give up.
        /// </summary>
        private float lastSeenTime;
        private Vector3 lastKnownPosition;
        /// <summary>
        /// Becomes true once Searching gets within 2 m of the last known position or has spent more
        /// than 5 s; it then starts the look search only once.
        /// </summary>
        private bool reachedLastKnown;
        // Head tracking: one cached choice about once a fifth of a second
        // off a cached distance per player.
        private float headTargetTimer;
        /// <summary>
        /// Distance to each player by index, with -1 meaning the player is not a candidate; this is
        /// the input to HeadYawSolver.ChooseTarget.
        /// </summary>
        private float[] headDistances;
        /// <summary>
        /// Time each player was last in line of sight of the head, seeded to -100 so a never-seen
        /// player counts as long gone.
        /// </summary>
        private float[] headLastSeen;
        // Ticked by the host only.
        private float walkingSoundTimer;
        /// <summary>
        /// Makes the throw fire once per Throwing state, even though the release check runs every
        /// frame.
        /// </summary>
        private bool throwReleased;
        /// <summary>
        /// The target at the moment a search began. While that player stays targetable, Searching
        /// keeps moving toward them instead of the last known spot.
        /// </summary>
        private PlayerControllerB huntedPlayer;
        /// <summary>
        /// Adds AIIntervalTime while a chase is out of range and moving under 0.4; above 1.2 s the
        /// doll taunts or flanks.
        /// </summary>
        private float stuckTimer;
        /// <summary>
        /// While Time.time is before this, the chase does not re-aim at the target, so the flank
        /// destination set by RunTo is kept.
        /// </summary>
        private float flankUntil;
        /// <summary>
        /// Seconds spent carrying at under 0.6 ground speed; past 0.5 s a new escape point is
        /// picked.
        /// </summary>
        private float carryStallTimer;
        /// <summary>
        /// PickBehaviour zeroes the stare or twerk weight when that same behaviour was the last
        /// one, so passive interludes do not repeat back to back.
        /// </summary>
        private Behaviour lastBehaviour;
        // Speed measured from the actual displacement.
        private Vector3 lastPosition;
        /// <summary>
        /// Horizontal speed smoothed in LateUpdate. It drives the locomotion blend and the stall,
        /// stuck and walking-sound checks.
        /// </summary>
        private float groundSpeed;
        /// <summary>
        /// Set once by KillEnemy. After that, AI, state RPCs, grabs and hits are ignored, and only
        /// the death sequence ticks.
        /// </summary>
        private bool deathHandled;
        // What this client has shown, so a sync RPC that repeats the current
        // state does not restart its clip.
        private int presentedState;
        // Host-owned head tracking settings, copied from the SyncSettings RPC.
        private bool hasSyncedHeadSettings;
        private bool syncedHeadEnabled;
        private float syncedHeadSpeed;
        private float syncedHeadYaw;
        private float syncedHeadPitch;
        private float syncedHeadRange;

        /// <summary>
        /// Default height used until the host's config value arrives; it is passed to grab.LateTick
        /// every frame on every peer.
        /// </summary>
        private float holdHeight = 1.95f;

        /// <summary>
        /// Searches from the doll's own position while wandering and is restarted whenever it ends.
        /// </summary>
        private readonly AISearchRoutine roamSearch = new AISearchRoutine();
        /// <summary>
        /// Centred on the last known position once Searching reaches it; the host sets its width to
        /// 25.
        /// </summary>
        private readonly AISearchRoutine lookSearch = new AISearchRoutine();
        /// <summary>
        /// Host's current head target index; -1 means none, and PlayerById returns null for it.
        /// </summary>
        private int headTargetId = -1;
        /// <summary>
        /// Last head target received by RPC. It is stored even before the head controller exists,
        /// so Start can apply it on a late-starting client.
        /// </summary>
        private int syncedHeadTarget = -1;

        internal DollState State
        {
            // The state lives in the base class index, so SetLocalState writing
            // currentBehaviourStateIndex is what changes it.
            get { return (DollState)this.currentBehaviourStateIndex; }
        }

        private bool IsChasing
        {
            get { return this.State == DollState.Chasing || this.State == DollState.ChasingToGrab; }
        }

        /// <summary>
        /// The outcome of PickBehaviour. None is only the value before any pick, and any unmatched
        /// value falls to a plain chase.
        /// </summary>
        private enum Behaviour
        {
            None,
            Stare,
            Twerk,
            Flail,
            Grab
        }

        // Client ------------------------------------------------------------

        public override void Start()
        {
            // The base Start runs first, before anything here reads base fields such as
            // creatureSFX, agent or allAINodes.
            base.Start();
            this.cfg = Plugin.Settings;

            // Everything below depends on the bound bones. Returning here leaves animator, head,
            // sound, death and grab all null.
            this.bones = DollRig.Bind(this.transform, DollAssets.Data);
            if (this.bones == null)
            {
                Plugin.Log.LogError("OGWoodenDoll: rig not found on the spawned enemy.");
                return;
            }
            this.headBone = DollAssets.Data.FindBone("HeadPivot");

            this.animator = new DollAnimator(DollAssets.Data, this.bones);
            // Animation footstep events are turned into footstep sounds on each peer.
            this.animator.Footstep += this.OnFootstep;

            // The head controller turns the HeadPivot bone, the same bone that UpdateHeadTarget
            // measures the eye position from.
            this.head = new HeadTrackingController(this.transform, this.bones[headBone]);
            this.sound = new DollAudio(this.creatureSFX, this.creatureVoice, this.footstepSource);
            this.death = new DollDeathController(this);
            this.grab = new DollGrabController(this);

            // Seeded so the first LateUpdate measures zero displacement instead of a jump from the
            // origin.
            this.lastPosition = this.transform.position;

            // The FileID hash is editor-only; use the one the registration saved.
            if (this.scanNode != null && EnemyRegistration.InfoNode != null
                && EnemyRegistration.InfoNode.creatureFileID > 0)
            {
                this.scanNode.creatureScanID = EnemyRegistration.InfoNode.creatureFileID;
            }

            // Only the host builds the decision-making parts and owns the settings that clients
            // must copy.
            if (this.IsServer)
            {
                this.movement = new DollMovement(this, this.cfg);
                this.attack = new DollAttack(this, this.cfg, this.movement,
                    DollAssets.Data.Clips["attack"]);
                this.twerk = new DollTwerkController(this.cfg);
                this.lookSearch.searchWidth = 25f;
                // Clamped so a config of 0 or less still needs one hit; for example,
                // ShovelHitsToKill 0 gives enemyHP 1.
                this.enemyHP = Mathf.Max(1, this.cfg.ShovelHitsToKill.Value);
                // The host marks its own config as synced so ApplyHeadSettings takes effect here
                // too; the RPC handler below returns early on the host.
                this.hasSyncedHeadSettings = true;
                this.syncedHeadEnabled = this.cfg.EnableHeadTracking.Value;
                this.syncedHeadSpeed = this.cfg.HeadRotationSpeed.Value;
                this.syncedHeadYaw = this.cfg.MaxHeadYaw.Value;
                this.syncedHeadPitch = this.cfg.MaxHeadPitch.Value;
                this.syncedHeadRange = this.cfg.HeadTrackingRange.Value;
                this.holdHeight = this.cfg.GrabHoldHeight.Value;
                // The first walking-sound roll comes a full interval into wandering with no player
                // detected.
                this.walkingSoundTimer = WalkingSoundInterval;
                this.ApplyHeadSettings();
                this.SyncSettingsClientRpc(
                    this.cfg.EnableHeadTracking.Value,
                    this.cfg.HeadRotationSpeed.Value,
                    this.cfg.MaxHeadYaw.Value,
                    this.cfg.MaxHeadPitch.Value,
                    this.cfg.HeadTrackingRange.Value,
                    this.enemyHP,
                    this.holdHeight);
                // Sets the first state and starts roaming, which also broadcasts the state to
                // clients.
                this.BeginWandering();
            }
            else
            {
                // Does nothing until SyncSettingsClientRpc has arrived; in that case the RPC
                // applies the settings itself later.
                this.ApplyHeadSettings();
                this.head.SetTarget(PlayerById(this.syncedHeadTarget));
                // Catches up on a state that was set before this client's Start ran, skipping
                // Wandering and any index of 12 or more.
                if (this.State != DollState.Wandering && (int)this.State < 12)
                {
                    this.Present(this.State);
                }
            }
        }

        public override void Update()
        {
            base.Update();
            // A null animator means the rig was not found in Start.
            if (this.animator == null)
            {
                return;
            }
            float dt = Time.deltaTime;
            // Sound ticks on every peer, including after death.
            this.sound.Tick(dt);

            if (this.isEnemyDead || this.deathHandled)
            {
                // Once dead, only the death sequence runs, timed against the length of the death
                // clip.
                this.death.Tick(dt, this.animator.ClipLength("death"));
                return;
            }

            // Clients stop here; everything below is host logic whose results reach clients by
            // RPC.
            if (!this.IsServer || this.movement == null)
            {
                return;
            }

            this.stateTimer += dt;
            this.movement.Tick(dt);
            // Head targeting is computed on the host only and sent out through
            // SetHeadTargetClientRpc.
            this.UpdateHeadTarget(dt);

            switch (this.State)
            {
                case DollState.Alert:
                    if (DollMovement.IsAlive(this.targetPlayer))
                    {
                        this.movement.FacePosition(this.targetPlayer.transform.position);
                    }
                    // Alert is a short pause of AlertDuration (0.35 s), and then the next
                    // behaviour is picked.
                    if (this.stateTimer >= AlertDuration)
                    {
                        this.ResumeAggression();
                    }
                    break;

                case DollState.Staring:
                case DollState.Pointing:
                    if (DollMovement.IsAlive(this.targetPlayer))
                    {
                        this.movement.FacePosition(this.targetPlayer.transform.position);
                    }
                    // Staring and Pointing both last StareSeconds from when the state was set,
                    // since HostSetState zeroed the timer.
                    if (this.stateTimer >= this.cfg.StareSeconds.Value)
                    {
                        this.ResumeAggression();
                    }
                    break;

                case DollState.Twerking:
                    if (DollMovement.IsAlive(this.targetPlayer))
                    {
                        // Faces the target offset by TurnAwayAngle rather than straight at it.
                        this.movement.FacePosition(this.targetPlayer.transform.position,
                            DollTwerkController.TurnAwayAngle);
                    }
                    if (this.twerk.Finished)
                    {
                        this.ResumeAggression();
                    }
                    break;

                case DollState.Attacking:
                    if (DollMovement.IsAlive(this.targetPlayer))
                    {
                        this.movement.FacePosition(this.targetPlayer.transform.position);
                    }
                    this.attack.Tick(dt);
                    // The attack controller decides when the swing is over; End runs before the
                    // next pick so a new behaviour starts clean.
                    if (this.attack.Finished)
                    {
                        this.attack.End();
                        this.ResumeAggression();
                    }
                    break;

                case DollState.Grabbing:
                    // A held player who stops being valid ends the grab early, releases them
                    // everywhere and resumes the fight.
                    if (!this.grab.HeldIsValid)
                    {
                        this.AbortGrab();
                    }
                    else if (this.stateTimer >= this.animator.ClipLength("grab"))
                    {
                        this.BeginCarry();
                    }
                    break;

                case DollState.Carrying:
                    if (!this.grab.HeldIsValid)
                    {
                        this.AbortGrab();
                    }
                    else if (this.stateTimer >= this.cfg.GrabCarrySeconds.Value)
                    {
                        this.BeginThrow();
                    }
                    else
                    {
                        // Wedged against a wall it stops moving; take a new
                        // escape point rather than stand there.
                        this.carryStallTimer = this.groundSpeed < 0.6f
                            ? this.carryStallTimer + dt : 0f;
                        if (this.carryStallTimer > 0.5f)
                        {
                            this.carryStallTimer = 0f;
                            this.RunTo(RoundManager.Instance.GetRandomNavMeshPositionInRadius(
                                this.transform.position, 25f), "carry stalled, new escape point");
                        }
                    }
                    break;

                case DollState.Throwing:
                    // The release happens at the throw clip's release moment, not at its end;
                    // throwReleased keeps it to once.
                    if (!this.throwReleased && this.stateTimer >= this.ThrowReleaseTime())
                    {
                        this.throwReleased = true;
                        this.ThrowHeldPlayer();
                    }
                    // After the throw clip ends, the grab cooldown starts before the next pick, so
                    // PickBehaviour can see that grabbing is unavailable.
                    if (this.stateTimer >= this.animator.ClipLength("throw"))
                    {
                        this.attack.End();
                        this.grab.StartCooldown(this.cfg.GrabCooldown.Value);
                        this.ResumeAggression();
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on every peer, after Update, and drives animation, head pose and the held player's
        /// position.
        /// </summary>
        private void LateUpdate()
        {
            if (this.animator == null)
            {
                return;
            }
            float dt = Time.deltaTime;

            Vector3 position = this.transform.position;
            Vector3 delta = position - this.lastPosition;
            delta.y = 0f;
            this.lastPosition = position;
            // Guards against dividing by a near-zero frame time.
            float instant = dt > 0.0001f ? delta.magnitude / dt : 0f;
            if (instant > 20f)
            {
                // For example, a 1 m jump in one 0.02 s frame reads as 50, which is above the 20
                // cap and is dropped to 0.
                instant = 0f;   // a teleport is not a speed
            }
            // Frame-rate independent smoothing. At 60 fps, dt ≈ 0.0167 gives a factor of 1 −
            // e^(−0.2) ≈ 0.18 of the gap closed per frame.
            this.groundSpeed = Mathf.Lerp(this.groundSpeed, instant, 1f - Mathf.Exp(-12f * dt));

            bool dead = this.isEnemyDead || this.deathHandled;
            // Only these states blend locomotion by speed; the others pass 0 speed, so standing
            // poses stay still.
            bool moving = !dead && (this.State == DollState.Wandering
                || this.IsChasing || this.State == DollState.Searching
                || this.State == DollState.Attacking || this.State == DollState.Carrying);
            this.animator.Tick(dt, moving ? this.groundSpeed : 0f, moving);

            if (!dead)
            {
                this.head.Tick(dt);
            }
            // Called in LateUpdate after the animator tick, so the held player is placed against
            // this frame's pose.
            this.grab.LateTick(dt, this.holdHeight);
        }

        public override void OnDestroy()
        {
            if (this.sound != null)
            {
                // Stops looping sounds and frees any held player so neither outlives the doll.
                this.sound.StopAll();
            }
            if (this.grab != null)
            {
                this.grab.Detach();
            }
            base.OnDestroy();
        }

        private void OnFootstep(int foot)
        {
            this.sound.PlayFootstep(foot);
        }

        // Server -------------------------------------------------------------

        public override void DoAIInterval()
        {
            // Runs at the base AI interval and holds the decisions that do not need per-frame
            // timing.
            base.DoAIInterval();
            if (this.isEnemyDead || this.deathHandled || this.movement == null
                || StartOfRound.Instance == null)
            {
                return;
            }

            switch (this.State)
            {
                case DollState.Wandering:
                {
                    // Restarts the roam search whenever the previous one has ended.
                    if (!this.roamSearch.inProgress)
                    {
                        this.StartSearch(this.transform.position, this.roamSearch);
                    }
                    PlayerControllerB seen = this.movement.NearestDetectable();
                    if (seen != null)
                    {
                        this.BeginAlert(seen);
                    }
                    else
                    {
                        // The timer counts only on intervals spent wandering with nobody detected.
                        this.walkingSoundTimer -= AIIntervalTime;
                        if (this.walkingSoundTimer <= 0f)
                        {
                            this.walkingSoundTimer = WalkingSoundInterval;
                            // Only while it is actually on the move.
                            if (this.groundSpeed > 0.5f
                                && UnityEngine.Random.value < this.cfg.WalkingSoundChance.Value)
                            {
                                this.PlayWalkingSoundClientRpc();
                            }
                        }
                    }
                    break;
                }

                case DollState.Chasing:
                case DollState.ChasingToGrab:
                {
                    PlayerControllerB target = this.movement.NearestEngageable();
                    // Losing every engageable player turns the chase into a search of the last
                    // known position.
                    if (target == null)
                    {
                        this.BeginSearch();
                        break;
                    }
                    this.NoteSeen(target);

                    bool inRange = this.attack.InRange(target);
                    // A grab-intent chase grabs only if CanGrab allows it at that moment;
                    // otherwise it swings instead.
                    if (inRange && this.attack.Ready)
                    {
                        if (this.State == DollState.ChasingToGrab
                            && this.grab.CanGrab(target, this.cfg))
                        {
                            this.BeginGrab(target);
                        }
                        else
                        {
                            this.BeginAttack();
                        }
                        break;
                    }

                    // In range but the attack is not ready, so it holds facing and is never
                    // treated as stuck.
                    if (inRange)
                    {
                        this.movement.FacePosition(target.transform.position);
                        this.stuckTimer = 0f;
                    }
                    else
                    {
                        this.movement.ClearFacing();
                        // Barely moving means boxed against geometry: taunt,
                        // or flank to the other side of the target and try again.
                        this.stuckTimer = this.groundSpeed < 0.4f
                            ? this.stuckTimer + AIIntervalTime : 0f;
                        // For example, an interval of 0.2 s needs seven slow intervals in a row
                        // (1.4 s) to pass 1.2.
                        if (this.stuckTimer > 1.2f)
                        {
                            this.stuckTimer = 0f;
                            // A successful taunt roll replaces the flank for this time.
                            if (this.twerk.RollTaunt())
                            {
                                this.lastBehaviour = Behaviour.Twerk;
                                this.BeginTwerk();
                                break;
                            }
                            // Runs for 2.5 s to a random point within 8 m of the target before
                            // re-aiming at them.
                            this.flankUntil = Time.time + 2.5f;
                            this.RunTo(RoundManager.Instance.GetRandomNavMeshPositionInRadius(
                                target.transform.position, 8f), "cannot reach target, flanking");
                        }
                    }
                    // Outside a flank window the destination is re-aimed at the target on every
                    // interval.
                    if (Time.time >= this.flankUntil)
                    {
                        this.SetMovingTowardsTargetPlayer(target);
                    }
                    break;
                }

                case DollState.Staring:
                case DollState.Pointing:
                {
                    // Only keeps the sighting fresh; Update ends the stare by its timer.
                    PlayerControllerB target = this.movement.NearestEngageable();
                    if (target == null)
                    {
                        this.BeginSearch();
                    }
                    else
                    {
                        this.NoteSeen(target);
                    }
                    break;
                }

                case DollState.Searching:
                {
                    // Seeing anyone resumes the chase with no passive options, since
                    // PickBehaviour(false) allows only flail or grab.
                    PlayerControllerB seen = this.movement.NearestDetectable();
                    if (seen != null)
                    {
                        this.NoteSeen(seen);
                        this.BeginChase();
                    }
                    else if (Time.time - this.lastSeenTime >= this.cfg.LoseSightSeconds.Value)
                    {
                        this.BeginWandering();
                    }
                    else if (DollMovement.IsAlive(this.huntedPlayer)
                        && PlayerIsTargetable(this.huntedPlayer, false, false, true))
                    {
                        // Still out of line of sight, but only just gone:
                        // keep heading for it.
                        this.SetMovingTowardsTargetPlayer(this.huntedPlayer);
                    }
                    else
                    {
                        // Leaves player-following once, pointing at the last known position.
                        if (this.movingTowardsTargetPlayer)
                        {
                            this.movingTowardsTargetPlayer = false;
                            this.SetDestinationToPosition(this.lastKnownPosition);
                        }
                        if (!this.reachedLastKnown)
                        {
                            float distance = Vector3.Distance(this.transform.position,
                                this.lastKnownPosition);
                            // The look search starts on arrival within 2 m, or after 5 s in
                            // Searching if the spot cannot be reached.
                            if (distance < 2f || this.stateTimer > 5f)
                            {
                                this.reachedLastKnown = true;
                                this.StartSearch(this.lastKnownPosition, this.lookSearch);
                            }
                        }
                    }
                    break;
                }
            }
        }

        private void NoteSeen(PlayerControllerB player)
        {
            this.targetPlayer = player;
            this.lastSeenTime = Time.time;
            this.lastKnownPosition = player.transform.position;
        }

        private void HostSetState(DollState state)
        {
            // Zeroed on every call, so re-entering the same state restarts its timer without
            // presenting or broadcasting again.
            this.stateTimer = 0f;
            if (this.State != state)
            {
                Plugin.Debug(this.State + " -> " + state);
                // The order matters: local state first, then the host's own clips, then the RPC.
                // Clients receive the RPC, and so does the host's own client side; Present's
                // duplicate check keeps the clip from restarting there.
                this.SetLocalState(state);
                this.Present(state);
                this.SetStateClientRpc((int)state);
            }
        }

        // Behaviours ---------------------------------------------------------

        private void BeginWandering()
        {
            this.targetPlayer = null;
            this.movingTowardsTargetPlayer = false;
            // Ends whatever search was running before switching to the roam search.
            this.StopSearch(this.currentSearch, true);
            this.movement.Move(this.movement.WanderSpeed);
            this.HostSetState(DollState.Wandering);
            // Roam until something is detected.
            this.StartSearch(this.transform.position, this.roamSearch);
        }

        private void BeginAlert(PlayerControllerB player)
        {
            this.NoteSeen(player);
            // Halts and faces the player; Update returns to ResumeAggression after AlertDuration.
            this.movement.Halt();
            this.movement.FacePosition(player.transform.position);
            this.HostSetState(DollState.Alert);
        }

        /// <summary>
        /// Update ends this state when the twerk controller reports Finished.
        /// </summary>
        private void BeginTwerk()
        {
            this.movement.Halt();
            this.HostSetState(DollState.Twerking);
        }

        private void BeginStare()
        {
            this.movement.Halt();
            // For example, PointChance 0.25 makes about one in four stares a point.
            bool point = UnityEngine.Random.value < this.cfg.PointChance.Value;
            Plugin.Debug(point ? "stares and points" : "stares");
            this.HostSetState(point ? DollState.Pointing : DollState.Staring);
        }

        /// <summary>
        /// Every interlude and attack ends here; with no engageable player it searches instead.
        /// </summary>
        private void ResumeAggression()
        {
            PlayerControllerB target = this.movement.NearestEngageable();
            if (target == null)
            {
                this.BeginSearch();
                return;
            }
            this.NoteSeen(target);
            this.lastBehaviour = this.PickBehaviour(true);
            switch (this.lastBehaviour)
            {
                case Behaviour.Stare:
                    this.BeginStare();
                    break;
                case Behaviour.Twerk:
                    this.twerk.Begin();
                    this.BeginTwerk();
                    break;
                case Behaviour.Grab:
                    this.BeginChase(true);
                    break;
                default:
                    this.BeginChase(false);
                    break;
            }
        }

        /// <summary>
        /// A weighted roll. Stare and twerk count only when passive picks are allowed and were not
        /// the last pick, and grab only when the grab is available. Flail takes whatever is left,
        /// and a zero total always gives Flail. Example: stare 1, twerk 1, flail 2, grab 1 with the
        /// last pick Stare gives stare 0 and total 4, so a roll under 1 is Twerk, under 2 is Grab,
        /// and the rest is Flail.
        /// </summary>
        private Behaviour PickBehaviour(bool allowPassive)
        {
            float stare = allowPassive && this.lastBehaviour != Behaviour.Stare
                ? this.cfg.StareWeight.Value : 0f;
            float twerk = allowPassive && this.lastBehaviour != Behaviour.Twerk && this.twerk.Available
                ? this.cfg.TwerkWeight.Value : 0f;
            float flail = this.cfg.FlailWeight.Value;
            float grab = this.grab.Available(this.cfg) ? this.cfg.GrabWeight.Value : 0f;
            float total = stare + twerk + flail + grab;
            Behaviour picked = Behaviour.Flail;
            if (total > 0f)
            {
                float pick = UnityEngine.Random.value * total;
                if (pick < stare)
                {
                    picked = Behaviour.Stare;
                }
                else if (pick < stare + twerk)
                {
                    picked = Behaviour.Twerk;
                }
                else if (pick < stare + twerk + grab)
                {
                    picked = Behaviour.Grab;
                }
            }
            Plugin.Debug("behaviour pick: " + picked
                + " (stare " + stare + ", twerk " + twerk + ", flail " + flail + ", grab " + grab + ")");
            return picked;
        }

        private void BeginChase(bool toGrab)
        {
            // Resets the stuck and flank state so a new chase starts fresh.
            this.StopSearch(this.currentSearch, true);
            this.stuckTimer = 0f;
            this.flankUntil = 0f;
            // The second argument is min(1.1, AttackRange × 0.55); for example, range 1.5 gives
            // 0.825 and range 3 gives 1.1.
            this.movement.Move(this.movement.RunSpeed, Mathf.Min(1.1f,
                this.cfg.AttackRange.Value * 0.55f));
            this.HostSetState(toGrab ? DollState.ChasingToGrab : DollState.Chasing);
            if (this.targetPlayer != null)
            {
                this.SetMovingTowardsTargetPlayer(this.targetPlayer);
            }
        }

        /// <summary>
        /// Used when a search spots someone and when a passive doll is hit; passive options are
        /// left out.
        /// </summary>
        private void BeginChase()
        {
            this.lastBehaviour = this.PickBehaviour(false);
            this.BeginChase(this.lastBehaviour == Behaviour.Grab);
        }

        private void RunTo(Vector3 position, string why)
        {
            // Cleared so the controller follows this position rather than a player.
            this.movingTowardsTargetPlayer = false;
            this.SetDestinationToPosition(position);
            // Set the agent's destination as well as the controller's, so it
            // starts moving at once.
            if (this.agent != null && this.agent.enabled && this.agent.isOnNavMesh)
            {
                // Only when the agent is enabled and on the navmesh, where SetDestination can be
                // called.
                this.agent.SetDestination(this.destination);
            }
            Plugin.Debug(why + ": " + Vector3.Distance(this.transform.position, this.destination).ToString("0.0") + " m away");
        }

        // The furthest navmesh AI node from us that the agent can path to,
        // else a random point nearby.
        private Vector3 PickEscapePoint()
        {
            Vector3 here = this.transform.position;
            Vector3 best = here;
            float bestDistance = 0f;
            if (this.allAINodes != null && this.agent != null && this.agent.enabled && this.agent.isOnNavMesh)
            {
                NavMeshPath path = new NavMeshPath();
                foreach (GameObject node in this.allAINodes)
                {
                    if (node == null)
                    {
                        continue;
                    }
                    Vector3 position = node.transform.position;
                    float distance = (position - here).sqrMagnitude;
                    if (distance <= bestDistance)
                    {
                        continue;
                    }
                    if (this.agent.CalculatePath(position, path) && path.status == NavMeshPathStatus.PathComplete)
                    {
                        bestDistance = distance;
                        best = position;
                    }
                }
            }
            if (bestDistance < 16f)
            {
                best = RoundManager.Instance.GetRandomNavMeshPositionInRadius(here, 25f);
            }
            return best;
        }

        private void BeginAttack()
        {
            // Keeps running toward the target with facing handled manually while the attack plays.
            this.movement.MoveFacingManually(this.movement.RunSpeed, 0.9f);
            if (this.targetPlayer != null)
            {
                this.SetMovingTowardsTargetPlayer(this.targetPlayer);
            }
            this.attack.Begin();
            this.HostSetState(DollState.Attacking);
        }

        private void BeginGrab(PlayerControllerB player)
        {
            this.movement.Halt();
            this.movement.FacePosition(player.transform.position);
            this.HostSetState(DollState.Grabbing);
            int id = (int)player.playerClientId;
            Plugin.Debug("grabs player " + id);
            // Attached on the host first, then by RPC. ApplyGrab skips a player it already holds,
            // so the host's own RPC copy does nothing.
            this.ApplyGrab(id);
            this.GrabPlayerClientRpc(id);
        }

        private void BeginCarry()
        {
            // Clears any stall left over from an earlier carry before the carry timer starts.
            this.carryStallTimer = 0f;
            this.movement.Move(this.movement.RunSpeed);
            this.HostSetState(DollState.Carrying);
            this.RunTo(this.PickEscapePoint(), "carrying player off");
        }

        private void BeginThrow()
        {
            this.movement.Halt();
            // Re-arms the single release for this throw.
            this.throwReleased = false;
            this.HostSetState(DollState.Throwing);
        }

        /// <summary>
        /// The release time is the first event whose Kind is 3 in the throw clip, or 0.18 s if the
        /// clip has none.
        /// </summary>
        private float ThrowReleaseTime()
        {
            foreach (ClipEvent moment in DollAssets.Data.Clips["throw"].Events)
            {
                if (moment.Kind == 3)
                {
                    return moment.Time;
                }
            }
            return 0.18f;
        }

        private void ThrowHeldPlayer()
        {
            PlayerControllerB player = this.grab.Held;
            if (player == null)
            {
                return;
            }
            int id = (int)player.playerClientId;
            // For example, facing +Z with ThrowForce 10 and ThrowUpForce 4 gives (0, 4, 10).
            Vector3 force = this.transform.forward * this.cfg.ThrowForce.Value
                + Vector3.up * this.cfg.ThrowUpForce.Value;
            Plugin.Debug("throws player " + id);
            // Applied on the host, then broadcast. After Detach, the host's Held no longer
            // matches, so its RPC copy returns early.
            this.ApplyRelease(id, force, this.cfg.ThrowDamage.Value);
            this.ReleasePlayerClientRpc(id, force, this.cfg.ThrowDamage.Value);
        }

        private void AbortGrab()
        {
            // Release a still-held player here and on the clients before
            // returning to the chase.
            PlayerControllerB held = this.grab.Held;
            if (held != null)
            {
                int id = (int)held.playerClientId;
                // A release with zero force and zero damage only detaches the player.
                this.ApplyRelease(id, Vector3.zero, 0);
                this.ReleasePlayerClientRpc(id, Vector3.zero, 0);
            }
            // The cooldown applies even when nothing was held.
            this.grab.StartCooldown(this.cfg.GrabCooldown.Value);
            this.ResumeAggression();
        }

        private void BeginSearch()
        {
            // Saved before targetPlayer is cleared, so Searching can still follow this player.
            this.huntedPlayer = this.targetPlayer;
            this.targetPlayer = null;
            this.movingTowardsTargetPlayer = false;
            this.StopSearch(this.currentSearch, true);
            this.movement.Move(this.movement.RunSpeed);
            this.reachedLastKnown = false;
            this.SetDestinationToPosition(this.lastKnownPosition);
            this.HostSetState(DollState.Searching);
        }

        // Head tracking ------------------------------------------------------

        private void UpdateHeadTarget(float dt)
        {
            // The target is recomputed at most every HeadTargetInterval; distances are rebuilt
            // from scratch each time.
            this.headTargetTimer -= dt;
            if (this.headTargetTimer > 0f)
            {
                return;
            }
            this.headTargetTimer = HeadTargetInterval;

            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            // Arrays are rebuilt whenever the player count changes, which also resets every
            // last-seen time.
            if (this.headDistances == null || this.headDistances.Length != players.Length)
            {
                this.headDistances = new float[players.Length];
                this.headLastSeen = new float[players.Length];
                for (int j = 0; j < players.Length; j++)
                {
                    this.headLastSeen[j] = -100f;
                }
            }
            // Distances and sight lines are measured from 0.3 above the head pivot.
            Vector3 eyes = this.bones[headBone].position + Vector3.up * 0.3f;
            float range = this.cfg.HeadTrackingRange.Value;
            bool needLos = this.cfg.HeadRequiresLineOfSight.Value;
            for (int i = 0; i < players.Length; i++)
            {
                float distance = -1f;
                PlayerControllerB player = players[i];
                if (HeadTrackingController.IsWatchable(player)
                    && player != this.grab.Held)
                {
                    distance = Vector3.Distance(eyes, player.transform.position);
                    // A range of 0 or less means no distance limit.
                    if (range > 0f && distance > range)
                    {
                        distance = -1f;
                    }
                    else if (needLos)
                    {
                        // Sight is checked to the player's camera, or 1.5 above their feet if
                        // there is no camera.
                        Vector3 camera = player.gameplayCamera != null
                            ? player.gameplayCamera.transform.position
                            : player.transform.position + Vector3.up * 1.5f;
                        if (this.movement.HasLineOfSight(eyes, camera))
                        {
                            this.headLastSeen[i] = Time.time;
                        }
                        // A player seen within the last HeadSightMemory seconds stays a candidate
                        // while out of sight.
                        if (Time.time - this.headLastSeen[i] > HeadSightMemory)
                        {
                            distance = -1f;
                        }
                    }
                }
                this.headDistances[i] = distance;
            }
            int id = HeadYawSolver.ChooseTarget(this.headDistances, this.headTargetId,
                HeadTrackingController.SwitchMargin);
            // The target is sent to clients only when it changes.
            if (id != this.headTargetId)
            {
                this.headTargetId = id;
                Plugin.Debug("head now watches player " + id);
                this.head.SetTarget(PlayerById(id));
                this.SetHeadTargetClientRpc(id);
            }
        }

        // Network ------------------------------------------------------------

        [ClientRpc]
        public void SetStateClientRpc(int state)
        {
            if (this.isEnemyDead || this.deathHandled)
            {
                return;
            }
            // Indices outside 0 to 11 are ignored.
            if (state < 0 || state >= 12)
            {
                return;
            }
            this.SetLocalState((DollState)state);
            // With no animator, because the rig failed, the state is still tracked but nothing is
            // shown.
            if (this.animator != null)
            {
                this.Present((DollState)state);
            }
        }

        private void Present(DollState state)
        {
            // Skips a request for the state already shown, so a repeated state does not restart
            // its clip.
            if (this.presentedState == (int)state)
            {
                return;
            }
            this.presentedState = (int)state;
            this.EnterStatePresentation(state);
        }

        internal void SetLocalState(DollState state)
        {
            this.previousBehaviourStateIndex = this.currentBehaviourStateIndex;
            this.currentBehaviourStateIndex = (int)state;
            // The base behaviour state object is updated only when the prefab's array has an entry
            // for this index.
            if (this.enemyBehaviourStates != null && (int)state < this.enemyBehaviourStates.Length)
            {
                this.currentBehaviourState = this.enemyBehaviourStates[(int)state];
            }
        }

        // The clips and cues for entering a state. Played by the server
        // directly and by SetStateClientRpc for clients.
        private void EnterStatePresentation(DollState state)
        {
            // Any state other than Attacking cuts the attack sound short.
            if (state != DollState.Attacking)
            {
                this.sound.StopAttack();
            }
            switch (state)
            {
                case DollState.Wandering:
                    this.animator.SetRunning(false);
                    this.animator.StopOverlay(0.2f);
                    this.animator.PlayLocomotion(0.25f);
                    break;
                case DollState.Chasing:
                case DollState.Searching:
                    this.animator.SetRunning(true);
                    this.animator.StopOverlay(0.15f);
                    this.animator.PlayLocomotion(0.2f);
                    break;
                case DollState.ChasingToGrab:
                    this.animator.SetRunning(true);
                    this.animator.PlayLocomotion(0.2f);
                    this.animator.PlayOverlay("reach", 0.2f);
                    break;
                case DollState.Alert:
                    this.animator.Play("alert", 0.12f);
                    break;
                case DollState.Twerking:
                    this.animator.Play("twerk", 0.25f);
                    break;
                case DollState.Staring:
                    this.animator.StopOverlay(0.3f);
                    this.animator.PlayLocomotion(0.3f);
                    break;
                case DollState.Pointing:
                    this.animator.PlayLocomotion(0.3f);
                    this.animator.PlayOverlay("point", AlertDuration);
                    break;
                case DollState.Attacking:
                    this.animator.SetRunning(true);
                    this.animator.PlayLocomotion(0.1f);
                    this.animator.PlayOverlay("attack", 0.08f);
                    this.sound.StartAttack(this.animator.ClipLength("attack"),
                        this.cfg.AttackVolume.Value);
                    break;
                case DollState.Grabbing:
                    this.animator.SetRunning(true);
                    this.animator.PlayLocomotion(0.1f);
                    this.animator.PlayOverlay("grab", 0.06f);
                    break;
                case DollState.Carrying:
                    this.animator.SetRunning(true);
                    this.animator.PlayLocomotion(0.1f);
                    this.animator.PlayOverlay("carry", 0.1f);
                    break;
                case DollState.Throwing:
                    this.animator.PlayLocomotion(0.1f);
                    this.animator.PlayOverlay("throw", 0.05f);
                    break;
            }
        }

        [ClientRpc]
        public void SetHeadTargetClientRpc(int playerId)
        {
            // Stored even before the head controller exists, so Start can apply it.
            this.syncedHeadTarget = playerId;
            if (this.head != null)
            {
                this.head.SetTarget(PlayerById(playerId));
            }
        }

        [ClientRpc]
        public void SyncSettingsClientRpc(
            bool headEnabled, float headSpeed, float maxYaw, float maxPitch,
            float headRange, int health, float grabHoldHeight)
        {
            // The host already holds these values from its own config.
            if (this.IsServer)
            {
                return;
            }
            this.hasSyncedHeadSettings = true;
            this.syncedHeadEnabled = headEnabled;
            this.syncedHeadSpeed = headSpeed;
            this.syncedHeadYaw = maxYaw;
            this.syncedHeadPitch = maxPitch;
            this.syncedHeadRange = headRange;
            this.enemyHP = health;
            this.holdHeight = grabHoldHeight;
            // Before Start has built the head controller, Start applies the stored values instead.
            if (this.head != null)
            {
                this.ApplyHeadSettings();
            }
        }

        private void ApplyHeadSettings()
        {
            // Does nothing until settings are known, from the host's own config or from the RPC.
            if (!this.hasSyncedHeadSettings)
            {
                return;
            }
            this.head.Enabled = this.syncedHeadEnabled;
            this.head.RotationSpeed = this.syncedHeadSpeed;
            this.head.MaxYaw = this.syncedHeadYaw;
            this.head.MaxPitch = this.syncedHeadPitch;
            this.head.Range = this.syncedHeadRange;
        }

        [ClientRpc]
        public void StrikePlayerClientRpc(int playerId, int damage, Vector3 push)
        {
            PlayerControllerB player = PlayerById(playerId);
            // Every client receives this, but only the struck player's own client applies damage
            // and push.
            if (player == null || GameNetworkManager.Instance == null
                || !ReferenceEquals(player, GameNetworkManager.Instance.localPlayerController))
            {
                return;
            }
            if (!player.isPlayerDead && player.isPlayerControlled)
            {
                if (damage > 0)
                {
                    player.DamagePlayer(damage, causeOfDeath: CauseOfDeath.Bludgeoning, force: push);
                }
                // The push is applied only if the player survives the damage and its magnitude is
                // over 0.1.
                if (!player.isPlayerDead && push.sqrMagnitude > 0.01f)
                {
                    player.externalForceAutoFade += push;
                }
            }
        }

        [ClientRpc]
        public void GrabPlayerClientRpc(int playerId)
        {
            this.ApplyGrab(playerId);
        }

        /// <summary>
        /// Shared by the host and the RPC. It ignores grabs on a dead doll and repeats for a player
        /// already held.
        /// </summary>
        private void ApplyGrab(int playerId)
        {
            if (this.isEnemyDead || this.deathHandled || this.grab == null)
            {
                return;
            }
            PlayerControllerB player = PlayerById(playerId);
            if (player == null || ReferenceEquals(this.grab.Held, player))
            {
                return;
            }
            this.grab.Attach(player);
            if (this.sound != null)
            {
                this.sound.PlayGrab();
            }
        }

        [ClientRpc]
        public void ReleasePlayerClientRpc(int playerId, Vector3 force, int damage)
        {
            this.ApplyRelease(playerId, force, damage);
        }

        private void ApplyRelease(int playerId, Vector3 force, int damage)
        {
            // The release is ignored unless this exact player is currently held, which makes a
            // repeated release harmless.
            if (this.grab == null || this.grab.Held == null
                || (int)this.grab.Held.playerClientId != playerId)
            {
                return;
            }
            PlayerControllerB player = this.grab.Detach();
            // Every peer detaches the player, but only that player's own client takes damage and
            // force.
            if (GameNetworkManager.Instance == null
                || !ReferenceEquals(player, GameNetworkManager.Instance.localPlayerController))
            {
                return;
            }
            if (!player.isPlayerDead && player.isPlayerControlled)
            {
                if (damage > 0)
                {
                    player.DamagePlayer(damage, causeOfDeath: CauseOfDeath.Bludgeoning, force: force);
                }
                // Force is added only if the player is still alive after the damage and it has a
                // magnitude over 0.1.
                if (!player.isPlayerDead && force.sqrMagnitude > 0.01f)
                {
                    player.externalForceAutoFade += force;
                }
            }
        }

        // Sound only: nothing the server gates on rides along.
        [ClientRpc]
        public void PlayWalkingSoundClientRpc()
        {
            if (this.sound != null && !this.isEnemyDead && !this.deathHandled)
            {
                this.sound.PlayWalking();
            }
        }

        // Cleanup ------------------------------------------------------------

        // The grabbed player has to come back first.
        public override void CancelSpecialAnimationWithPlayer()
        {
            if (this.grab != null)
            {
                // Detach runs before the base cancel, so the held player is freed first.
                this.grab.Detach();
            }
            base.CancelSpecialAnimationWithPlayer();
        }

        private static PlayerControllerB PlayerById(int id)
        {
            if (StartOfRound.Instance == null)
            {
                return null;
            }
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            // Indices of -1 or beyond the player array give null.
            return id >= 0 && id < players.Length ? players[id] : null;
        }

        // Deaths ------------------------------------------------------------

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            if (this.isEnemyDead || this.deathHandled)
            {
                return;
            }

            // The hurt noise, played on the hit.
            if (this.sound != null)
            {
                this.sound.PlayHit();
            }

            this.enemyHP -= force;
            if (!this.IsOwner)
            {
                return;
            }
            // Only the owner kills. A surviving hit turns a wandering, searching or staring doll
            // on the hitter, and only where movement exists, on the host.
            if (this.enemyHP <= 0)
            {
                this.KillEnemyOnOwnerClient(false);
            }
            else if (this.movement != null && DollMovement.IsAlive(playerWhoHit)
                && (this.State == DollState.Wandering || this.State == DollState.Searching
                    || this.State == DollState.Staring || this.State == DollState.Pointing))
            {
                this.NoteSeen(playerWhoHit);
                this.BeginChase();
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            // Despawn skips the death sequence and the deathHandled flag entirely.
            if (destroy)
            {
                // Despawn, not a death.
                base.KillEnemy(true);
                return;
            }
            // deathHandled makes the death run once, even if KillEnemy is reached again.
            if (this.deathHandled)
            {
                return;
            }
            this.deathHandled = true;

            if (this.IsServer && this.movement != null)
            {
                this.movement.Halt();
            }
            // A grabbed player must not be left with the creature gone.
            if (this.grab != null)
            {
                // Detached before base.KillEnemy, so the player is freed even if the base kill
                // ends the doll's updates.
                this.grab.Detach();
            }

            base.KillEnemy(false);

            if (this.death != null)
            {
                // The head pivot transform is passed to the death sequence.
                Transform headPivot = this.bones != null ? this.bones[this.headBone] : null;
                // The death sequence gets the animator, sound and head bone. On a failed rig,
                // headPivot is null and the animator is null too.
                this.death.Begin(this.animator, this.sound, this.headBone, headPivot);
            }
        }
    }
}
