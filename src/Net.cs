using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Skald
{
    /// <summary>
    /// Writing a verse across the game's ownership rules. A verse is stored
    /// in the sign's ZDO, which only its owner may write, so a verse is sent
    /// to the sign's owner (the server when nobody owns it), which checks it
    /// and answers. A NotOwner answer gets one more send to the current
    /// owner. When no answer arrives within AnswerTimeout, this machine
    /// claims the sign and writes the verse itself.
    ///
    /// The receiving end keeps the write safe: the ZDO must be a sign
    /// carrying the verse tag, the verse must pass the length checks, the
    /// writer must stand within MaxWriteDistance and be allowed by any ward
    /// around the sign, and each sender is rate limited.
    /// </summary>
    internal static class Net
    {
        // A writer waits this long for its verse to be written or refused;
        // in Tick.
        public const float AnswerTimeout = 3f;

        // Writes accepted per sender: four at once, then one every two seconds.
        private static readonly RateLimiter WriteLimit = new RateLimiter(4, 0.5);

        // Verses sent and not yet answered, per sign.
        private static readonly Dictionary<ZDOID, Pending> Pendings =
            new Dictionary<ZDOID, Pending>();

        // Buffer for Tick; cleared before each use.
        private static readonly List<ZDOID> Expired = new List<ZDOID>();

        /// <summary>
        /// Counted since the last Register, which sets them all back to zero. Local writes, the
        /// owner's checks and received answers all add to them.
        /// </summary>
        internal static int WritesApplied { get; private set; }
        internal static int WritesRefused { get; private set; }
        internal static int AnswersReceived { get; private set; }
        internal static int FallbackWrites { get; private set; }
        internal static WriteResult LastRefusal { get; private set; } = WriteResult.Ok;
        internal static WriteResult LastAnswer { get; private set; } = WriteResult.Ok;
        internal static string LastMessage { get; private set; } = "";
        internal static int PendingCount { get { return Pendings.Count; } }

        private static class Handlers
        {
            public static Action<long, ZPackage> Write;
            public static Action<long, ZPackage> Answer;
        }

        // How often a verse is sent before a NotOwner answer is final.
        private const int MaxTries = 2;

        // How close the writer must stand to the sign.
        public const float MaxWriteDistance = 12f;

        /// <summary>
        /// One verse still waiting for its owner's answer. It is kept so it can be resent after a
        /// NotOwner answer, or written here once it times out.
        /// </summary>
        private sealed class Pending
        {
            public ZDOID Sign;
            public string[] Lines;
            /// <summary>
            /// Time.unscaledTime at sending, so a slowed game clock does not stretch the timeout.
            /// </summary>
            public float SentAt;
            /// <summary>
            /// The number of sends before this one: 0 for the first. With MaxTries of 2, only one
            /// resend can follow.
            /// </summary>
            public int Tries;
            public bool NoFallback;
        }

        /// <summary>
        /// Clears pending verses and counters first, so a new session carries nothing over. With no
        /// routed RPC yet, the handlers stay unregistered and no verse can be written or answered.
        /// </summary>
        public static void Register()
        {
            Pendings.Clear();
            FallbackWrites = AnswersReceived = WritesRefused = WritesApplied = 0;
            LastAnswer = LastRefusal = WriteResult.Ok;
            LastMessage = "";

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.Register<ZPackage>(Plugin.Mod.RpcName("Write"), RPC_Write);
            rpc.Register<ZPackage>(Plugin.Mod.RpcName("WriteAnswer"), RPC_Answer);
        }
        public static void Reset()
        {
            Pendings.Clear();
        }

        public static void ForgetPeer(long uid)
        {
            WriteLimit.Forget(uid);
        }

        /// <summary>
        /// Writes a sign's verse here when this machine owns the sign, or
        /// sends it to the sign's owner.
        /// </summary>
        public static WriteResult Submit(Sign sign, IList<string> rawLines, out bool sent)
        {
            // Set only for a verse that went out over the network. Ok with sent false means the
            // verse was already written here.
            sent = false;
            if (!Plugin.Active || !Plugin.SkaldOn)
            {
                return Tell(WriteResult.Off);
            }
            ZDO zdo = SignVerses.ZdoOf(sign);
            if (zdo == null)
            {
                return Tell(WriteResult.NotOwner);
            }
            // Normalized and checked here only to refuse early. The owner repeats both on what
            // reaches it.
            string[] lines = VerseText.Normalize(rawLines);
            WriteResult pre = VerseText.Check(lines, Plugin.Cfg.MaxVerseLength.Value);
            if (pre != WriteResult.Ok)
            {
                // The owner would refuse these as well.
                return Tell(pre);
            }
            if (!VerseText.IsTag(zdo.GetString(ZDOVars.s_text, "")))
            {
                return Tell(WriteResult.NotTagged);
            }
            // Vanilla protection, honest about its reasons: saying so up
            // front beats a refused write, and a ward gets the game's
            // wording.
            if (!PrivateArea.CheckAccess(sign.transform.position, 0f, true, false))
            {
                return Tell(WriteResult.Ward);
            }
            if (zdo.IsOwner())
            {
                // The sign is ours, and so its verse: no round trip through
                // a routed RPC to ourselves.
                WriteResult local = ApplyAsOwner(zdo, ZDOMan.GetSessionID(), lines);
                if (local == WriteResult.Ok) SignVerses.Refresh(sign);
                return Tell(local);
            }
            // The owner checks the writer and writes the verse.
            if (!Send(zdo, lines, 0, false))
            {
                return Tell(WriteResult.NotOwner);
            }
            // Ok here means sent, not written. The outcome comes later, through an answer or the
            // fallback in Tick.
            sent = true;
            return WriteResult.Ok;
        }

        /// <summary>
        /// Sends a verse to the sign's owner without the local checks and
        /// without the fallback write; for testing.
        /// </summary>
        internal static bool SendUncheckedForTest(Sign sign, string[] lines)
        {
            ZDO zdo = SignVerses.ZdoOf(sign);
            return zdo != null && Send(zdo, lines, 0, true);
        }

        private static bool Send(ZDO zdo, IList<string> lines, int tries, bool noFallback)
        {
            try
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null) return false;

                long target = zdo.GetOwner();
                // An unowned ZDO is the server's to write.
                if (target == 0)
                {
                    target = rpc.GetServerPeerID();
                }

                ZPackage pkg = new ZPackage();
                pkg.Write(1); // wire version
                pkg.Write(zdo.m_uid);
                pkg.Write(VerseWire.EncodeWrite(lines));

                // A newer verse for the same sign replaces an unanswered one and restarts its
                // timer. The entry is stored before the call, so an answer handled during the call
                // still finds it.
                Pendings[zdo.m_uid] = new Pending
                {
                    Sign = zdo.m_uid,
                    Lines = ToArray(lines),
                    SentAt = Time.unscaledTime,
                    Tries = tries,
                    NoFallback = noFallback,
                };
                rpc.InvokeRoutedRPC(target, Plugin.Mod.RpcName("Write"), new object[] { pkg });
                Log.Debug("Sent a verse for " + zdo.m_uid + " to its owner " + target + ".");
                return true;
            }
            catch (Exception e)
            {
                Log.Debug("Could not send a verse: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A copy, so later changes to the caller's list cannot alter what is resent or written as
        /// a fallback. A null list gives an empty array.
        /// </summary>
        private static string[] ToArray(IList<string> lines)
        {
            string[] r = new string[lines == null ? 0 : lines.Count];
            for (int i = 0; i < r.Length; i++) r[i] = lines[i];
            return r;
        }

        /// <summary>
        /// Expires verses left unanswered for longer than AnswerTimeout. Each one is written here,
        /// or recorded as unanswered when it was a test send.
        /// </summary>
        public static void Tick(float now)
        {
            if (Pendings.Count == 0) return;

            // Keys are collected first because the dictionary cannot change while it is being
            // enumerated.
            Expired.Clear();
            foreach (KeyValuePair<ZDOID, Pending> kv in Pendings)
            {
                if (now - kv.Value.SentAt > AnswerTimeout)
                {
                    Expired.Add(kv.Key);
                }
            }
            foreach (ZDOID id in Expired)
            {
                Pending p = Pendings[id];
                Pendings.Remove(id);
                if (p.NoFallback)
                {
                    // The test write has no fallback: the missing answer is
                    // recorded instead.
                    LastAnswer = WriteResult.Malformed;
                    Log.Debug("No answer for the test write on " + id + ".");
                }
                else
                {
                    Fallback(p);
                }
            }
        }

        /// <summary>
        /// The owner never answered, so it has no Skald. When the sign is
        /// still loaded, tagged and not locked by a ward, this machine claims
        /// it and writes the verse itself, the way the game writes sign text.
        /// </summary>
        private static void Fallback(Pending p)
        {
            try
            {
                // Null when the sign is no longer loaded here. ZdoOf then returns null and the
                // writer is told NotNear.
                Sign sign = SignVerses.FindLoaded(p.Sign);
                ZDO zdo = SignVerses.ZdoOf(sign);
                if (zdo == null)
                {
                    Tell(WriteResult.NotNear);
                    return;
                }
                if (!VerseText.IsTag(zdo.GetString(ZDOVars.s_text, "")))
                {
                    Tell(WriteResult.NotTagged);
                    return;
                }
                if (!PrivateArea.CheckAccess(sign.transform.position, 0f, false, false))
                {
                    Tell(WriteResult.Ward);
                    return;
                }
                // Claimed before ApplyAsOwner, which refuses a ZDO that has another owner. The
                // writer is now this machine, so the distance check measures the local player.
                sign.m_nview.ClaimOwnership();
                WriteResult applied = ApplyAsOwner(zdo, ZDOMan.GetSessionID(), p.Lines);
                if (applied == WriteResult.Ok)
                {
                    FallbackWrites++;
                    SignVerses.Refresh(sign);
                    Log.Info("The sign's owner did not answer (it has no Skald), "
                        + "so the verse was written the way the game writes sign text.");
                }
                Tell(applied);
            }
            catch (Exception e)
            {
                Log.Debug("Could not write a verse after no answer: " + e.Message);
                Tell(WriteResult.NotOwner);
            }
        }

        /// <summary>
        /// Stores the message for what happened to a verse this machine
        /// offered, shows it in the middle of the screen, and hands the
        /// result back.
        /// </summary>
        private static WriteResult Tell(WriteResult result)
        {
            // The result is handed back so a caller can return Tell(...) in one step.
            LastMessage = VerseText.ResultMessage(result);
            try
            {
                Player me = Player.m_localPlayer;
                if (me != null)
                {
                    me.Message(MessageHud.MessageType.Center, LastMessage, 0, null, false);
                }
            }
            catch (Exception) { /* The HUD is not up yet (the menu scene). */ }
            return result;
        }

        /// <summary>
        /// The owner's answer to a verse this machine sent.
        /// </summary>
        private static void RPC_Answer(long sender, ZPackage pkg)
        {
            try
            {
                if (!Plugin.Active) return;
                // Any other wire version is dropped without an answer. The pending verse then
                // times out and falls back.
                if (pkg.ReadInt() != 1) return;
                ZDOID id = pkg.ReadZDOID();
                byte[] rest;
                WriteResult result;
                // An answer body is small, and 8 caps what is read for it.
                if (!TryRead(pkg, 8, out rest) || !VerseWire.TryDecodeAnswer(rest, out result))
                {
                    Log.Debug("Dropped a malformed verse answer from " + sender + ".");
                    return;
                }
                HandleAnswer(id, result);
            }
            catch (Exception e)
            {
                Log.Debug("Dropped a verse answer from " + sender + ": " + e.Message);
            }
        }

        private static void HandleAnswer(ZDOID id, WriteResult result)
        {
            Pending p;
            // An answer with nothing pending is ignored, whether the verse already timed out or
            // the answer is a duplicate. This way a verse is never reported twice.
            if (!Pendings.TryGetValue(id, out p)) return;
            // Removed first, because a resend adds a fresh entry with the next try count.
            Pendings.Remove(id);
            AnswersReceived++;
            LastAnswer = result;

            // With MaxTries 2, a first send (Tries 0) may be resent once. The NotOwner answer to
            // that resend is final.
            if (result == WriteResult.NotOwner && p.Tries + 1 < MaxTries)
            {
                // Ownership moved between send and answer, and one more hop
                // follows it.
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (zdo != null && Send(zdo, p.Lines, p.Tries + 1, p.NoFallback))
                {
                    return;
                }
            }
            if (result == WriteResult.Ok) SignVerses.Refresh(SignVerses.FindLoaded(id));
            Tell(result);
        }

        private static void RPC_Write(long sender, ZPackage pkg)
        {
            try
            {
                // Unknown senders and wrong wire versions get no answer at all.
                if (!Plugin.Active || !KnownSender(sender)) return;
                if (pkg.ReadInt() != 1) return;
                ZDOID id = pkg.ReadZDOID();

                WriteResult result;
                // The token is taken before decoding, so malformed writes use up a sender's tokens
                // too.
                if (!WriteLimit.TryTake(sender, Time.unscaledTime))
                {
                    result = WriteResult.Busy;
                }
                else
                {
                    byte[] rest;
                    string[] lines;
                    // The length prefix is checked against this ceiling
                    // before anything is allocated for it.
                    if (!TryRead(pkg, VerseWire.MaxMessageBytes, out rest) || !VerseWire.TryDecodeWrite(rest, out lines))
                    {
                        result = WriteResult.Malformed;
                    }
                    else
                    {
                        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                        result = zdo == null ? WriteResult.NotOwner : ApplyAsOwner(zdo, sender, lines);
                        if (result == WriteResult.Ok) SignVerses.Refresh(SignVerses.FindLoaded(id));
                    }
                }
                if (result != WriteResult.Ok)
                {
                    Log.Debug("Refused a verse from " + sender + " for " + id + ": " + result + ".");
                }
                // Every outcome is answered, Busy included. The writer then drops its pending
                // verse instead of falling back to writing it itself.
                Answer(sender, id, result);
            }
            catch (Exception e)
            {
                Log.Debug("Dropped a verse from " + sender + ": " + e.Message);
            }
        }

        /// <summary>
        /// Sends the result of a write back to its writer.
        /// </summary>
        private static void Answer(long to, ZDOID id, WriteResult result)
        {
            if (to == ZDOMan.GetSessionID())
            {
                // The writer is this machine.
                HandleAnswer(id, result);
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(1); // wire version
            pkg.Write(id);
            pkg.Write(VerseWire.EncodeAnswer(result));
            ZRoutedRpc.instance.InvokeRoutedRPC(to, Plugin.Mod.RpcName("WriteAnswer"), new object[] { pkg });
        }

        /// <summary>
        /// Writes a verse to a ZDO this machine owns, or takes an unowned one
        /// when it is the server. Refuses a ZDO that is not a tagged sign,
        /// a verse over the limits, a writer out of reach and a writer the
        /// sign's ward does not permit.
        /// </summary>
        private static WriteResult Apply(ZDO zdo, long sender, IList<string> rawLines)
        {
            // Checked on the owner as well, so a sign owned by a machine with Skald off refuses
            // every verse.
            if (!Plugin.SkaldOn) return WriteResult.Off;
            // Ownership is settled first, so a NotOwner answer reaches the writer, which resends
            // once to the new owner.
            if (!zdo.IsOwner())
            {
                // A verse for a ZDO nobody owns is the server's to keep.
                ZNet net = ZNet.instance;
                if (zdo.GetOwner() != 0 || net == null || !net.IsServer())
                {
                    return WriteResult.NotOwner;
                }
                // From here on this machine owns the ZDO, whatever the checks below decide.
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            // The prefab check keeps the verse key off a ZDO that merely carries text that looks
            // like the tag.
            if (!IsSignPrefab(zdo) || !VerseText.IsTag(zdo.GetString(ZDOVars.s_text, "")))
            {
                return WriteResult.NotTagged;
            }
            string[] lines = VerseText.Normalize(rawLines);
            WriteResult check = VerseText.Check(lines, Plugin.Cfg.MaxVerseLength.Value);
            if (check != WriteResult.Ok) return check;

            // The distance is measured from the sender's player as this machine sees it. If no
            // player is found, the writer counts as out of reach.
            Player writer = FindWriter(sender);
            if (writer == null || Vector3.Distance(writer.transform.position, zdo.GetPosition()) > MaxWriteDistance)
            {
                return WriteResult.NotNear;
            }
            if (!WardAllows(zdo.GetPosition(), writer.GetPlayerID()))
            {
                return WriteResult.Ward;
            }
            // The author comes from the found writer and never from the package.
            Verse verse = new Verse
            {
                AuthorId = writer.GetPlayerID(),
                Author = writer.GetPlayerName(),
                Lines = lines,
            };
            zdo.Set(SignVerses.VerseHash, VerseText.Encode(verse));
            Log.Debug("Wrote a verse of " + lines.Length + " lines by " + verse.Author
                + " on " + zdo.m_uid + ".");
            return WriteResult.Ok;
        }

        /// <summary>
        /// Apply, counting the writes and refusals.
        /// </summary>
        internal static WriteResult ApplyAsOwner(ZDO zdo, long sender, IList<string> rawLines)
        {
            // Counts every Apply made on this machine, local writes included.
            WriteResult r = Apply(zdo, sender, rawLines);
            if (r == WriteResult.Ok) WritesApplied++;
            else
            {
                WritesRefused++;
                LastRefusal = r;
            }
            return r;
        }

        private static bool IsSignPrefab(ZDO zdo)
        {
            ZNetScene scene = ZNetScene.instance;
            // A prefab hash unknown here counts as not a sign.
            GameObject prefab = scene != null ? scene.GetPrefab(zdo.GetPrefab()) : null;
            return prefab != null && prefab.GetComponent<Sign>() != null;
        }

        /// <summary>
        /// The player whose character the sender owns, or the local player
        /// when the write came from this machine.
        /// </summary>
        private static Player FindWriter(long sender)
        {
            if (sender == ZDOMan.GetSessionID()) return Player.m_localPlayer;
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                // m_nview is null until Awake.
                if (p == null || p.m_nview == null || !p.m_nview.IsValid()) continue;
                // The sender is the peer that owns the player's ZDO, and the first match wins.
                if (p.m_nview.GetZDO().GetOwner() == sender) return p;
            }
            return null;
        }

        /// <summary>
        /// Whether a player may change something at a point: inside an
        /// enabled ward that the player created or is permitted in, or
        /// inside no ward at all.
        /// </summary>
        internal static bool WardAllows(Vector3 point, long playerID)
        {
            // A point inside several enabled wards passes when any one of them allows the player.
            bool inside = false;
            for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
            {
                PrivateArea area = PrivateArea.m_allAreas[i];
                if (area == null || !area.IsEnabled() || !area.IsInside(point, 0f)) continue;
                inside = true;
                if ((area.m_piece != null && area.m_piece.GetCreator() == playerID)
                    || area.IsPermitted(playerID))
                {
                    return true;
                }
            }
            // True only when no enabled ward contains the point.
            return !inside;
        }

        private static bool KnownSender(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            // Only the server requires a validated handshake. A client accepts any sender, and
            // this machine is always known.
            if (sender == ZDOMan.GetSessionID() || !net.IsServer()) return true;
            ZNetPeer peer = net.GetPeer(sender);
            return peer != null && peer.m_rpc != null && VersionHandshake.IsValidated(peer.m_rpc);
        }

        private static bool TryRead(ZPackage pkg, int max, out byte[] data)
        {
            data = null;
            if (pkg == null) return false;
            // The length prefix follows on the wire; never allocate against
            // it until our own ceiling has said yes.
            if (pkg.Size() - pkg.GetPos() < 4) return false;
            int length = pkg.ReadInt();
            // Refused: an empty body, a length over the ceiling, or a length longer than the bytes
            // left, which also rejects a truncated package.
            if (length < 1 || length > max || length > pkg.Size() - pkg.GetPos()) return false;
            data = pkg.ReadByteArray(length);
            return data != null && data.Length == length;
        }
    }
}
