/*
 * Pins a pirate crewman's body to a point on a ship deck and moves it between standing on its home
 * ship, standing on a boarded ship, leaping between the two, and being loose after release or
 * stranding. The client that owns the crewman makes the decisions, such as deck-walk goals,
 * boarding and return leaps, recovery and forced overboard death, and writes them into the
 * crewman's ZDO. Other clients read those keys in RefreshBoardingStateFromNetwork and replay the
 * same motion, timing leaps from the network clock so they line up. FixedUpdate refreshes state,
 * walks and pins, and LateUpdate pins again from the ship's current transform. While the crewman
 * is pinned, gravity is off and collisions with the home hull and any boarded or touched ship hull
 * are ignored. Static registries keyed by anchor, character, game object, synced animator and deck
 * let other code count or collect boarders, override walk animation speeds, add captain titles and
 * gather crew ZDOs near a point.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AtlasPirateShips
{
    /// <summary>
    /// Order 1200 makes Unity run this component's updates after those of components with lower
    /// order values, so the position pins it writes come after their movement in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1200)]
    internal sealed class PirateCrewAnchor : MonoBehaviour
    {
        /// <summary>
        /// Procedurally built audio clips shared by every anchor; created on first use by their
        /// getters and then reused.
        /// </summary>
        private static AudioClip _boardingTakeoffWhooshClip;

        private static AudioClip _boardingLandingThumpClip;

        /// <summary>
        /// Home ship controller. Null until TryResolveShip finds it, and set back to null by
        /// ReleaseFromShip and by ReleaseFromHomeShip for a boarder still on another deck.
        /// </summary>
        private PirateShipController _ship;
        private Character _character;
        private Rigidbody _body;
        private ZNetView _view;
        /// <summary>
        /// Deck slot requested from the home ship; clamped to zero or more wherever it is set.
        /// Captains use slot 0 instead, and the slot also ranks boarders that share a deck.
        /// </summary>
        private int _slotIndex;
        /// <summary>
        /// Encounter ship ID read from the ZDO or taken from the home ship. Zero means unknown; a
        /// positive value restricts TryResolveShip to that exact ship and stops the crewman from
        /// adopting that hull as a boarding target.
        /// </summary>
        private int _parentShipId;
        /// <summary>
        /// Crew generation paired with the ship ID; both must match for a crewman to count as part
        /// of a source ship's crew or boarding party.
        /// </summary>
        private int _crewGeneration;
        private bool _captain;
        private bool _meleeBoarder;
        /// <summary>
        /// Assigned station in the home ship's local frame, taken from the ship's deck slot or from
        /// the helm point given at promotion.
        /// </summary>
        private Vector3 _homeStation;
        /// <summary>
        /// Current pinned point in the home ship's local frame; it starts at the station, is
        /// stepped toward _homeWalkGoal each physics tick, and is converted to world space when
        /// pinning.
        /// </summary>
        private Vector3 _localStation;
        /// <summary>
        /// Set by ResolveStation; false means the station has not been fetched from the ship yet,
        /// so home walking skips and pinning resolves it first.
        /// </summary>
        private bool _stationResolved;
        /// <summary>
        /// Whether the rigidbody's original gravity flag has been saved; ConfigureStationPhysics
        /// saves it once and RestoreBody puts it back and clears this, so the pair can run any
        /// number of times.
        /// </summary>
        private bool _bodyStateCaptured;
        private bool _originalUseGravity;
        /// <summary>
        /// True while collisions between this crewman's colliders and its home hull's colliders are
        /// disabled; stops ConfigureStationPhysics from repeating the nested loop.
        /// </summary>
        private bool _ignoredOwnHullCollisions;
        /// <summary>
        /// Collider caches filled lazily; a null or empty array triggers a fresh search.
        /// _ownShipColliders is nulled when the home ship is dropped so a later ship gets its own
        /// list.
        /// </summary>
        private Collider[] _pirateColliders;
        private Collider[] _ownShipColliders;
        /// <summary>
        /// Next Time.time at which each periodic task may run; staggered per instance in Awake.
        /// </summary>
        private float _nextExternalCollisionPrune;
        private float _nextShipSearch;
        private float _nextTeamRefresh;
        private float _nextOwnershipCheck;
        private float _nextMovementIntentClear;
        /// <summary>
        /// Set by ReleaseFromShip or read from the ZDO; while true, FixedUpdate only restores the
        /// body and runs the overboard survival check.
        /// </summary>
        private bool _releasedFromShip;
        /// <summary>
        /// Boarded-deck state: whether a target deck is in use, the resolved Ship (null while still
        /// searching), and, in that ship's local frame, the pinned point and the point it walks
        /// toward. The same fields carry a return-home leap, where the target is the home hull.
        /// </summary>
        private bool _boardedTargetActive;
        private Ship _boardedTargetShip;
        private Vector3 _boardedLocalStation;
        private Vector3 _boardedWalkGoal;
        /// <summary>
        /// Goal on the home deck in local space; chosen by the owner in ChooseHomeDeckWalkGoal and
        /// copied from the ZDO on other clients.
        /// </summary>
        private Vector3 _homeWalkGoal;
        private bool _homeWalkGoalValid;
        /// <summary>
        /// Next time the owner may pick a new home-deck goal: 0.5 s apart while defending, 1 s
        /// otherwise.
        /// </summary>
        private float _nextHomeWalkDecision;
        /// <summary>
        /// Cached Ship component of the home controller, filled by GetHomeShipComponent.
        /// </summary>
        private Ship _homeShipComponent;

        /// <summary>
        /// Largest combat-target distance, in metres, at which non-captain crew on a hull above
        /// rank 1 move to the rail on the combat side.
        /// </summary>
        private const float HomeCombatRailRange = 45f;
        /// <summary>
        /// Home-deck walking speeds in metres per second: 2 while patrolling, 3 otherwise and for
        /// ranged defenders.
        /// </summary>
        private const float HomeWalkSpeed = 2f;
        private const float HomeCombatWalkSpeed = 3f;
        /// <summary>
        /// Minimum flat gap kept between a home-deck path point and another crewman's goal; also
        /// passed to the deck probe.
        /// </summary>
        private const float HomeWalkPersonalSpace = 0.8f;
        /// <summary>
        /// Flat distance under which a step toward another crewman on the same deck is refused.
        /// </summary>
        private const float MinPirateSeparation = 0.75f;

        /// <summary>
        /// Last walking velocity in the current deck's local frame, per second; GetDeckWalkSpeeds
        /// turns it into animation speeds and StopDeckWalk zeroes it.
        /// </summary>
        private Vector3 _deckWalkLocalVelocity;
        /// <summary>
        /// Next time the owner may pick a new boarded-deck goal.
        /// </summary>
        private float _nextDeckWalkDecision;
        /// <summary>
        /// True while the crewman is moving along a deck; mirrors membership in DeckWalkers.
        /// </summary>
        private bool _deckWalking;
        /// <summary>
        /// Walk hold last written to the ZDO by the owner, so it writes only on change;
        /// _remoteWalkHold is the value other clients read back.
        /// </summary>
        private bool _publishedWalkHold;
        private bool _remoteWalkHold;

        /// <summary>
        /// Boarded-deck walk tuning: ranged boarders walk at 2 m/s, stop 5 m short of the target
        /// and re-plan each second; melee boarders walk at 3.5 m/s, stop 1.35 m short and re-plan
        /// every 0.5 s.
        /// </summary>
        private const float DeckWalkSpeed = 2f;
        private const float DeckWalkStandoff = 1.7f;
        private const float DeckWalkMeleeSpeed = 3.5f;
        private const float DeckWalkMeleeStandoff = 1.35f;
        private const float DeckWalkMeleeDecisionInterval = 0.5f;
        private const float DeckWalkRangedStandoff = 5f;
        /// <summary>
        /// Surface span and step-up limits passed to TryProbeBoardedDeckPoint by every deck probe
        /// in this class.
        /// </summary>
        private const float DeckWalkMinimumSurfaceSpan = 0.3f;
        private const float DeckWalkMaxStepUp = 0.6f;
        private const float DeckWalkDecisionInterval = 1f;

        /// <summary>
        /// Synced animation component of the character, cached in Awake and used as the key in
        /// AnchorsByZAnim.
        /// </summary>
        private ZSyncAnimation _zanim;
        /// <summary>
        /// Leap state. The start tick and world start point go through the ZDO so all clients place
        /// the leap on the same timeline; the launch station is in the home ship's frame; the three
        /// flags let the jump trigger, takeoff effect and landing effect happen once per leap.
        /// </summary>
        private bool _boardingTransferActive;
        private long _boardingTransferStartTicks;
        private Vector3 _boardingTransferStartWorld;
        private Vector3 _boardingLaunchLocalStation;
        private bool _boardingTakeoffFxPlayed;
        private bool _boardingLandingFxPlayed;
        private bool _boardingJumpAnimationPlayed;

        /// <summary>
        /// Leap timeline: 0.32 s sliding to the launch point and a 0.14 s hold, then a 0.85 s arc,
        /// so a boarding transfer lasts 1.31 s; a return-home transfer skips the first 0.46 s.
        /// </summary>
        private const float BoardingTransferStagingMoveSeconds = 0.32f;
        private const float BoardingTransferStagingHoldSeconds = 0.14f;
        private const float BoardingTransferStagingDurationSeconds =
            BoardingTransferStagingMoveSeconds + BoardingTransferStagingHoldSeconds;
        private const float BoardingTransferLeapDurationSeconds = 0.85f;
        /// <summary>
        /// The arc's apex grows by 0.08 m per metre of horizontal distance from 1.35 m and is
        /// capped at 2.4 m.
        /// </summary>
        private const float BoardingTransferLeapMinArcHeight = 1.35f;
        private const float BoardingTransferLeapMaxArcHeight = 2.4f;

        /// <summary>
        /// Next time the owner-written boarding keys are re-read, and next time a missing boarded
        /// ship is searched for.
        /// </summary>
        private float _nextBoardingStateRefresh;
        private float _nextBoardingTargetSearch;
        /// <summary>
        /// Recovery stage kept in the ZDO: None while on a deck normally, Stranded when cut off
        /// from a boarded ship, ReturningHome during the leap back.
        /// </summary>
        private PirateRecoveryState _recoveryState;
        /// <summary>
        /// Next time a stranded crewman measures its distance to the home hull; the check runs
        /// every 0.25 s.
        /// </summary>
        private float _nextHomeRecoveryCheck;

        /// <summary>
        /// Hull-surface distances that allow the leap home: up to 6 m at the moment a boarded
        /// target is lost, up to 3.5 m once stranded. A crewman in water but not swimming dies
        /// after 1.25 s.
        /// </summary>
        private const float ImmediateHomeRecoveryHullGap = 6f;
        private const float SwimmingHomeRecoveryHullGap = 3.5f;
        private const float NonSwimmerWaterGraceSeconds = 1.25f;

        /// <summary>
        /// Set by ChooseHomeDeckWalkGoal while the crewman moves to meet a hostile on its home
        /// deck; it shortens the decision interval and changes walking speed.
        /// </summary>
        private bool _defendingDeck;

        /// <summary>
        /// The captain reacts only to hostiles within 4 m of the helm station and its defence goal
        /// is kept within 4 m of it; boarders stand 1.3 m apart in lanes and reserve that radius
        /// around their goals.
        /// </summary>
        private const float CaptainHelmDefenseRadius = 4f;
        private const float BoarderReservationRadius = 1.3f;

        /// <summary>
        /// Hull attack target handed in by SetHullAttackTarget and returned by GetHullAttackTarget
        /// until _hullAttackUntil passes.
        /// </summary>
        private StaticTarget _hullAttackTarget;

        /// <summary>
        /// Every external ship collider ignored against this crewman, for a fast membership test in
        /// collision callbacks; the list below groups the same colliders by ship so they can be
        /// restored per ship.
        /// </summary>
        private readonly HashSet<Collider> _ignoredExternalShipColliders =
            new HashSet<Collider>();

        private readonly List<IgnoredShipCollisionGroup> _ignoredExternalShips =
            new List<IgnoredShipCollisionGroup>();

        /// <summary>
        /// Faction last applied to the character; the team is configured again only when the ZDO
        /// value differs from it.
        /// </summary>
        private string _appliedPirateFaction = string.Empty;

        /// <summary>
        /// Prefab name and ZDO ID of the boarded ship, used to find it again when the Ship
        /// reference is missing. ZDOID.None makes the search match by prefab and distance instead.
        /// </summary>
        private string _boardedTargetPrefab = string.Empty;

        private ZDOID _boardedTargetZdoId = ZDOID.None;

        /// <summary>
        /// Time until which an idle wander stays in effect; -1 means none. A positive value that
        /// has expired sends the next decision back to the station.
        /// </summary>
        private float _homeIdleUntil = -1f;

        // Local fallback for the transfer start time when the network time is unavailable.
        private float _boardingTransferLocalStartTime = -1f;

        /// <summary>
        /// Time the boarded ship was first found missing; -1 while present. After 1.5 s the owner
        /// treats it as lost.
        /// </summary>
        private float _boardedTargetMissingSince = -1f;

        /// <summary>
        /// Time the crewman first left the 3.25 m zone around its home station; -1 while inside it.
        /// </summary>
        private float _homeDeckDepartureSince = -1f;

        /// <summary>
        /// Time a non-swimming crewman was first found in water; -1 otherwise.
        /// </summary>
        private float _nonSwimmerWaterSince = -1f;

        /// <summary>
        /// Cached strafe capability of the animator: -1 not checked yet, 0 no strafe walk, 1 strafe
        /// walk.
        /// </summary>
        private int _animatorStrafes = -1;

        /// <summary>
        /// Time after which the hull attack target is ignored; pushed 2.5 s ahead on each
        /// SetHullAttackTarget call with a target.
        /// </summary>
        private float _hullAttackUntil = -1f;

        /// <summary>
        /// All anchors enabled and not yet disabled or destroyed; the static queries below iterate
        /// it.
        /// </summary>
        private static readonly HashSet<PirateCrewAnchor> ActiveAnchors =
            new HashSet<PirateCrewAnchor>();

        /// <summary>
        /// Pirate characters and their game objects, registered in Awake and OnEnable and removed
        /// in UnregisterActivePirate; dead characters stay until then.
        /// </summary>
        private static readonly HashSet<Character> ActivePirateCharacters =
            new HashSet<Character>();
        private static readonly Dictionary<GameObject, Character> ActivePiratesByObject =
            new Dictionary<GameObject, Character>();

        /// <summary>
        /// Characters whose displayed name gets the captain prefix; kept in step by
        /// RegisterCaptainTitle.
        /// </summary>
        private static readonly HashSet<Character> CaptainCharacters = new HashSet<Character>();

        /// <summary>
        /// Titled names cached by base name so ApplyCaptainTitle does not build a new string on
        /// every call.
        /// </summary>
        private static readonly Dictionary<string, string> CaptainTitleCache =
            new Dictionary<string, string>();

        // Lateral offsets tried when the straight line to a deck goal is blocked.
        private static readonly float[] DeckWalkDetourOffsets = { 1.2f, -1.2f, 2.2f, -2.2f };

        // Crewmen currently walking along a deck; their animation speeds are overridden.
        private static readonly Dictionary<Character, PirateCrewAnchor> DeckWalkers =
            new Dictionary<Character, PirateCrewAnchor>();

        /// <summary>
        /// Reverse lookups for static hooks that receive only a Character or a ZSyncAnimation.
        /// </summary>
        private static readonly Dictionary<Character, PirateCrewAnchor> AnchorsByCharacter =
            new Dictionary<Character, PirateCrewAnchor>();

        private static readonly Dictionary<ZSyncAnimation, PirateCrewAnchor> AnchorsByZAnim =
            new Dictionary<ZSyncAnimation, PirateCrewAnchor>();

        /// <summary>
        /// Animator parameter hashes whose values OverrideSpeedParameter replaces while a crewman
        /// is pinned.
        /// </summary>
        private static readonly int ForwardSpeedHash =
            ZSyncAnimation.GetHash("forward_speed");

        private static readonly int SidewaySpeedHash =
            ZSyncAnimation.GetHash("sideway_speed");

        /// <summary>
        /// Game methods resolved by reflection once; if either is null the overboard survival check
        /// or the forced death does nothing.
        /// </summary>
        private static readonly MethodInfo CharacterIsSwimmingMethod =
            AccessTools.Method(typeof(Character), "IsSwimming", Type.EmptyTypes);

        private static readonly MethodInfo CharacterDamageMethod =
            AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });

        /// <summary>
        /// Crew grouped by the deck they stand on, rebuilt at most once per fixed time step by
        /// GetAnchorsOnDeck; lists are cleared and reused rather than reallocated.
        /// </summary>
        private static readonly Dictionary<Ship, List<PirateCrewAnchor>> AnchorsByDeck =
            new Dictionary<Ship, List<PirateCrewAnchor>>();

        /// <summary>
        /// Shared empty result for decks with no crew; callers only read it.
        /// </summary>
        private static readonly List<PirateCrewAnchor> NoAnchors =
            new List<PirateCrewAnchor>();

        /// <summary>
        /// Scratch list for removing dead deck keys without changing AnchorsByDeck during
        /// enumeration.
        /// </summary>
        private static readonly List<Ship> StaleDecks = new List<Ship>();

        /// <summary>
        /// Time.fixedTime of the last AnchorsByDeck rebuild; -1 forces a rebuild on first use.
        /// </summary>
        private static float _anchorsByDeckStamp = -1f;

        // Crewmen currently holding a hull attack target.
        private static readonly HashSet<PirateCrewAnchor> HullAttackers =
            new HashSet<PirateCrewAnchor>();

        /// <summary>
        /// Home ship controller, or null while orphaned or released.
        /// </summary>
        internal PirateShipController HomeShip
        {
            get { return _ship; }
        }

        /// <summary>
        /// Adds the ZDO of each active crewman whose flat distance to center is within the radius.
        /// Example: radiusSqr 10000 keeps crew within 100 m horizontally, whatever their height.
        /// </summary>
        internal static void AddKeepAliveCrew(List<ZDO> keep, Vector3 center, float radiusSqr)
        {
            foreach (PirateCrewAnchor anchor in ActiveAnchors) {
                if (anchor == null || anchor._view == null) {
                    continue;
                }

                // A crewman with a home ship is measured at its hull, so both load and unload together.
                Vector3 delta = (anchor._ship != null ? anchor._ship.transform.position : anchor.transform.position) - center;
                // Height is dropped so the test is a vertical cylinder rather than a sphere.
                delta.y = 0f;
                if (delta.sqrMagnitude > radiusSqr) {
                    continue;
                }

                // Crew without a ZDO are skipped rather than added as null.
                ZDO zdo = anchor._view.GetZDO();
                if (zdo != null) {
                    keep.Add(zdo);
                }
            }
        }

        /// <summary>
        /// Full 3D distance test against living crew; returns on the first match found.
        /// </summary>
        internal static bool AnyLivingPirateNear(Vector3 position, float radius)
        {
            float radiusSqr = radius * radius;
            foreach (PirateCrewAnchor anchor in ActiveAnchors) {
                if (anchor == null || anchor._character == null || anchor._character.IsDead()) {
                    continue;
                }

                if ((anchor.transform.position - position).sqrMagnitude <= radiusSqr) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True for a crewman standing on or leaping toward a boarded deck, excluding released crew
        /// and both recovery stages.
        /// </summary>
        internal bool IsActivelyBoarded
        {
            get {
                return _boardedTargetActive &&
                    !_releasedFromShip &&
                    _recoveryState == PirateRecoveryState.None;
            }
        }

        /// <summary>
        /// False for the return-home leap too, because ReturningHome fails IsActivelyBoarded.
        /// </summary>
        internal bool IsBoardingTransferInProgress
        {
            get { return IsActivelyBoarded && _boardingTransferActive; }
        }

        internal Ship BoardedTargetShip
        {
            get { return _boardedTargetShip; }
        }

        internal bool IsCaptain
        {
            get { return _captain; }
        }

        internal bool IsMeleeBoarder
        {
            get { return _meleeBoarder; }
        }

        /// <summary>
        /// True while the crewman is pinned to a deck or waiting for one: boarded (even with the
        /// ship not yet found) or with a home ship, and neither released nor recovering.
        /// </summary>
        internal bool IsDeckAnchored
        {
            get {
                return !_releasedFromShip &&
                    _recoveryState == PirateRecoveryState.None &&
                    (_boardedTargetActive || _ship != null);
            }
        }

        /// <summary>
        /// Encounter ship ID and generation this crewman was spawned for; they outlive the home
        /// ship reference.
        /// </summary>
        internal int SourceShipId
        {
            get { return _parentShipId; }
        }

        internal int SourceCrewGeneration
        {
            get { return _crewGeneration; }
        }

        /// <summary>
        /// Reports whether the crewman still counts as defending source: alive, not boarded,
        /// released or recovering, with source as its home ship, and within 3.25 m on the flat and
        /// 3.25 m vertically of its station. Leaving that zone starts a 0.75 s grace, so a brief
        /// step away still returns true. Any failed precondition also resets the grace timer.
        /// </summary>
        internal bool IsDefendingHomeShip(PirateShipController source)
        {
            if (source == null || _character == null || _character.IsDead() ||
                _releasedFromShip || _boardedTargetActive ||
                _recoveryState != PirateRecoveryState.None || _ship != source) {
                _homeDeckDepartureSince = -1f;
                return false;
            }

            // A station that cannot be resolved counts as defending, so a ship whose slots are not
            // ready keeps its defenders.
            if (!_stationResolved) {
                ResolveStation();
                if (!_stationResolved) {
                    _homeDeckDepartureSince = -1f;
                    return true;
                }
            }

            Vector3 homeWorldStation = source.transform.TransformPoint(_localStation);
            Vector3 bodyPosition = _body == null ? transform.position : _body.position;
            Vector3 offset = bodyPosition - homeWorldStation;
            // 10.5625 is 3.25 squared. Example: an offset of (2, 0.5, 2) gives 8 on the flat and
            // 0.5 vertically, so the crewman counts as near its station.
            bool nearStation =
                offset.x * offset.x + offset.z * offset.z <= 10.5625f &&
                Mathf.Abs(offset.y) <= 3.25f;
            if (nearStation) {
                _homeDeckDepartureSince = -1f;
                return true;
            }

            // The first frame outside the zone only records the time; later frames compare against
            // it.
            if (_homeDeckDepartureSince < 0f) {
                _homeDeckDepartureSince = Time.time;
                return true;
            }
            // The grace period is 0.75 s.
            return Time.time - _homeDeckDepartureSince < 0.75f;
        }

        /// <summary>
        /// Uses the character set rather than the anchors; a zero or negative radius or an empty
        /// set returns false at once.
        /// </summary>
        internal static bool HasActivePirateWithin(Vector3 position, float radius)
        {
            if (radius <= 0f || ActivePirateCharacters.Count == 0)
                return false;

            float radiusSqr = radius * radius;
            foreach (Character c in ActivePirateCharacters)
            {
                if (c == null || c.IsDead())
                    continue;
                if ((c.transform.position - position).sqrMagnitude <= radiusSqr)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Matches by reference first, then by the recorded ZDO ID, so a boarder whose Ship
        /// reference is still unresolved counts for the right hull. A crewman not actively boarded
        /// never matches.
        /// </summary>
        private bool MatchesBoardedTarget(Ship targetShip)
        {
            if (targetShip == null || !IsActivelyBoarded)
                return false;

            if (_boardedTargetShip == targetShip)
                return true;

            if (_boardedTargetZdoId == ZDOID.None)
                return false;

            ZDOID shipZdoId = GetShipZdoId(targetShip);
            return shipZdoId != ZDOID.None && shipZdoId == _boardedTargetZdoId;
        }

        /// <summary>
        /// A source matches as the current home ship or, when that reference is gone, by a positive
        /// ship ID and positive crew generation that both equal the stored ones.
        /// </summary>
        private bool MatchesBoardingSource(PirateShipController source)
        {
            if (source == null)
                return false;
            if (_ship == source)
                return true;

            int sourceId = source.GetEncounterShipId();
            int generation = source.GetCrewGeneration();
            return sourceId > 0 && generation > 0 &&
                _parentShipId == sourceId && _crewGeneration == generation;
        }

        /// <summary>
        /// Counts living crew matched to the target, including those still in their leap.
        /// </summary>
        internal static int CountActiveBoardersOnShip(Ship targetShip)
        {
            if (targetShip == null || ActiveAnchors.Count == 0)
                return 0;

            int count = 0;
            foreach (PirateCrewAnchor anchor in ActiveAnchors) {
                if (anchor == null || !anchor.MatchesBoardedTarget(targetShip))
                    continue;
                Character character = anchor._character;
                if (character != null && !character.IsDead())
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Unlike the count, this skips crew still mid-leap and characters already in result, so it
        /// yields only boarders standing on the deck.
        /// </summary>
        internal static void CollectActiveBoardersOnShip(Ship targetShip,
            List<Character> result)
        {
            if (targetShip == null || result == null || ActiveAnchors.Count == 0)
                return;

            foreach (PirateCrewAnchor anchor in ActiveAnchors) {
                if (anchor == null || !anchor.IsActivelyBoarded ||
                    anchor.IsBoardingTransferInProgress ||
                    !anchor.MatchesBoardedTarget(targetShip))
                    continue;
                Character character = anchor._character;
                if (character == null || character.IsDead() || result.Contains(character))
                    continue;
                result.Add(character);
            }
        }

        /// <summary>
        /// Sends each living boarder of the target that this client owns through
        /// HandleBoardedTargetLost, which leaps it home or strands it, and returns how many. Crew
        /// owned by other clients are left for their owner.
        /// </summary>
        internal static int ReleaseActiveBoardersFromTarget(Ship targetShip)
        {
            if (targetShip == null || ActiveAnchors.Count == 0)
                return 0;

            int count = 0;
            foreach (PirateCrewAnchor anchor in ActiveAnchors) {
                if (anchor == null || !anchor.MatchesBoardedTarget(targetShip))
                    continue;
                Character character = anchor._character;
                if (character == null || character.IsDead() || !anchor.IsCrewOwner())
                    continue;
                anchor.HandleBoardedTargetLost();
                count++;
            }
            return count;
        }

        /// <summary>
        /// Counts living active boarders launched from source, optionally only those on targetShip
        /// and skipping the crewman whose ZDO ID equals exclude. An exclude of ZDOID.None excludes
        /// nobody.
        /// </summary>
        internal static int CountActiveBoardersForSource(PirateShipController source,
            Ship targetShip, ZDOID exclude = default(ZDOID))
        {
            if (source == null || ActiveAnchors.Count == 0)
                return 0;

            int count = 0;
            foreach (PirateCrewAnchor anchor in ActiveAnchors) {
                if (anchor == null || !anchor.IsActivelyBoarded ||
                    !anchor.MatchesBoardingSource(source))
                {
                    continue;
                }

                Character character = anchor._character;
                if (character == null || character.IsDead())
                    continue;
                if (exclude != ZDOID.None && anchor.GetCrewZdoId() == exclude)
                    continue;
                if (targetShip != null && !anchor.MatchesBoardedTarget(targetShip))
                    continue;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Same count keyed by ship ID and generation instead of a controller; a non-positive ship
        /// ID returns 0.
        /// </summary>
        internal static int CountActiveBoardersForSourceIdentity(int sourceShipId,
            int crewGeneration, Ship targetShip, ZDOID exclude = default(ZDOID))
        {
            if (sourceShipId <= 0 || ActiveAnchors.Count == 0)
                return 0;

            int count = 0;
            foreach (PirateCrewAnchor anchor in ActiveAnchors) {
                if (anchor == null || !anchor.IsActivelyBoarded ||
                    anchor._parentShipId != sourceShipId ||
                    anchor._crewGeneration != crewGeneration)
                {
                    continue;
                }

                Character character = anchor._character;
                if (character == null || character.IsDead() ||
                    (exclude != ZDOID.None && anchor.GetCrewZdoId() == exclude) ||
                    (targetShip != null && !anchor.MatchesBoardedTarget(targetShip)))
                {
                    continue;
                }
                count++;
            }
            return count;
        }

        /// <summary>
        /// True when a living boarder on the target came from a ship other than source, as judged
        /// by MatchesBoardingSource; a null source makes any such boarder count as other.
        /// </summary>
        internal static bool HasBoardingPartyFromOtherSource(Ship targetShip,
            PirateShipController source)
        {
            if (targetShip == null || ActiveAnchors.Count == 0)
                return false;

            foreach (PirateCrewAnchor anchor in ActiveAnchors) {
                if (anchor == null || !anchor.MatchesBoardedTarget(targetShip))
                    continue;
                Character character = anchor._character;
                if (character == null || character.IsDead())
                    continue;
                if (!anchor.MatchesBoardingSource(source))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Re-registers in the registries that OnDisable cleared; the character lookup covers the
        /// case where the field is still null.
        /// </summary>
        private void OnEnable()
        {
            ActiveAnchors.Add(this);

            Character character =
                _character != null ? _character : GetComponent<Character>();
            if (character != null) {
                _character = character;
                ActivePirateCharacters.Add(character);
                ActivePiratesByObject[gameObject] = character;
                AnchorsByCharacter[character] = this;
                if (_zanim != null)
                    AnchorsByZAnim[_zanim] = this;
                RegisterCaptainTitle();
            }
        }

        /// <summary>
        /// Caches components, registers the character, staggers periodic timers and loads persisted
        /// crew state from the ZDO when one exists.
        /// </summary>
        private void Awake()
        {
            _character = GetComponent<Character>();
            if (_character != null) {
                ActivePirateCharacters.Add(_character);
                ActivePiratesByObject[gameObject] = _character;
                AnchorsByCharacter[_character] = this;
                _zanim = _character.GetZAnim();
                if (_zanim != null)
                    AnchorsByZAnim[_zanim] = this;
            }
            _body = GetComponent<Rigidbody>();
            _view = GetComponent<ZNetView>();

            // Deterministic per-instance offsets spread the periodic checks across frames.
            const float checkSpreadSeconds = 0.5f;
            // Casting to uint keeps negative instance IDs usable. Example: ID 4321 gives 0.321, so
            // ownership is first checked 0.321 s in, team refresh at 0.16 s, boarding refresh at
            // 0.064 s, pruning at 0.24 s and intent clearing at 0.019 s.
            float phaseFraction = ((uint)GetInstanceID() % 1000u) / 1000f;
            _nextOwnershipCheck = Time.time + phaseFraction;
            _nextTeamRefresh = Time.time + (phaseFraction * checkSpreadSeconds);
            _nextBoardingStateRefresh = Time.time + (phaseFraction * 0.2f);
            _nextExternalCollisionPrune = Time.time + phaseFraction * 0.75f;
            _nextMovementIntentClear = Time.time + phaseFraction * 0.06f;

            if (_view != null && _view.GetZDO() != null) {
                // Spawn data stored with the crewman; missing keys fall back to slot 0, ship ID 0,
                // generation 0, non-captain and non-melee.
                _slotIndex = Mathf.Max(0, _view.GetZDO().GetInt("AtlasPirateCrewSlot", 0));
                _parentShipId = _view.GetZDO().GetInt("AtlasPirateShipId", 0);
                _crewGeneration = _view.GetZDO().GetInt("AtlasPirateCrewGeneration", 0);
                _captain = _view.GetZDO().GetBool("AtlasPirateCaptain", false);
                _meleeBoarder = _view.GetZDO().GetBool("AtlasPirateMeleeBoarder", false);
                RegisterCaptainTitle();
                _releasedFromShip = _view.GetZDO().GetBool("AtlasPirateCrewReleased", false);
                // Out-of-range stored values are clamped into the enum's range, so a stored 7
                // becomes ReturningHome.
                _recoveryState = (PirateRecoveryState)Mathf.Clamp(
                    _view.GetZDO().GetInt("AtlasPirateCrewRecoveryState", (int)PirateRecoveryState.None),
                    (int)PirateRecoveryState.None,
                    (int)PirateRecoveryState.ReturningHome);
                // Boarding and team state are loaded at once rather than waiting for the first
                // timed refresh.
                RefreshBoardingStateFromNetwork();
                RefreshPirateTeamFromNetwork();
            }
        }

        /// <summary>
        /// Attaches the crewman to a ship controller. The ship ID comes from the ship; release,
        /// generation and recovery state come from the ZDO if present. The crewman is then left
        /// loose, re-attached to a boarded deck, or snapped to its home station.
        /// </summary>
        internal void Initialize(PirateShipController ship, int slotIndex, bool captain)
        {
            _ship = ship;
            // A null ship keeps the previously loaded ID.
            _parentShipId = ship == null ? _parentShipId : ship.GetEncounterShipId();
            _slotIndex = Mathf.Max(0, slotIndex);
            _captain = captain;
            RegisterCaptainTitle();
            if (_view != null && _view.GetZDO() != null) {
                ZDO zdo = _view.GetZDO();
                _releasedFromShip = zdo.GetBool("AtlasPirateCrewReleased", _releasedFromShip);
                _crewGeneration = zdo.GetInt("AtlasPirateCrewGeneration", _crewGeneration);
                _recoveryState = (PirateRecoveryState)Mathf.Clamp(
                    zdo.GetInt("AtlasPirateCrewRecoveryState", (int)_recoveryState),
                    (int)PirateRecoveryState.None,
                    (int)PirateRecoveryState.ReturningHome);
                RefreshBoardingStateFromNetwork();
                RefreshPirateTeamFromNetwork();
            }

            // Released crew are not pinned; only their body physics is restored.
            if (_releasedFromShip) {
                RestoreBody();
                return;
            }

            if (_recoveryState == PirateRecoveryState.Stranded) {
                RestoreBody();
                return;
            }

            // A boarder re-found through its ZDO keeps its boarded station; the home station is
            // not resolved here.
            if (_boardedTargetActive) {
                // Resolve the boarded station from the target's frame, never the home ship.
                _stationResolved = false;
                ConfigureStationPhysics();
                if (_boardedTargetShip == null) {
                    TryResolveBoardedTarget();
                } else {
                    EnsureShipCollisionIgnored(_boardedTargetShip);
                }
            } else {
                // Order matters: the station is resolved before snapping, and physics configured
                // so gravity is off when the body is placed.
                ResolveStation();
                ConfigureStationPhysics();
                SnapToStation(true);
            }
        }

        /// <summary>
        /// Entry point for a crewman created from network data on this client; unlike Initialize it
        /// has no ship reference, so it searches for the home ship and boarded target itself.
        /// </summary>
        internal void InitializeFromNetwork(int slotIndex, bool captain)
        {
            _slotIndex = Mathf.Max(0, slotIndex);
            _captain = captain;
            RegisterCaptainTitle();
            if (_view != null && _view.GetZDO() != null) {
                // Defaults are the current fields, except release, which defaults to false.
                _releasedFromShip = _view.GetZDO().GetBool("AtlasPirateCrewReleased", false);
                _parentShipId = _view.GetZDO().GetInt("AtlasPirateShipId", _parentShipId);
                _crewGeneration = _view.GetZDO().GetInt("AtlasPirateCrewGeneration", _crewGeneration);
                _recoveryState = (PirateRecoveryState)Mathf.Clamp(
                    _view.GetZDO().GetInt("AtlasPirateCrewRecoveryState", (int)_recoveryState),
                    (int)PirateRecoveryState.None,
                    (int)PirateRecoveryState.ReturningHome);
                RefreshBoardingStateFromNetwork();
                RefreshPirateTeamFromNetwork();
            }

            if (!_releasedFromShip) {
                TryResolveShip();
                if (_boardedTargetActive) {
                    TryResolveBoardedTarget();
                }
            } else {
                RestoreBody();
            }
        }

        /// <summary>
        /// Starts a boarding leap onto targetShip toward localStation in that ship's frame,
        /// launching from launchLocalStation in the home ship's frame. Released crew, captains and
        /// a null target are refused. The owner writes the whole leap to the ZDO; other clients
        /// rebuild it from those keys.
        /// </summary>
        internal void BeginBoarding(
            Ship targetShip,
            Vector3 localStation,
            Vector3 launchLocalStation)
        {
            if (_releasedFromShip || targetShip == null || _captain)
                return;

            // Start point, network tick and local fallback time anchor the leap timeline;
            // GetBoardingTransferElapsedSeconds prefers the ticks.
            _boardingTransferStartWorld = _body == null
                ? transform.position
                : _body.position;
            _boardingLaunchLocalStation = launchLocalStation;
            // Zero ticks means no network clock; elapsed time then comes from the local start
            // time.
            _boardingTransferStartTicks = ZNet.instance == null
                ? 0L
                : ZNet.instance.GetTime().Ticks;
            _boardingTransferLocalStartTime = Time.time;
            _boardingTransferActive = true;
            _boardingTakeoffFxPlayed = false;
            _boardingLandingFxPlayed = false;
            _boardingJumpAnimationPlayed = false;
            _boardedTargetActive = true;
            _boardedTargetShip = targetShip;
            _boardedTargetPrefab = Utils.GetPrefabName(targetShip.gameObject);
            _boardedTargetZdoId = GetShipZdoId(targetShip);
            _boardedLocalStation = localStation;
            // The walk goal starts at the landing station so the boarder stays put right after
            // landing.
            _boardedWalkGoal = localStation;
            _boardedTargetMissingSince = -1f;
            // Zero allows an immediate search if the Ship reference is later lost.
            _nextBoardingTargetSearch = 0f;

            // Only the owner publishes; these keys are the ones RefreshBoardingStateFromNetwork
            // reads on other clients.
            if (IsCrewOwner()) {
                ZDO crewZdo = _view.GetZDO();
                crewZdo.Set("AtlasPirateCrewBoardingTargetPrefab",
                    _boardedTargetPrefab ?? string.Empty);
                crewZdo.Set("AtlasPirateCrewBoardingTargetZdo", _boardedTargetZdoId);
                crewZdo.Set("AtlasPirateCrewBoardingLocalX", localStation.x);
                crewZdo.Set("AtlasPirateCrewBoardingLocalY", localStation.y);
                crewZdo.Set("AtlasPirateCrewBoardingLocalZ", localStation.z);
                crewZdo.Set("AtlasPirateCrewBoardingTransferStartTicks",
                    _boardingTransferStartTicks);
                crewZdo.Set("AtlasPirateCrewBoardingTransferStartX",
                    _boardingTransferStartWorld.x);
                crewZdo.Set("AtlasPirateCrewBoardingTransferStartY",
                    _boardingTransferStartWorld.y);
                crewZdo.Set("AtlasPirateCrewBoardingTransferStartZ",
                    _boardingTransferStartWorld.z);
                crewZdo.Set("AtlasPirateCrewBoardingLaunchLocalX",
                    _boardingLaunchLocalStation.x);
                crewZdo.Set("AtlasPirateCrewBoardingLaunchLocalY",
                    _boardingLaunchLocalStation.y);
                crewZdo.Set("AtlasPirateCrewBoardingLaunchLocalZ",
                    _boardingLaunchLocalStation.z);
                crewZdo.Set("AtlasPirateCrewBoardingTransferActive", true);
                crewZdo.Set("AtlasPirateCrewBoarded", true);
                crewZdo.Set("AtlasPirateCrewReleased", false);
            }

            // Gravity goes off and collisions with the target hull are ignored before the first
            // arc step, which is applied immediately.
            ConfigureStationPhysics();
            EnsureShipCollisionIgnored(targetShip);
            PirateReflection.ClearMovementIntent(_character);
            UpdateBoardingTransferLeap();
        }

        /// <summary>
        /// Copies owner-written state into local fields. Non-owners take the walk hold, captain
        /// flag and home walk goal; owners and non-owners alike take recovery state and boarding
        /// target, station and leap timing. A cleared boarded flag wipes the boarded and leap
        /// fields and stops there.
        /// </summary>
        private void RefreshBoardingStateFromNetwork()
        {
            if (_view == null || _view.GetZDO() == null)
                return;

            ZDO zdo = _view.GetZDO();
            // The owner produces this value, so only other clients read it.
            if (!IsCrewOwner()) {
                _remoteWalkHold = zdo.GetBool("AtlasPirateCrewWalkHold", false);
            }

            if (!IsCrewOwner()) {
                bool replicatedCaptain = zdo.GetBool("AtlasPirateCaptain", _captain);
                // A captain change seen remotely re-registers the title and moves a new captain's
                // station to slot 0.
                if (replicatedCaptain != _captain) {
                    _captain = replicatedCaptain;
                    RegisterCaptainTitle();
                    if (replicatedCaptain && _ship != null)
                        _homeStation = _ship.GetDeckSlot(0);
                }
            }

            // Followers converge on the owner's chosen home-deck goal.
            if (_stationResolved && !IsCrewOwner() &&
                zdo.GetFloat("AtlasPirateCrewHomeGoalY", -9999f) > -9000f) {
                // The -9999 default marks an unwritten goal; any value above -9000 means the owner
                // has published one.
                _homeWalkGoal = new Vector3(
                    zdo.GetFloat("AtlasPirateCrewHomeGoalX", _homeStation.x),
                    zdo.GetFloat("AtlasPirateCrewHomeGoalY", _homeStation.y),
                    zdo.GetFloat("AtlasPirateCrewHomeGoalZ", _homeStation.z));
                _homeWalkGoalValid = true;
            }

            // Owners also re-read this key, so their own writes round-trip.
            _recoveryState = (PirateRecoveryState)Mathf.Clamp(
                zdo.GetInt("AtlasPirateCrewRecoveryState", (int)_recoveryState),
                (int)PirateRecoveryState.None,
                (int)PirateRecoveryState.ReturningHome);

            // With the boarded flag cleared the leap state is wiped too, so a later boarding
            // starts with fresh effect flags.
            if (!zdo.GetBool("AtlasPirateCrewBoarded", false)) {
                if (_boardedTargetActive) {
                    _boardedTargetActive = false;
                    _boardedTargetShip = null;
                    _boardedTargetPrefab = string.Empty;
                    _boardedTargetZdoId = ZDOID.None;
                    _boardedTargetMissingSince = -1f;
                }
                _boardingTransferActive = false;
                _boardingTransferStartTicks = 0L;
                _boardingTransferLocalStartTime = -1f;
                _boardingTakeoffFxPlayed = false;
                _boardingLandingFxPlayed = false;
                _boardingJumpAnimationPlayed = false;
                return;
            }

            string replicatedPrefab = zdo.GetString(
                "AtlasPirateCrewBoardingTargetPrefab",
                string.Empty);
            ZDOID replicatedTargetZdoId = zdo.GetZDOID("AtlasPirateCrewBoardingTargetZdo");
            Vector3 replicatedBoardedStation = new Vector3(
                zdo.GetFloat("AtlasPirateCrewBoardingLocalX", 0f),
                zdo.GetFloat("AtlasPirateCrewBoardingLocalY", 0f),
                zdo.GetFloat("AtlasPirateCrewBoardingLocalZ", 0f));
            bool replicatedTransferActive =
                zdo.GetBool("AtlasPirateCrewBoardingTransferActive", false);
            long replicatedTransferStartTicks =
                zdo.GetLong("AtlasPirateCrewBoardingTransferStartTicks", 0L);
            Vector3 replicatedTransferStartWorld = new Vector3(
                zdo.GetFloat("AtlasPirateCrewBoardingTransferStartX", transform.position.x),
                zdo.GetFloat("AtlasPirateCrewBoardingTransferStartY", transform.position.y),
                zdo.GetFloat("AtlasPirateCrewBoardingTransferStartZ", transform.position.z));
            Vector3 replicatedLaunchLocalStation = new Vector3(
                zdo.GetFloat(
                    "AtlasPirateCrewBoardingLaunchLocalX",
                    _localStation.x),
                zdo.GetFloat(
                    "AtlasPirateCrewBoardingLaunchLocalY",
                    _localStation.y),
                zdo.GetFloat(
                    "AtlasPirateCrewBoardingLaunchLocalZ",
                    _localStation.z));
            // Same target means already boarded, the same ZDO ID and a case-insensitive prefab
            // match.
            bool sameBoardingTarget = _boardedTargetActive &&
                _boardedTargetZdoId == replicatedTargetZdoId &&
                string.Equals(
                    _boardedTargetPrefab,
                    replicatedPrefab,
                    StringComparison.OrdinalIgnoreCase);

            // A settled boarder on the same ship keeps its locally walked position; the replicated
            // coordinates then act only as a walk goal, since the owner also writes its walk goal
            // into those keys.
            bool retainCurrentStandingStation = sameBoardingTarget &&
                !replicatedTransferActive && !_boardingTransferActive;

            // A new target, or a changed station while leaping, drops the Ship reference so
            // TryResolveBoardedTarget looks it up at once.
            if (!sameBoardingTarget || (!retainCurrentStandingStation &&
                (_boardedLocalStation - replicatedBoardedStation).sqrMagnitude > 0.0001f)) {
                _boardedTargetShip = null;
                _nextBoardingTargetSearch = 0f;
            }

            _boardedTargetActive = true;
            _boardedTargetPrefab = replicatedPrefab ?? string.Empty;
            _boardedTargetZdoId = replicatedTargetZdoId;
            if (!retainCurrentStandingStation) {
                _boardedLocalStation = replicatedBoardedStation;
            }
            // The replicated boarding coordinates double as the walk goal;
            // ChooseBoardedDeckWalkGoal writes its goals into the same keys.
            _boardedWalkGoal = replicatedBoardedStation;
            bool wasTransferActive = _boardingTransferActive;
            _boardingTransferActive = replicatedTransferActive;
            // A leap that has just started on this client resets its one-shot effect flags.
            if (replicatedTransferActive && !wasTransferActive) {
                _boardingTakeoffFxPlayed = false;
                _boardingLandingFxPlayed = false;
                _boardingJumpAnimationPlayed = false;
            }
            if (replicatedTransferActive) {
                _boardingTransferStartTicks = replicatedTransferStartTicks;
                _boardingTransferStartWorld = replicatedTransferStartWorld;
                _boardingLaunchLocalStation = replicatedLaunchLocalStation;
                // The local start time is only set when missing, so repeated refreshes do not
                // restart the fallback clock.
                if (_boardingTransferLocalStartTime < 0f) {
                    _boardingTransferLocalStartTime = Time.time;
                }
            } else {
                _boardingTransferStartTicks = 0L;
                _boardingTransferLocalStartTime = -1f;
            }

            // Advances the leap immediately when the target is known, so a client that joins
            // mid-leap places the crewman on the arc.
            if (replicatedTransferActive && _boardedTargetShip != null) {
                UpdateBoardingTransferLeap();
            }
        }

        /// <summary>
        /// Looks for the boarded ship at most every 0.35 s. With a recorded ZDO ID it takes only
        /// that exact instance; otherwise the nearest ship within 35 m whose prefab matches the
        /// recorded name, or any ship if no name is stored. On success the leap continues or the
        /// crewman snaps to its boarded station.
        /// </summary>
        private void TryResolveBoardedTarget()
        {
            if (!_boardedTargetActive || _releasedFromShip ||
                _boardedTargetShip != null || Time.time < _nextBoardingTargetSearch) {
                return;
            }

            _nextBoardingTargetSearch = Time.time + 0.35f;
            // Scans every Ship in the scene; the 0.35 s throttle bounds how often this runs.
            Ship[] ships = UnityEngine.Object.FindObjectsByType<Ship>(
                FindObjectsSortMode.None);
            Ship bestShip = null;
            bool wantsInstance = _boardedTargetZdoId != ZDOID.None;
            float bestDistanceSqr = 35f * 35f;
            foreach (Ship ship in ships) {
                if (ship == null)
                    continue;

                PirateShipController targetPirate =
                    ship.GetComponent<PirateShipController>();
                ZNetView targetView = ship.GetComponent<ZNetView>();
                ZDO targetZdo = targetView == null ? null : targetView.GetZDO();
                // The ship ID comes from a pirate controller when present, otherwise from the
                // ship's ZDO; ships without one give 0 and are never excluded.
                int targetShipId = targetPirate != null
                    ? targetPirate.GetEncounterShipId()
                    : targetZdo == null ? 0 : targetZdo.GetInt("AtlasPirateShipId", 0);
                // Never adopt a crewman's own hull as its boarded target unless it is returning home.
                if (_parentShipId > 0 && targetShipId == _parentShipId &&
                    _recoveryState != PirateRecoveryState.ReturningHome)
                    continue;

                // An instance match ends the search at once; distance and prefab are not checked.
                if (wantsInstance) {
                    if (targetZdo == null || targetZdo.m_uid != _boardedTargetZdoId)
                        continue;

                    bestShip = ship;
                    break;
                }

                if (!string.IsNullOrEmpty(_boardedTargetPrefab) &&
                    !string.Equals(
                        Utils.GetPrefabName(ship.gameObject),
                        _boardedTargetPrefab,
                        StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                // With bestDistanceSqr starting at 35 squared, a ship 35 m or more away is never
                // chosen.
                float distanceSqr =
                    (ship.transform.position - transform.position).sqrMagnitude;
                if (distanceSqr >= bestDistanceSqr)
                    continue;

                bestDistanceSqr = distanceSqr;
                bestShip = ship;
            }

            // Collisions are ignored again here because the resolved ship may be an instance this
            // crewman has not met yet.
            if (bestShip != null) {
                _boardedTargetShip = bestShip;
                _boardedTargetMissingSince = -1f;
                EnsureShipCollisionIgnored(bestShip);
                if (_boardingTransferActive) {
                    UpdateBoardingTransferLeap();
                } else {
                    SnapToBoardedStation(true);
                }
            }
        }

        /// <summary>
        /// ZDOID.None when the ship, its net view or its ZDO is missing.
        /// </summary>
        private static ZDOID GetShipZdoId(Ship ship)
        {
            if (ship == null)
                return ZDOID.None;

            ZNetView netView = ship.GetComponent<ZNetView>();
            ZDO zdo = netView == null ? null : netView.GetZDO();
            return zdo == null ? ZDOID.None : zdo.m_uid;
        }

        /// <summary>
        /// Applies the ZDO faction once it is non-empty and differs from the last applied one;
        /// after applying, the timer is set to infinity so FixedUpdate stops polling.
        /// </summary>
        private void RefreshPirateTeamFromNetwork()
        {
            if (_character == null || _view == null || _view.GetZDO() == null)
                return;

            string faction = AtlasPirateShipsPlugin.NormalizePirateFaction(
                _view.GetZDO().GetString("AtlasPirateFaction", string.Empty));
            if (string.IsNullOrEmpty(faction) ||
                string.Equals(faction, _appliedPirateFaction, StringComparison.OrdinalIgnoreCase)) {
                return;
            }

            PirateReflection.ConfigurePirateTeam(_character, faction);
            _appliedPirateFaction = faction;
            // Team is stable after the first successful application.
            _nextTeamRefresh = float.PositiveInfinity;
        }

        /// <summary>
        /// Calls ClearMovementIntent at a rate that drops as the crew count grows. Example: 30
        /// active anchors give 0.09 s between calls, 10 give 0.04 s.
        /// </summary>
        private void SuppressMovementIntentThrottled()
        {
            if (_character == null || Time.time < _nextMovementIntentClear)
                return;
            int count = ActiveAnchors.Count;
            float interval = count >= 48
                ? 0.12f
                : count >= 28
                    ? 0.09f
                    : count >= 16
                        ? 0.07f
                        : 0.04f;
            _nextMovementIntentClear = Time.time + interval;
            PirateReflection.ClearMovementIntent(_character);
        }

        private bool IsCrewOwner()
        {
            return PirateOwnership.IsOwner(_view);
        }

        private void KeepGroundedWhileAnchored()
        {
            // Only the owner calls Land, so remote copies do not issue it.
            if (_character != null && _character.IsFlying() && IsCrewOwner())
                _character.Land();
        }

        /// <summary>
        /// True when the boarded ship's ZDO marks it as a pirate ship that is broken or sinking;
        /// false if any link in the chain is missing.
        /// </summary>
        private bool IsBoardedPirateHullWrecked()
        {
            ZNetView targetView =
                _boardedTargetShip == null ? null : _boardedTargetShip.GetComponent<ZNetView>();
            ZDO zdo = targetView == null ? null : targetView.GetZDO();
            return zdo != null &&
                zdo.GetBool("AtlasPirateShip", false) &&
                (zdo.GetBool("AtlasPirateBroken", false) ||
                    zdo.GetBool("AtlasPirateSinking", false));
        }

        internal ZDOID GetCrewZdoId()
        {
            ZDO zdo = _view == null ? null : _view.GetZDO();
            return zdo != null ? zdo.m_uid : ZDOID.None;
        }

        /// <summary>
        /// Every 0.5 s: with a home ship, the ship's authority holder claims the crew. Without one,
        /// the owner hands the crewman to the client FindHandoffTarget picks, and a non-owner
        /// claims it when ShouldAdoptOrphan agrees.
        /// </summary>
        private void UpdateCrewOwnership()
        {
            if (Time.time < _nextOwnershipCheck || _view == null || !_view.IsValid())
                return;
            _nextOwnershipCheck = Time.time + 0.5f;

            if (_ship != null) {
                // Keep the crew owned by whoever has authority over the home ship.
                if (_ship.HasAuthority && !_view.IsOwner()) {
                    _view.ClaimOwnership();
                }
                return;
            }

            // Without a home ship: hand ownership to a nearby client, or adopt an orphan.
            if (_view.IsOwner()) {
                // Zero means no handoff target, so ownership stays here.
                long handoffTarget = PirateOwnership.FindHandoffTarget(transform.position);
                if (handoffTarget != 0L) {
                    PirateOwnership.TransferOwnership(_view, handoffTarget);
                }
            } else if (PirateOwnership.ShouldAdoptOrphan(_view.GetZDO(), transform.position)) {
                _view.ClaimOwnership();
            }
        }

        /// <summary>
        /// Per-physics-step driver. Timed refreshes run first in any state; then the crewman is
        /// handled as dead, released, stranded, boarded or home-anchored, in that order, each
        /// branch returning. A boarded crewman whose ship cannot be found waits 1.5 s, timed by the
        /// owner, before being treated as lost.
        /// </summary>
        private void FixedUpdate()
        {
            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            UpdateCrewOwnership();
            // Any state that no longer allows deck walking ends the walk so the walk speeds drop
            // to zero.
            if (_deckWalking && (_boardingTransferActive || _releasedFromShip ||
                _recoveryState != PirateRecoveryState.None || _character == null ||
                _character.IsDead())) {
                StopDeckWalk();
            }

            // Normally infinite after the first successful team application.
            if (Time.time >= _nextTeamRefresh) {
                _nextTeamRefresh = Time.time + 0.5f;
                RefreshPirateTeamFromNetwork();
            }

            // The refresh interval widens with crew count: 48 or more anchors 0.5 s, 28 or more
            // 0.35 s, 16 or more 0.28 s, else 0.2 s.
            if (Time.time >= _nextBoardingStateRefresh) {
                int count = ActiveAnchors.Count;
                float interval = count >= 48
                    ? 0.5f
                    : count >= 28
                        ? 0.35f
                        : count >= 16
                            ? 0.28f
                            : 0.2f;
                _nextBoardingStateRefresh = Time.time + interval;
                RefreshBoardingStateFromNetwork();
            }

            // Dead or missing characters get their gravity back and no further anchoring.
            if (_character == null || _character.IsDead()) {
                RestoreBody();
                return;
            }

            if (_releasedFromShip) {
                RestoreBody();
                UpdateOverboardSurvival(plugin);
                return;
            }

            // Stranded crew are unpinned but keep looking for the home ship, which they need in
            // order to recover.
            if (_recoveryState == PirateRecoveryState.Stranded) {
                RestoreBody();
                if (_ship == null) {
                    TryResolveShip();
                }
                UpdateStrandedHomeRecovery(plugin);
                return;
            }

            if (_ship == null) {
                TryResolveShip();
            }

            if (_boardedTargetActive) {
                if (_boardedTargetShip == null) {
                    TryResolveBoardedTarget();
                }

                // Still no ship means nothing to pin to. Only the owner times the loss, so the
                // decision is made once and replicated.
                if (_boardedTargetShip == null) {
                    if (IsCrewOwner()) {
                        if (_boardedTargetMissingSince < 0f) {
                            _boardedTargetMissingSince = Time.time;
                        } else if (Time.time - _boardedTargetMissingSince >= 1.5f) {
                            HandleBoardedTargetLost();
                        }
                    }

                    return;
                }

                _boardedTargetMissingSince = -1f;
                // A broken or sinking pirate hull is abandoned; the return-home leap is excluded
                // because its target is the home hull.
                if (_recoveryState != PirateRecoveryState.ReturningHome &&
                    IsCrewOwner() && IsBoardedPirateHullWrecked()) {
                    HandleBoardedTargetLost();
                    return;
                }
                // ConfigureStationPhysics and EnsureShipCollisionIgnored return early once
                // applied, so repeating them here only catches changes.
                ConfigureStationPhysics();
                EnsureShipCollisionIgnored(_boardedTargetShip);
                PruneExternalShipCollisions();
                SuppressMovementIntentThrottled();
                KeepGroundedWhileAnchored();

                // During the leap the arc sets the position; afterwards walking moves the local
                // point and the body is then pinned to it.
                if (_boardingTransferActive) {
                    UpdateBoardingTransferLeap();
                } else {
                    UpdateBoardedDeckWalk();
                    SnapToBoardedStation(false);
                }
                return;
            }

            if (_ship == null)
                return;

            // Home-deck order: set physics, prune far ignored ships, clear movement intent, keep
            // grounded, step the walk, then pin with velocity matched to the deck.
            ConfigureStationPhysics();
            PruneExternalShipCollisions();
            SuppressMovementIntentThrottled();
            KeepGroundedWhileAnchored();
            UpdateHomeDeckWalk();
            SnapToStation(false);
        }

        /// <summary>
        /// Pins again after the frame's other updates so the rendered position matches the moving
        /// deck; it neither walks nor chooses goals.
        /// </summary>
        private void LateUpdate()
        {
            if (_releasedFromShip || _character == null || _character.IsDead())
                return;
            if (_recoveryState == PirateRecoveryState.Stranded)
                return;

            if (_boardedTargetActive) {
                if (_boardedTargetShip != null) {
                    if (_boardingTransferActive) {
                        UpdateBoardingTransferLeap();
                    } else {
                        SnapToBoardedStation(false);
                    }
                }
                return;
            }

            if (_ship == null)
                return;

            if (!_stationResolved) {
                ResolveStation();
            }

            // The local point is converted with the ship's current transform, so the crewman moves
            // and turns with the hull.
            Vector3 desiredWorldPosition = _ship.transform.TransformPoint(_localStation);

            // Hard pin: translate, never store a transform offset.
            SetAnchoredWorldPosition(desiredWorldPosition);
        }

        /// <summary>
        /// Finds the home ship at most every 0.35 s: by exact ID when known, else the closest
        /// active pirate ship within 35 m. The ship must accept the crewman through
        /// TryRegisterNetworkCrew; if it refuses, the owner destroys the crewman's network object.
        /// </summary>
        private void TryResolveShip()
        {
            if (_releasedFromShip || _ship != null || Time.time < _nextShipSearch)
                return;

            _nextShipSearch = Time.time + 0.35f;
            PirateShipController ship;
            // With a known ID no nearby ship is taken as a substitute.
            if (_parentShipId > 0) {
                ship = PirateShipController.FindActiveShipById(_parentShipId);
                if (ship == null) {
                    // A crewman without its own home ship stays an orphan until that ship appears.
                    return;
                }
            } else {
                ship = PirateShipController.FindClosestActiveShip(transform.position, 35f);
            }
            if (ship != null) {
                // Only the owner destroys a refused crewman, so the network removal is issued
                // once.
                if (!ship.TryRegisterNetworkCrew(_character, _crewGeneration)) {
                    if (IsCrewOwner()) {
                        AtlasPirateShipsPlugin.DestroyNetworkObject(gameObject);
                    }
                    return;
                }
                _ship = ship;
                // Boarded and recovering crew keep their current targets; only home crew are
                // placed on the station right away.
                if (!_boardedTargetActive && _recoveryState == PirateRecoveryState.None) {
                    ResolveStation();
                    ConfigureStationPhysics();
                    SnapToStation(true);
                }
            }
        }

        /// <summary>
        /// Fetches the station slot from the ship and moves the current point and walk goal onto
        /// it, so any walk in progress restarts from the station.
        /// </summary>
        private void ResolveStation()
        {
            if (_ship == null)
                return;

            _homeStation = _ship.GetDeckSlot(_captain ? 0 : _slotIndex);
            _localStation = _homeStation;
            _homeWalkGoal = _homeStation;
            _homeWalkGoalValid = true;
            _stationResolved = true;
        }

        private void UpdateHomeDeckWalk()
        {
            if (_ship == null || !_stationResolved)
                return;
            // A missing goal falls back to the station.
            if (!_homeWalkGoalValid) {
                _homeWalkGoal = _homeStation;
                _homeWalkGoalValid = true;
            }

            // The owner chooses the goal; other clients follow the replicated value.
            if (IsCrewOwner() && Time.time >= _nextHomeWalkDecision) {
                ChooseHomeDeckWalkGoal();
                _nextHomeWalkDecision = Time.time + (_defendingDeck ? 0.5f : 1f);
            }

            if (GetReplicatedWalkHold()) {
                if (_deckWalking)
                    StopDeckWalk();
                return;
            }

            Vector3 remaining = _homeWalkGoal - _localStation;
            // 0.0004 is 2 cm squared; closer than that the point snaps onto the goal.
            if (remaining.sqrMagnitude < 0.0004f) {
                _localStation = _homeWalkGoal;
                if (_deckWalking)
                    StopDeckWalk();
                return;
            }

            // The delta is clamped above zero because it also divides the step into a velocity
            // below.
            float delta = Mathf.Max(0.0001f, Time.fixedDeltaTime);
            // Defenders move at 3 m/s if ranged or 3.5 m/s if melee; others at 2 m/s while the
            // ship patrols and 3 m/s when not. Example: 3.5 m/s with a 0.02 s step moves 7 cm.
            float maxStep = _defendingDeck
                ? (IsRangedBoarder() ? HomeCombatWalkSpeed : DeckWalkMeleeSpeed)
                : _ship.IsCrewPatrolling ? HomeWalkSpeed : HomeCombatWalkSpeed;
            Vector3 next = Vector3.MoveTowards(
                _localStation,
                _homeWalkGoal,
                maxStep * delta);
            // A refused step ends the walk animation but keeps the goal, so the next tick tries
            // again.
            if (WouldCrowdAnotherPirate(GetHomeShipComponent(), _localStation, next)) {
                if (_deckWalking)
                    StopDeckWalk();
                return;
            }

            // Velocity in the ship's local frame feeds the animation speed override.
            _deckWalkLocalVelocity = (next - _localStation) / delta;
            _localStation = next;
            if (!_deckWalking && _character != null) {
                _deckWalking = true;
                DeckWalkers[_character] = this;
            }
        }

        /// <summary>
        /// Lazily caches the Ship component of the home controller; stays null while there is no
        /// home ship.
        /// </summary>
        private Ship GetHomeShipComponent()
        {
            if (_homeShipComponent == null && _ship != null) {
                _homeShipComponent = _ship.ShipComponent;
            }
            return _homeShipComponent;
        }

        /// <summary>
        /// Captain-only defence: a goal is produced only when the nearest hostile on deck is within
        /// 4 m of the helm station on the flat and TryChooseDeckDefenseGoal succeeds. A goal beyond
        /// 4 m is pulled back onto the 4 m circle around the station and then path-checked.
        /// </summary>
        private bool TryChooseHelmDefenseGoal(Ship ship, out Vector3 goal)
        {
            goal = _localStation;
            Character hostile = _ship == null ? null : _ship.FindNearestHostileOnDeck(transform.position);
            if (hostile == null)
                return false;
            Vector3 hostileLocal = ship.transform.InverseTransformPoint(hostile.transform.position);
            // The hostile is compared in the ship's local frame, the same frame as _homeStation.
            if (FlatDistance(hostileLocal, _homeStation) > CaptainHelmDefenseRadius ||
                !TryChooseDeckDefenseGoal(ship, out goal)) {
                return false;
            }

            // The captain does not move further than the helm radius from its station.
            if (FlatDistance(goal, _homeStation) > CaptainHelmDefenseRadius) {
                // Example: a goal 6 m straight aft of the station becomes the point 4 m aft of it,
                // at the current deck height.
                Vector3 outward = goal - _homeStation;
                outward.y = 0f;
                Vector3 boundedGoal = _homeStation + outward.normalized * CaptainHelmDefenseRadius;
                boundedGoal.y = _localStation.y;
                goal = WalkHomeDeckPath(ship, _localStation, boundedGoal);
            }
            return true;
        }

        // Chooses a deck point beside the nearest hostile on this ship. FALSE means
        // there is no hostile and the caller keeps its patrol/idle behaviour.
        private bool TryChooseDeckDefenseGoal(Ship ship, out Vector3 goal)
        {
            // The out value defaults to the current point, so a true result without movement keeps
            // the crewman where it is.
            goal = _localStation;
            Character target = _ship == null ? null : _ship.FindNearestHostileOnDeck(transform.position);
            if (target == null)
                return false;

            Vector3 targetLocal = ship.transform.InverseTransformPoint(target.transform.position);
            Vector3 offsetOnDeck = targetLocal - _localStation;
            offsetOnDeck.y = 0f;
            float distanceOnDeck = offsetOnDeck.magnitude;
            float standoff = IsRangedBoarder()
                ? DeckWalkRangedStandoff
                : DeckWalkMeleeStandoff;
            // Close enough already.
            if (distanceOnDeck <= standoff + 0.4f || distanceOnDeck < 0.01f) {
                // Within 0.4 m past the standoff, or on top of the target, the current point is
                // kept and true is still returned, marking the crewman as defending.
                return true;
            }

            Vector3 direction = offsetOnDeck / distanceOnDeck;
            // The perpendicular is the flat direction turned a quarter turn, used to shift lanes
            // and detours sideways.
            Vector3 perpendicular = new Vector3(direction.z, 0f, -direction.x);
            // Crewmen spread across three lanes around the line to the target.
            int ownLane = _slotIndex % 3;
            // Example: slot 4 gives lane 1 and a 1.3 m offset to one side, slot 5 gives lane 2 and
            // 1.3 m to the other side, and slot 3 stands directly in line.
            float lateral = ownLane == 1
                ? BoarderReservationRadius
                : ownLane == 0
                    ? 0f
                    : -BoarderReservationRadius;
            // The candidate stands standoff metres short of the target along the line from the
            // crewman, shifted into its lane, at the crewman's current deck height.
            Vector3 candidateLocal = targetLocal - direction * standoff + perpendicular * lateral;
            candidateLocal.y = _localStation.y;

            // WalkHomeDeckPath stops at the last reachable quarter step, so the result may fall
            // short of the candidate.
            Vector3 pathed = WalkHomeDeckPath(ship, _localStation, candidateLocal);
            float pathedDistance = FlatDistance(pathed, candidateLocal);
            goal = pathed;
            // Falling more than 0.3 m short triggers detour probes up to 2 m ahead with sideways
            // offsets; a detour is used only if it reaches its own point and, after a 0.25 m
            // penalty, ends at least 0.2 m closer to the candidate than the current best.
            if (pathedDistance > 0.3f) {
                float reach = Mathf.Min(2f, distanceOnDeck);
                for (int i = 0; i < DeckWalkDetourOffsets.Length; i++) {
                    Vector3 detour = _localStation + direction * reach
                        + perpendicular * DeckWalkDetourOffsets[i];
                    detour.y = _localStation.y;
                    Vector3 detourPath = WalkHomeDeckPath(ship, _localStation, detour);
                    if (FlatDistance(detourPath, detour) > 0.3f)
                        continue;
                    float detourDistance = FlatDistance(detourPath, candidateLocal) + 0.25f;
                    if (detourDistance < pathedDistance - 0.2f) {
                        pathedDistance = detourDistance;
                        goal = detourPath;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Owner-side goal choice for the home deck, then publication to the ZDO. Captains defend
        /// the helm or idle near it. Other crew, in priority order, defend against a hostile on
        /// deck, take a combat slot or rail point when a combat target is within 45 m on a hull
        /// above rank 1, wander while patrolling, or return to the station.
        /// </summary>
        private void ChooseHomeDeckWalkGoal()
        {
            Ship ship = GetHomeShipComponent();
            if (ship == null || _character == null || _character.IsDead())
                return;

            Vector3 goal = _homeStation;
            int rank = _ship.CrewHullRank;
            int combatSide = _ship.GetCrewCombatSide();
            float combatDistance = _ship.GetCrewCombatTargetDistance();
            bool wasDefendingDeck = _defendingDeck;
            _defendingDeck = false;
            // Hulls of rank 1 or below and captains drop the combat side, so they never take the
            // rail branch.
            if (rank <= 1 || _captain) {
                combatSide = 0;
            }

            if (_captain && TryChooseHelmDefenseGoal(ship, out Vector3 helmGoal)) {
                _defendingDeck = true;
                _homeIdleUntil = -1f;
                goal = helmGoal;
            } else if (_captain) {
                // Captains keep a quiet idle near the helm.
                if (Time.time < _homeIdleUntil) {
                    return;
                }
                // After an idle ends, or 55% of the time otherwise, the captain heads back to the
                // helm station; the other 45% it wanders.
                if (_homeIdleUntil > 0f || UnityEngine.Random.value >= 0.45f) {
                    _homeIdleUntil = -1f;
                    goal = WalkHomeDeckPath(ship, _localStation, _homeStation);
                } else {
                    // Wander box half-sizes grow with hull rank: 0.3 by 0.7 m at rank 1 or below,
                    // 0.4 by 1 m at rank 2, 0.7 by 1.5 m at rank 3 and 0.9 by 2 m above. The goal
                    // is path-checked and held for 2 to 5 s.
                    float lateralSpread = rank <= 1
                        ? 0.3f
                        : rank == 3 ? 0.7f : rank == 2 ? 0.4f : 0.9f;
                    float forwardSpread = rank <= 1
                        ? 0.7f
                        : rank == 3 ? 1.5f : rank == 2 ? 1f : 2f;
                    Vector3 idleGoal = _homeStation + new Vector3(
                        UnityEngine.Random.Range(-lateralSpread, lateralSpread),
                        0f,
                        UnityEngine.Random.Range(-forwardSpread, forwardSpread));
                    goal = WalkHomeDeckPath(ship, _localStation, idleGoal);
                    _homeIdleUntil = Time.time + UnityEngine.Random.Range(2f, 5f);
                }
            } else {
                if (TryChooseDeckDefenseGoal(ship, out Vector3 defenseGoal)) {
                    _defendingDeck = true;
                    _homeIdleUntil = -1f;
                    goal = defenseGoal;
                } else if (combatSide != 0 && combatDistance >= 0f &&
                    combatDistance <= HomeCombatRailRange) {
                    // A predefined combat slot for this slot index wins over the computed rail
                    // point.
                    if (_ship.TryGetDrakkarCombatDeckSlot(_slotIndex, out Vector3 combatSlot)) {
                        goal = combatSlot;
                    } else {
                        // The rail point lies on the combat side at the rank's rail half-width,
                        // keeping the station's height and fore-aft position. Example: a combat
                        // side of -1 on a rank 3 hull gives x = -1.2.
                        float combatRailX = GetHomeRailX(_ship.CrewHullRank);
                        Vector3 railCombatGoal = new Vector3(
                            combatSide * combatRailX,
                            _homeStation.y,
                            _homeStation.z);
                        goal = WalkHomeDeckPath(ship, _localStation, railCombatGoal);
                    }
                    _homeIdleUntil = -1f;
                } else if (_ship.IsCrewPatrolling) {
                    // Episodic pacing: pause, then wander around the station.
                    if (Time.time < _homeIdleUntil) {
                        return;
                    }
                    // Same alternation as the captain: 55% return to the station, otherwise a
                    // wider wander held for 3 to 8 s.
                    if (_homeIdleUntil > 0f || UnityEngine.Random.value >= 0.45f) {
                        _homeIdleUntil = -1f;
                        goal = WalkHomeDeckPath(ship, _localStation, _homeStation);
                    } else {
                        // Example: rank 3 wanders within 1.2 m sideways and 2.6 m fore and aft of
                        // the station.
                        float lateralSpread = rank <= 1
                            ? 0.4f
                            : rank == 3 ? 1.2f : rank == 2 ? 0.6f : 1.8f;
                        float forwardSpread = rank <= 1
                            ? 0.7f
                            : rank == 3 ? 2.6f : rank == 2 ? 1.6f : 3.6f;
                        Vector3 idleGoal = _homeStation + new Vector3(
                            UnityEngine.Random.Range(-lateralSpread, lateralSpread),
                            0f,
                            UnityEngine.Random.Range(-forwardSpread, forwardSpread));
                        goal = WalkHomeDeckPath(ship, _localStation, idleGoal);
                        _homeIdleUntil = Time.time + UnityEngine.Random.Range(3f, 8f);
                    }
                } else {
                    _homeIdleUntil = -1f;
                    // Otherwise walk back to the assigned station and stay there.
                    goal = WalkHomeDeckPath(ship, _localStation, _homeStation);
                }
            }

            // Ending a defence clears any idle timer, so the crewman can start a new idle at once.
            if (wasDefendingDeck && !_defendingDeck) {
                _homeIdleUntil = -1f;
            }

            // Publish only a goal meaningfully new here or to the replicated one.
            ZDO zdo = _view == null ? null : _view.GetZDO();
            // The published goal is read back so a goal that differs only from the ZDO copy still
            // gets written.
            Vector3 published = zdo == null ? goal : new Vector3(zdo.GetFloat("AtlasPirateCrewHomeGoalX"),
                zdo.GetFloat("AtlasPirateCrewHomeGoalY"), zdo.GetFloat("AtlasPirateCrewHomeGoalZ"));
            // 0.09 is 0.3 m squared; a goal within 0.3 m of both the local and the published goal
            // is dropped to spare network writes.
            if ((goal - _homeWalkGoal).sqrMagnitude < 0.09f && (goal - published).sqrMagnitude < 0.09f) {
                return;
            }
            _homeWalkGoal = goal;
            if (zdo != null) {
                zdo.Set("AtlasPirateCrewHomeGoalX", goal.x);
                zdo.Set("AtlasPirateCrewHomeGoalY", goal.y);
                zdo.Set("AtlasPirateCrewHomeGoalZ", goal.z);
            }
        }

        /// <summary>
        /// Deck this crewman occupies for crowding checks: the boarded ship, null while unresolved,
        /// or the home Ship once the station is resolved.
        /// </summary>
        private Ship GetCurrentDeck()
        {
            if (_boardedTargetActive) {
                return _boardedTargetShip;
            }

            if (!_stationResolved || _ship == null) {
                return null;
            }

            return _ship.ShipComponent;
        }

        // Crewmen per deck, rebuilt once per fixed-time stamp.
        private static List<PirateCrewAnchor> GetAnchorsOnDeck(Ship deck)
        {
            // The grouping is rebuilt when the fixed time has advanced, so every call within one
            // step sees the same snapshot.
            if (deck == null) {
                return NoAnchors;
            }

            if (_anchorsByDeckStamp != Time.fixedTime) {
                _anchorsByDeckStamp = Time.fixedTime;
                foreach (List<PirateCrewAnchor> deckList in AnchorsByDeck.Values) {
                    deckList.Clear();
                }

                // Crew with no current deck are not grouped.
                foreach (PirateCrewAnchor anchor in ActiveAnchors) {
                    Ship crewDeck = anchor == null ? null : anchor.GetCurrentDeck();
                    if (crewDeck == null) {
                        continue;
                    }

                    if (!AnchorsByDeck.TryGetValue(crewDeck, out List<PirateCrewAnchor> crewOnDeck)) {
                        crewOnDeck = new List<PirateCrewAnchor>();
                        AnchorsByDeck[crewDeck] = crewOnDeck;
                    }
                    crewOnDeck.Add(anchor);
                }

                // Drop stale or empty deck entries once the registry grows.
                if (AnchorsByDeck.Count > 32) {
                    // With more than 32 keys, destroyed ships and decks that ended up empty this
                    // step are removed so the dictionary does not keep growing.
                    StaleDecks.Clear();
                    foreach (KeyValuePair<Ship, List<PirateCrewAnchor>> entry in AnchorsByDeck) {
                        if (entry.Key == null || entry.Value.Count == 0) {
                            StaleDecks.Add(entry.Key);
                        }
                    }
                    for (int i = 0; i < StaleDecks.Count; i++) {
                        AnchorsByDeck.Remove(StaleDecks[i]);
                    }
                }
            }

            // The returned list is shared and is cleared on the next rebuild.
            return AnchorsByDeck.TryGetValue(deck, out List<PirateCrewAnchor> result)
                ? result
                : NoAnchors;
        }

        // A step that approaches another crewman closer than the minimum separation is refused.
        private bool WouldCrowdAnotherPirate(Ship deck, Vector3 current, Vector3 next)
        {
            // Without a deck there is nobody to crowd.
            if (deck == null) {
                return false;
            }

            // Skips crew that are dead, released, mid-leap or recovering, whose stored points do
            // not mark where they stand.
            foreach (PirateCrewAnchor other in GetAnchorsOnDeck(deck)) {
                if (other == null || other == this || other._character == null ||
                    other._character.IsDead() ||
                    other._releasedFromShip || other._boardingTransferActive ||
                    other._recoveryState != PirateRecoveryState.None) {
                    continue;
                }

                Vector3 otherOccupant;
                // Other boarders count only on this deck, by their boarded point; home crew count
                // by their local station on their own hull.
                if (other._boardedTargetActive) {
                    if (other._boardedTargetShip != deck) {
                        continue;
                    }
                    otherOccupant = other._boardedLocalStation;
                } else if (other._ship != null &&
                    other._ship.ShipComponent == deck &&
                    other._stationResolved) {
                    otherOccupant = other._localStation;
                } else {
                    continue;
                }

                // Only steps that end within 0.75 m and also get closer are refused, so two
                // crewmen already too close can still step apart. Example: other at 1 m, a step to
                // 0.7 m is refused; other at 0.6 m, a step to 0.7 m is allowed.
                float distanceToOccupant = FlatDistance(next, otherOccupant);
                if (distanceToOccupant < MinPirateSeparation &&
                    distanceToOccupant < FlatDistance(current, otherOccupant)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Half-width of the rail point by hull rank, used as the sideways x of the combat rail
        /// goal.
        /// </summary>
        private static float GetHomeRailX(int hullRank)
        {
            // Rail half-width by rank: 0.9 m at rank 2, 1.2 m at rank 3, 2.2 m above that, 0.75 m
            // at rank 1 and below.
            if (hullRank > 1) {
                switch (hullRank) {
                    case 3:
                        return 1.2f;
                    case 2:
                        return 0.9f;
                }
                return 2.2f;
            }
            return 0.75f;
        }

        // Walks toward the goal in partial steps, snapping each onto the deck surface;
        // returns the furthest reachable step.
        private Vector3 WalkHomeDeckPath(Ship ship, Vector3 from, Vector3 to)
        {
            // Goals within 5 cm on the flat are returned unchecked.
            if (FlatDistance(from, to) < 0.05f) {
                return to;
            }

            // Probes at 25, 50, 75 and 100% of the way, each at the height of the last accepted
            // point so the path follows deck height changes step by step.
            Vector3 best = from;
            const int steps = 4;
            for (int i = 1; i <= steps; i++) {
                Vector3 probe = Vector3.Lerp(from, to, i * 0.25f);
                probe.y = best.y;
                Vector3 nudged;
                // The walk stops at the first probe that finds no deck or lands within personal
                // space of another crewman's goal; the last accepted point is returned, which is
                // the start point if the first probe fails.
                if (!PirateShipController.TryProbeBoardedDeckPoint(ship, probe,
                    1.2f,
                    DeckWalkMaxStepUp,
                    _character,
                    out nudged,
                    DeckWalkMinimumSurfaceSpan,
                    true,
                    HomeWalkPersonalSpace) ||
                    IsHomeDeckPointReservedByOtherCrew(nudged)) {
                    break;
                }
                best = nudged;
            }
            return best;
        }

        /// <summary>
        /// True when another living, non-boarded crewman of the same home ship has its goal, or its
        /// current point if it has no goal, within 0.8 m of the point on the flat.
        /// </summary>
        private bool IsHomeDeckPointReservedByOtherCrew(Vector3 localPoint)
        {
            foreach (PirateCrewAnchor other in GetAnchorsOnDeck(GetHomeShipComponent())) {
                if (other == null || other == this || other._ship != _ship ||
                    other._boardedTargetActive || other._releasedFromShip ||
                    other._character == null || other._character.IsDead()) {
                    continue;
                }
                Vector3 otherGoal = other._homeWalkGoalValid
                    ? other._homeWalkGoal
                    : other._localStation;
                if (FlatDistance(localPoint, otherGoal) < HomeWalkPersonalSpace)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Inactive child colliders are included so parts enabled later are covered too.
        /// </summary>
        private Collider[] GetPirateColliders()
        {
            if (_pirateColliders == null || _pirateColliders.Length == 0) {
                _pirateColliders = GetComponentsInChildren<Collider>(true);
            }

            return _pirateColliders;
        }

        /// <summary>
        /// Empty array without a home ship.
        /// </summary>
        private Collider[] GetOwnShipColliders()
        {
            if (_ship == null) {
                return Array.Empty<Collider>();
            }

            if (_ownShipColliders == null || _ownShipColliders.Length == 0) {
                _ownShipColliders = _ship.GetComponentsInChildren<Collider>(true);
            }

            return _ownShipColliders;
        }

        /// <summary>
        /// Disables collisions between each crewman collider and each collider under otherShip,
        /// once per ship; the home ship and released crew are left out. The group is recorded so
        /// pruning or restoring can undo it.
        /// </summary>
        private void EnsureShipCollisionIgnored(Ship otherShip)
        {
            if (_releasedFromShip || otherShip == null) {
                return;
            }

            // The home hull is handled by ConfigureStationPhysics instead.
            if (_ship != null && otherShip.gameObject == _ship.gameObject) {
                return;
            }

            // A ship already in the list is not processed again.
            foreach (IgnoredShipCollisionGroup ignoredGroup in _ignoredExternalShips) {
                if (ignoredGroup != null && ignoredGroup.Ship == otherShip) {
                    return;
                }
            }

            Collider[] pirateColliders = GetPirateColliders();
            Collider[] otherColliders = otherShip.GetComponentsInChildren<Collider>(true);
            foreach (Collider otherCollider in otherColliders) {
                if (otherCollider == null) {
                    continue;
                }

                foreach (Collider pirateCollider in pirateColliders) {
                    if (pirateCollider == null || pirateCollider == otherCollider) {
                        continue;
                    }

                    Physics.IgnoreCollision(pirateCollider, otherCollider, true);
                }

                // Recorded for the quick lookup in IgnoreExternalShipCollision.
                _ignoredExternalShipColliders.Add(otherCollider);
            }

            // The collider array is stored as captured now so exactly these pairs are re-enabled
            // later.
            _ignoredExternalShips.Add(new IgnoredShipCollisionGroup {
                Ship = otherShip,
                Colliders = otherColliders
            });

            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            if (plugin == null)
                return;
            plugin.LogVerbose(
                "Pirate crew collision isolated from ship " +
                Utils.GetPrefabName(otherShip.gameObject) + ".");
        }

        /// <summary>
        /// A contact with an unknown ship's collider triggers the full ignore for that ship;
        /// colliders already ignored and the home hull return early.
        /// </summary>
        private void IgnoreExternalShipCollision(Collision collision)
        {
            if (_releasedFromShip || collision == null || collision.collider == null)
                return;
            if (_ignoredExternalShipColliders.Contains(collision.collider))
                return;

            Ship otherShip = collision.collider.GetComponentInParent<Ship>();
            if (otherShip == null || (_ship != null && otherShip.gameObject == _ship.gameObject))
                return;

            EnsureShipCollisionIgnored(otherShip);
        }

        /// <summary>
        /// Both enter and stay are handled, so a contact that persists still leads to the ignore.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            IgnoreExternalShipCollision(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            IgnoreExternalShipCollision(collision);
        }

        /// <summary>
        /// Every 0.75 s, undoes ignores for ships that are destroyed or 50 m or more from the home
        /// ship, or from the crewman when it has no home ship. The current boarded ship is kept at
        /// any distance. Iterates backwards so removal does not skip entries.
        /// </summary>
        private void PruneExternalShipCollisions()
        {
            if (_ignoredExternalShips.Count == 0 || Time.time < _nextExternalCollisionPrune)
                return;

            _nextExternalCollisionPrune = Time.time + 0.75f;
            Vector3 home = _ship != null ? _ship.transform.position : transform.position;
            for (int i = _ignoredExternalShips.Count - 1; i >= 0; i--) {
                IgnoredShipCollisionGroup group = _ignoredExternalShips[i];
                Ship otherShip = group == null ? null : group.Ship;
                bool tracked = _boardedTargetActive &&
                    otherShip != null && otherShip == _boardedTargetShip;
                // 2500 is 50 squared.
                if (!tracked && (otherShip == null ||
                    (otherShip.transform.position - home).sqrMagnitude >= 2500f))
                {
                    RestoreExternalShipCollisionGroup(group);
                    _ignoredExternalShips.RemoveAt(i);
                }
            }
        }

        // Re-enables collisions between this crewman and one ship's colliders.
        private void RestoreExternalShipCollisionGroup(
            IgnoredShipCollisionGroup group)
        {
            // Re-enables each pair and removes the colliders from the lookup set; the caller
            // removes the group from the list.
            if (group == null || group.Colliders == null)
                return;

            Collider[] pirateColliders = GetPirateColliders();
            foreach (Collider otherCollider in group.Colliders) {
                if (otherCollider == null)
                    continue;
                foreach (Collider pirateCollider in pirateColliders) {
                    if (pirateCollider == null || pirateCollider == otherCollider)
                        continue;
                    Physics.IgnoreCollision(pirateCollider, otherCollider, false);
                }
                _ignoredExternalShipColliders.Remove(otherCollider);
            }
        }

        /// <summary>
        /// Undoes every external ignore and empties both collections; with no groups it still
        /// clears the set.
        /// </summary>
        private void RestoreExternalShipCollisions()
        {
            if (_ignoredExternalShips.Count == 0) {
                _ignoredExternalShipColliders.Clear();
                return;
            }

            for (int i = _ignoredExternalShips.Count - 1; i >= 0; i--) {
                RestoreExternalShipCollisionGroup(_ignoredExternalShips[i]);
            }

            _ignoredExternalShips.Clear();
            _ignoredExternalShipColliders.Clear();
        }

        /// <summary>
        /// Turns gravity off for the pinned body, saving the original flag once, and ignores
        /// collisions with the home hull once; later calls change nothing unless a flag has been
        /// reset.
        /// </summary>
        private void ConfigureStationPhysics()
        {
            if (_body != null) {
                if (!_bodyStateCaptured) {
                    _bodyStateCaptured = true;
                    _originalUseGravity = _body.useGravity;
                    // Restored in RestoreBody.
                }
                // Written only when needed, so the body is not touched every step.
                if (_body.useGravity) {
                    _body.useGravity = false;
                }
            }

            // Skipped until a home ship exists; the flag stays false so a later call applies it.
            if (!_ignoredOwnHullCollisions && _ship != null) {
                Collider[] pirateColliders = GetPirateColliders();
                Collider[] ownShipColliders = GetOwnShipColliders();
                foreach (Collider pirateCollider in pirateColliders) {
                    if (pirateCollider == null)
                        continue;
                    foreach (Collider ownShipCollider in ownShipColliders) {
                        if (ownShipCollider == null || ownShipCollider == pirateCollider)
                            continue;
                        Physics.IgnoreCollision(pirateCollider, ownShipCollider, true);
                    }
                }
                _ignoredOwnHullCollisions = true;
            }
        }

        /// <summary>
        /// Moves both the rigidbody and the transform to the point when either is more than 1 mm
        /// away (1e-6 is 0.001 squared), so the body and the rendered transform agree within the
        /// same frame.
        /// </summary>
        private void SetAnchoredWorldPosition(Vector3 desiredPosition)
        {
            if (_body != null) {
                // Only write position when it actually changed.
                if ((_body.position - desiredPosition).sqrMagnitude > 0.000001f) {
                    _body.position = desiredPosition;
                }
                if ((transform.position - desiredPosition).sqrMagnitude > 0.000001f) {
                    transform.position = desiredPosition;
                }
                return;
            }

            if ((transform.position - desiredPosition).sqrMagnitude > 0.000001f) {
                transform.position = desiredPosition;
            }
        }

        /// <summary>
        /// Fires the character's jump trigger once per leap, after staging. It marks the jump done
        /// without playing when the leap is already past 40% or when there is no animator or no
        /// jump trigger parameter. Non-owners retry on each call; the owner goes through the synced
        /// animation's SetTrigger by reflection and falls back to the plain animator.
        /// </summary>
        private void TryPlayBoardingJumpAnimation()
        {
            if (_boardingJumpAnimationPlayed ||
                !_boardingTransferActive ||
                _character == null || _character.IsDead() ||
                GetBoardingTransferStagingProgress() < 1f) {
                return;
            }

            // A late start would show a jump near the landing, so the jump is marked done instead.
            if (GetBoardingTransferLeapProgress() > 0.4f) {
                _boardingJumpAnimationPlayed = true;
                return;
            }

            Animator animator = _character
                .GetComponentInChildren<Animator>(true);
            if (animator == null) {
                _boardingJumpAnimationPlayed = true;
                return;
            }

            // Looks for a trigger parameter named jump, case-insensitively, before firing it.
            bool jumpParameterExists = false;
            foreach (AnimatorControllerParameter parameter in animator.parameters) {
                if (parameter != null &&
                    parameter.type == AnimatorControllerParameterType.Trigger &&
                    string.Equals(parameter.name, "jump", StringComparison.OrdinalIgnoreCase)) {
                    jumpParameterExists = true;
                    break;
                }
            }
            if (!jumpParameterExists) {
                _boardingJumpAnimationPlayed = true;
                AtlasPirateShipsPlugin.Instance?.LogVerbose(
                    "Boarding animation: " + _character.name +
                    " has no jump trigger; leap plays without a jump pose.");
                return;
            }

            // Animation state is owner-only; keep retrying until this client owns it.
            if (_view != null && !_view.IsOwner()) {
                return;
            }

            bool triggerSent = false;
            try {
                // Field and method are looked up on each attempt; any exception is logged and the
                // plain animator trigger is used instead.
                FieldInfo zanimField = AccessTools.Field(typeof(Character), "m_zanim");
                object zanim = zanimField == null ? null : zanimField.GetValue(_character);
                if (zanim != null) {
                    MethodInfo setTrigger = AccessTools.Method(
                        zanim.GetType(), "SetTrigger", new[] { typeof(string) });
                    if (setTrigger != null) {
                        setTrigger.Invoke(zanim, new object[] { "jump" });
                        triggerSent = true;
                    }
                }
            } catch (Exception ex) {
                AtlasPirateShipsPlugin.Instance?.LogVerbose(
                    "Boarding animation: synchronized jump trigger failed: " + ex.Message);
            }
            if (!triggerSent) {
                animator.SetTrigger("jump");
                triggerSent = true;
            }

            // triggerSent is true on both paths here, so the jump is not retried after this point.
            _boardingJumpAnimationPlayed = triggerSent;
            AtlasPirateShipsPlugin.Instance?.LogVerbose(
                "Boarding animation: jump trigger " +
                (triggerSent ? "sent" : "not sent") +
                " for " + _character.name + ".");
        }

        /// <summary>
        /// Spawns the takeoff puff and whoosh once per leap at the end of staging, using the home
        /// hull's velocity and rotation, or no velocity for a return-home leap.
        /// </summary>
        private void TryPlayBoardingTakeoffFx()
        {
            if (!_boardingTransferActive || _boardingTakeoffFxPlayed ||
                GetBoardingTransferStagingProgress() < 1f) {
                return;
            }

            // The takeoff effect is skipped once the leap is more than 32% through, so late
            // joiners see no stale puff.
            if (GetBoardingTransferLeapProgress() > 0.32f) {
                _boardingTakeoffFxPlayed = true;
                return;
            }

            // Marked before spawning so a repeated call cannot spawn twice.
            _boardingTakeoffFxPlayed = true;
            Vector3 origin = _body == null ? transform.position : _body.position;
            bool returningHome = _recoveryState == PirateRecoveryState.ReturningHome;
            Vector3 hullVelocity = returningHome
                ? Vector3.zero
                : GetShipPointVelocity(_ship == null ? null : _ship.GetComponent<Ship>(), origin);
            Quaternion shipRotation = returningHome || _ship == null
                ? transform.rotation
                : _ship.transform.rotation;
            SpawnBoardingSmokePuff(
                origin,
                false,
                hullVelocity,
                shipRotation);
            PlayBoardingTransferSound(origin, false);
        }

        /// <summary>
        /// Spawns the landing puff and thump once per leap, carrying the boarded hull's point
        /// velocity.
        /// </summary>
        private void TryPlayBoardingLandingFx(Vector3 landingPosition)
        {
            if (_boardingLandingFxPlayed)
                return;

            _boardingLandingFxPlayed = true;
            Vector3 hullVelocity = GetShipPointVelocity(_boardedTargetShip, landingPosition);
            Quaternion shipRotation = _boardedTargetShip == null
                ? transform.rotation
                : _boardedTargetShip.transform.rotation;
            SpawnBoardingSmokePuff(
                landingPosition,
                true,
                hullVelocity,
                shipRotation);
            PlayBoardingTransferSound(landingPosition, true);
        }

        /// <summary>
        /// Plays a clip from a temporary 3D audio source 8 cm above the point; the object destroys
        /// itself 0.2 s after the clip ends. Landing is quieter, shorter-ranged and slightly lower
        /// in pitch.
        /// </summary>
        private static void PlayBoardingTransferSound(Vector3 worldPosition, bool landing)
        {
            AudioClip clip = landing
                ? GetBoardingLandingThumpClip()
                : GetBoardingTakeoffWhooshClip();
            if (clip == null)
                return;

            GameObject source = new GameObject(landing
                ? "AtlasPirateBoardingLandingSound"
                : "AtlasPirateBoardingTakeoffSound");
            source.transform.position = worldPosition + Vector3.up * 0.08f;
            AudioSource sound = source.AddComponent<AudioSource>();
            sound.clip = clip;
            sound.playOnAwake = false;
            sound.loop = false;
            // Full 3D blend with logarithmic rolloff from 2.5 m out to 22 m for landing or 28 m
            // for takeoff; doppler is kept low.
            sound.spatialBlend = 1f;
            sound.dopplerLevel = 0.1f;
            sound.rolloffMode = AudioRolloffMode.Logarithmic;
            sound.minDistance = 2.5f;
            sound.maxDistance = landing ? 22f : 28f;
            sound.volume = landing ? 0.195f : 0.2925f;
            sound.pitch = landing ? 0.96f : 1f;
            sound.Play();
            UnityEngine.Object.Destroy(source, clip.length + 0.2f);
        }

        // Procedural takeoff whoosh, generated once into one shared clip:
        // smoothed noise plus a falling tone under a sine envelope.
        private static AudioClip GetBoardingTakeoffWhooshClip()
        {
            // Builds a 0.34 s mono clip at 22,050 Hz once; later calls return the same clip.
            if (_boardingTakeoffWhooshClip != null) {
                return _boardingTakeoffWhooshClip;
            }

            const int sampleRate = 22050;
            // 0.34 s at 22,050 Hz is about 7,497 samples.
            int sampleCount = Mathf.CeilToInt(sampleRate * 0.34f);
            float[] samples = new float[sampleCount];
            uint noiseState = 2803523309u;
            float noise = 0f;
            for (int i = 0; i < sampleCount; i++) {
                float seconds = i / (float)sampleRate;
                float progress = i / (float)Mathf.Max(1, sampleCount - 1);
                // A linear congruential step; the fixed seed makes the noise identical each time
                // the clip is built.
                noiseState = noiseState * 1664525u + 1013904223u;
                // Sixteen bits of the state, scaled to the range -1 to 1.
                float raw = (((noiseState >> 8) & 0xFFFF) / 32767.5f) - 1f;
                // Smoothing rises from 0.14 to 0.42, so the noise starts dull and brightens toward
                // the end.
                float smoothing = Mathf.Lerp(0.14f, 0.42f, progress);
                noise = Mathf.Lerp(noise, raw, smoothing);
                // The envelope is zero at both ends and peaks mid-clip.
                float envelope = Mathf.Sin(progress * Mathf.PI);
                // A tone falling from 180 Hz to 95 Hz is mixed under the noise.
                float riseFrequency = Mathf.Lerp(180f, 95f, progress);
                float rise = Mathf.Sin(2f * Mathf.PI * riseFrequency * seconds);
                // The mix is 76% noise and 18% tone under the envelope and a 0.68 gain, so the
                // peak stays near 0.64.
                samples[i] = (noise * 0.76f + rise * 0.18f) * envelope * 0.68f;
            }
            // Mono and not streamed; the samples are copied in afterwards.
            _boardingTakeoffWhooshClip = AudioClip.Create(
                "AtlasPirateBoardingWhoosh",
                sampleCount,
                1,
                sampleRate,
                false);
            _boardingTakeoffWhooshClip.SetData(samples, 0);
            return _boardingTakeoffWhooshClip;
        }

        // Procedural landing thump: a low tone with a fast exponential fade over a noise burst.
        private static AudioClip GetBoardingLandingThumpClip()
        {
            // Same pattern as the whoosh: a 0.16 s clip of about 3,528 samples built once.
            if (_boardingLandingThumpClip != null) {
                return _boardingLandingThumpClip;
            }

            const int sampleRate = 22050;
            int sampleCount = Mathf.CeilToInt(sampleRate * 0.16f);
            float[] samples = new float[sampleCount];
            uint noiseState = 2957843053u;
            float noise = 0f;
            for (int i = 0; i < sampleCount; i++) {
                float seconds = i / (float)sampleRate;
                float progress = i / (float)Mathf.Max(1, sampleCount - 1);
                noiseState = noiseState * 1664525u + 1013904223u;
                float raw = (((noiseState >> 8) & 0xFFFF) / 32767.5f) - 1f;
                noise = Mathf.Lerp(noise, raw, 0.2f);
                // By the clip's end the tone envelope has fallen to about e^-6.5, roughly 0.0015
                // of its start; the noise burst fades faster with e^-10.
                float envelope = Mathf.Exp(-progress * 6.5f);
                // A 78 Hz tone gives the low body of the thump.
                float thud = Mathf.Sin(2f * Mathf.PI * 78f * seconds) *
                    envelope;
                float impact = noise * Mathf.Exp(-progress * 10f);
                samples[i] = (thud * 0.46f + impact * 0.2f) * 0.68f;
            }
            _boardingLandingThumpClip = AudioClip.Create(
                "AtlasPirateBoardingLandingThump",
                sampleCount,
                1,
                sampleRate,
                false);
            _boardingLandingThumpClip.SetData(samples, 0);
            return _boardingLandingThumpClip;
        }

        /// <summary>
        /// Velocity of the ship's rigidbody at a world point, rotation included; zero without a
        /// ship or body. Looks on the ship, then on its parents.
        /// </summary>
        private static Vector3 GetShipPointVelocity(Ship ship, Vector3 worldPoint)
        {
            if (ship == null) {
                return Vector3.zero;
            }

            Rigidbody body = ship.GetComponent<Rigidbody>();
            if (body == null) {
                body = ship.GetComponentInParent<Rigidbody>();
            }

            return body == null ? Vector3.zero : body.GetPointVelocity(worldPoint);
        }

        // A smoke puff at takeoff and landing, built from a native prefab with its
        // network components stripped, so it stays local to this client.
        private static GameObject SpawnBoardingSmokePuff(
            Vector3 worldPosition,
            bool landing,
            Vector3 inheritedVelocity,
            Quaternion shipRotation)
        {
            // Builds a local-only smoke puff from the first available prefab in the list. The copy
            // is instantiated under an inactive staging object, its sync and net view components
            // are stripped, and its particle systems become one-shot world-space bursts, enlarged
            // for the effect.
            if (ZNetScene.instance == null) {
                return null;
            }

            // Prefabs are tried in order; the burst size depends on which one loaded.
            const string smokePrefabNames = "vfx_Smoked,vfx_spawn_small,vfx_spawn";
            string[] prefabNames = smokePrefabNames.Split(',');
            GameObject prefab = null;
            string loadedPrefabName = string.Empty;
            foreach (string prefabName in prefabNames) {
                prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab != null) {
                    loadedPrefabName = prefabName;
                    break;
                }
            }
            if (prefab == null) {
                AtlasPirateShipsPlugin.Instance?.LogVerbose(
                    "Boarding VFX: no native smoke/spawn prefab was available; skipping puff.");
                return null;
            }

            Vector3 puffPosition = worldPosition + Vector3.up *
                (landing ? 0.04f : 0.05f);
            GameObject staging = new GameObject("AtlasPirateBoardingVfxStaging");
            staging.SetActive(false);
            // A child of an inactive parent is itself inactive, so the copy's components are not
            // enabled before being stripped.
            GameObject puff = UnityEngine.Object.Instantiate(prefab, staging.transform);
            if (puff == null) {
                UnityEngine.Object.Destroy(staging);
                return null;
            }
            puff.name = landing
                ? "AtlasPirateBoardingLandingSmoke"
                : "AtlasPirateBoardingTakeoffSmoke";
            puff.transform.position = puffPosition;
            puff.transform.rotation = shipRotation;
            puff.transform.localScale = Vector3.one * (landing ? 1.05f : 1.35f);
            // DestroyImmediate removes the network components at once, before the object first
            // becomes active.
            foreach (ZSyncTransform synced in puff.GetComponentsInChildren<ZSyncTransform>(true)) {
                if (synced != null) UnityEngine.Object.DestroyImmediate(synced);
            }
            foreach (ZNetView netView in puff.GetComponentsInChildren<ZNetView>(true)) {
                if (netView != null) UnityEngine.Object.DestroyImmediate(netView);
            }

            ParticleSystem[] systems =
                puff.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems) {
                if (system == null) {
                    continue;
                }
                // Example for takeoff: a prefab start size of 1 becomes 1.75 and a start lifetime
                // of 1 s becomes 1.65 s.
                ParticleSystem.MainModule main = system.main;
                main.loop = false;
                main.playOnAwake = false;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startSizeMultiplier *= landing ? 1.4f : 1.75f;
                main.startLifetimeMultiplier *= landing ? 1.45f : 1.65f;
                ParticleSystem.EmissionModule emission = system.emission;
                // Continuous emission is disabled; particles come only from the explicit Emit
                // below.
                emission.enabled = false;
            }

            // Un-parent and activate, then fire one burst per system.
            puff.transform.SetParent(null, true);
            // Activated only after being detached with its world pose kept.
            puff.SetActive(true);
            UnityEngine.Object.Destroy(staging);
            foreach (ParticleSystem system in systems) {
                if (system == null) {
                    continue;
                }
                // Each system is cleared and restarted so its burst starts from an empty state.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                system.Play(true);
                // Burst sizes: 30 takeoff and 18 landing particles per system for the first
                // prefab, 12 and 7 for the fallbacks.
                int burstCount = loadedPrefabName == "vfx_Smoked"
                    ? (landing ? 18 : 30)
                    : (landing ? 7 : 12);
                system.Emit(burstCount);
                // The emitted particles inherit the hull's velocity.
                int count = system.particleCount;
                // Particles are read back and shifted by the hull velocity so the smoke travels
                // with the ship; skipped for a near-zero velocity.
                if (count > 0 && inheritedVelocity.sqrMagnitude > 0.0001f) {
                    ParticleSystem.Particle[] held = new ParticleSystem.Particle[count];
                    int drawn = system.GetParticles(held);
                    for (int p = 0; p < drawn; p++) {
                        held[p].velocity += inheritedVelocity;
                    }
                    system.SetParticles(held, drawn);
                }
            }
            // Bound the puff's lifetime explicitly.
            UnityEngine.Object.Destroy(puff, landing ? 2.35f : 2.85f);
            // Lifetime ends at 2.85 s for takeoff and 2.35 s for landing.
            return puff;
        }

        /// <summary>
        /// Seconds since the leap began. With no leap active it returns the full 1.31 s, so
        /// progress reads as finished. Network ticks are preferred so clients agree; without them a
        /// local start time is used, set on first need.
        /// </summary>
        private double GetBoardingTransferElapsedSeconds()
        {
            if (!_boardingTransferActive) {
                return BoardingTransferStagingDurationSeconds + BoardingTransferLeapDurationSeconds;
            }

            if (_boardingTransferStartTicks > 0L && ZNet.instance != null) {
                long now = ZNet.instance.GetTime().Ticks;
                // Ticks are 100 ns each, so dividing by TicksPerSecond gives seconds; a negative
                // difference clamps to zero.
                return Math.Max(0d, (now - _boardingTransferStartTicks) / (double)TimeSpan.TicksPerSecond);
            }

            if (_boardingTransferLocalStartTime < 0f) {
                _boardingTransferLocalStartTime = Time.time;
            }
            return Math.Max(0f, Time.time - _boardingTransferLocalStartTime);
        }

        /// <summary>
        /// Staging progress from 0 to 1 over 0.46 s; a return-home leap has no staging and reads 1
        /// at once.
        /// </summary>
        private float GetBoardingTransferStagingProgress()
        {
            if (_recoveryState == PirateRecoveryState.ReturningHome)
                return 1f;
            return Mathf.Clamp01((float)(GetBoardingTransferElapsedSeconds() /
                BoardingTransferStagingDurationSeconds));
        }

        /// <summary>
        /// Leap progress from 0 to 1 over 0.85 s after staging. Example: 0.885 s elapsed on a
        /// boarding leap gives (0.885 - 0.46) / 0.85 = 0.5.
        /// </summary>
        private float GetBoardingTransferLeapProgress()
        {
            double elapsed = GetBoardingTransferElapsedSeconds();
            if (_recoveryState != PirateRecoveryState.ReturningHome) {
                elapsed -= BoardingTransferStagingDurationSeconds;
            }
            return Mathf.Clamp01((float)(elapsed /
                BoardingTransferLeapDurationSeconds));
        }

        /// <summary>
        /// Positions the crewman along a boarding or return-home transfer. During staging it slides
        /// from the start point to the launch point on the home deck with smoothstep easing and the
        /// deck's velocity. Then it follows a parabolic arc to the landing point, re-aimed each
        /// call from the ships' current transforms. At the end it plays landing effects, and the
        /// owner closes the transfer and publishes that.
        /// </summary>
        private void UpdateBoardingTransferLeap()
        {
            if (!_boardingTransferActive || !_boardedTargetActive ||
                _boardedTargetShip == null) {
                return;
            }

            // The landing point is recomputed from the boarded ship's current transform, so the
            // arc follows a moving target.
            Vector3 landingPosition = _boardedTargetShip.transform.TransformPoint(_boardedLocalStation);
            double elapsed = GetBoardingTransferElapsedSeconds();
            bool returningHome = _recoveryState == PirateRecoveryState.ReturningHome;

            if (!returningHome && elapsed < BoardingTransferStagingDurationSeconds) {
                // Without a home ship the launch point falls back to the start point, so the slide
                // stays in place.
                Vector3 launchPosition = _ship == null
                    ? _boardingTransferStartWorld
                    : _ship.transform.TransformPoint(_boardingLaunchLocalStation);
                float moveT = Mathf.Clamp01((float)(
                    elapsed / BoardingTransferStagingMoveSeconds));
                // Smoothstep, 3t² - 2t³. Example: t 0.5 gives 0.5 and t 0.25 gives 0.156.
                float movement = moveT * moveT * (3f - 2f * moveT);
                Vector3 stagedPosition = Vector3.Lerp(
                    _boardingTransferStartWorld,
                    launchPosition,
                    movement);
                SetAnchoredWorldPosition(stagedPosition);
                // A non-kinematic body is given the home deck's velocity so physics carries it
                // with the ship between pins.
                if (_body != null && !_body.isKinematic) {
                    Vector3 homeHullVelocity = _ship == null
                        ? Vector3.zero
                        : _ship.GetDeckVelocity(stagedPosition);
                    _body.linearVelocity = homeHullVelocity;
                    _body.angularVelocity = Vector3.zero;
                }
                // The crewman turns to face the landing point once it is more than 5 cm away on
                // the flat (0.0025 is 0.05 squared).
                Vector3 lookDirection = landingPosition - stagedPosition;
                lookDirection.y = 0f;
                if (lookDirection.sqrMagnitude > 0.0025f) {
                    transform.rotation = Quaternion.LookRotation(lookDirection.normalized, Vector3.up);
                }
                return;
            }

            TryPlayBoardingJumpAnimation();
            TryPlayBoardingTakeoffFx();

            float leapT = GetBoardingTransferLeapProgress();
            float normalizedT = leapT * leapT * (3f - 2f * leapT);

            // Return-home leaps launch from the recorded world point, since the crewman was not on
            // the home deck.
            Vector3 launchPoint = returningHome || _ship == null
                ? _boardingTransferStartWorld
                : _ship.transform.TransformPoint(_boardingLaunchLocalStation);
            Vector3 horizontal = landingPosition - launchPoint;
            horizontal.y = 0f;
            float distance = horizontal.magnitude;
            // Example: a 10 m gap gives 1.35 + 0.8 = 2.15 m; a 20 m gap would give 2.95 m and is
            // capped at 2.4 m.
            float arcHeight = Mathf.Clamp(
                BoardingTransferLeapMinArcHeight + distance * 0.08f,
                BoardingTransferLeapMinArcHeight,
                BoardingTransferLeapMaxArcHeight);
            Vector3 desiredPosition = Vector3.Lerp(launchPoint, landingPosition, normalizedT);
            // 4h·t(1-t) is 0 at both ends and h at t = 0.5. The height uses raw leap progress
            // while the horizontal uses the eased value.
            desiredPosition.y += 4f * arcHeight * leapT * (1f - leapT);

            SetAnchoredWorldPosition(desiredPosition);

            // Velocities are zeroed during the arc so physics does not pull the body off the
            // scripted path; WakeUp keeps the body from sleeping.
            if (_body != null && !_body.isKinematic) {
                if (_body.linearVelocity.sqrMagnitude > 0.000001f) {
                    _body.linearVelocity = Vector3.zero;
                }
                if (_body.angularVelocity.sqrMagnitude > 0.000001f) {
                    _body.angularVelocity = Vector3.zero;
                }
                _body.WakeUp();
            }

            Vector3 look = landingPosition - desiredPosition;
            look.y = 0f;
            if (look.sqrMagnitude > 0.0025f) {
                transform.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
            }

            // Landing and completion run only once progress reaches 1.
            if (leapT < 1f) {
                return;
            }

            TryPlayBoardingLandingFx(landingPosition);
            // The owner completes the recovery and publishes it; other clients hold the crewman at
            // the home landing point until the owner's state arrives.
            if (returningHome) {
                if (IsCrewOwner()) {
                    CompleteReturnHomeTransfer();
                } else {
                    SnapToBoardedStation(false);
                }
                return;
            }

            // Only the owner ends the leap and writes that; other clients keep calling this with
            // progress clamped at 1 until their refresh clears the flag.
            if (IsCrewOwner()) {
                _boardingTransferActive = false;
                _boardingTransferStartTicks = 0L;
                _boardingTransferLocalStartTime = -1f;

                if (_view != null && _view.GetZDO() != null) {
                    ZDO zdo = _view.GetZDO();
                    zdo.Set("AtlasPirateCrewBoardingTransferActive", false);
                    zdo.Set("AtlasPirateCrewBoardingTransferStartTicks", 0L);
                }
            }
            SnapToBoardedStation(false);
        }

        /// <summary>
        /// Pins the crewman to its boarded local point and gives a non-kinematic body the hull's
        /// point velocity and no spin; optionally aligns rotation with the ship.
        /// </summary>
        private void SnapToBoardedStation(bool snapRotation)
        {
            if (!_boardedTargetActive || _boardedTargetShip == null)
                return;
            Vector3 desiredPosition = _boardedTargetShip.transform.TransformPoint(
                _boardedLocalStation);

            SetAnchoredWorldPosition(desiredPosition);

            if (_body != null && !_body.isKinematic) {
                // The hull body comes from GetShipBody; without one the crewman is given zero
                // velocity.
                Rigidbody hullBody = PirateReflection.GetShipBody(_boardedTargetShip);
                Vector3 hullVelocity = hullBody == null
                    ? Vector3.zero
                    : hullBody.GetPointVelocity(desiredPosition);
                if ((_body.linearVelocity - hullVelocity).sqrMagnitude > 0.000001f) {
                    _body.linearVelocity = hullVelocity;
                }
                if (_body.angularVelocity.sqrMagnitude > 0.000001f) {
                    _body.angularVelocity = Vector3.zero;
                }
            }

            if (snapRotation) {
                transform.rotation = _boardedTargetShip.transform.rotation;
            }
        }

        /// <summary>
        /// Home-deck counterpart of SnapToBoardedStation, resolving the station first if needed and
        /// using the ship's deck velocity.
        /// </summary>
        private void SnapToStation(bool snapRotation)
        {
            if (_ship == null)
                return;

            if (!_stationResolved) {
                ResolveStation();
            }

            Vector3 desiredPosition = _ship.transform.TransformPoint(_localStation);

            SetAnchoredWorldPosition(desiredPosition);

            if (_body != null && !_body.isKinematic) {
                Vector3 deckVelocity = _ship.GetDeckVelocity(desiredPosition);
                if ((_body.linearVelocity - deckVelocity).sqrMagnitude > 0.000001f) {
                    _body.linearVelocity = deckVelocity;
                }
                if (_body.angularVelocity.sqrMagnitude > 0.000001f) {
                    _body.angularVelocity = Vector3.zero;
                }
            }

            if (snapRotation) {
                transform.rotation = _ship.transform.rotation;
            }
        }

        /// <summary>
        /// Leaves the boarded ship: external collisions are restored and boarded and leap state
        /// cleared, then the crewman leaps home at once if the home ship accepts returning boarders
        /// and its hull is within 6 m, or otherwise enters stranded recovery. Released, missing or
        /// dead characters are ignored.
        /// </summary>
        internal void HandleBoardedTargetLost()
        {
            if (_releasedFromShip || _character == null || _character.IsDead())
                return;

            RestoreExternalShipCollisions();
            _boardedTargetActive = false;
            _boardedTargetShip = null;
            _boardedTargetPrefab = string.Empty;
            _boardedTargetZdoId = ZDOID.None;
            _boardedTargetMissingSince = -1f;
            _boardingTransferActive = false;
            _boardingTransferStartTicks = 0L;
            _boardingTransferLocalStartTime = -1f;
            _boardingTakeoffFxPlayed = false;
            _boardingLandingFxPlayed = false;
            _boardingJumpAnimationPlayed = false;

            // Example: a crewman 4 m from the home hull leaps straight back; at 10 m it is
            // stranded and leaps back only once within 3.5 m.
            if (_ship != null && _ship.CanReceiveReturningBoarder() &&
                _ship.GetHullSurfaceDistance(transform.position) <= ImmediateHomeRecoveryHullGap) {
                BeginReturnHomeTransfer();
            } else {
                EnterStrandedHomeRecovery();
            }
        }

        /// <summary>
        /// Unpins the crewman completely: home and external collision ignores are undone and
        /// gravity restored, so it falls or swims under normal physics. The owner writes a cleared
        /// boarding state and resets the last-damage-by-player flag.
        /// </summary>
        private void EnterStrandedHomeRecovery()
        {
            _recoveryState = PirateRecoveryState.Stranded;
            _releasedFromShip = false;
            _nonSwimmerWaterSince = -1f;
            _nextHomeRecoveryCheck = 0f;

            RestoreOwnHullCollisions();
            RestoreExternalShipCollisions();
            RestoreBody();

            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            if (IsCrewOwner()) {
                ZDO zdo = _view.GetZDO();
                zdo.Set("AtlasPirateCrewRecoveryState", (int)_recoveryState);
                zdo.Set("AtlasPirateCrewReleased", false);
                zdo.Set("AtlasPirateCrewBoarded", false);
                zdo.Set("AtlasPirateCrewBoardingTargetPrefab", string.Empty);
                zdo.Set("AtlasPirateCrewBoardingTargetZdo", ZDOID.None);
                zdo.Set("AtlasPirateCrewBoardingTransferActive", false);
                zdo.Set("AtlasPirateCrewBoardingTransferStartTicks", 0L);
                zdo.Set("AtlasPirateLastDamageByPlayer", false);
            }
            plugin?.LogVerbose("Boarded pirate became stranded and will attempt to recover to its home ship.");
        }

        /// <summary>
        /// Owner-only, each physics step while stranded: runs the drowning check, then every 0.25 s
        /// leaps home once the hull surface is within 3.5 m and the ship accepts returning
        /// boarders.
        /// </summary>
        private void UpdateStrandedHomeRecovery(AtlasPirateShipsPlugin plugin)
        {
            if (plugin == null || !IsCrewOwner())
                return;

            // The drowning check runs before the timer gate, so it is evaluated every step.
            UpdateOverboardSurvival(plugin);
            if (_character == null || _character.IsDead())
                return;

            if (Time.time < _nextHomeRecoveryCheck)
                return;

            _nextHomeRecoveryCheck = Time.time + 0.25f;
            if (_ship == null || !_ship.CanReceiveReturningBoarder())
                return;

            float hullGap = _ship.GetHullSurfaceDistance(transform.position);
            if (hullGap <= SwimmingHomeRecoveryHullGap) {
                BeginReturnHomeTransfer();
            }
        }

        /// <summary>
        /// Starts the leap back to the home ship by reusing the boarding fields, with the home Ship
        /// as target and the home station as landing point. The ReturningHome state makes the
        /// timeline skip staging and launch from the current world position.
        /// </summary>
        private void BeginReturnHomeTransfer()
        {
            if (_ship == null || !_ship.CanReceiveReturningBoarder() || _character == null ||
                _character.IsDead()) {
                return;
            }

            // The home Ship component is the landing frame; without it nothing changes.
            Ship homeShip = _ship.GetShipComponent();
            if (homeShip == null)
                return;

            if (!_stationResolved) {
                ResolveStation();
            }

            // The start is where the crewman is now, in the water or on another deck.
            _boardingTransferStartWorld = _body == null
                ? transform.position
                : _body.position;
            _boardingTransferStartTicks = ZNet.instance == null
                ? 0L
                : ZNet.instance.GetTime().Ticks;
            _boardingTransferLocalStartTime = Time.time;
            _boardingTransferActive = true;
            _boardingTakeoffFxPlayed = false;
            _boardingLandingFxPlayed = false;
            _boardingJumpAnimationPlayed = false;
            _recoveryState = PirateRecoveryState.ReturningHome;
            _releasedFromShip = false;

            _boardedTargetActive = true;
            _boardedTargetShip = homeShip;
            _boardedTargetPrefab = Utils.GetPrefabName(homeShip.gameObject);
            _boardedTargetZdoId = GetShipZdoId(homeShip);
            _boardedLocalStation = _homeStation;
            _boardedWalkGoal = _homeStation;
            _boardedTargetMissingSince = -1f;

            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            // The owner publishes the leap so other clients replay it; the launch keys are not
            // written because a return leap does not read them.
            if (IsCrewOwner()) {
                ZDO zdo = _view.GetZDO();
                zdo.Set("AtlasPirateCrewRecoveryState", (int)_recoveryState);
                zdo.Set("AtlasPirateCrewReleased", false);
                zdo.Set("AtlasPirateCrewBoarded", true);
                zdo.Set("AtlasPirateCrewBoardingTargetPrefab",
                    _boardedTargetPrefab ?? string.Empty);
                zdo.Set("AtlasPirateCrewBoardingTargetZdo", _boardedTargetZdoId);
                zdo.Set("AtlasPirateCrewBoardingLocalX", _boardedLocalStation.x);
                zdo.Set("AtlasPirateCrewBoardingLocalY", _boardedLocalStation.y);
                zdo.Set("AtlasPirateCrewBoardingLocalZ", _boardedLocalStation.z);
                zdo.Set("AtlasPirateCrewBoardingTransferStartTicks", _boardingTransferStartTicks);
                zdo.Set("AtlasPirateCrewBoardingTransferStartX", _boardingTransferStartWorld.x);
                zdo.Set("AtlasPirateCrewBoardingTransferStartY", _boardingTransferStartWorld.y);
                zdo.Set("AtlasPirateCrewBoardingTransferStartZ", _boardingTransferStartWorld.z);
                zdo.Set("AtlasPirateCrewBoardingTransferActive", true);
            }

            // Gravity goes off, ClearMovementIntent is called and the arc's first step is applied
            // immediately.
            ConfigureStationPhysics();
            PirateReflection.ClearMovementIntent(_character);
            UpdateBoardingTransferLeap();
            plugin?.LogVerbose("Stranded pirate launched back toward its original pirate ship.");
        }

        /// <summary>
        /// Ends a return-home leap: boarding, leap and recovery fields are reset, the owner
        /// publishes the cleared state, external ignores are undone, and the crewman is
        /// re-stationed and pinned to the home deck.
        /// </summary>
        private void CompleteReturnHomeTransfer()
        {
            _recoveryState = PirateRecoveryState.None;
            _releasedFromShip = false;
            _boardedTargetActive = false;
            _boardedTargetShip = null;
            _boardedTargetPrefab = string.Empty;
            _boardedTargetZdoId = ZDOID.None;
            _boardedTargetMissingSince = -1f;
            _boardingTransferActive = false;
            _boardingTransferStartTicks = 0L;
            _boardingTransferLocalStartTime = -1f;
            _boardingTakeoffFxPlayed = false;
            _boardingLandingFxPlayed = false;
            _boardingJumpAnimationPlayed = false;
            _nonSwimmerWaterSince = -1f;

            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            if (IsCrewOwner()) {
                ZDO zdo = _view.GetZDO();
                zdo.Set("AtlasPirateCrewRecoveryState", (int)PirateRecoveryState.None);
                zdo.Set("AtlasPirateCrewReleased", false);
                zdo.Set("AtlasPirateCrewBoarded", false);
                zdo.Set("AtlasPirateCrewBoardingTargetPrefab", string.Empty);
                zdo.Set("AtlasPirateCrewBoardingTargetZdo", ZDOID.None);
                zdo.Set("AtlasPirateCrewBoardingTransferActive", false);
                zdo.Set("AtlasPirateCrewBoardingTransferStartTicks", 0L);
            }

            RestoreExternalShipCollisions();
            // ResolveStation also resets the walk goal, so the crewman starts from its station.
            ResolveStation();
            ConfigureStationPhysics();
            SnapToStation(false);
            plugin?.LogVerbose("Stranded pirate recovered onto its original pirate ship.");
        }

        /// <summary>
        /// Owner-only drowning check: a crewman no higher than 0.35 m above the water level that is
        /// not swimming for 1.25 s is killed without loot. Swimming, leaving the water or a failed
        /// reflection call resets the timer.
        /// </summary>
        private void UpdateOverboardSurvival(AtlasPirateShipsPlugin plugin)
        {
            if (plugin == null || !IsCrewOwner() || _character == null || _character.IsDead())
                return;
            // Without the reflected IsSwimming method the check is skipped entirely.
            if (CharacterIsSwimmingMethod == null)
                return;

            float waterLevel = plugin.GetWaterLevel(transform.position.y);
            bool inWater = transform.position.y <= waterLevel + 0.35f;
            if (!inWater) {
                _nonSwimmerWaterSince = -1f;
                return;
            }

            bool isSwimming;
            try {
                object result = CharacterIsSwimmingMethod.Invoke(_character, null);
                // Anything other than a boxed true counts as not swimming.
                isSwimming = result is bool && (bool)result;
            } catch {
                // A call that throws resets the timer and does nothing else.
                _nonSwimmerWaterSince = -1f;
                return;
            }

            if (isSwimming) {
                _nonSwimmerWaterSince = -1f;
                return;
            }

            // The first non-swimming frame only starts the timer.
            if (_nonSwimmerWaterSince < 0f) {
                _nonSwimmerWaterSince = Time.time;
                return;
            }

            if (Time.time - _nonSwimmerWaterSince >= NonSwimmerWaterGraceSeconds) {
                ForceNoLootOverboardDeath();
            }
        }

        /// <summary>
        /// Kills the crewman with a reflected 1,000,000-point blunt hit after flagging the death as
        /// not caused by a player and disabling drops. If the damage call throws while the crewman
        /// is still alive, the no-loot flag and drops are switched back on.
        /// </summary>
        private void ForceNoLootOverboardDeath()
        {
            if (_character == null || _character.IsDead())
                return;
            if (CharacterDamageMethod == null) {
                AtlasPirateShipsPlugin.Instance?.LogVerbose(
                    "No-loot overboard cleanup has no compatible Character.Damage method; pirate was left alive.");
                return;
            }

            HitData hit = new HitData();
            // m_damage is found by reflection, public or not; if it or its m_blunt field is
            // missing the crewman is left alive.
            FieldInfo damageField = typeof(HitData).GetField("m_damage",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            bool configured = false;
            if (damageField != null) {
                object damage = damageField.GetValue(hit);
                if (damage != null) {
                    FieldInfo bluntField = damage.GetType().GetField("m_blunt",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (bluntField != null) {
                        bluntField.SetValue(damage, 1e6f);
                        // Writing the value back covers a value-type damage field, whose boxed
                        // copy would otherwise be discarded.
                        damageField.SetValue(hit, damage);
                        configured = true;
                    }
                }
            }

            if (!configured) {
                AtlasPirateShipsPlugin.Instance?.LogVerbose(
                    "No-loot overboard cleanup could not configure fatal HitData; pirate was left alive.");
                return;
            }

            // The flags are written before the damage call so anything reacting to the death
            // already sees them.
            ZDO zdo = _view == null ? null : _view.GetZDO();
            try {
                if (zdo != null) {
                    zdo.Set("AtlasPirateLastDamageByPlayer", false);
                    zdo.Set("AtlasPirateKilledByPlayer", false);
                    zdo.Set("AtlasPirateForcedNoLootDeath", true);
                }
                PirateReflection.SetCharacterDropsEnabled(_character, false);
                CharacterDamageMethod.Invoke(_character, new object[] { hit });
                AtlasPirateShipsPlugin.Instance?.LogVerbose(
                    "Non-swimming overboard pirate was removed without loot or player credit.");
            } catch (Exception ex) {
                if (_character != null && !_character.IsDead()) {
                    if (zdo != null) {
                        zdo.Set("AtlasPirateForcedNoLootDeath", false);
                    }
                    PirateReflection.SetCharacterDropsEnabled(_character, true);
                }
                AtlasPirateShipsPlugin.Instance?.LogVerbose(
                    "No-loot overboard pirate cleanup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Called when the crewman loses its home ship. A boarder still on another deck keeps
        /// boarding but drops the home link and own-hull ignores; anyone else is fully released.
        /// Once released, further calls only restore the body.
        /// </summary>
        internal void ReleaseFromHomeShip()
        {
            if (_releasedFromShip) {
                RestoreBody();
                return;
            }

            // A return-home leap is excluded because its target is the home hull being dropped.
            if (_boardedTargetActive && _recoveryState != PirateRecoveryState.ReturningHome) {
                RestoreOwnHullCollisions();
                _ship = null;
                _ownShipColliders = null;
                _stationResolved = false;
                return;
            }

            ReleaseFromShip();
        }

        /// <summary>
        /// Cuts the crewman loose from every deck: recovery and boarding state are cleared, the
        /// owner publishes the release, collision ignores and gravity are restored, and the home
        /// link is dropped so TryResolveShip will not re-attach it.
        /// </summary>
        internal void ReleaseFromShip()
        {
            if (_releasedFromShip) {
                RestoreBody();
                return;
            }

            _releasedFromShip = true;
            _recoveryState = PirateRecoveryState.None;
            _boardedTargetActive = false;
            _boardedTargetShip = null;
            _boardedTargetPrefab = string.Empty;
            _boardedTargetZdoId = ZDOID.None;
            _boardedTargetMissingSince = -1f;
            _boardingTransferActive = false;
            _boardingTransferStartTicks = 0L;
            _boardingTransferLocalStartTime = -1f;
            _boardingTakeoffFxPlayed = false;
            _boardingLandingFxPlayed = false;

            if (IsCrewOwner()) {
                ZDO zdo = _view.GetZDO();
                zdo.Set("AtlasPirateCrewReleased", true);
                zdo.Set("AtlasPirateCrewRecoveryState", (int)PirateRecoveryState.None);
                zdo.Set("AtlasPirateCrewBoarded", false);
                zdo.Set("AtlasPirateCrewBoardingTargetPrefab", string.Empty);
                zdo.Set("AtlasPirateCrewBoardingTargetZdo", ZDOID.None);
                zdo.Set("AtlasPirateCrewBoardingTransferActive", false);
                zdo.Set("AtlasPirateCrewBoardingTransferStartTicks", 0L);
                zdo.Set("AtlasPirateLastDamageByPlayer", false);
            }

            // RestoreOwnHullCollisions needs _ship and its collider cache, so it must run before
            // they are cleared below.
            RestoreOwnHullCollisions();
            RestoreExternalShipCollisions();
            RestoreBody();

            // Released crewmen no longer belong to a home ship.
            _ship = null;
            _ownShipColliders = null;
            _stationResolved = false;
        }

        internal PirateShipController GetShipController()
        {
            return _ship;
        }

        /// <summary>
        /// Registry membership test; a character stays a member until its anchor is disabled or
        /// destroyed, even when dead.
        /// </summary>
        internal static bool IsActivePirateCharacter(Character character)
        {
            return character != null && ActivePirateCharacters.Contains(character);
        }

        /// <summary>
        /// Looks the character up by game object; false for unknown objects or destroyed
        /// characters.
        /// </summary>
        internal static bool TryGetActivePirate(GameObject pirateObject, out Character character)
        {
            character = null;
            return pirateObject != null &&
                ActivePiratesByObject.TryGetValue(pirateObject, out character) &&
                character != null;
        }

        /// <summary>
        /// Collects living, non-released crew of one ship ID and generation, including boarders
        /// away from home; appends without checking for duplicates.
        /// </summary>
        internal static void CollectActiveCrewForShip(
            int shipId, int crewGeneration, List<Character> result)
        {
            if (result == null || shipId <= 0 || ActiveAnchors.Count == 0)
                return;

            foreach (PirateCrewAnchor anchor in ActiveAnchors) {
                if (anchor == null || !anchor.isActiveAndEnabled ||
                    anchor._releasedFromShip ||
                    anchor._parentShipId != shipId ||
                    anchor._crewGeneration != crewGeneration) {
                    continue;
                }
                Character character = anchor._character;
                if (character == null || character.IsDead())
                    continue;
                result.Add(character);
            }
        }

        // Deck walk for a settled boarder on the boarded ship.
        private void UpdateBoardedDeckWalk()
        {
            // A return-home leap also has a boarded target, so the recovery check keeps this from
            // walking during it.
            if (_boardedTargetShip == null || _recoveryState != PirateRecoveryState.None) {
                return;
            }

            // The owner re-plans every 1 s for ranged and 0.5 s for melee boarders; other clients
            // walk toward the goal the owner wrote into the boarding keys.
            if (IsCrewOwner() && Time.time >= _nextDeckWalkDecision) {
                _nextDeckWalkDecision = Time.time +
                    (IsRangedBoarder()
                        ? DeckWalkDecisionInterval
                        : DeckWalkMeleeDecisionInterval);
                ChooseBoardedDeckWalkGoal();
            }

            // An attack or bow draw holds the walk in place, as published by the owner.
            if (GetReplicatedWalkHold()) {
                if (_deckWalking)
                    StopDeckWalk();
                return;
            }

            // Snaps onto the goal once within 2 cm.
            Vector3 remaining = _boardedWalkGoal - _boardedLocalStation;
            if (remaining.sqrMagnitude < 0.0004f) {
                _boardedLocalStation = _boardedWalkGoal;
                if (_deckWalking)
                    StopDeckWalk();
                return;
            }

            float delta = Mathf.Max(0.0001f, Time.fixedDeltaTime);
            // Example: at a 0.02 s step a melee boarder moves 7 cm and a ranged one 4 cm.
            float maxStep = IsRangedBoarder()
                ? DeckWalkSpeed
                : DeckWalkMeleeSpeed;
            Vector3 next = Vector3.MoveTowards(
                _boardedLocalStation,
                _boardedWalkGoal,
                maxStep * delta);
            // A crowding step is skipped without clearing the goal.
            if (WouldCrowdAnotherPirate(_boardedTargetShip, _boardedLocalStation, next)) {
                if (_deckWalking)
                    StopDeckWalk();
                return;
            }

            _deckWalkLocalVelocity = (next - _boardedLocalStation) / delta;
            _boardedLocalStation = next;
            if (!_deckWalking && _character != null) {
                _deckWalking = true;
                DeckWalkers[_character] = this;
            }
        }

        /// <summary>
        /// Same four-probe path walk as WalkHomeDeckPath, but with a 1.2 m clearance value, no
        /// check against other crew's goals and no early return for short moves.
        /// </summary>
        private Vector3 WalkDeckPath(Ship ship, Vector3 from, Vector3 to)
        {
            Vector3 best = from;
            for (int i = 1; i <= 4; i++) {
                Vector3 probe = Vector3.Lerp(from, to, i * 0.25f);
                probe.y = best.y;
                Vector3 nudged;
                if (!PirateShipController.TryProbeBoardedDeckPoint(ship, probe,
                    1.2f,
                    DeckWalkMaxStepUp,
                    _character,
                    out nudged,
                    DeckWalkMinimumSurfaceSpan,
                    true,
                    1.2f)) {
                    break;
                }
                best = nudged;
            }
            return best;
        }

        /// <summary>
        /// Distance on the horizontal plane only.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// The owner computes the hold from its own attack state and writes the ZDO only on change;
        /// non-owners return the value last read in the boarding refresh.
        /// </summary>
        private bool GetReplicatedWalkHold()
        {
            if (!IsCrewOwner()) {
                return _remoteWalkHold;
            }

            bool hold = IsDeckWalkBlockedByAttack();
            if (hold != _publishedWalkHold) {
                _publishedWalkHold = hold;
                ZDO zdo = _view == null ? null : _view.GetZDO();
                if (zdo != null) {
                    zdo.Set("AtlasPirateCrewWalkHold", hold);
                }
            }
            return hold;
        }

        /// <summary>
        /// True while the character is attacking or drawing a bow.
        /// </summary>
        private bool IsDeckWalkBlockedByAttack()
        {
            if (_character == null) {
                return false;
            }
            return _character.InAttack() || _character.IsDrawingBow();
        }

        /// <summary>
        /// Ranged means the current weapon uses the bow or crossbow skill or a projectile attack;
        /// no weapon counts as melee.
        /// </summary>
        private bool IsRangedBoarder()
        {
            Humanoid humanoid = _character as Humanoid;
            ItemDrop.ItemData weapon = humanoid == null ? null : humanoid.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null) {
                return false;
            }
            return weapon.m_shared.m_skillType == Skills.SkillType.Bows ||
                weapon.m_shared.m_skillType == Skills.SkillType.Crossbows ||
                (weapon.m_shared.m_attack != null &&
                    weapon.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile);
        }

        /// <summary>
        /// True when another living boarder on the same ship has its walk goal within 1.3 m of the
        /// point, or is still leaping toward a landing point within 1.3 m of it.
        /// </summary>
        internal static bool IsDeckPointReservedByOtherBoarder(Ship ship, Vector3 localPoint, Character self)
        {
            if (ship == null) {
                return false;
            }

            foreach (PirateCrewAnchor other in GetAnchorsOnDeck(ship)) {
                if (other == null || other._character == self || other._character == null ||
                    other._character.IsDead() || !other._boardedTargetActive ||
                    other._boardedTargetShip != ship) {
                    continue;
                }
                if (FlatDistance(localPoint, other._boardedWalkGoal) < BoarderReservationRadius ||
                    (other._boardingTransferActive &&
                        FlatDistance(localPoint, other._boardedLocalStation) < BoarderReservationRadius)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rank among living boarders on the same deck: the count of those with a lower slot index,
        /// ties broken by lower instance ID, so ranks differ. Example: slots 0, 2 and 2 give ranks
        /// 0, then 1 and 2 by instance ID.
        /// </summary>
        private int GetBoarderOrderOnDeck()
        {
            int order = 0;
            foreach (PirateCrewAnchor other in GetAnchorsOnDeck(_boardedTargetShip)) {
                if (other == null || other == this || other._character == null ||
                    other._character.IsDead() || !other._boardedTargetActive ||
                    other._boardedTargetShip != _boardedTargetShip) {
                    continue;
                }
                if (other._slotIndex < _slotIndex ||
                    (other._slotIndex == _slotIndex && other.GetInstanceID() < GetInstanceID())) {
                    order++;
                }
            }
            return order;
        }

        // Moves a boarder off a station shared with an earlier boarder.
        private bool TryFindUnstickPoint(Ship ship, out Vector3 point)
        {
            // Returns false unless an earlier-ranked boarder stands within 0.9 m; the first such
            // boarder found is used.
            point = _boardedLocalStation;
            // Only boarders ranked earlier are considered, so the later boarder of an overlapping
            // pair is the one that moves.
            int order = GetBoarderOrderOnDeck();
            foreach (PirateCrewAnchor other in GetAnchorsOnDeck(ship)) {
                if (other == null || other == this || other._character == null ||
                    other._character.IsDead() || !other._boardedTargetActive ||
                    other._boardedTargetShip != ship) {
                    continue;
                }
                if (FlatDistance(other._boardedLocalStation, _boardedLocalStation) >= 0.9f ||
                    other.GetBoarderOrderOnDeck() > order) {
                    continue;
                }

                // Direction away from the earlier boarder on the flat.
                Vector3 away = _boardedLocalStation - other._boardedLocalStation;
                away.y = 0f;
                if (away.sqrMagnitude < 0.0001f) {
                    // Exactly shared points use a per-slot fallback angle of slot × 2.1 radians,
                    // so boarders stacked on one spot head off in different directions.
                    away = new Vector3(Mathf.Cos(_slotIndex * 2.1f), 0f, Mathf.Sin(_slotIndex * 2.1f));
                }
                away.Normalize();
                Vector3 side = new Vector3(away.z, 0f, -away.x);
                // Probes 2 m out: straight away, to each side, then the two diagonals; the first
                // probe that finds deck wins.
                Vector3[] directions = {
                    away, side, -side, (away + side).normalized, (away - side).normalized
                };
                for (int i = 0; i < directions.Length; i++) {
                    Vector3 probe = _boardedLocalStation + directions[i] * 2f;
                    Vector3 found;
                    if (PirateShipController.TryProbeBoardedDeckPoint(ship, probe,
                        1.2f,
                        DeckWalkMaxStepUp,
                        _character,
                        out found,
                        DeckWalkMinimumSurfaceSpan,
                        true,
                        1.2f)) {
                        point = found;
                        return true;
                    }
                }
                // Only the first overlapping boarder is tried; if every probe fails the boarder
                // stays put.
                return false;
            }
            return false;
        }

        /// <summary>
        /// Ends the walk: zero velocity makes GetDeckWalkSpeeds report zero, and the character
        /// leaves DeckWalkers.
        /// </summary>
        private void StopDeckWalk()
        {
            _deckWalking = false;
            _deckWalkLocalVelocity = Vector3.zero;
            if (_character != null) {
                DeckWalkers.Remove(_character);
            }
        }

        /// <summary>
        /// Nearest living character on the same deck that ArePiratesAllied says is not allied with
        /// this crewman; null if none.
        /// </summary>
        private Character FindNearestEnemyPirateOnDeck(Ship deck)
        {
            Character nearest = null;
            float nearestSqr = float.MaxValue;
            foreach (PirateCrewAnchor other in GetAnchorsOnDeck(deck)) {
                Character character = other == null ? null : other._character;
                if (other == this || character == null || character.IsDead() ||
                    AtlasPirateShipsPlugin.ArePiratesAllied(_character, character)) {
                    continue;
                }
                float distanceSqr = (character.transform.position - transform.position).sqrMagnitude;
                if (distanceSqr < nearestSqr) {
                    nearestSqr = distanceSqr;
                    nearest = character;
                }
            }
            return nearest;
        }

        // The owner picks a deck goal near the nearest player (or hostile pirate)
        // on the boarded ship and publishes it to the other clients.
        private void ChooseBoardedDeckWalkGoal()
        {
            // First moves off a spot shared with an earlier boarder. Otherwise it approaches the
            // nearest living player on this ship, or the nearest hostile pirate when no player is
            // aboard, stopping at the standoff in a lane chosen by deck rank; blocked paths try
            // detours. A goal within 0.35 m of the current one is not republished.
            Ship deck = _boardedTargetShip;
            if (deck == null || _character == null || _character.IsDead()) {
                return;
            }

            Player nearestPlayer = null;
            float nearestSqr = float.MaxValue;
            // Players count only when GetPlayerShip reports this deck.
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; players != null && i < players.Count; i++) {
                Player player = players[i];
                if (player == null || player.IsDead() ||
                    PirateReflection.GetPlayerShip(player) != deck) {
                    continue;
                }
                float distanceSqr = (player.transform.position - transform.position).sqrMagnitude;
                if (distanceSqr < nearestSqr) {
                    nearestPlayer = player;
                    nearestSqr = distanceSqr;
                }
            }

            Character target = nearestPlayer != null
                ? nearestPlayer
                : FindNearestEnemyPirateOnDeck(deck);
            Vector3 goal = _boardedLocalStation;
            Vector3 unstickPoint;
            if (TryFindUnstickPoint(deck, out unstickPoint)) {
                goal = unstickPoint;
            } else if (target != null) {
                Vector3 targetLocal = deck.transform.InverseTransformPoint(target.transform.position);
                Vector3 offsetOnDeck = targetLocal - _boardedLocalStation;
                offsetOnDeck.y = 0f;
                float distanceOnDeck = offsetOnDeck.magnitude;
                float standoff = IsRangedBoarder()
                    ? DeckWalkRangedStandoff
                    : DeckWalkMeleeStandoff;
                // Within 0.4 m past the standoff the boarder keeps its spot.
                if (distanceOnDeck > standoff + 0.4f) {
                    Vector3 direction = offsetOnDeck / distanceOnDeck;
                    Vector3 perpendicular = new Vector3(direction.z, 0f, -direction.x);
                    int order = GetBoarderOrderOnDeck();
                    // Lanes alternate outward by deck rank: rank 0 in line, 1 at +1.3 m, 2 at -1.3
                    // m, 3 at +2.6 m, 4 at -2.6 m.
                    float lateral = order == 0
                        ? 0f
                        : (order + 1) / 2 * BoarderReservationRadius * ((order & 1) == 1 ? 1f : -1f);
                    Vector3 candidateLocal = targetLocal - direction * standoff + perpendicular * lateral;
                    candidateLocal.y = _boardedLocalStation.y;
                    Vector3 pathed = WalkDeckPath(deck, _boardedLocalStation, candidateLocal);
                    float pathedDistance = FlatDistance(pathed, candidateLocal);
                    goal = pathed;
                    // Same detour rule as TryChooseDeckDefenseGoal: probes up to 2 m ahead at 1.2
                    // m and 2.2 m to either side, accepted only when reached and at least 0.2 m
                    // better after a 0.25 m penalty.
                    if (pathedDistance > 0.3f) {
                        float reach = Mathf.Min(2f, distanceOnDeck);
                        for (int i = 0; i < DeckWalkDetourOffsets.Length; i++) {
                            Vector3 detour = _boardedLocalStation + direction * reach +
                                perpendicular * DeckWalkDetourOffsets[i];
                            detour.y = _boardedLocalStation.y;
                            Vector3 detourPath = WalkDeckPath(deck, _boardedLocalStation, detour);
                            if (FlatDistance(detourPath, detour) > 0.3f)
                                continue;
                            float detourDistance = FlatDistance(detourPath, candidateLocal) + 0.25f;
                            if (detourDistance < pathedDistance - 0.2f) {
                                pathedDistance = detourDistance;
                                goal = detourPath;
                            }
                        }
                    }
                }
            }

            // Moves of less than 0.35 m are dropped to limit network writes.
            if ((goal - _boardedWalkGoal).sqrMagnitude < 0.35f * 0.35f) {
                return;
            }
            _boardedWalkGoal = goal;
            // The goal goes into the same keys as the landing station;
            // RefreshBoardingStateFromNetwork on other clients takes it as their walk goal.
            ZDO zdo = _view == null ? null : _view.GetZDO();
            if (zdo != null) {
                zdo.Set("AtlasPirateCrewBoardingLocalX", goal.x);
                zdo.Set("AtlasPirateCrewBoardingLocalY", goal.y);
                zdo.Set("AtlasPirateCrewBoardingLocalZ", goal.z);
            }
        }

        /// <summary>
        /// Pushes this crewman's deck-walk speeds into the synced animator for a pinned character;
        /// unknown or unpinned characters are left alone.
        /// </summary>
        internal static void ApplyDeckWalkAnimation(Character character)
        {
            PirateCrewAnchor anchor;
            if (character == null || AnchorsByCharacter.Count == 0 ||
                !AnchorsByCharacter.TryGetValue(character, out anchor) ||
                anchor == null || !anchor.IsPinnedToDeck()) {
                return;
            }

            ZSyncAnimation zanim = character.GetZAnim();
            if (zanim == null) {
                return;
            }

            float forward;
            float sideways;
            anchor.GetDeckWalkSpeeds(out forward, out sideways);
            zanim.SetFloat(ForwardSpeedHash, forward);
            zanim.SetFloat(SidewaySpeedHash, sideways);
        }

        /// <summary>
        /// Replaces a forward or sideways speed about to be written for a pinned crewman's animator
        /// with the deck-walk value; other hashes and characters pass through unchanged.
        /// </summary>
        internal static void OverrideSpeedParameter(ZSyncAnimation zanim, int hash, ref float value)
        {
            PirateCrewAnchor anchor;
            if ((hash != ForwardSpeedHash && hash != SidewaySpeedHash) ||
                AnchorsByZAnim.Count == 0 || zanim == null ||
                !AnchorsByZAnim.TryGetValue(zanim, out anchor) ||
                anchor == null || !anchor.IsPinnedToDeck()) {
                return;
            }

            float forward;
            float sideways;
            anchor.GetDeckWalkSpeeds(out forward, out sideways);
            value = hash == ForwardSpeedHash ? forward : sideways;
        }

        /// <summary>
        /// Turns the local walk velocity into speeds along the character's facing: the deck frame
        /// converts it to world space, then dot products with forward and right give the two parts.
        /// Both are zero when not walking.
        /// </summary>
        private void GetDeckWalkSpeeds(out float forward, out float sideways)
        {
            forward = 0f;
            sideways = 0f;
            Transform deckFrame = _boardedTargetActive
                ? (_boardedTargetShip == null ? null : _boardedTargetShip.transform)
                : (_ship == null ? null : _ship.transform);
            if (!_deckWalking || deckFrame == null || _character == null) {
                return;
            }

            Vector3 worldVelocity = deckFrame.TransformDirection(_deckWalkLocalVelocity);
            forward = Vector3.Dot(worldVelocity, _character.transform.forward);
            sideways = Vector3.Dot(worldVelocity, _character.transform.right);
            // Without strafe support the full speed goes onto forward, so the character plays a
            // forward walk. Example: 1 forward and 1 sideways become about 1.414 forward.
            if (!AnimatorHasStrafeWalk()) {
                forward = new Vector2(forward, sideways).magnitude;
                sideways = 0f;
            }
        }

        /// <summary>
        /// Checks once whether the animator controller's name contains Draugr or Skeleton, and
        /// treats only those as strafe-capable.
        /// </summary>
        private bool AnimatorHasStrafeWalk()
        {
            if (_animatorStrafes < 0) {
                Animator animator = _character == null
                    ? null
                    : _character.GetComponentInChildren<Animator>();
                string controllerName = animator != null && animator.runtimeAnimatorController != null
                    ? animator.runtimeAnimatorController.name
                    : string.Empty;
                _animatorStrafes =
                    controllerName.IndexOf("Draugr", StringComparison.OrdinalIgnoreCase) < 0 &&
                    controllerName.IndexOf("Skeleton", StringComparison.OrdinalIgnoreCase) < 0
                        ? 0
                        : 1;
            }
            return _animatorStrafes == 1;
        }

        /// <summary>
        /// True while a pinned home-deck crewman that is not defending is walking and still more
        /// than 0.3 m from its goal; boarders and defenders are never held.
        /// </summary>
        internal static bool ShouldHoldAttackWhileWalking(Character character)
        {
            PirateCrewAnchor anchor;
            if (character == null || AnchorsByCharacter.Count == 0 ||
                !AnchorsByCharacter.TryGetValue(character, out anchor) ||
                anchor == null || !anchor._deckWalking || anchor._boardedTargetActive ||
                anchor._defendingDeck || !anchor.IsPinnedToDeck()) {
                return false;
            }
            return FlatDistance(anchor._localStation, anchor._homeWalkGoal) > 0.3f;
        }

        /// <summary>
        /// Makes the crewman captain with a new helm station and clears the idle and decision
        /// timers so the owner's next home-deck step picks a helm goal; the owner publishes the
        /// flag.
        /// </summary>
        internal void PromoteToCaptain(Vector3 helmStation)
        {
            _captain = true;
            _homeStation = helmStation;
            _homeIdleUntil = -1f;
            _nextHomeWalkDecision = 0f;
            RegisterCaptainTitle();
            ZDO zdo = _view == null ? null : _view.GetZDO();
            if (zdo != null && IsCrewOwner())
                zdo.Set("AtlasPirateCaptain", true);
        }

        /// <summary>
        /// Removes captaincy; the station stays where it was until ResolveStation runs again.
        /// </summary>
        internal void DemoteCaptain()
        {
            _captain = false;
            RegisterCaptainTitle();
            ZDO zdo = _view == null ? null : _view.GetZDO();
            if (zdo != null && IsCrewOwner())
                zdo.Set("AtlasPirateCaptain", false);
        }

        /// <summary>
        /// Boarded ship for a crewman that has landed and is not released; null while leaping or
        /// when not boarded.
        /// </summary>
        internal static Ship GetSettledBoardedShip(Character character)
        {
            PirateCrewAnchor anchor;
            if (character == null ||
                !AnchorsByCharacter.TryGetValue(character, out anchor) ||
                anchor == null || !anchor._boardedTargetActive ||
                anchor._boardingTransferActive || anchor._releasedFromShip) {
                return null;
            }
            return anchor._boardedTargetShip;
        }

        /// <summary>
        /// Pinned means alive, not released, not leaping or recovering, and attached to a resolved
        /// boarded ship or, when not boarding, to a home ship.
        /// </summary>
        private bool IsPinnedToDeck()
        {
            if (_releasedFromShip || _boardingTransferActive ||
                _recoveryState != PirateRecoveryState.None ||
                _character == null || _character.IsDead()) {
                return false;
            }

            return _boardedTargetActive
                ? _boardedTargetShip != null
                : _ship != null;
        }

        /// <summary>
        /// Keeps CaptainCharacters in step with _captain.
        /// </summary>
        private void RegisterCaptainTitle()
        {
            if (_character == null)
                return;

            if (_captain) {
                CaptainCharacters.Add(_character);
            } else {
                CaptainCharacters.Remove(_character);
            }
        }

        /// <summary>
        /// Prefixes the display name for registered captains; titled strings are cached per base
        /// name, so repeated lookups reuse one string.
        /// </summary>
        internal static void ApplyCaptainTitle(Character character, ref string name)
        {
            if (character == null || string.IsNullOrEmpty(name) ||
                !CaptainCharacters.Contains(character)) {
                return;
            }

            string titled;
            if (!CaptainTitleCache.TryGetValue(name, out titled)) {
                titled = "Captain " + name;
                CaptainTitleCache[name] = titled;
            }
            name = titled;
        }

        /// <summary>
        /// Sets or clears the hull attack target; a target stays valid for 2.5 s unless set again,
        /// and a null target removes the crewman from HullAttackers.
        /// </summary>
        internal void SetHullAttackTarget(StaticTarget target)
        {
            _hullAttackTarget = target;
            if (target != null) {
                _hullAttackUntil = Time.time + 2.5f;
                HullAttackers.Add(this);
                return;
            }

            if (HullAttackers.Count > 0) {
                HullAttackers.Remove(this);
            }
        }

        /// <summary>
        /// Returns the stored hull target only until it expires; expired entries are not removed
        /// from HullAttackers here.
        /// </summary>
        internal static StaticTarget GetHullAttackTarget(Character character)
        {
            PirateCrewAnchor anchor;
            if (HullAttackers.Count == 0 || character == null ||
                !AnchorsByCharacter.TryGetValue(character, out anchor) ||
                anchor == null || anchor._hullAttackTarget == null ||
                Time.time > anchor._hullAttackUntil) {
                return null;
            }
            return anchor._hullAttackTarget;
        }

        internal static bool AnyHullAttackers
        {
            get { return HullAttackers.Count > 0; }
        }

        /// <summary>
        /// Tier of the attacker's home ship, or 0 for non-crew and crew without a home ship.
        /// </summary>
        internal static int GetAttackerTier(Character attacker)
        {
            PirateCrewAnchor anchor;
            if (attacker != null && AnchorsByCharacter.TryGetValue(attacker, out anchor) &&
                anchor != null && anchor._ship != null) {
                return anchor._ship.Tier;
            }
            return 0;
        }

        /// <summary>
        /// Forwards a landed hit to the attacker's home ship; ignored when there is none.
        /// </summary>
        internal static void ReportLandedHit(Character attacker)
        {
            PirateCrewAnchor anchor;
            if (attacker != null && AnchorsByCharacter.TryGetValue(attacker, out anchor) &&
                anchor != null && anchor._ship != null) {
                anchor._ship.NotifyLandedHit();
            }
        }

        /// <summary>
        /// Forwards an attack start to the character's home ship; ignored when there is none.
        /// </summary>
        internal static void ReportAttackStarted(Character character)
        {
            PirateCrewAnchor anchor;
            if (character != null && AnchorsByCharacter.TryGetValue(character, out anchor) &&
                anchor != null && anchor._ship != null) {
                anchor._ship.NotifyAttackStarted();
            }
        }

        /// <summary>
        /// Removes the character from the static registries other than ActiveAnchors, which the
        /// callers handle.
        /// </summary>
        private void UnregisterActivePirate()
        {
            HullAttackers.Remove(this);
            if (_character != null) {
                ActivePirateCharacters.Remove(_character);
                CaptainCharacters.Remove(_character);
                DeckWalkers.Remove(_character);
                AnchorsByCharacter.Remove(_character);
                if (_zanim != null) {
                    AnchorsByZAnim.Remove(_zanim);
                }
            }
            if (gameObject != null) {
                ActivePiratesByObject.Remove(gameObject);
            }
        }

        // True when the nearest active pirate is within the radius of the position
        // and the local player is not closer to it than that pirate.
        internal static bool IsDetachedAudioFromPirate(Vector3 position, float radius)
        {
            // The 0.25 is added to the player's squared distance, so the player must be clearly
            // closer. Example: a crewman at 4 m (16) and the player at 3.9 m (15.21 + 0.25 =
            // 15.46) still returns false.
            if (ActiveAnchors.Count == 0 || radius <= 0f) {
                return false;
            }

            float radiusSqr = radius * radius;
            float nearestSqr = float.MaxValue;
            foreach (PirateCrewAnchor anchor in ActiveAnchors) {
                if (anchor == null || !anchor.isActiveAndEnabled) {
                    continue;
                }
                float distanceSqr = (anchor.transform.position - position).sqrMagnitude;
                if (distanceSqr < nearestSqr) {
                    nearestSqr = distanceSqr;
                }
            }

            if (nearestSqr > radiusSqr) {
                return false;
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null &&
                (localPlayer.transform.position - position).sqrMagnitude + 0.25f < nearestSqr) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Re-enables the home hull pairs disabled by ConfigureStationPhysics; without a home ship
        /// it only clears the flag.
        /// </summary>
        private void RestoreOwnHullCollisions()
        {
            if (!_ignoredOwnHullCollisions || _ship == null) {
                _ignoredOwnHullCollisions = false;
                return;
            }

            Collider[] pirateColliders = GetPirateColliders();
            Collider[] ownShipColliders = GetOwnShipColliders();
            foreach (Collider pirateCollider in pirateColliders) {
                if (pirateCollider == null)
                    continue;
                foreach (Collider ownShipCollider in ownShipColliders) {
                    if (ownShipCollider == null || ownShipCollider == pirateCollider)
                        continue;
                    Physics.IgnoreCollision(pirateCollider, ownShipCollider, false);
                }
            }
            _ignoredOwnHullCollisions = false;
        }

        /// <summary>
        /// Puts back the gravity flag saved by ConfigureStationPhysics; does nothing if nothing was
        /// saved.
        /// </summary>
        private void RestoreBody()
        {
            if (!_bodyStateCaptured || _body == null) {
                return;
            }

            _body.useGravity = _originalUseGravity;
            _bodyStateCaptured = false;
        }

        /// <summary>
        /// Disabling undoes the registry entries and physics changes, so a disabled crewman leaves
        /// no ignored collisions or altered gravity behind; OnEnable re-registers it.
        /// </summary>
        private void OnDisable()
        {
            ActiveAnchors.Remove(this);
            UnregisterActivePirate();
            RestoreOwnHullCollisions();
            RestoreExternalShipCollisions();
            RestoreBody();
        }

        /// <summary>
        /// Same cleanup as OnDisable; repeating it after OnDisable changes nothing, because each
        /// step removes entries or is guarded by a flag.
        /// </summary>
        private void OnDestroy()
        {
            ActiveAnchors.Remove(this);
            UnregisterActivePirate();
            RestoreOwnHullCollisions();
            RestoreExternalShipCollisions();
            RestoreBody();
        }

        /// <summary>
        /// One ship's colliders as captured when they were ignored, so exactly these pairs can be
        /// re-enabled.
        /// </summary>
        private sealed class IgnoredShipCollisionGroup
        {
            internal Ship Ship;
            internal Collider[] Colliders;
        }

        /// <summary>
        /// Stored in the ZDO as its integer value; loaders clamp it to 0 through 2.
        /// </summary>
        private enum PirateRecoveryState
        {
            None = 0,
            Stranded = 1,
            ReturningHome = 2,
        }
    }
}
