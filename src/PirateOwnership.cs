/*
 * Decides which peer owns the ZDOs of pirate ships and crew. A client that owns an object uses
 * FindHandoffTarget with TransferOwnership to pass it to a closer player who has the mod. It uses
 * ShouldAdoptOrphan to decide whether to take an object whose owner is absent or lacks the mod.
 * Mod presence is read from the "AtlasPirateShipsInstalled" flag on each player's ZDO. On the
 * server, AdoptOrphanedPiratesBeforeCleanup gives ownerless pirate ZDOs to the nearest ready peer
 * with the mod. All distances are horizontal, and IsPeerConnected caches the network player list
 * in ConnectedPeers for two seconds.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AtlasPirateShips
{
    /// <summary>
    /// ZDO ownership helpers for pirate ships and their crew.
    /// </summary>
    internal static class PirateOwnership
    {
        /// <summary>
        /// The local player must be at least this many horizontal metres from the object before it
        /// hands the object off.
        /// </summary>
        private const float HandoffMinimumOwnerDistance = 80f;
        /// <summary>
        /// A candidate must be closer than the local player by at least this many metres, so two
        /// players at nearly equal range do not trade ownership back and forth.
        /// </summary>
        private const float HandoffMarginMeters = 40f;
        private const float PeerRefreshSeconds = 2f;
        /// <summary>
        /// This holds the Time.time when ConnectedPeers is next rebuilt. It starts at zero, so the
        /// first IsPeerConnected call rebuilds the set.
        /// </summary>
        private static float _nextPeerRefresh;

        internal static long LocalPeerId => ZDOMan.GetSessionID();

        internal static bool IsOwner(ZNetView view)
        {
            return view != null && view.IsValid() && view.IsOwner();
        }

        internal static bool PlayerHasMod(Player player)
        {
            if (player == null) return false;
            // The local player is counted as having the mod without reading its ZDO.
            if (player == Player.m_localPlayer) return true;
            ZNetView view = player.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            return zdo != null && zdo.GetBool("AtlasPirateShipsInstalled", false);
        }

        internal static long GetPlayerPeerId(Player player)
        {
            if (player == null) return 0L;
            ZNetView view = player.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            // The owner of the player's character ZDO serves as that player's peer id. The value 0
            // means unknown, and callers skip it.
            return zdo != null ? zdo.GetOwner() : 0L;
        }

        /// <summary>
        /// Returns the nearest other player with this mod only when they are closer than
        /// the local player by a margin and the local player is far enough away;
        /// otherwise the current owner keeps the object.
        /// </summary>
        internal static long FindHandoffTarget(Vector3 position)
        {
            long local = LocalPeerId;
            Player localPlayer = Player.m_localPlayer;
            // A missing or dead local player gets float.MaxValue. Both handoff tests below then
            // pass as soon as any candidate is found.
            float localDistance = localPlayer != null && !localPlayer.IsDead()
                ? HorizontalDistance(localPlayer.transform.position, position)
                : float.MaxValue;

            Player best = null;
            float bestDistance = float.MaxValue;
            List<Player> players = Player.GetAllPlayers();
            if (players is null) return 0L;
            for (int i = 0; i < players.Count; i++)
            {
                Player candidate = players[i];
                if (candidate == null || candidate == localPlayer || candidate.IsDead()
                    || !PlayerHasMod(candidate))
                    continue;
                long peer = GetPlayerPeerId(candidate);
                // Candidates with no id, or whose character ZDO is owned by this session, are
                // skipped.
                if (peer == 0L || peer == local)
                    continue;
                float d = HorizontalDistance(candidate.transform.position, position);
                if (d < bestDistance) { bestDistance = d; best = candidate; }
            }
            if (best == null)
                return 0L;
            // For example, with the local player at 120 m and the best candidate at 70 m, 50 ≥ 40
            // and 120 ≥ 80, so the candidate's id is returned. With the local player at 70 m and
            // the candidate at 20 m, the margin holds but 70 < 80, so 0 is returned.
            bool strictlyCloser = localDistance - bestDistance >= HandoffMarginMeters;
            bool ownerWellOutsideInterior = localDistance >= HandoffMinimumOwnerDistance;
            if (!(strictlyCloser && ownerWellOutsideInterior))
                return 0L;
            // A return of 0 from any path means the current owner keeps the object.
            return GetPlayerPeerId(best);
        }

        /// <summary>
        /// Decides whether the local player should take over a pirate ship or crew ZDO whose
        /// owner is gone: only when no closer living player with this mod is present.
        /// </summary>
        internal static bool ShouldAdoptOrphan(ZDO zdo, Vector3 position)
        {
            if (zdo is null) return false;
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || localPlayer.IsDead()) return false;

            long owner = zdo.GetOwner();
            // Adoption goes ahead only when the owner is unset, not connected, or is a loaded
            // player known to lack the mod.
            if (owner != 0L && IsPeerConnected(owner) && !IsPlayerPeerWithoutMod(owner))
                return false;
            float localDistance = HorizontalDistance(localPlayer.transform.position, position);
            List<Player> players = Player.GetAllPlayers();
            if (players != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    Player remote = players[i];
                    if (remote == null || remote == localPlayer || remote.IsDead()) continue;
                    if (!PlayerHasMod(remote)) continue;
                    // Only a strictly closer living player with the mod blocks adoption; a tie on
                    // distance does not.
                    if (HorizontalDistance(remote.transform.position, position) < localDistance)
                        return false;
                }
            }
            return true;
        }

        internal static bool IsPlayerPeerWithoutMod(long peer)
        {
            List<Player> players = Player.GetAllPlayers();
            if (players is null) return false;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                // A peer that matches no loaded player makes this return false, so an unknown
                // owner is never treated as lacking the mod.
                if (player != null && GetPlayerPeerId(player) == peer)
                    return !PlayerHasMod(player);
            }
            return false;
        }

        internal static void TransferOwnership(ZNetView view, long newOwner)
        {
            // Only the current owner may reassign the object, and 0, the no-target value from
            // FindHandoffTarget, is ignored.
            if (!IsOwner(view) || newOwner == 0L)
                return;
            ZDO zdo = view.GetZDO();
            if (zdo.GetOwner() != newOwner)
                zdo.SetOwner(newOwner);
        }
        
        private static bool IsPeerConnected(long peer)
        {
            // The local session is always treated as connected, without checking the list.
            if (peer == LocalPeerId) return true;
            if (Time.time >= _nextPeerRefresh)
            {
                _nextPeerRefresh = Time.time + PeerRefreshSeconds;
                // The set is rebuilt from scratch from ZNet's player list, keyed by the UserID of
                // each entry's character id.
                ConnectedPeers.Clear();
                if (ZNet.instance != null)
                {
                    var peers = ZNet.instance.GetPlayerList();
                    if (peers != null)
                        for (int i = 0; i < peers.Count; i++)
                        {
                            ZNet.PlayerInfo info = peers[i];
                            long uid = info.m_characterID.UserID;
                            if (uid != 0L) ConnectedPeers.Add(uid);
                        }
                }
            }
            // An empty set, for example when there is no ZNet instance, treats every peer as
            // connected. ShouldAdoptOrphan then adopts only if the owner is a player without the
            // mod.
            if (ConnectedPeers.Count == 0) return true;
            if (ConnectedPeers.Contains(peer)) return true;
            // Loaded players whose character ZDO owner matches the peer also count as connected,
            // which covers peers absent from the cached set.
            List<Player> players = Player.GetAllPlayers();
            if (players != null)
                for (int i = 0; i < players.Count; i++)
                    if (players[i] != null && GetPlayerPeerId(players[i]) == peer)
                        return true;
            return false;
        }

        // Valheim removes non-persistent ZDOs whose owner is no longer connected. On the
        // server, hand such pirate ship/crew ZDOs to the nearest connected player with this
        // mod before that cleanup runs.
        internal static void AdoptOrphanedPiratesBeforeCleanup(ZDOMan zdoMan)
        {
            ZNet network = ZNet.instance;
            if (zdoMan is null || network == null || !network.IsServer()) return;

            List<KeyValuePair<long, Vector3>> peers = new List<KeyValuePair<long, Vector3>>();
            HashSet<long> liveOwners = new HashSet<long>();
            foreach (ZNetPeer peer in network.GetPeers())
            {
                if (peer is null)
                    continue;
                // Every peer, ready or not, counts as a live owner, so its objects are left alone.
                // Only ready peers whose character ZDO carries the mod flag become adoption
                // candidates.
                liveOwners.Add(peer.m_uid);
                ZDO characterZdo = peer.m_characterID == ZDOID.None
                    ? null
                    : zdoMan.GetZDO(peer.m_characterID);
                if (!peer.IsReady() || characterZdo == null
                    || !characterZdo.GetBool("AtlasPirateShipsInstalled", false))
                    continue;
                peers.Add(new KeyValuePair<long, Vector3>(peer.m_uid, peer.m_refPos));
            }
            long localSession = ZDOMan.GetSessionID();
            // The server's own session is always live. On a listen server the local player is also
            // a candidate, at its own position; a dedicated server adds no position.
            liveOwners.Add(localSession);
            if (Player.m_localPlayer != null && !network.IsDedicated())
                peers.Add(new KeyValuePair<long, Vector3>(localSession,
                    Player.m_localPlayer.transform.position));
            if (peers.Count == 0)
                return;

            Dictionary<ZDOID, ZDO> byId;
            // The private ZDO table is read through a Harmony field reference. If that read
            // throws, the whole pass is skipped and logged.
            try { byId = ZdoManObjectsById(zdoMan); }
            catch (System.Exception e)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate orphan adoption skipped: " + e.Message);
                return;
            }
            if (byId is null)
                return;

            // This is compared against squared horizontal distance, which caps adoption at 300 m.
            // For example, a ZDO 200 m from a peer gives 40000 ≤ 90000 and qualifies.
            const float maxAdoptionDistanceSqr = 300f * 300f;
            int moved = 0;
            foreach (ZDO zdo in byId.Values)
            {
                // Persistent ZDOs are skipped.
                if (zdo == null || zdo.Persistent)
                    continue;
                // Only ZDOs without a connected owner are at risk of being removed.
                if (!zdo.HasOwner() || !liveOwners.Contains(zdo.GetOwner()))
                {
                    if (!zdo.GetBool("AtlasPirateShip", false)
                        && !zdo.GetBool("AtlasPirateCrew", false))
                        continue;

                    Vector3 zdoPosition = zdo.GetPosition();
                    long bestPeer = 0L;
                    float bestDistance = maxAdoptionDistanceSqr;
                    for (int i = 0; i < peers.Count; i++)
                    {
                        Vector3 peerPosition = peers[i].Value;
                        float dx = peerPosition.x - zdoPosition.x;
                        float dz = peerPosition.z - zdoPosition.z;
                        float distance = dx * dx + dz * dz;
                        // Because the test is > rather than >=, a later peer at exactly the same
                        // distance replaces an earlier one.
                        if (distance > bestDistance)
                            continue;
                        bestDistance = distance;
                        bestPeer = peers[i].Key;
                    }
                    // When no candidate is within 300 m, the ZDO keeps its disconnected owner.
                    if (bestPeer == 0L)
                        continue;
                    zdo.SetOwner(bestPeer);
                    moved++;
                }
            }

            if (moved > 0)
            {
                AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                if (plugin is null)
                    return;
                plugin.LogInfo("A player disconnected; handed " + moved.ToString()
                    + " of their pirate ship/crew objects to the nearest connected player instead of deleting them.");
            }
        }
        /// <summary>
        /// Height is ignored, so a player far above or below the object is measured by map position
        /// only.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static readonly HashSet<long> ConnectedPeers = new HashSet<long>();
        /// <summary>
        /// This is a Harmony accessor for ZDOMan's private m_objectsByID dictionary, created once
        /// when the class is initialized.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ZdoManObjectsById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
    }
}
