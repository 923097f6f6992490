/*
 * Runs the server-side lifecycle of the per-region final bosses and shows it to clients. Clients
 * receive status snapshots and ask for summons over a routed RPC. The server checks the arena,
 * durably records a pending token, and only then spawns the boss. Deaths are credited through the
 * wbSeen ledger and a retrying claim queue. A boss death seen natively on its owning peer goes
 * into a per-world outbox file and is resubmitted every two seconds to the server's proof store
 * until acknowledged. A confirmed defeat bumps kills and cycle and sets ResetPending;
 * WBReplayReset then wipes quest progress, saves it atomically, renews the arena and resyncs
 * peers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValhallaRealms
{
    public sealed partial class RealmContent : MonoBehaviour
    {
        /// <summary>
        /// Dispatches on the leading kind string. "snapshot" is the client path. "sync" and
        /// "summon" are server-only and need a ready peer and a healthy ledger.
        /// </summary>
        private void WorldBossPacket(long sender, ZPackage p)
        {
            try
            {
                // Packets are dropped outside a world, while wb is still loading, or when the
                // loaded state belongs to a different world than the current one.
                if (!InWorld() || wbWorld != world || wb == null) return;
                string kind = p.ReadString();
                long uid = p.ReadLong();
                if (uid != world) return;
                if (kind == "snapshot")
                {
                    // Only the server may push snapshots; a snapshot from any other peer is
                    // ignored.
                    if (sender != ServerID()) return;
                    long revision = p.ReadLong();
                    // An equal revision is accepted, so a resent snapshot simply rewrites the same
                    // values; only strictly older revisions are refused.
                    if (revision < 0L || revision < wbReceived) return;
                    bool healthy = p.ReadBool();
                    string[] incomingStatus = new string[8];
                    long[] incomingKills = new long[8];
                    string[] incomingProgress = new string[8];
                    bool[] incomingArena = new bool[8];
                    Vector3[] incomingPosition = new Vector3[8];
                    // The eight slots are read in the fixed order status, kills, progress, arena
                    // flag, position, matching the server's write order per region.
                    for (int i = 0; i < 8; i++)
                    {
                        incomingStatus[i] = p.ReadString();
                        incomingKills[i] = p.ReadLong();
                        incomingProgress[i] = p.ReadString();
                        incomingArena[i] = p.ReadBool();
                        incomingPosition[i] = p.ReadVector3();
                        // Position is only checked for finite components when the arena flag is
                        // set; positions of slots without an arena are not inspected.
                        if (incomingArena[i] && (float.IsNaN(incomingPosition[i].x) || float.IsInfinity(incomingPosition[i].x) ||
                                                 float.IsNaN(incomingPosition[i].y) || float.IsInfinity(incomingPosition[i].y) ||
                                                 float.IsNaN(incomingPosition[i].z) || float.IsInfinity(incomingPosition[i].z))) return;
                        // Any bad slot returns before anything is applied, so a malformed packet
                        // leaves all eight client slots and wbReceived untouched.
                        if (incomingProgress[i].Length > 256 || incomingKills[i] < 0L ||
                            (incomingStatus[i] != "Bloccato" && incomingStatus[i] != "Evocabile" && incomingStatus[i] != "Già attivo")) return;
                    }
                    wbReceived = revision;
                    wbClientHealthy = healthy;
                    for (int i = 0; i < 8; i++)
                    {
                        wbClientStatus[i] = incomingStatus[i]; wbClientKills[i] = incomingKills[i];
                        // WBArenaPin takes the 1-based region number, hence i + 1.
                        wbClientProgress[i] = incomingProgress[i]; WBArenaPin(i + 1, incomingArena[i], incomingPosition[i]);
                    }
                    return;
                }
                // Everything below runs on the server and refuses to act while the ledger is
                // unhealthy.
                if (!ZNet.instance.IsServer() || !PeerReady(sender) || !wbHealthy) return;
                // A sync request is answered to the requesting peer only.
                if (kind == "sync") { WBSend(sender); return; }
                if (kind != "summon") return;
                // Never expose or accept summon actions while the pre-start proof
                // WAL/outbox is unavailable: every startup payment and completion
                // destination must be durable before a boss can be provoked.
                if (wbProofStore == null || wbOutbox == null || !wbProofStore.Recover()) { wbProofRecoveryReady = false; return; }
                // The same flag is also refreshed on the two-second tick in WorldBossProofTick.
                wbProofRecoveryReady = true;
                // The region int is read only on the summon path, after the proof store has
                // recovered.
                int r = p.ReadInt();
                // While the ground release is enabled, region 1 is summoned only through the arena skull
                // (which sets gfSkullSummonAuthorized), never by a plain packet.
                if (GroundArenaReleaseEnabled && r == 1 && !gfSkullSummonAuthorized)
                    return;
                // The caller must be alive, standing inside that region's valid arena, and the
                // region must currently report "Evocabile".
                var actor = ActorFor(sender);
                if (!WBRegion(r) || actor == null || !actor.Alive || !WorldBossArenaCatalog.Valid(world, r) ||
                    !WorldBossArenaCatalog.Contains(world, r, actor.Position) || WBStatus(r) != "Evocabile") return;
                var record = wb[r - 1];
                // Format "N" gives 32 hex digits with no hyphens; this token later has to match
                // the vr_worldboss_token on the spawned ZDO.
                string token = Guid.NewGuid().ToString("N");
                // The pending token is committed before spawning, so any spawned boss has a
                // durable record it can be matched to. If the commit fails, nothing is spawned.
                if (!WBCommit(() => { record.Pending = token; record.Actor = ZDOID.None; })) return;
                ZDOID spawned = WorldBossArenaCatalog.Spawn(world, r, token);
                // If spawning returns None, the record stays pending with this token; the
                // requester still gets a fresh status below.
                if (spawned != ZDOID.None) WBActivate(r, token, spawned);
                WBSend(sender);
            }
            catch (Exception e) { log.LogError("World boss RPC failed safely: " + e); }
        }
        /// <summary>
        /// Reads health with a NaN default, so only an explicitly stored, finite value of zero or
        /// less counts as dead.
        /// </summary>
        private static bool WBVerifiedZeroHealth(ZDO z)
        {
            if (z == null) return false;
            // A never-synchronized/defaulted ZDO is indistinguishable from zero in
            // Valheim's raw getter.
            float value = z.GetFloat(ZDOVars.s_health, float.NaN);
            return !float.IsNaN(value) && !float.IsInfinity(value) && value <= 0f;
        }
        /// <summary>
        /// A ZDO is the region's boss only if its world id, region number and token all equal the
        /// expected values.
        /// </summary>
        private bool WBActorMatches(ZDO z, int r, string token)
        {
            return z != null && z.GetLong("vr_worldboss_world", 0L) == world &&
                   z.GetInt("vr_worldboss_region", 0) == r &&
                   z.GetString("vr_worldboss_token", "") == token;
        }
        /// <summary>
        /// Promotes a pending token to active once the spawned ZDO is verified inside the arena
        /// with positive health. With missing or non-positive health it only remembers the actor id
        /// (if none is set) and returns false, leaving the token pending so a later death claim or
        /// proof can still promote it.
        /// </summary>
        private bool WBActivate(int r, string token, ZDOID id)
        {
            var record = wb[r - 1]; ZDO z = ZDOMan.instance.GetZDO(id);
            if (record.Pending != token || (record.Actor != ZDOID.None && record.Actor != id) ||
                !WBActorMatches(z, r, token) || !WorldBossArenaCatalog.Valid(world, r) ||
                !WorldBossArenaCatalog.Contains(world, r, z.GetPosition())) return false;
            float health = z.GetFloat(ZDOVars.s_health, float.NaN);
            if (float.IsNaN(health) || float.IsInfinity(health) || health <= 0f)
            {
                if (record.Actor == ZDOID.None) WBCommit(() => record.Actor = id);
                return false;
            }
            return WBCommit(() => { record.Actor = id; record.Active = token; record.Pending = ""; });
        }
        /// <summary>
        /// Returns false only when the ZDO carries no world-boss token. Role 1 bosses return true
        /// at once because their death goes through the native proof outbox instead.
        /// </summary>
        internal bool WorldBossDeath(long sender, ZDO z)
        {
            if (z.GetInt("vr_worldboss_role", 0) == 1) return true;
            string token = z.GetString("vr_worldboss_token", ""); if (token == "") return false;
            int r = z.GetInt("vr_worldboss_region", 0);
            // The reporting peer must be the ZDO's current owner.
            if (!ZNet.instance.IsServer() || !wbHealthy || !WBRegion(r) ||
                z.GetOwner() != sender || !WBActorMatches(z, r, token)) return true;
            var record = wb[r - 1];
            // A death is accepted for the active token with its recorded actor, or for a token
            // still pending because the boss died before activation.
            if ((record.Active != token || record.Actor != z.m_uid) && record.Pending != token) return true;
            // Category 4 marks a final-boss claim; the lower categories are ordinary region kills.
            WBQueueDeath(z, r, 4, token);
            return true;
        }
        private void WBRecordDefeat(int r, string token, ZDOID id)
        {
            // Refuses on an empty or non-active token, a pending reset, or a counter already at
            // long.MaxValue, so Kills and Cycle never wrap.
            var boss = wb[r - 1]; if (!wbHealthy || boss.Actor != id || boss.Active != token || token == "" || boss.ResetPending || boss.Kills == long.MaxValue || boss.Cycle == long.MaxValue) return;
            // The finalproof key is the same one WBProofLedger builds, so a later proof for this
            // defeat is recognised as already applied.
            if (!WBCommit(() => { wbSeen.Add("finalproof:" + r + ":" + token + ":" + id); boss.Kills++; boss.Cycle++; boss.ResetPending = true; boss.Active = ""; boss.Actor = ZDOID.None; boss.Enemies = boss.Minis = boss.Bosses = boss.Camps = 0; })) return;
            WBReplayReset(r);
        }

        // Reset is all-or-nothing in File.Replace semantics: a complete sorted snapshot
        // is written beside the loaded configuration and a failed save leaves the old
        // file intact. ResetPending remains true until the replacement succeeds.
        private void WBAtomicQuestSave()
        {
            // Merges the lines already in the file with the bound entries, so keys not bound in
            // this session survive the rewrite.
            var document = new Dictionary<ConfigDefinition, string>();
            string section = ""; string path = progressFile.ConfigFilePath;
            if (File.Exists(path)) foreach (string raw in File.ReadAllLines(path))
            {
                string x = raw.Trim();
                // A bracketed line starts a section. Comment lines and key lines before any
                // section are dropped. For example, "Foo = bar" under [Characters] becomes key Foo
                // with value bar.
                if (x.StartsWith("[") && x.EndsWith("]")) { section = x.Substring(1, x.Length - 2); continue; }
                int i = x.IndexOf('='); if (section != "" && i > 0 && !x.StartsWith("#") && !x.StartsWith(";"))
                    document[new ConfigDefinition(section, x.Substring(0, i).Trim())] = x.Substring(i + 1).Trim();
            }
            // Values bound in memory override what was read from disk.
            foreach (var pair in progressFile.Keys) document[pair] = progressFile[pair].GetSerializedValue();
            // Sections and keys are sorted, so the same data always produces the same file text.
            var bySection = new SortedDictionary<string, SortedDictionary<string, string>>();
            foreach (var pair in document)
            {
                SortedDictionary<string, string> values; if (!bySection.TryGetValue(pair.Key.Section, out values)) { values = new SortedDictionary<string, string>(); bySection.Add(pair.Key.Section, values); }
                values[pair.Key.Key] = pair.Value;
            }
            var output = new StringBuilder();
            foreach (var s in bySection) { output.AppendLine("[" + s.Key + "]"); foreach (var e in s.Value) output.AppendLine(e.Key + " = " + e.Value); output.AppendLine();}
            // UTF8Encoding(false) writes no byte-order mark.
            byte[] bytes = new UTF8Encoding(false).GetBytes(output.ToString()); string tmp = path + ".worldboss-pending";
            // Flush(true) asks the OS to write the temporary file to disk before it replaces the
            // real one.
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); }
            // File.Replace swaps in the new file without a backup copy; when no file exists yet, a
            // plain move creates it.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }

        private void WBReplayReset(int r)
        {
            // Runs only while the region is flagged ResetPending, so repeating it after a
            // completed reset does nothing.
            if (!wbHealthy || !wb[r - 1].ResetPending) return;
            try
            {
                // Auto-save is turned off so each per-key assignment below does not write the
                // file; the single atomic save happens at the end and the old setting is restored
                // in finally.
                bool oldSave = progressFile.SaveOnConfigSet; progressFile.SaveOnConfigSet = false;
                try
                {
                    foreach (var key in WBQuestKeys())
                    {
                        if (key.Section == "Characters")
                        {
                            ConfigEntry<string> q = progressFile.Bind("Characters", key.Key, "", "");
                            // Each character's stored progress is parsed, has region r's chapter
                            // reset, and is written back as comma-separated invariant-culture
                            // integers.
                            int[] value = RealmWorldBossPolicy.ResetChapter(RealmProgress.Parse(q.Value), r);
                            q.Value = string.Join(",", Array.ConvertAll(value, (int v) => v.ToString(CultureInfo.InvariantCulture)));
                            long peer;
                            // Keys that parse as a peer id also refresh the in-memory progress
                            // cache, so the change takes effect without reloading.
                            if (long.TryParse(key.Key, out peer)) progress[peer] = value;
                        }
                        else if (key.Section == "CampClaims")
                        {
                            // A CampClaims key such as "a_3_7" splits into three parts; its middle
                            // part 3 is the region, so it is cleared only when r is 3.
                            string[] parts = key.Key.Split('_');
                            int region;
                            if (parts.Length == 3 && int.TryParse(parts[1], out region) && region == r)
                                progressFile.Bind("CampClaims", key.Key, false, "").Value = false;
                        }
                    }
                    WBAtomicQuestSave();
                }
                finally { progressFile.SaveOnConfigSet = oldSave; }
                // Rotate the arena only after the complete durable ledger/quest
                // reset is committed.
                if (WorldBossArenaCatalog.Renew == null || !WorldBossArenaCatalog.Renew(world, r, wb[r - 1].Cycle)) return;
                var boss = wb[r - 1];
                // Peers receive fresh state only after the flag has been cleared durably.
                if (WBCommit(() => boss.ResetPending = false))
                    foreach (var actor in Actors()) if (PeerReady(actor.Peer)) Sync(actor.Peer, State(actor.Id));
            }
            catch (Exception e) { log.LogError("World boss reset pending; retry before allowing progress: " + e); }
        }
        /// <summary>
        /// Reports a reset in progress whenever the ledger is absent or unhealthy too, so callers
        /// block progress in every uncertain state.
        /// </summary>
        internal bool WorldBossResetting(int r) { return WBRegion(r) && (wb == null || !wbHealthy || wb[r - 1].ResetPending); }
        /// <summary>
        /// The per-camp key has no cycle. Once a camp is credited, later calls return true only in
        /// cycle 0 or if the same cycle's key exists. For example, camp 4 of region 2 credited in
        /// cycle 0 returns false in cycle 1 without adding credit. Camps stop counting at 5.
        /// </summary>
        internal bool WorldBossCreditCamp(int r, int camp)
        {
            if (!WBRegion(r) || wb == null || !wbHealthy || wb[r - 1].ResetPending) return false;
            var record = wb[r - 1]; string key = "camp:" + r + ":" + camp;
            string cycleKey = "campcycle:" + r + ":" + record.Cycle + ":" + camp;
            if (wbSeen.Contains(key)) return record.Cycle == 0L || wbSeen.Contains(cycleKey);
            // The outpost address key is only recorded when RealmOutposts resolves the camp.
            Vector2i outpost; string addressKey = RealmOutposts.TryAddress(camp, out outpost) ? "campaddress:" + r + ":" + record.Cycle + ":" + outpost.x + ":" + outpost.y : null;
            return WBCommit(() => { wbSeen.Add(key); wbSeen.Add(cycleKey); if (addressKey != null) wbSeen.Add(addressKey); record.Camps = Math.Min(5, record.Camps + 1); });
        }
        private void WorldBossCreditDeath(ZDO z, int r, int kind, bool belongs)
        {
            if (!belongs || !WBRegion(r) || wb == null || !wbHealthy || wb[r - 1].ResetPending) return;
            // Kind 5, or kind 6 without vr_event_boss, maps to category 2. Kind 2 maps to 3 and
            // kind 1 maps to 1; every other kind maps to 0 and is ignored.
            int category = kind == 5 || (kind == 6 && z.GetInt("vr_event_boss", 0) == 0) ? 2 : kind == 2 ? 3 : kind == 1 ? 1 : 0;
            if (category == 0) return;
            WBQueueDeath(z, r, category, "");
        }
        private void WBQueueDeath(ZDO z, int r, int category, string token)
        {
            // A death already in the ledger or already queued for the same ZDO is not counted
            // twice.
            if (wb[r - 1].ResetPending || wbSeen.Contains("death:" + z.m_uid)) return;
            foreach (var queued in wbClaims) if (queued.Actor == z.m_uid) return;
            if (WBVerifiedZeroHealth(z))
            {
                var immediate = wb[r - 1]; string key = "death:" + z.m_uid;
                // A boss goes on the immediate path only when its token is active with this actor;
                // a still-pending boss falls through to the queue.
                if (category >= 4 && immediate.Active == token && immediate.Actor == z.m_uid) { WBRecordDefeat(r, token, z.m_uid); return; }
                // Counts are capped at 10 enemies, 2 minis and 1 boss per cycle.
                if (category < 4) { WBCommit(() => { wbSeen.Add(key); if (category == 1) immediate.Enemies = Math.Min(10, immediate.Enemies + 1); else if (category == 3) immediate.Bosses = Math.Min(1, immediate.Bosses + 1); else immediate.Minis = Math.Min(2, immediate.Minis + 1); }); return; }
            }
            // The claim stores the current cycle, so it is discarded if a reset advances the cycle
            // before it is confirmed.
            var queuedClaim = new WorldBossDeathClaim { Actor = z.m_uid, Region = r, Category = category, Owner = z.GetOwner(), Cycle = wb[r - 1].Cycle, Token = token };
            if (WBCommit(() => wbClaims.Add(queuedClaim))) WBConfirmDeathClaims();
        }
        private void WBConfirmDeathClaims()
        {
            // At most 16 claims are checked per call. wbClaimCursor persists between calls, so a
            // long queue is visited round-robin instead of always from its head.
            int budget = Math.Min(16, wbClaims.Count);
            while (budget-- > 0 && wbHealthy && wbClaims.Count > 0)
            {
                if (wbClaimCursor >= wbClaims.Count) wbClaimCursor = 0;
                var claim = wbClaims[wbClaimCursor++]; var record = wb[claim.Region - 1]; string key = "death:" + claim.Actor;
                // Stale, reset-blocked or already-recorded claims are dropped.
                if (claim.Cycle != record.Cycle || record.ResetPending || wbSeen.Contains(key))
                { WBCommit(() => wbClaims.Remove(claim)); continue; }
                ZDO z = ZDOMan.instance.GetZDO(claim.Actor);
                // Claims whose ZDO is not yet loaded or not yet at verified zero health stay
                // queued for a later pass.
                if (!WBVerifiedZeroHealth(z)) continue;
                bool boss = claim.Category == 4;
                if (!boss && z.GetInt("vr_region", 0) != claim.Region) continue;
                if (boss && (z.GetInt("vr_worldboss_role", 0) == 1 || !WBActorMatches(z, claim.Region, claim.Token))) continue;
                // A boss that died while still pending is promoted first; if that commit fails,
                // the whole pass stops.
                if (boss && record.Pending == claim.Token && WorldBossArenaCatalog.Valid(world, claim.Region) &&
                    WorldBossArenaCatalog.Contains(world, claim.Region, z.GetPosition()) &&
                    !WBCommit(() => { record.Active = claim.Token; record.Actor = claim.Actor; record.Pending = ""; })) return;
                if (boss) WBRecordDefeat(claim.Region, claim.Token, claim.Actor);
                // A boss claim is removed only once the defeat actually advanced the cycle or
                // cleared the active token. Otherwise, and while its token is still pending, it is
                // retried.
                if (boss && wbHealthy && (wb[claim.Region - 1].Cycle != claim.Cycle || wb[claim.Region - 1].Active != claim.Token && wb[claim.Region - 1].Pending != claim.Token)) WBCommit(() => wbClaims.Remove(claim));
                else if (!boss && z.GetInt("vr_region", 0) == claim.Region) WBCommit(() => { wbSeen.Add(key); if (claim.Category == 1) record.Enemies = Math.Min(10, record.Enemies + 1); else if (claim.Category == 3) record.Bosses = Math.Min(1, record.Bosses + 1); else record.Minis = Math.Min(2, record.Minis + 1); wbClaims.Remove(claim); });
            }
        }
        /// <summary>
        /// On the server the row reads the live ledger; on clients it reads the last accepted
        /// snapshot, with fallbacks while slots are still null.
        /// </summary>
        private void WorldBossJournalRow(int r)
        {
            string status = ZNet.instance.IsServer() && wb != null ? WBStatus(r) : wbClientStatus[r - 1] ?? "Bloccato";
            long kills = ZNet.instance.IsServer() && wb != null ? wb[r - 1].Kills : wbClientKills[r - 1];
            bool healthy = ZNet.instance.IsServer() ? wbHealthy : wbClientHealthy;
            // The kill count is shown as unavailable whenever the relevant health flag is false.
            GUILayout.Label("Boss finale: " + BossName[r - 1] + " — Stato: " + status + " — Kill: " + (healthy ? kills.ToString(CultureInfo.InvariantCulture) : "non disponibili"));
            GUILayout.Label((ZNet.instance.IsServer() && wb != null ? WBProgress(r) : wbClientProgress[r - 1] ?? "Sblocco globale: sincronizzazione in corso"));
            if (wbArenaPins[r - 1] != null && GUILayout.Button("Mostra l arena del boss finale")) Minimap.instance.ShowPointOnMap(wbArenaPins[r - 1].m_pos);
            if (GroundArenaReleaseEnabled && r == 1) GUILayout.Label("Per evocare Necronnir, interagisci con un teschio della sua arena su terraferma.");
            // The summon button is hidden for region 1 during the ground release, matching the
            // server-side refusal of such packets.
            if (!GroundArenaReleaseEnabled || r != 1)
            {
            if (status == "Evocabile" && GUILayout.Button("Evoca il boss finale nella sua arena"))
            {
                // Written in the order WorldBossPacket reads it: kind, world, region.
                ZPackage p = new ZPackage(); p.Write("summon"); p.Write(world); p.Write(r);
                wbRpc.InvokeRoutedRPC(ServerID(), WorldBossRpc, p);
            }
            }
        }

        /// <summary>
        /// Builds the same string WBRecordDefeat adds to wbSeen, so the two recognise each other.
        /// </summary>
        private string WBProofLedger(RealmWorldBossDeathProof p)
        {
            return "finalproof:" + p.Region + ":" + p.Token + ":" + p.Actor;
        }
        /// <summary>
        /// A proof already in the ledger counts as expected, so a resubmission after a lost ack can
        /// still be acknowledged.
        /// </summary>
        private bool WBProofExpected(RealmWorldBossDeathProof p)
        {
            if (!wbHealthy || wbWorld != p.World || !WBRegion(p.Region)) return false;
            if (wbSeen.Contains(WBProofLedger(p))) return true;
            var record = wb[p.Region - 1];
            return !record.ResetPending && record.Actor == p.Actor &&
                   (record.Active == p.Token || record.Pending == p.Token);
        }
        /// <summary>
        /// Succeeds only if the finalproof key is in the ledger afterwards, either from an earlier
        /// application or from the WBRecordDefeat call here.
        /// </summary>
        private bool WBProofApplyDurably(RealmWorldBossDeathProof p)
        {
            if (!wbHealthy || p.World != world || !WBRegion(p.Region)) return false;
            if (wbSeen.Contains(WBProofLedger(p))) return true;
            var record = wb[p.Region - 1];
            if (record.ResetPending) return false;
            if (record.Pending == p.Token)
            {
                // A pending record that already remembers a different actor rejects the proof.
                if (record.Actor != ZDOID.None && record.Actor != p.Actor) return false;
                if (!WBCommit(() => { record.Active = p.Token; record.Actor = p.Actor; record.Pending = ""; })) return false;
            }
            if (record.Active != p.Token || record.Actor != p.Actor) return false;
            WBRecordDefeat(p.Region, p.Token, p.Actor);
            return wbHealthy && wbSeen.Contains(WBProofLedger(p));
        }
        /// <summary>
        /// Echoes the full proof back so the origin peer can match and remove the exact outbox
        /// entry.
        /// </summary>
        private void WBProofAck(long peer, RealmWorldBossDeathProof p)
        {
            ZPackage ack = new ZPackage();
            ack.Write("ack");
            p.Write(ack);
            wbProofRpc.InvokeRoutedRPC(peer, WBProofRpc, ack);
        }
        /// <summary>
        /// Throws instead of returning, so the caller sees that nothing was captured. It requires
        /// this peer to own a role 1 boss whose local health is finite and not above zero.
        /// </summary>
        private void WBCaptureNativeDeath(long uid, int r, string token, ZDOID id, long owner)
        {
            if (!InWorld() || uid != world || wbProofWorld != uid || wbOutbox == null || owner != ZNet.GetUID() || !ZNetScene.instance)
                throw new InvalidOperationException("Native death outbox not ready for this owner/world");
            var go = ZNetScene.instance.FindInstance(id);
            Character c = go ? go.GetComponent<Character>() : null;
            ZNetView nview = go ? go.GetComponent<ZNetView>() : null;
            if (!c || !nview || !nview.IsValid() || !nview.IsOwner() || c.GetHealth() > 0f
                || float.IsNaN(c.GetHealth()) || float.IsInfinity(c.GetHealth())
                || !WBActorMatches(nview.GetZDO(), r, token) || nview.GetZDO().GetInt("vr_worldboss_role", 0) != 1)
                throw new InvalidOperationException("Native death identity/health not verified locally");
            wbOutbox.Capture(new RealmWorldBossProofEnvelope { World = uid, Region = r, Token = token,
                Actor = id, OriginOwner = owner });
        }
        /// <summary>
        /// Runs every tick. Throttled work happens at most every two seconds.
        /// </summary>
        private void WorldBossProofTick()
        {
            if (wbProofWorld != world)
            {
                // A world change drops the outbox and store of the previous world and opens that
                // world's own outbox file.
                wbProofWorld = world; wbOutbox = null; wbProofStore = null;
                wbProofRecoveryReady = false; wbProofCursor = 0; wbProofRetry = 0f;
                try { wbOutbox = new RealmWorldBossProofOutbox(System.IO.Path.Combine(
                    BepInEx.Paths.ConfigPath, "ValhallaWorldBossOutbox-" + world + ".bin"), world); }
                catch (Exception e) { log.LogError("Final boss death outbox unavailable; native death stays gated: " + e); }
            }
            // Registers the handler again whenever the routed RPC instance changes.
            if (wbProofRpc != ZRoutedRpc.instance && ZRoutedRpc.instance != null)
            {
                wbProofRpc = ZRoutedRpc.instance;
                wbProofRpc.Register<ZPackage>(WBProofRpc, WorldBossProofPacket);
            }
            // These delegates are reassigned every tick, so they always point at this instance and
            // the current arena catalog.
            RealmWorldBossActor.RootProofReceiver = WBCaptureNativeDeath;
            RealmWorldBossActor.ServerPeerID = ServerID;
            RealmWorldBossActor.Contains = (long uid, int r, Vector3 at) =>
                WorldBossArenaCatalog.Contains != null && WorldBossArenaCatalog.Contains(uid, r, at);
            RealmWorldBossActor.SpawnPoint = (long uid, int r) => {
                if (WorldBossArenaCatalog.SpawnPoint == null) throw new InvalidOperationException("Arena geometry is not synchronized on this peer");
                return WorldBossArenaCatalog.SpawnPoint(uid, r); };
            if (wbProofRpc == null) return;
            // Only the server keeps a proof store; a failure is logged and retried on the next
            // tick.
            if (ZNet.instance.IsServer() && wbProofStore == null)
            {
                try { wbProofStore = new RealmWorldBossProofStore(world,
                    System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ValhallaWorldBossVerifiedDeaths-" + world + ".bin"),
                    WBProofExpected, WBProofApplyDurably, WBProofAck); }
                catch (Exception e) { ProofWarn("Proof WAL unavailable: " + e.Message); }
            }
            if (Time.unscaledTime < wbProofRetry) return;
            wbProofRetry = Time.unscaledTime + 2f;
            if (ZNet.instance.IsServer()) wbProofRecoveryReady = wbOutbox != null && wbProofStore != null && wbProofStore.Recover();
            if (wbOutbox == null) return;
            // Entries stay in the outbox until acknowledged, so each throttled tick resends up to
            // eight of them, continuing from wbProofCursor.
            var pending = wbOutbox.Snapshot();
            int budget = Math.Min(8, pending.Length);
            while (budget-- > 0)
            {
                if (wbProofCursor >= pending.Length) wbProofCursor = 0;
                var item = pending[wbProofCursor++];
                ZPackage p = new ZPackage(); p.Write("submit");
                new RealmWorldBossDeathProof(item.World, item.Region, item.Token, item.Actor, item.OriginOwner).Write(p);
                wbProofRpc.InvokeRoutedRPC(ServerID(), WBProofRpc, p);
            }
        }
        /// <summary>
        /// An "ack" from the server removes the matching outbox entry. A "submit" on the server is
        /// handed to the proof store.
        /// </summary>
        private void WorldBossProofPacket(long sender, ZPackage packet)
        {
            try
            {
                if (!InWorld() || wbProofWorld != world) return;
                string type = packet.ReadString();
                RealmWorldBossDeathProof proof = RealmWorldBossDeathProof.Read(packet);
                if (proof.World != world) return;
                if (type == "ack")
                {
                    if (sender != ServerID() || wbOutbox == null) return;
                    var item = new RealmWorldBossProofEnvelope { World = proof.World, Region = proof.Region, Token = proof.Token, Actor = proof.Actor, OriginOwner = proof.Owner };
                    // The actor is told of the acknowledgement only when the outbox really held
                    // and removed that entry.
                    if (wbOutbox.Acknowledge(item)) RealmWorldBossActor.Acknowledge(sender, proof.World, proof.Region, proof.Token, proof.Actor, proof.Owner);
                    return;
                }
                if (type != "submit" || !ZNet.instance.IsServer() || (sender != ZNet.GetUID() && !PeerReady(sender) || wbProofStore == null)) return;
                // If the proof cannot be accepted as new, an already-applied receipt is
                // acknowledged instead; otherwise the sender keeps retrying.
                if (!wbProofStore.Accept(sender, proof) && !wbProofStore.AcknowledgeAppliedReceipt(sender, proof))
                    ProofWarn("Native death proof awaits owner/zero-health/journal verification; retained in sender outbox");
            }
            catch (Exception e) { ProofWarn("Proof delivery remains pending: " + e.Message); }
        }
        /// <summary>
        /// At most one warning is logged every 30 seconds; messages inside that window are dropped.
        /// </summary>
        private void ProofWarn(string message)
        {
            if (Time.unscaledTime < wbProofWarning) return;
            wbProofWarning = Time.unscaledTime + 30f;
            log.LogWarning(message);
        }

        private readonly Dictionary<long, float> musicUntil = new Dictionary<long, float>();
        private readonly RealmRaidLocks raidLocks = new RealmRaidLocks();
        private readonly List<PendingRaid> pendingRaids = new List<PendingRaid>();
        private readonly Dictionary<string, float> cooldown = new Dictionary<string, float>();
        private readonly HashSet<ZDOID> counted = new HashSet<ZDOID>();
        private readonly HashSet<long> ready = new HashSet<long>();
        private readonly Dictionary<long, float> obsoleteSince = new Dictionary<long, float>();
        private readonly HashSet<int> appliedEncounters = new HashSet<int>();
        private readonly HashSet<int> appliedMilestones = new HashSet<int>();
        private readonly RealmRaidCadence cadence = new RealmRaidCadence();
        private readonly Dictionary<int, Permit> permits = new Dictionary<int, Permit>();
        private float[] gfHeights = new float[6];
        private readonly Dictionary<int, ZDOID> gfParts = new Dictionary<int, ZDOID>();
        private readonly Dictionary<long, float> gfRequests = new Dictionary<long, float>();
        private string gfDryReason = "";
        private int helRealm = 1;
        private readonly float[] helSeedReport = new float[8];
        /// <summary>
        /// Per-peer progress arrays, refreshed by WBReplayReset when it rewrites a peer's stored
        /// line.
        /// </summary>
        private readonly Dictionary<long, int[]> progress = new Dictionary<long, int[]>();
        private readonly RealmEventPlaylist eventPlaylist = new RealmEventPlaylist(RealmLore.Battles, Environment.TickCount);
        private string queuedLabel = "";
        private readonly Dictionary<long, bool> eventAudio = new Dictionary<long, bool>();
        private int[] local = new int[RealmProgress.Size];
        private int lastZone = -1;
        private int encounterParty = 1;
        private double sessionOrigin = -1.0;
        private readonly Dictionary<long, float> organized = new Dictionary<long, float>();
        private bool GroundProbesAuthorized() { return GroundVerified(world); }

        /// <summary>
        /// Only region 1 has a ground boss prefab.
        /// </summary>
        private static string GroundBossPrefab(int r) { return r == 1 ? Boss[0] : null; }

        /// <summary>
        /// Death claims waiting for verified zero health, visited round-robin by
        /// WBConfirmDeathClaims.
        /// </summary>
        private List<WorldBossDeathClaim> wbClaims = new List<WorldBossDeathClaim>();
        /// <summary>
        /// Ledger of processed keys with the prefixes death:, camp:, campcycle:, campaddress: and
        /// finalproof:.
        /// </summary>
        private HashSet<string> wbSeen = new HashSet<string>();
        /// <summary>
        /// Client copies of the last accepted snapshot, indexed by region minus one, like the other
        /// three arrays below.
        /// </summary>
        private readonly string[] wbClientStatus = new string[8];
        private readonly long[] wbClientKills = new long[8];
        private readonly string[] wbClientProgress = new string[8];
        private readonly Minimap.PinData[] wbArenaPins = new Minimap.PinData[8];
    }
}
