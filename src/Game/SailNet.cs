using System;
using HarmonyLib;
using Sailwright.Core;
using UnityEngine;

namespace Sailwright.Game
{
    /// <summary>
    /// The design is stored as a string on the ship's ZDO; a paint request goes to the ship's owner,
    /// who writes the copy everyone reads.
    /// </summary>
    internal static class SailNet
    {
        /// <summary>
        /// Every peer running the mod must use these same strings for designs, claims and requests
        /// to reach each other.
        /// </summary>
        public const string DesignKey = "Sailwright_Design";
        public const string ClaimKey = "Sailwright_Painter";
        public const string RpcName = "Sailwright_SetDesign";

        /// <summary>
        /// Idempotent: a duplicate registration throws an ArgumentException, which is ignored.
        /// </summary>
        public static void Register(Ship ship)
        {
            ZNetView nview = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid()) return;
            try
            {
                // The handler captures this ship and view, so each hull answers only for itself.
                nview.Register<string>(RpcName, (long sender, string design) => OnRequest(ship, nview, sender, design));
            }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Asks whoever holds the hull's ZDO to write the design: handled locally when this machine
        /// is the owner, otherwise sent by RPC.
        /// </summary>
        public static void Request(Ship ship, string design)
        {
            ZNetView nview = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid()) return;

            // Designs are normalised before sending; an empty string means vanilla.
            string wire = string.IsNullOrEmpty(design) ? "" : SailDesign.Normalise(design);
            if (nview.IsOwner())
            {
                // The owner handles its own request with its own session ID, which Identify maps
                // to the local player.
                OnRequest(ship, nview, ZDOMan.GetSessionID(), wire);
            }
            else
            {
                nview.InvokeRPC(RpcName, wire);
            }
        }

        private static void OnRequest(Ship ship, ZNetView nview, long sender, string design)
        {
            // Only the current owner writes; a request that arrives after ownership has moved is
            // dropped without reply, and the requester's panel times out.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            if (!Identify(sender, out long playerId, out bool admin))
            {
                SailwrightPlugin.Debug($"Paint request from unknown peer {sender} ignored.");
                return;
            }
            if (!MayPaint(ship, playerId, admin))
            {
                SailwrightPlugin.Debug($"Paint request from player {playerId} on {ship.name} refused (not builder/painter/admin).");
                return;
            }

            var zdo = nview.GetZDO();
            // Normalised again on the owner, so the stored string never depends on the sender
            // having done it.
            string wire = string.IsNullOrEmpty(design) ? "" : SailDesign.Normalise(design);

            // The design is written before any claim, so an accepted paint always lands.
            zdo.Set(DesignKey, wire);

            // A ship without a creator is claimed by its first non-admin painter, unless the paint is empty.
            if (!admin && Creator(ship) == 0 && zdo.GetLong(ClaimKey, 0L) == 0L && wire.Length > 0)
                zdo.Set(ClaimKey, playerId);

            SailwrightPlugin.Debug($"{ship.name} painted by {playerId}{(admin ? " (admin)" : "")}: {(wire.Length > 0 ? wire : "vanilla")}");
        }

        public static bool LocalMayPaint(Ship ship)
        {
            // With no local player or network yet, nobody may paint.
            if (Player.m_localPlayer == null || ZNet.instance == null) return false;
            return MayPaint(ship, Player.m_localPlayer.GetPlayerID(), ZNet.instance.LocalPlayerIsAdminOrHost());
        }

        public static bool MayPaint(Ship ship, long playerId, bool admin)
        {
            if (ship == null) return false;
            // Admins may always paint; an unknown player ID of 0 never may.
            if (admin) return true;
            if (playerId == 0) return false;

            long builder = Creator(ship);
            // A builder shuts everyone else out; a claim only counts on ships with no creator, and
            // such a ship with no claim is open to any known player.
            if (builder != 0) return builder == playerId;

            long claim = Claim(ship);
            return claim == 0 || claim == playerId;
        }

        public static long Creator(Ship ship)
        {
            Piece piece = ship != null ? ship.GetComponent<Piece>() : null;
            return piece != null ? piece.GetCreator() : 0L;
        }

        public static long Claim(Ship ship)
        {
            var nview = ship != null ? ship.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() ? nview.GetZDO().GetLong(ClaimKey, 0L) : 0L;
        }

        /// <summary>
        /// Finds the sender's player ID and admin flag: the local player when the request comes from
        /// this session, otherwise from the player list and the character's ZDO.
        /// </summary>
        private static bool Identify(long sender, out long playerId, out bool admin)
        {
            playerId = 0L; admin = false;
            if (ZNet.instance == null) return false;

            // Requests from this session use the local player directly.
            if (sender == ZDOMan.GetSessionID() && Player.m_localPlayer != null)
            {
                playerId = Player.m_localPlayer.GetPlayerID();
                admin = ZNet.instance.LocalPlayerIsAdminOrHost();
                return true;
            }

            foreach (var info in ZNet.instance.GetPlayerList())
            {
                // The RPC sender is matched against the character ID's UserID.
                if (info.m_characterID.UserID != sender) continue;

                var zdo = ZDOMan.instance.GetZDO(info.m_characterID);
                if (zdo != null) playerId = zdo.GetLong(ZDOVars.s_playerID, 0L);
                if (playerId == 0L)
                {
                    // The character's ZDO gave no ID: fall back to the player whose view is owned by the sender.
                    foreach (var p in Player.GetAllPlayers())
                    {
                        var pv = p.GetComponent<ZNetView>();
                        if (pv != null && pv.IsValid() && pv.GetZDO().GetOwner() == sender)
                        {
                            playerId = p.GetPlayerID();
                            break;
                        }
                    }
                }

                admin = ZNet.instance.PlayerIsAdmin(info.m_userInfo.m_id);
                // A sender found to be admin is accepted even without a player ID, since MayPaint
                // lets admins through before the ID check.
                return playerId != 0L || admin;
            }
            // Senders not in the player list are refused.
            return false;
        }
    }
}
