/*
 * Runs a per-tick behaviour state machine for a desktop pet, tracking its position, its animation
 * state and the monitor work area it stands in. The host sets Width, Height, Scale, Activity and
 * the feature flags, passes work areas to SetMonitors, then calls Update each frame with elapsed
 * seconds and the cursor position and reads X, Y, State, StateTime and the Is* flags to draw.
 * Dragging runs through BeginDrag, StartDragAnimation and EndDrag, and Trigger forces a named
 * action. Update checks its branches in a fixed order: drag, fall, paused landing, eating, the
 * Paused stop, then transit, edge hiding, hammer effects, local jump, chase, hop, walk, timed
 * states and finally idle choice.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PowerDesktop
{
    /// <summary>
    /// Activity sets the ranges for idle waits and cooldowns; Quiet also blocks spontaneous chases
    /// and hammer effects.
    /// </summary>
    public enum ActivityLevel { Quiet, Balanced, Lively }
    /// <summary>
    /// Random picks struggle or calm on each drag with equal odds.
    /// </summary>
    public enum DragReaction { Random, Struggle, Calm }

    public sealed class PetBrain
    {
        /// <summary>
        /// Durations in seconds for the crouch before a jump, the landing pose, and the two hammer
        /// effects.
        /// </summary>
        const double JumpReadyDuration = 0.16;
        const double JumpLandingDuration = 0.34;
        const double BloodHammerDuration = 8.4;
        const double HammerSpinDuration = 10.8;
        /// <summary>
        /// Two generators are used so that hammer rolls draw from their own sequence and do not
        /// shift the other random choices made from the same seed.
        /// </summary>
        readonly Random random;
        readonly Random hammerRandom;
        /// <summary>
        /// State names are compared as string literals throughout, so a renamed state must be
        /// changed at every comparison.
        /// </summary>
        string state = "idle";
        /// <summary>
        /// Seconds since the last SetState; stateDuration is only checked for generic timed states,
        /// while moves and effects use their own timers.
        /// </summary>
        double stateTime;
        double stateDuration;
        /// <summary>
        /// Seconds left in idle before ChooseAction runs; it is refilled by EnterIdle.
        /// </summary>
        double idleRemaining;
        double walkTarget;
        double walkSpeed;
        /// <summary>
        /// Set to "perch" or "hide" to run a follow-up once a walk arrives; null means go idle.
        /// </summary>
        string afterWalk;
        bool dragging;
        bool dragAnimationStarted;
        bool falling;
        bool chasing;
        bool localJump;
        /// <summary>
        /// Set only for landings that follow a fall, so those finish even while Paused, because
        /// that branch in Update runs before the Paused check.
        /// </summary>
        bool finishLandingWhilePaused;
        double jumpStartX;
        double jumpEndX;
        double jumpAirDuration;
        bool hopping;
        bool chaseHopping;
        double hopStartX;
        double hopEndX;
        /// <summary>
        /// Number of one-second hop cycles, which is also stored as the hop state's duration.
        /// </summary>
        int hopCycles;
        /// <summary>
        /// Work area captured when the hop starts; if Bounds changes, Update cancels the hop.
        /// </summary>
        Rectangle hopBounds;
        double fallVelocity;
        double chaseRemaining;
        /// <summary>
        /// A chase cannot start until this countdown reaches zero, and most resets set it back to
        /// 20 seconds.
        /// </summary>
        double chaseCooldown = 20;
        Point lastCursor;
        bool cursorInitialized;
        double cursorStillTime;
        /// <summary>
        /// Index 0 to 15 of the direction from the pet to the cursor, as computed in UpdateLook.
        /// </summary>
        int lookDirection;
        Rectangle[] monitors;
        bool monitorsConfigured;
        double roamCooldown;
        bool roamingEnabled = true;
        bool hidingEnabled = true;
        double hideCooldown;
        /// <summary>
        /// 0 means not travelling, 1 walking to the source edge, 3 crouching before a cross jump, 2
        /// moving to the destination.
        /// </summary>
        int travelPhase;
        bool travelJump;
        Rectangle travelSource;
        Rectangle travelDestination;
        double travelStartX;
        double travelStartY;
        double travelEndX;
        double travelEndY;
        double travelTime;
        double travelDuration;
        int targetMonitor = -1;
        /// <summary>
        /// Size and scale captured when a motion starts; a mismatch in a later Update cancels that
        /// motion.
        /// </summary>
        int motionWidth;
        int motionHeight;
        double motionScale;
        /// <summary>
        /// Hide phases 1 to 6 are stepped by UpdateHide; 0 means not hidden.
        /// </summary>
        int hidePhase;
        /// <summary>
        /// -1 hides past the left edge; any value 0 or above uses the right edge.
        /// </summary>
        int hideSide;
        /// <summary>
        /// True while walking toward the edge before hide phase 1 begins.
        /// </summary>
        bool hidePending;
        double hideTime;
        double hideDuration;
        double hideFromX;
        double hideToX;
        double bloodHammerCooldown;
        /// <summary>
        /// Work area captured when a hammer effect starts, compared against Bounds on each Update.
        /// </summary>
        Rectangle bloodHammerBounds;

        public DragReaction DragMode;
        public bool Paused;
        bool pendingEating;
        public int Width = 192;
        public int Height = 208;
        /// <summary>
        /// Scale is read through SafeScale everywhere, so out-of-range values are clamped rather
        /// than rejected.
        /// </summary>
        public double Scale = 1.0;
        public ActivityLevel Activity = ActivityLevel.Balanced;
        public bool ChaseEnabled = true;
        public bool BloodHammerEnabled = true;
        public double X { get; set; }
        public double Y { get; set; }
        public Rectangle Bounds { get; set; }
        public string State { get { return state; } }
        public double StateTime { get { return stateTime; } }
        public int LookDirection { get { return lookDirection; } }
        public bool IsDragging { get { return dragging; } }
        public bool IsFalling { get { return falling; } }
        public bool IsChasing { get { return chasing; } }
        /// <summary>
        /// Each Is* property is derived from the private fields on every read, so none of them can
        /// fall out of step with the state.
        /// </summary>
        public bool IsInTransit { get { return travelPhase != 0; } }
        public bool IsEdgeHidden { get { return hidePhase != 0; } }
        public bool IsBloodHammer { get { return state == "blood-hammer" || IsBloodHammerV2; } }
        public bool IsBloodHammerV2 { get { return state == "blood-hammer-v2"; } }
        public bool IsHammerSpin { get { return state == "hammer-spin"; } }
        public bool IsLargeEffect { get { return IsBloodHammer || IsHammerSpin; } }
        public bool IsSleeping { get { return state == "sleep" || state == "sleep-prone"; } }
        public bool IsHopping { get { return hopping; } }
        /// <summary>
        /// Counts the crouch and landing poses as well as the air phase.
        /// </summary>
        bool IsJumping { get { return localJump || state == "jump" || state == "jump-ready" || state == "jump-land"; } }
        public int HideSide { get { return hideSide; } }
        public Rectangle ClipBounds { get { return Bounds; } }
        /// <summary>
        /// Returns -1 when Bounds is not in the monitor list, for example after Recenter with a
        /// rectangle that was never passed to SetMonitors.
        /// </summary>
        public int CurrentMonitorIndex { get { return FindBoundsIndex(Bounds); } }
        /// <summary>
        /// Fraction from 0 to 1 of a cross-monitor move in phase 2 or of a local jump's air phase;
        /// otherwise 0. The divisors are at least 0.2 seconds in phase 2 and 0.64 seconds in the
        /// air phase.
        /// </summary>
        public double MotionProgress
        {
            get
            {
                if (travelPhase == 2) return Clamp(travelTime / travelDuration, 0, 1);
                if (localJump && state == "jump") return Clamp(stateTime / jumpAirDuration, 0, 1);
                return 0;
            }
        }
        /// <summary>
        /// Turning roaming off mid-transit snaps the pet to the nearest monitor and idles it.
        /// </summary>
        public bool RoamingEnabled
        {
            get { return roamingEnabled; }
            set
            {
                roamingEnabled = value;
                if (!value && IsInTransit)
                {
                    CancelSpecial(true);
                    EnterIdle();
                }
            }
        }
        /// <summary>
        /// Turning hiding off while hidden or on the way to an edge brings the pet back into its
        /// area and idles it.
        /// </summary>
        public bool HidingEnabled
        {
            get { return hidingEnabled; }
            set
            {
                hidingEnabled = value;
                if (!value && (IsEdgeHidden || hidePending))
                {
                    CancelSpecial(true);
                    EnterIdle();
                }
            }
        }

        /// <summary>
        /// Non-finite scale becomes 1, and anything else is held within 0.25 to 4; for example,
        /// Scale 6 acts as 4.
        /// </summary>
        double SafeScale { get { return Finite(Scale) ? Clamp(Scale, 0.25, 4.0) : 1.0; } }
        double Left { get { return Bounds.Left; } }
        double Right { get { return RightFor(Bounds); } }
        double Top { get { return Bounds.Top; } }
        double Floor { get { return FloorFor(Bounds); } }

        /// <summary>
        /// Largest X at which the pet still fits, never less than area.Left even when the area is
        /// narrower than the pet; for example, Left 0, width 1920 and pet width 192 give 1728.
        /// </summary>
        double RightFor(Rectangle area)
        { return Math.Max(area.Left, area.Left + Math.Max(0, area.Width) - Math.Max(1, Width)); }
        /// <summary>
        /// Y at which the pet's bottom meets the area's bottom, never above area.Top; for example,
        /// height 1080 and pet height 208 give 872.
        /// </summary>
        double FloorFor(Rectangle area)
        { return Math.Max(area.Top, area.Top + Math.Max(0, area.Height) - Math.Max(1, Height)); }

        /// <summary>
        /// Starts on a 1920x1080 area until SetMonitors is called; the first hammer becomes
        /// possible after 180 to 300 seconds.
        /// </summary>
        public PetBrain(int seed)
        {
            random = new Random(seed);
            hammerRandom = new Random(seed ^ 0x42B109AD);
            bloodHammerCooldown = 180 + (hammerRandom.NextDouble() * 120);
            Bounds = new Rectangle(0, 0, 1920, 1080);
            monitors = new Rectangle[] { Bounds };
            Recenter(Bounds);
            ResetRoamCooldown();
            ResetHideCooldown();
        }

        /// <summary>
        /// Drops empty and repeated areas while keeping their order, then moves the pet to the area
        /// nearest its centre. Ongoing travel, hiding, jumps and hops are cleared, and if any
        /// special motion was running the pet is put on the floor and idled.
        /// </summary>
        public void SetMonitors(Rectangle[] workAreas)
        {
            var valid = new System.Collections.Generic.List<Rectangle>();
            if (workAreas != null)
                foreach (Rectangle area in workAreas)
                    if (area.Width > 0 && area.Height > 0 && !valid.Contains(area))
                        valid.Add(area);
            // With no usable area, the current Bounds, or a default rectangle, becomes the only
            // monitor.
            if (valid.Count == 0) valid.Add(Bounds.Width > 0 && Bounds.Height > 0 ? Bounds : new Rectangle(0, 0, 1920, 1080));
            // The comparison goes by position, so the same rectangles in a new order count as a
            // change.
            bool same = monitorsConfigured && monitors.Length == valid.Count;
            if (same)
                for (int i = 0; i < monitors.Length; i++)
                    if (monitors[i] != valid[i]) { same = false; break; }
            if (same) return;
            // Read before the fields below are cleared, because clearing them makes these checks
            // false.
            bool preserveGround = IsInTransit || IsEdgeHidden || hidePending || IsLargeEffect || IsJumping || IsHopping;
            monitors = valid.ToArray();
            monitorsConfigured = true;
            // Uses the pet's centre, with a width and height of at least 1.
            int index = NearestMonitor(X + Math.Max(1, Width) * 0.5, Y + Math.Max(1, Height) * 0.5);
            travelPhase = 0; hidePhase = 0; localJump = false; finishLandingWhilePaused = false; hopping = false; hidePending = false;
            afterWalk = null; Bounds = monitors[index]; ClampPlain();
            if (preserveGround)
            {
                falling = false; fallVelocity = 0; Y = Floor; EnterIdle();
            }
            ResetRoamCooldown(); ResetHideCooldown();
        }
        /// <summary>
        /// Cancels any special motion, clamps the pet into Bounds and, when a motion was cut short,
        /// grounds it in idle; Update also calls this when size or scale changes mid-motion.
        /// </summary>
        public void ClampToBounds()
        {
            bool preserveGround = IsInTransit || IsEdgeHidden || hidePending || IsLargeEffect || IsJumping || IsHopping;
            CancelSpecial(true);
            ClampPlain();
            if (preserveGround)
            {
                falling = false; fallVelocity = 0; Y = Floor; EnterIdle();
            }
        }
        /// <summary>
        /// Clamps X, Y and walkTarget into Bounds without touching the state; a non-finite X goes
        /// to Left and a non-finite Y goes to the floor.
        /// </summary>
        void ClampPlain()
        {
            X = Finite(X) ? Clamp(X, Left, Right) : Left;
            Y = Finite(Y) ? Clamp(Y, Top, Floor) : Floor;
            walkTarget = Clamp(Finite(walkTarget) ? walkTarget : X, Left, Right);
        }

        /// <summary>
        /// Puts the pet at the horizontal middle of the given area on its floor and clears all
        /// motion; the monitor list is replaced only if SetMonitors has never run.
        /// </summary>
        public void Recenter(Rectangle bounds)
        {
            travelPhase = 0; hidePhase = 0; localJump = false; finishLandingWhilePaused = false; hopping = false; hidePending = false;
            Bounds = bounds;
            if (!monitorsConfigured) monitors = new Rectangle[] { bounds };
            X = Left + (Right - Left) * 0.5;
            Y = Floor;
            dragging = dragAnimationStarted = falling = chasing = false;
            fallVelocity = 0;
            chaseCooldown = 20;
            EnterIdle();
        }

        /// <summary>
        /// Holds the pet in idle with the drag flag set; StateTime stays frozen until
        /// StartDragAnimation. Repeated calls do nothing while a drag is active.
        /// </summary>
        public void BeginDrag()
        {
            if (dragging) return;
            CancelSpecial(true);
            ClampPlain();
            dragging = true;
            dragAnimationStarted = false;
            falling = chasing = false;
            fallVelocity = 0;
            afterWalk = null;
            SetState("idle", 0);
            chaseCooldown = 20;
        }

        /// <summary>
        /// Only the first call per drag chooses the animation.
        /// </summary>
        public void StartDragAnimation()
        {
            if (!dragging || dragAnimationStarted) return;
            dragAnimationStarted = true;
            bool struggle = DragMode == DragReaction.Struggle || (DragMode != DragReaction.Calm && random.Next(2) == 0);
            SetState(struggle ? "drag-struggle" : "drag-calm", 0);
        }

        /// <summary>
        /// After clamping, a pet more than half a pixel above the floor falls from rest in the
        /// "jump" state; otherwise it idles.
        /// </summary>
        public void EndDrag()
        {
            if (!dragging) return;
            dragging = false;
            dragAnimationStarted = false;
            ClampToBounds();
            fallVelocity = 0;
            falling = Y < Floor - 0.5;
            if (falling)
            {
                SetState("jump", 0);
                return;
            }
            EnterIdle();
        }

        /// <summary>
        /// Action names are case-insensitive. "eat" during a drag or fall is deferred, and other
        /// actions are ignored while dragging. Every other action first cancels special motion,
        /// chase and fall and puts the pet on its floor; unknown names go idle.
        /// </summary>
        public void Trigger(string action)
        {
            if (string.IsNullOrEmpty(action)) return;
            action = action.ToLowerInvariant();
            if (action == "eat" && (dragging || falling))
            {
                pendingEating = true;
                return;
            }
            if (dragging) return;
            // Comes out of an edge hide instead of snapping back into the area.
            if (action == "emerge" && IsEdgeHidden) { StartEmergence(); return; }
            CancelSpecial(true);
            chasing = falling = false;
            fallVelocity = 0;
            afterWalk = null;
            chaseCooldown = 20;
            ClampPlain();
            Y = Floor;
            switch (action)
            {
                case "idle": EnterIdle(); break;
                case "emerge": EnterIdle(); break;
                // Walk, hop and jump offsets are in scaled pixels, clamped later to the area.
                case "walk-right": StartWalk(X + 190 * SafeScale, null); break;
                case "walk-left": StartWalk(X - 190 * SafeScale, null); break;
                case "hop-right": StartHop(X + 190 * SafeScale); break;
                case "hop-left": StartHop(X - 190 * SafeScale); break;
                // Hops 190 scaled pixels in a random direction.
                case "hop": StartHop(X + (random.Next(2) == 0 ? -190 : 190) * SafeScale); break;
                case "wave": SetState("wave", 1.18); break;
                case "eat": SetState("eat", 3.2); break;
                case "jump": StartJump(X); break;
                case "jump-left": StartJump(X - 140 * SafeScale); break;
                case "jump-right": StartJump(X + 140 * SafeScale); break;
                case "angry": SetState("angry", 2.76); break;
                case "waiting": SetState("waiting", 3.52); break;
                case "think": SetState("think", 2.15); break;
                case "review": SetState("review", 2.5); break;
                case "look": SetState("look", 3); break;
                // Picks one of the two sleep poses at random.
                case "sleep": StartSleep(45); break;
                case "sleep-normal": SetState("sleep", 45); break;
                case "sleep-prone": SetState("sleep-prone", 45); break;
                case "stretch": SetState("stretch", 2.5); break;
                case "perch": StartPerch(); break;
                // These starters can refuse, for example when there is no room or no neighbour
                // monitor, so the pet falls back to idle.
                case "hide": if (!StartHide()) EnterIdle(); break;
                case "cross-walk": if (!StartCross(false)) EnterIdle(); break;
                case "cross-jump": if (!StartCross(true)) EnterIdle(); break;
                case "blood-hammer": if (!StartBloodHammer()) EnterIdle(); break;
                case "blood-hammer-v2": if (!StartBloodHammer("blood-hammer-v2")) EnterIdle(); break;
                case "hammer-spin": if (!StartBloodHammer("hammer-spin")) EnterIdle(); break;
                case "chase": StartChase(12); break;
                default: EnterIdle(); break;
            }
        }

        /// <summary>
        /// Advances the pet by dt seconds; a non-finite or non-positive dt is ignored.
        /// </summary>
        public void Update(double dt, Point cursor)
        {
            if (!Finite(dt) || dt <= 0) return;
            // Caps a frame at a quarter second so a stalled frame cannot jump the pet far.
            dt = Math.Min(0.25, dt);
            // A size, scale or area change during a hammer effect or hop ends it, because its room
            // check or step lengths no longer hold.
            if (IsLargeEffect && (motionWidth != Width || motionHeight != Height || motionScale != SafeScale || bloodHammerBounds != Bounds))
                ClampToBounds();
            if (IsHopping && (motionWidth != Width || motionHeight != Height || motionScale != SafeScale || hopBounds != Bounds))
                ClampToBounds();
            // While dragging, the host positions the pet, so only the animation clock advances.
            if (dragging)
            {
                if (dragAnimationStarted) stateTime += dt;
                return;
            }
            // Gravity is 1500 scaled pixels per second squared; for example, at scale 1 with dt
            // 0.016 from rest the velocity becomes 24 and Y moves 0.384 pixels.
            if (falling)
            {
                stateTime += dt;
                ClampPlain();
                fallVelocity += 1500 * SafeScale * dt;
                Y = Math.Min(Floor, Y + fallVelocity * dt);
                if (Y >= Floor - 0.01)
                {
                    Y = Floor;
                    falling = false;
                    fallVelocity = 0;
                    StartLanding(true);
                }
                return;
            }
            // A landing after a fall completes here, even while Paused.
            if (state == "jump-land" && finishLandingWhilePaused)
            {
                stateTime += dt;
                Y = Floor;
                if (stateTime + 0.000000001 >= JumpLandingDuration)
                {
                    finishLandingWhilePaused = false;
                    EnterIdle();
                }
                return;
            }
            // The deferred eat runs once the landing is done; by then dragging and falling are
            // false, so Trigger does not defer it again.
            if (pendingEating && state != "jump-land")
            {
                pendingEating = false; Trigger("eat");
            }
            // Eating also runs while Paused and always ends after 3.2 seconds.
            if (state == "eat")
            {
                stateTime += dt;
                Y = Floor;
                if (stateTime + 0.000000001 >= 3.2) EnterIdle();
                return;
            }
            // Pausing stops everything below, including cursor tracking and the cooldowns.
            if (Paused) return;
            // The cursor counts as moved when it shifts 3 pixels or more (squared distance 9).
            bool cursorMoved = !cursorInitialized || DistanceSquared(cursor, lastCursor) >= 9;
            if (cursorMoved) cursorStillTime = 0; else cursorStillTime += dt;
            lastCursor = cursor;
            cursorInitialized = true;
            UpdateLook(cursor);
            // A size or scale change during transit, hiding or a local jump cancels that motion.
            if ((IsInTransit || IsEdgeHidden || localJump) && (motionWidth != Width || motionHeight != Height || motionScale != SafeScale))
                ClampToBounds();
            stateTime += dt;
            chaseCooldown = Math.Max(0, chaseCooldown - dt);
            roamCooldown = Math.Max(0, roamCooldown - dt);
            hideCooldown = Math.Max(0, hideCooldown - dt);
            bloodHammerCooldown = Math.Max(0, bloodHammerCooldown - dt);
            // Only one motion kind runs per tick, in this order of priority.
            if (IsInTransit) { UpdateTravel(dt); return; }
            if (IsEdgeHidden) { UpdateHide(dt); return; }
            if (IsLargeEffect)
            {
                // The small epsilon keeps floating-point sums of dt from missing the end by a
                // rounding error.
                if (stateTime + 0.000000001 >= (IsHammerSpin ? HammerSpinDuration : BloodHammerDuration))
                {
                    ClampPlain();
                    Y = Floor;
                    EnterIdle();
                }
                return;
            }
            if (localJump)
            {
                UpdateJump();
                return;
            }
            // Chasing outranks hop, walk and timed states; a hop started by the chase is played
            // out before the chase steers again.
            if (chasing)
            {
                chaseRemaining -= dt;
                if (IsHopping)
                {
                    UpdateHop();
                    if (IsHopping) return;
                }
                ClampPlain();
                // The chase ends when its time runs out or the cursor has been still for 3
                // seconds, and then waits 28 to 53 seconds.
                if (chaseRemaining <= 0 || cursorStillTime >= 3)
                {
                    chasing = false;
                    chaseCooldown = 28 + (random.NextDouble() * 25);
                    EnterIdle();
                    return;
                }
                Y = Floor;
                // Target X puts the pet's centre under the cursor, limited to the area.
                double target = Clamp(cursor.X - Width * 0.5, Left, Right);
                double delta = target - X;
                // Within 22 scaled pixels the pet just looks; otherwise it hops at most 52 scaled
                // pixels (one cycle) or walks at 82 scaled pixels per second.
                if (Math.Abs(delta) < 22 * SafeScale)
                {
                    if (state != "look") SetState("look", 0);
                }
                else
                {
                    if (chaseHopping) StartHop(X + Clamp(delta, -52 * SafeScale, 52 * SafeScale));
                    else
                    {
                        string dir = delta > 0 ? "walk-right" : "walk-left";
                        if (state != dir) SetState(dir, 0);
                        MoveToward(target, 82 * SafeScale * dt);
                    }
                }
                return;
            }
            if (IsHopping)
            {
                UpdateHop();
                return;
            }
            ClampPlain();
            // When a walk arrives, afterWalk decides between perch, hide or idle.
            if (state == "walk-right" || state == "walk-left")
            {
                Y = Floor;
                MoveToward(walkTarget, walkSpeed * dt);
                if (Math.Abs(walkTarget - X) <= 0.01)
                {
                    string next = afterWalk; afterWalk = null;
                    if (next == "perch") SetState("perch", 25d);
                    else if (next == "hide") BeginHideSequence();
                    else EnterIdle();
                }
                return;
            }
            Y = Floor;
            // Timed states such as wave or sleep end after their duration.
            if (state != "idle")
            {
                if (stateTime >= stateDuration) { Y = Floor; EnterIdle(); }
                return;
            }
            // A spontaneous chase needs idle for over 4 seconds, a cursor moving this frame within
            // 260 scaled pixels of the pet's centre and more than 55 scaled pixels off
            // horizontally, then passes a 25% roll on each such frame.
            if (ChaseEnabled && Activity != ActivityLevel.Quiet && cursorMoved && stateTime > 4 && chaseCooldown <= 0)
            {
                double dx = cursor.X - (X + Width * 0.5), dy = cursor.Y - (Y + Height * 0.5);
                double chaseRange = 260 * SafeScale;
                if (dx * dx + dy * dy < chaseRange * chaseRange && Math.Abs(dx) > 55 * SafeScale && random.NextDouble() < 0.25)
                {
                    StartChase(7); chaseCooldown = 35; return;
                }
            }
            idleRemaining -= dt;
            if (idleRemaining <= 0) ChooseAction();
        }

        /// <summary>
        /// Picks the next action in priority order: hammer effect, monitor crossing, edge hide,
        /// then a weighted roll over ordinary actions.
        /// </summary>
        void ChooseAction()
        {
            // When off cooldown, each choice has a 25% chance of a hammer effect, a third of them
            // spins; if there is no room the cooldown is reset so it is not retried at once.
            if (BloodHammerEnabled && Activity != ActivityLevel.Quiet && bloodHammerCooldown <= 0 &&
                hammerRandom.NextDouble() < 0.25)
            {
                if (StartBloodHammer(hammerRandom.Next(3) == 0 ? "hammer-spin" : "blood-hammer")) return;
                ResetBloodHammerCooldown();
            }
            // When roaming, 55% of crossings jump and the rest walk.
            if (RoamingEnabled && monitors.Length > 1 && roamCooldown <= 0 && StartCross(random.NextDouble() < 0.55)) return;
            if (HidingEnabled && hideCooldown <= 0)
            {
                // The hide cooldown resets before the attempt, so a failed hide is not retried on
                // every choice.
                ResetHideCooldown();
                if (StartHide()) return;
            }
            // Shares by roll: walk 16.5%, hop 16.5%, stretch 18%, look 13%, wave, think and review
            // 5% each, jump 4%, angry 2%, sleep 8%, perch 7%.
            double roll = random.NextDouble();
            if (roll < 0.33)
            {
                double distance = (120 + random.NextDouble() * 175) * SafeScale;
                int side = random.Next(2) == 0 ? -1 : 1;
                // Within 50 scaled pixels of an edge, the move always heads inward.
                if (X - Left < 50 * SafeScale) side = 1;
                else if (Right - X < 50 * SafeScale) side = -1;
                if (roll < 0.165) StartWalk(X + distance * side, null);
                else StartHop(X + distance * side);
            }
            else if (roll < 0.51) SetState("stretch", 2.5);
            else if (roll < 0.64) SetState("look", 3 + random.NextDouble() * 3);
            else if (roll < 0.69) SetState("wave", 1.18);
            else if (roll < 0.74) SetState("think", 2.15);
            else if (roll < 0.79) SetState("review", 2.5);
            else if (roll < 0.83)
            {
                int side = random.Next(2) == 0 ? -1 : 1;
                if (X - Left < 60 * SafeScale) side = 1;
                else if (Right - X < 60 * SafeScale) side = -1;
                // Jumps 90 to 150 scaled pixels, heading inward when within 60 of an edge.
                StartJump(X + side * (90 + random.NextDouble() * 60) * SafeScale);
            }
            else if (roll < 0.85) SetState("angry", 2.76);
            else if (roll < 0.93) StartSleep(28 + random.NextDouble() * 28);
            else StartPerch();
        }

        void StartSleep(double duration)
        {
            SetState(random.Next(2) == 0 ? "sleep" : "sleep-prone", duration);
        }

        /// <summary>
        /// The state stays idle until Update's chase branch picks a pose; a coin flip fixes hop or
        /// walk style for the whole chase.
        /// </summary>
        void StartChase(double duration)
        {
            chasing = true;
            chaseRemaining = duration;
            cursorStillTime = 0;
            chaseHopping = random.NextDouble() < 0.5;
            SetState("idle", 0);
        }

        /// <summary>
        /// Splits the hop into one-second cycles of up to 52 scaled pixels each; for example, 190
        /// pixels at scale 1 gives ceil(3.65) = 4 cycles. A zero distance, as when already at the
        /// edge, goes idle.
        /// </summary>
        void StartHop(double target)
        {
            hopStartX = X;
            hopEndX = Clamp(target, Left, Right);
            double distance = Math.Abs(hopEndX - hopStartX);
            if (distance <= 0.000001) { EnterIdle(); return; }
            hopCycles = (int)Math.Ceiling(distance / (52 * SafeScale));
            hopping = true;
            hopBounds = Bounds;
            RememberMotionSize();
            Y = Floor;
            SetState(hopEndX > hopStartX ? "hop-right" : "hop-left", hopCycles);
        }

        /// <summary>
        /// Within each cycle, X moves only between 0.36 and 0.60 of the second and holds otherwise.
        /// For example, with 4 cycles from 0 to 190 at stateTime 1.48, the cycle is 1 and the lift
        /// is 0.5, so X = 190 * 1.5 / 4 = 71.25.
        /// </summary>
        void UpdateHop()
        {
            Y = Floor;
            if (stateTime + 0.000000001 >= hopCycles)
            {
                X = hopEndX;
                hopping = false;
                EnterIdle();
                return;
            }
            double cycle = Math.Floor(stateTime);
            double local = stateTime - cycle;
            double liftProgress = Clamp((local - 0.36) / 0.24, 0, 1);
            X = hopStartX + (hopEndX - hopStartX) * (cycle + liftProgress) / hopCycles;
        }

        /// <summary>
        /// A jump in place (under 0.5 pixels) stays in the air 0.64 seconds; any other jump takes
        /// 0.76.
        /// </summary>
        void StartJump(double target)
        {
            jumpStartX = X;
            jumpEndX = Clamp(target, Left, Right);
            jumpAirDuration = Math.Abs(jumpEndX - jumpStartX) < 0.5 ? 0.64 : 0.76;
            localJump = true;
            RememberMotionSize();
            Y = Floor;
            SetState("jump-ready", JumpReadyDuration);
        }

        /// <summary>
        /// Crouches for JumpReadyDuration, carrying any overshoot into the air phase, then follows
        /// a parabola whose peak height is reached at mid-flight, 38 or 58 scaled pixels for
        /// in-place or moving jumps, never rising above Top.
        /// </summary>
        void UpdateJump()
        {
            if (state == "jump-ready")
            {
                X = jumpStartX; Y = Floor;
                if (stateTime + 0.000000001 < JumpReadyDuration) return;
                double carried = Math.Max(0, stateTime - JumpReadyDuration);
                SetState("jump", jumpAirDuration);
                stateTime = carried;
            }
            double progress = Clamp(stateTime / jumpAirDuration, 0, 1);
            X = jumpStartX + (jumpEndX - jumpStartX) * progress;
            double height = (Math.Abs(jumpEndX - jumpStartX) < 0.5 ? 38 : 58) * SafeScale;
            Y = Math.Max(Top, Floor - 4 * height * progress * (1 - progress));
            if (progress + 0.000000001 >= 1)
            {
                X = jumpEndX; Y = Floor;
                localJump = false;
                StartLanding(false);
            }
        }

        /// <summary>
        /// A landing from a fall passes true so that it finishes even while Paused.
        /// </summary>
        void StartLanding(bool completeWhilePaused)
        {
            localJump = false;
            finishLandingWhilePaused = completeWhilePaused;
            Y = Floor;
            SetState("jump-land", JumpLandingDuration);
        }

        /// <summary>
        /// Succeeds only if the scaled effect area fits around the pet; at scale 1, X must lie
        /// between Left + 96 and Bounds.Right - 288 as well as within Right. If it does not fit it
        /// returns false and changes nothing; otherwise it moves the pet into range and starts the
        /// effect.
        /// </summary>
        bool StartBloodHammer(string action = "blood-hammer")
        {
            double spriteLeft = Math.Round(96 * SafeScale);
            double spriteBottom = Math.Round(112 * SafeScale);
            double spriteWidth = Math.Round(384 * SafeScale);
            double spriteHeight = Math.Round(320 * SafeScale);
            double minimumX = Left + spriteLeft;
            double maximumX = Math.Min(Right, Bounds.Right - (spriteWidth - spriteLeft));
            double floor = Floor;

            if (maximumX < minimumX || floor - spriteBottom < Top ||
                floor + spriteHeight - spriteBottom > Bounds.Bottom) return false;
            X = Clamp(Finite(X) ? X : minimumX, minimumX, maximumX);
            Y = floor;
            chasing = falling = false;
            fallVelocity = 0;
            afterWalk = null;
            RememberMotionSize();
            bloodHammerBounds = Bounds;
            ResetBloodHammerCooldown();
            SetState(action,
                     action == "hammer-spin" ? HammerSpinDuration : BloodHammerDuration);
            return true;
        }

        /// <summary>
        /// Lively waits 300 to 540 seconds between hammer effects; the other levels wait 480 to
        /// 780.
        /// </summary>
        void ResetBloodHammerCooldown()
        {
            double minimum = Activity == ActivityLevel.Lively ? 300 : 480;
            double maximum = Activity == ActivityLevel.Lively ? 540 : 780;
            bloodHammerCooldown = minimum + hammerRandom.NextDouble() * (maximum - minimum);
        }

        /// <summary>
        /// Walks to the nearer edge, or to the right edge on a tie, then perches for 25 seconds.
        /// </summary>
        void StartPerch()
        {
            StartWalk(X - Left < Right - X ? Left : Right, "perch");
        }

        /// <summary>
        /// Speeds in scaled pixels per second: 90 toward a hide, 72 toward a perch, 52 otherwise. A
        /// target within 0.5 pixels skips the walk and runs the follow-up at once.
        /// </summary>
        void StartWalk(double target, string next)
        {
            walkTarget = Clamp(target, Left, Right);
            afterWalk = next;
            walkSpeed = next == "hide" ? 90 * SafeScale : next == "perch" ? 72 * SafeScale : 52 * SafeScale;
            if (Math.Abs(walkTarget - X) < 0.5)
            {
                if (next == "perch") SetState("perch", 25);
                else if (next == "hide") BeginHideSequence();
                else EnterIdle();
            }
            else SetState(walkTarget > X ? "walk-right" : "walk-left", 0);
        }

        /// <summary>
        /// Needs an area at least 1.2 pet widths wide and one pet height tall, and an edge with no
        /// monitor beyond it; with two open edges the nearer one wins, the left one on a tie.
        /// </summary>
        bool StartHide()
        {
            if (!HidingEnabled || Bounds.Width < Width * 1.2 || Bounds.Height < Height) return false;
            bool canLeft = IsExposedEdge(-1), canRight = IsExposedEdge(1);
            if (!canLeft && !canRight) return false;
            hideSide = canLeft && canRight ? (X - Left <= Right - X ? -1 : 1) : (canLeft ? -1 : 1);
            hidePending = true;
            StartWalk(hideSide < 0 ? Left : Right, "hide");
            return true;
        }

        /// <summary>
        /// An edge is blocked when another monitor lies within 1 pixel of it and overlaps it
        /// vertically.
        /// </summary>
        bool IsExposedEdge(int side)
        {
            for (int i = 0; i < monitors.Length; i++)
            {
                Rectangle other = monitors[i];
                if (other == Bounds) continue;
                bool touches = Math.Min(Bounds.Bottom, other.Bottom) > Math.Max(Bounds.Top, other.Top);
                bool direct = side < 0 ? Math.Abs(other.Right - Bounds.Left) <= 1 : Math.Abs(other.Left - Bounds.Right) <= 1;
                if (touches && direct) return false;
            }
            return true;
        }

        /// <summary>
        /// HiddenOutsideX is fully past the edge, PeekX is half past it, and VisibleEdgeX is fully
        /// inside the area.
        /// </summary>
        double HiddenOutsideX { get { return hideSide >= 0 ? Bounds.Right : Left - Math.Max(1, Width); } }
        double PeekX { get { return hideSide >= 0 ? Bounds.Right - Math.Max(1, Width) * 0.5 : Left - Math.Max(1, Width) * 0.5; } }
        double VisibleEdgeX { get { return hideSide >= 0 ? Right : Left; } }
        string PeekState { get { return hideSide >= 0 ? "peek-right" : "peek-left"; } }

        void BeginHideSequence()
        {
            hidePending = false; RememberMotionSize();
            SetHidePhase(1, 0.8, HiddenOutsideX, hideSide < 0 ? "walk-left" : "walk-right");
        }

        void SetHidePhase(int phase, double duration, double target, string nextState)
        {
            hidePhase = phase; hideTime = 0; hideDuration = duration;
            hideFromX = X; hideToX = target; SetState(nextState, duration);
        }

        /// <summary>
        /// Phases: 1 walks out over 0.8 seconds, 2 waits 0.3 seconds out of view, 3 slides to the
        /// peek point over 0.5, 4 holds 8 to 18 seconds, 5 slides back out over 0.4, 6 walks in
        /// over 0.8. Phases 1 and 6 move linearly and the rest use smoothstep easing; leftover time
        /// is not carried over into the next phase.
        /// </summary>
        void UpdateHide(double dt)
        {
            hideTime += dt;
            double progress = Clamp(hideTime / hideDuration, 0, 1);
            double eased = hidePhase == 1 || hidePhase == 6 ? progress : progress * progress * (3 - 2 * progress);
            X = hideFromX + (hideToX - hideFromX) * eased;
            Y = Floor;
            if (progress < 1) return;
            switch (hidePhase)
            {
                case 1: SetHidePhase(2, 0.3, HiddenOutsideX, PeekState); break;
                case 2: SetHidePhase(3, 0.5, PeekX, PeekState); break;
                case 3: SetHidePhase(4, 8 + random.NextDouble() * 10, PeekX, PeekState); break;
                case 4: SetHidePhase(5, 0.4, HiddenOutsideX, PeekState); break;
                case 5: SetHidePhase(6, 0.8, VisibleEdgeX, hideSide < 0 ? "walk-right" : "walk-left"); break;
                case 6: hidePhase = 0; X = VisibleEdgeX; ResetHideCooldown(); EnterIdle(); break;
            }
        }

        /// <summary>
        /// From a peek the pet first slides back out, then walks in; earlier phases walk straight
        /// in from the current X.
        /// </summary>
        void StartEmergence()
        {
            if (hidePhase == 3 || hidePhase == 4 || hidePhase == 5)
                SetHidePhase(5, 0.4, HiddenOutsideX, PeekState);
            else SetHidePhase(6, 0.8, VisibleEdgeX, hideSide < 0 ? "walk-right" : "walk-left");
        }

        /// <summary>
        /// Picks a random neighbouring monitor and walks to the shared edge first. The crossing
        /// walks only when asked to and the destination touches the edge in the direction of travel
        /// with floors within 1 pixel; otherwise it jumps.
        /// </summary>
        bool StartCross(bool jump)
        {
            if (!RoamingEnabled || monitors.Length < 2 || Bounds.Width < Width || Bounds.Height < Height) return false;
            int source = FindBoundsIndex(Bounds);
            if (source < 0) return false;
            var candidates = Neighbors(source);
            if (candidates.Count == 0) return false;
            targetMonitor = candidates[random.Next(candidates.Count)];
            travelSource = Bounds;
            travelDestination = monitors[targetMonitor];
            double sourceCenter = Bounds.Left + Bounds.Width * 0.5, targetCenter = travelDestination.Left + travelDestination.Width * 0.5;
            double delta = targetCenter - sourceCenter;
            bool right = delta > 0.5, left = delta < -0.5;
            bool aligned = (right && Math.Abs(travelDestination.Left - Bounds.Right) <= 1) ||
                           (left && Math.Abs(travelDestination.Right - Bounds.Left) <= 1);
            bool floorMatches = Math.Abs(FloorFor(travelDestination) - Floor) <= 1;
            travelJump = jump || !aligned || !floorMatches;
            // Entry inset is the smaller of 140 scaled pixels and a quarter of the destination's
            // spare width; for example, width 1920 and pet width 192 give min(140, 432) = 140.
            double entryInset = Math.Min(140 * SafeScale, Math.Max(0, travelDestination.Width - Width) * 0.25);
            if (right) { walkTarget = Right; travelEndX = travelDestination.Left + entryInset; }
            else if (left) { walkTarget = Left; travelEndX = RightFor(travelDestination) - entryInset; }
            else { walkTarget = Clamp(X, Left, Right); travelEndX = Clamp(X, travelDestination.Left, RightFor(travelDestination)); }
            travelEndX = Clamp(travelEndX, travelDestination.Left, RightFor(travelDestination));
            travelEndY = FloorFor(travelDestination);
            travelPhase = 1; travelTime = 0; travelDuration = 1; walkSpeed = 90 * SafeScale;
            RememberMotionSize(); Y = Floor;
            SetState(walkTarget >= X ? "walk-right" : "walk-left", 0);
            // Already at the edge, the crossing begins at once.
            if (Math.Abs(walkTarget - X) < 0.5) BeginCrossing();
            return true;
        }

        /// <summary>
        /// A jump lasts distance / (500 scaled) seconds, held within 1.05 to 4; a walk lasts |dx| /
        /// (90 scaled), at least 0.2. For example, a 280-pixel walk at scale 1 takes about 3.11
        /// seconds.
        /// </summary>
        void BeginCrossing()
        {
            travelPhase = travelJump ? 3 : 2; travelTime = 0;
            travelStartX = X; travelStartY = Y;
            double dx = travelEndX - X, dy = travelEndY - Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            travelDuration = travelJump ? Clamp(distance / (500 * SafeScale), 1.05, 4) : Math.Max(0.2, Math.Abs(dx) / (90 * SafeScale));
            double carried = stateTime;
            SetState(travelJump ? "jump-ready" : (dx >= 0 ? "walk-right" : "walk-left"), travelJump ? JumpReadyDuration : travelDuration);
            // A walking crossing keeps stateTime so the walk animation does not restart at the
            // edge.
            if (!travelJump) stateTime = carried;
        }

        /// <summary>
        /// Time left over after reaching the edge or finishing the crouch flows into the next phase
        /// within the same tick.
        /// </summary>
        void UpdateTravel(double dt)
        {
            if (travelPhase == 1)
            {
                Y = Floor;
                double distance = Math.Abs(walkTarget - X);
                MoveToward(walkTarget, walkSpeed * dt);
                if (Math.Abs(walkTarget - X) > 0.01) return;
                dt = Math.Max(0, dt - distance / walkSpeed);
                BeginCrossing();
                if (dt <= 0.000000001) return;
            }
            if (travelPhase == 3)
            {
                travelTime += dt;
                X = travelStartX; Y = travelStartY;
                if (travelTime + 0.000000001 < JumpReadyDuration) return;
                dt = Math.Max(0, travelTime - JumpReadyDuration);
                travelPhase = 2; travelTime = 0;
                SetState("cross-jump", travelDuration);
                stateTime = dt;
                if (dt <= 0.000000001) return;
            }
            travelTime += dt;
            double progress = MotionProgress;
            X = travelStartX + (travelEndX - travelStartX) * progress;
            Y = travelStartY + (travelEndY - travelStartY) * progress;
            // Arc height is 115 scaled pixels plus 8% of the vertical drop, capped at 250 scaled;
            // for example, a 400-pixel drop gives 147.
            if (travelJump)
            {
                double height = Math.Min(250 * SafeScale, 115 * SafeScale + Math.Abs(travelEndY - travelStartY) * 0.08);
                Y -= 4 * height * progress * (1 - progress);
            }
            if (progress + 0.000000001 >= 1)
            {
                // On arrival the pet belongs to the destination area, and a jump ends with a
                // landing pose.
                Bounds = travelDestination; X = travelEndX; Y = travelEndY;
                travelPhase = 0; targetMonitor = -1;
                ClampPlain(); ResetRoamCooldown();
                if (travelJump) StartLanding(false); else EnterIdle();
            }
        }

        /// <summary>
        /// Keeps at most one monitor per direction (right, left, down, up) chosen by the dominant
        /// axis of the centre offset, with ties going horizontal. The squared gap is weighted 1000
        /// times, so touching monitors beat distant ones, and areas too small for the pet are
        /// skipped.
        /// </summary>
        System.Collections.Generic.List<int> Neighbors(int source)
        {
            int[] chosen = new int[] { -1, -1, -1, -1 };
            double[] scores = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MaxValue };
            Rectangle from = monitors[source];
            for (int i = 0; i < monitors.Length; i++)
            {
                if (i == source || monitors[i].Width < Width || monitors[i].Height < Height) continue;
                Rectangle to = monitors[i];
                double dx = to.Left + to.Width * 0.5 - (from.Left + from.Width * 0.5);
                double dy = to.Top + to.Height * 0.5 - (from.Top + from.Height * 0.5);
                int direction = Math.Abs(dx) >= Math.Abs(dy) ? (dx >= 0 ? 0 : 1) : (dy >= 0 ? 2 : 3);
                double horizontalGap = Math.Max(0, Math.Max(from.Left - to.Right, to.Left - from.Right));
                double verticalGap = Math.Max(0, Math.Max(from.Top - to.Bottom, to.Top - from.Bottom));
                double score = (horizontalGap * horizontalGap + verticalGap * verticalGap) * 1000 + dx * dx + dy * dy;
                if (score < scores[direction]) { scores[direction] = score; chosen[direction] = i; }
            }
            var result = new System.Collections.Generic.List<int>();
            foreach (int index in chosen)
                if (index >= 0 && !result.Contains(index)) result.Add(index);
            return result;
        }

        /// <summary>
        /// Leaves chase and drag flags alone. With recover, an interrupted crossing snaps to the
        /// monitor nearest the pet's centre and the pet is clamped; an interrupted hammer effect
        /// drops to the floor in idle.
        /// </summary>
        void CancelSpecial(bool recover)
        {
            bool wasTravelling = IsInTransit, wasLarge = IsLargeEffect;
            travelPhase = 0; hidePhase = 0; localJump = false; finishLandingWhilePaused = false; hopping = false; hidePending = false; afterWalk = null;
            if (recover && wasTravelling && monitors.Length > 0)
                Bounds = monitors[NearestMonitor(X + Width * 0.5, Y + Height * 0.5)];
            if (recover) ClampPlain();
            if (wasLarge) { Y = Floor; SetState("idle", 0); }
        }
        void RememberMotionSize() { motionWidth = Width; motionHeight = Height; motionScale = SafeScale; }
        /// <summary>
        /// Matches by exact rectangle equality.
        /// </summary>
        int FindBoundsIndex(Rectangle area)
        {
            for (int i = 0; i < monitors.Length; i++) if (monitors[i] == area) return i;
            return -1;
        }
        /// <summary>
        /// Distance is measured from the point to each rectangle, 0 when inside; the first area
        /// wins ties, and a non-finite point returns 0.
        /// </summary>
        int NearestMonitor(double x, double y)
        {
            if (!Finite(x) || !Finite(y)) return 0;
            int best = 0; double bestDistance = double.MaxValue;
            for (int i = 0; i < monitors.Length; i++)
            {
                Rectangle area = monitors[i];
                double dx = x - Clamp(x, area.Left, area.Right);
                double dy = y - Clamp(y, area.Top, area.Bottom);
                double distance = dx * dx + dy * dy;
                if (distance < bestDistance) { bestDistance = distance; best = i; }
            }
            return best;
        }
        void ResetRoamCooldown()
        {
            // Roam waits in seconds: Quiet 360 to 600, Balanced 150 to 270, Lively 70 to 140.
            double minimum = Activity == ActivityLevel.Quiet ? 360 : (Activity == ActivityLevel.Lively ? 70 : 150);
            double maximum = Activity == ActivityLevel.Quiet ? 600 : (Activity == ActivityLevel.Lively ? 140 : 270);
            roamCooldown = minimum + random.NextDouble() * (maximum - minimum);
        }
        void ResetHideCooldown()
        {
            // Hide waits in seconds: Quiet 480 to 720, Balanced 220 to 380, Lively 100 to 200.
            double minimum = Activity == ActivityLevel.Quiet ? 480 : (Activity == ActivityLevel.Lively ? 100 : 220);
            double maximum = Activity == ActivityLevel.Quiet ? 720 : (Activity == ActivityLevel.Lively ? 200 : 380);
            hideCooldown = minimum + random.NextDouble() * (maximum - minimum);
        }

        /// <summary>
        /// Never overshoots the target, and a negative step moves nothing.
        /// </summary>
        void MoveToward(double target, double step)
        {
            double delta = target - X;
            X += Math.Sign(delta) * Math.Min(Math.Abs(delta), Math.Max(0d, step));
            X = Clamp(X, Left, Right);
        }

        /// <summary>
        /// Idle lasts Quiet 38 to 85, Balanced 18 to 45, Lively 9 to 20 seconds; chasing is left as
        /// is, so a chase in progress resumes next tick.
        /// </summary>
        void EnterIdle()
        {
            hopping = false; SetState("idle", 0); afterWalk = null;
            double minimum = Activity == ActivityLevel.Quiet ? 38 : (Activity == ActivityLevel.Lively ? 9 : 18);
            double maximum = Activity == ActivityLevel.Quiet ? 85 : (Activity == ActivityLevel.Lively ? 20 : 45);
            idleRemaining = minimum + random.NextDouble() * (maximum - minimum);
        }
        void SetState(string next, double duration) { state = next; stateTime = 0; stateDuration = duration; }
        /// <summary>
        /// Angle runs clockwise from straight up, measured from a point 38% down the pet, rounded
        /// to 16 steps of 22.5 degrees: 0 up, 4 right, 8 down, 12 left. A cursor within 4 pixels
        /// keeps the previous direction.
        /// </summary>
        void UpdateLook(Point cursor)
        {
            double dx = cursor.X - (X + Width * 0.5), dy = cursor.Y - (Y + Height * 0.38);
            if (dx * dx + dy * dy < 16) return;
            double angle = Math.Atan2(dx, -dy); if (angle < 0) angle += Math.PI * 2;
            lookDirection = (int)Math.Floor(angle / (Math.PI / 8) + 0.5) % 16;
        }
        static double DistanceSquared(Point a, Point b) { double dx = a.X - b.X, dy = a.Y - b.Y; return dx * dx + dy * dy; }
        static bool Finite(double value) { return !(double.IsNaN(value) || double.IsInfinity(value)); }
        /// <summary>
        /// When low exceeds high the result is low.
        /// </summary>
        static double Clamp(double value, double low, double high) { return Math.Max(low, Math.Min(high, value)); }
    }
}
