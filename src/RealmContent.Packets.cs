/*
 * Handles the mod's single routed-RPC channel: each packet starts with a type string, and the
 * chain of branches decides which side acts on it. Types sent by the server are applied on clients
 * only when the sender is the server, and they update shared fields such as the timers, the queue
 * label and the raid state. Types sent by clients fall into the final else, which runs only on the
 * server; there they check readiness and admin rights, change per-player progress arrays, and
 * answer through Notice, SendReward and Sync. A client must send "sync" with the current protocol
 * before "claim" is accepted and before the session schedule starts. The server also runs the
 * spawn and patrol cycles, and Death credits kills reported through Report.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValhallaRealms
{
    public sealed partial class RealmContent : MonoBehaviour
    {
        /// <summary>
        /// Reads fields in the exact order the sender wrote them, so each branch must consume its
        /// payload in sequence. Any exception, such as reading past the end of a short packet, is
        /// caught at the bottom and logged, and fields already assigned before the throw keep their
        /// new values.
        /// </summary>
        private void OnPacket(long sender, ZPackage p)
        {
            try
            {
                // Packets arriving before the local world is loaded are dropped without reading
                // past the type string.
                if (!InWorld()) return;
                string t = p.ReadString();
                if (t == "conquests_count")
                {
                    if (sender == ServerID()) RealmOutposts.ConqueredCount = p.ReadInt();
                }
                else if (t == "breather")
                {
                    if (sender == ServerID()) breatherEnds = Time.unscaledTime + p.ReadSingle();
                }
                else if (t == "music_hold")
                {
                    if (sender == ServerID()) MusicHold = p.ReadBool();
                }
                else if (t == "queue_state_v1")
                {
                    // Values are read into locals first, so a rejected update changes nothing.
                    if (sender != ServerID()) return;
                    long worldUid = p.ReadLong();
                    long stateSequence = p.ReadLong();
                    int label = p.ReadInt();
                    long queueRemaining = p.ReadLong();
                    long prepareRemaining = p.ReadLong();
                    long phaseRemaining = p.ReadLong();
                    bool sessionRunning = p.ReadBool();
                    // Accept receives the local world UID, the last sequence taken and the label
                    // bound. The stored sequence advances only when it returns true.
                    if (!RealmEventQueueState.Accept(ZNet.instance.GetWorldUID(), worldUid,
                        receivedQueueSequence, stateSequence, label, RealmLore.Battles.Length))
                        return;
                    receivedQueueSequence = stateSequence;
                    // A negative label means no battle is queued and maps to an empty label; any
                    // other value indexes the battle names.
                    queuedLabel = label < 0 ? "" : RealmLore.Battles[label];
                    long now = ZNet.instance.GetTime().Ticks;
                    // The remaining times are measured against the current network time and turned
                    // into local unscaled-time deadlines, so they do not depend on the local clock
                    // matching the server.
                    breatherEnds = Time.unscaledTime + (float)RealmEventSync.Remaining(now, queueRemaining);
                    prepareEnds = Time.unscaledTime + (float)RealmEventSync.Remaining(now, prepareRemaining);
                    phaseEnds = Time.unscaledTime + (float)RealmEventSync.Remaining(now, phaseRemaining);
                    sessionActive = sessionRunning;
                }
                else if (t == "state")
                {
                    if (sender != ServerID()) return;
                    for (int i = 0; i < local.Length; i++) local[i] = p.ReadInt();
                    prepareEnds = Time.unscaledTime + p.ReadSingle();
                    phaseEnds = Time.unscaledTime + p.ReadSingle();
                    sessionActive = p.ReadBool();
                    string eventLabel = p.ReadString();
                    // The label in this packet is used only while no queue_state_v1 update has
                    // been accepted, that is, while the stored sequence is still 0.
                    if (receivedQueueSequence == 0L) queuedLabel = eventLabel;
                    prepareEnds = Time.unscaledTime + (float)RealmEventSync.Remaining(ZNet.instance.GetTime().Ticks, p.ReadLong());
                    phaseEnds = Time.unscaledTime + (float)RealmEventSync.Remaining(ZNet.instance.GetTime().Ticks, p.ReadLong());
                    RealmIntro.Queue();
                }
                else if (t == "notice")
                {
                    if (sender == ServerID() && MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, p.ReadString(), 0, null, false, true);
                }
                else if (t == "encounter")
                {
                    if (sender != ServerID() || !Player.m_localPlayer) return;
                    int token = p.ReadInt();
                    int targetRegion = p.ReadInt();
                    bool boss = p.ReadBool();
                    // The token set makes repeated deliveries of the same encounter a no-op.
                    // Because of the short-circuit, a token for an inactive region is never
                    // recorded, so it can still be applied later.
                    if (!RealmTopology.Active(targetRegion) || !appliedEncounters.Add(token)) return;
                    int party = p.ReadInt();
                    // The position is read only to advance past it; the payload order requires it.
                    p.ReadVector3();
                    bool storm = p.ReadBool();
                    int track = p.ReadInt();
                    StartCoroutine(StartEncounter(token, targetRegion, boss, party, storm, track));
                }
                else if (t == "raid_rank")
                {
                    if (sender != ServerID() || !Player.m_localPlayer) return;
                    int token = p.ReadInt(), stage = p.ReadInt(), party = p.ReadInt(), track = p.ReadInt();
                    // Only stages 1 to 3 are valid, and each token is applied once. For example, a
                    // repeated packet with token 42 is ignored after the first one.
                    if (stage < 1 || stage > 3 || !appliedMilestones.Add(token)) return;
                    StartCoroutine(ScheduledMilestones(stage, party, track));
                }
                else if (t == "raid_state_v2")
                {
                    if (sender != ServerID()) return;
                    int id = p.ReadInt(), seed = p.ReadInt(), wave = p.ReadInt(); Vector3 center = p.ReadVector3();
                    bool storm = p.ReadBool(); int track = p.ReadInt(); long end = p.ReadLong();
                    long runId = p.ReadLong(), leaderUid = p.ReadLong(); bool native = p.ReadBool();
                    // The leader flag is computed locally by comparing the leader UID with this
                    // client's own UID.
                    RealmRaids.Synchronize(id, seed, wave, center, storm, track, end, runId,
                        leaderUid == ZNet.GetUID(), native);
                }
                else if (t == "raid_stop_v2")
                {
                    if (sender == ServerID()) RealmRaids.StopSynchronized(p.ReadInt());
                }
                else if (t == "raid_join")
                {
                    if (sender != ServerID()) return;
                    int r = p.ReadInt(), party = p.ReadInt(); Vector3 c = p.ReadVector3();
                    bool storm = p.ReadBool(); int track = p.ReadInt();
                    float remain = p.ReadSingle();
                    // A client joins a running raid only if time is left, the region is active
                    // here and no raid is already active. The party is clamped to 1 to 10, so 0
                    // becomes 1 and 15 becomes 10.
                    if (remain > 0f && RealmTopology.Active(r) && !RealmRaids.Active)
                        RealmRaids.Begin(r, Math.Max(1, Math.Min(10, party)), c, false, storm, track, remain);
                }
                else if (t == "raid_party")
                {
                    if (sender == ServerID()) RealmRaids.SetParty(p.ReadInt());
                }
                else if (t == "patrol")
                {
                    // Both integers are consumed so the packet is read fully; nothing is applied.
                    if (sender == ServerID()) { p.ReadInt(); p.ReadInt(); }
                }
                else if (t == "raid")
                {
                    if (sender != ServerID()) return;
                    int r = p.ReadInt(), party = p.ReadInt();
                    Vector3 c = p.ReadVector3(); bool storm = p.ReadBool(); int track = p.ReadInt();
                    // Regions outside 1 to RealmTerrain.Count are ignored. The -1 duration
                    // distinguishes this start from raid_join, which passes its remaining seconds.
                    if (r >= 1 && r <= RealmTerrain.Count)
                        RealmRaids.Begin(r, Math.Max(1, Math.Min(10, party)), c, false, storm, track, -1f);
                }
                else if (t == "ship_loot")
                {
                    if (sender == ServerID()) RealmFleetLoot.Receive(p.ReadZDOID(), p.ReadInt());
                }
                else if (t == "login_recovery")
                {
                    if (sender == ServerID()) StartCoroutine(RealmSupplies.Deliver(p.ReadInt()));
                }
                else if (t == "reward")
                {
                    if (sender != ServerID() || !Player.m_localPlayer) return;
                    int q = p.ReadInt();
                    Vector3 at = Player.m_localPlayer.transform.position;
                    // Chapter rewards cover 1 to 18. The final reward also adds the fixed bonus
                    // drop when it equals RealmProgress.FinalReward.
                    if (q >= 1 && q <= 18) Reward(at, q);
                    if (q == RealmProgress.FinalReward)
                    {
                        Drop("Coins", 1000, at); Drop("Ruby", 20, at); Drop("SurtlingCore", 10, at);
                    }
                }
                else
                {
                    // Every type not matched above is a client-to-server request, so non-server
                    // peers stop here.
                    if (!ZNet.instance.IsServer()) return;
                    if (t == "music_lock")
                    {
                        // Locks are accepted only from a connected peer or from the server itself.
                        if (ZNet.instance.GetPeer(sender) != null || sender == ZNet.GetUID())
                        {
                            float lockSeconds = p.ReadSingle();
                            // NaN and infinite values are rejected before clamping. A finite
                            // request is limited to 0 to 900 seconds, so 1200 becomes 900.
                            if (!float.IsNaN(lockSeconds) && !float.IsInfinity(lockSeconds))
                                musicUntil[sender] = Time.unscaledTime + Mathf.Clamp(lockSeconds, 0f, 900f);
                        }
                    }
                    else if (t == "encounter_ack")
                    {
                        int token = p.ReadInt(); bool ok = p.ReadBool();
                        // An ack counts only if its token has a pending permit issued to this same
                        // sender. Removing the permit right away makes a second ack for the same
                        // token a no-op.
                        Permit permit; if (!permits.TryGetValue(token, out permit) || permit.Peer != sender) return;
                        permits.Remove(token);
                        Actor actor = ActorFor(sender);
                        log.LogInfo("Encounter spawn acknowledged peer=" + sender + " success=" + ok);
                        if (ok)
                        {
                            // The played track is confirmed and the exported playlist is saved at
                            // once, so the rotation persists across restarts.
                            eventPlaylist.Confirm(permit.Track);
                            progressFile.Bind("MusicRotation", "PlayedCatalogue", "", "").Value = eventPlaylist.Export();
                            progressFile.Save();
                            raidLocks.ConfirmStart(sender, Time.unscaledTime, RealmLore.Duration(permit.Track));
                            // The raid's end is stored both as local unscaled time and as network
                            // ticks, both derived from the track duration.
                            runningRaid = new RunningRaid { Leader = sender, Joined = new HashSet<long>(permit.Peers), Region = permit.Region, Party = permit.Party, Track = permit.Track, Storm = permit.Storm, Center = permit.Center, Ends = Time.unscaledTime + RealmLore.Duration(permit.Track), Token = token, StartedTicks = ZNet.instance.GetTime().Ticks, EndsTicks = ZNet.instance.GetTime().AddSeconds(RealmLore.Duration(permit.Track)).Ticks, NativeAudio = false };
                            // The region is taken from the leader's current position, or from the
                            // permit's center if the leader is no longer present.
                            Vector3 point = actor == null ? permit.Center : actor.Position; RaidRegion(point);
                            int milestone = cadence.Confirm(token, Time.unscaledTime, sessionOrigin);
                            // Boss encounters keep only bit 1 of the milestone. For example, 3
                            // becomes 1 and 2 becomes 0, so no raid_rank is sent.
                            if (permit.Boss) milestone &= 1;
                            if (milestone != 0)
                            {
                                // The payload order (token, stage, party, track) matches the
                                // raid_rank reader above.
                                ZPackage m = new ZPackage(); m.Write("raid_rank"); m.Write(token); m.Write(milestone); m.Write(permit.Party); m.Write(permit.Track); registered.InvokeRoutedRPC(sender, Rpc, m);
                            }
                            log.LogInfo("Raid session progression: count=" + cadence.Count + " milestone=" + milestone + "; confirmed actual spawn only.");
                            SyncRaidJoiners();
                        }
                        else
                        {
                            raidLocks.AbortStart(sender, Time.unscaledTime);
                            // A failed spawn with the leader still present is queued again as an
                            // automatic pending raid at the leader's position. Without a leader,
                            // the track goes back to the playlist.
                            if (actor != null) pendingRaids.Add(new PendingRaid { Peer = sender, Peers = new[] { sender }, Region = RaidRegion(actor.Position), Track = permit.Track, Boss = permit.Boss, Automatic = true, Origin = actor.Position, Since = Time.unscaledTime });
                            else eventPlaylist.Release(permit.Track);
                            if (actor != null) Notice(sender, "Incursione in attesa di terreno navigabile o calpestabile: nuovo tentativo nella tua zona.");
                        }
                    }
                    else if (t == "raid_ended")
                    {
                        // End reports are ignored while a recorded raid has not reached its end
                        // time.
                        if (runningRaid != null && Time.unscaledTime < runningRaid.Ends) return;
                        if (ActorFor(sender) != null)
                        {
                            raidLocks.End(sender, Time.unscaledTime);
                            // After an accepted end, automatic spawning waits 300 seconds.
                            nextSpawn = Time.unscaledTime + 300f;
                            UpdateMusicHolds(new[] { sender });
                        }
                    }
                    else
                    {
                        // Death reports from peers that have not completed the sync handshake are
                        // dropped before the ID is read.
                        if (t == "death" && !PeerReady(sender)) return;
                        if (t == "death") Death(sender, p.ReadZDOID());
                        else if (t == "assault")
                        {
                            ZDO ruin = ZDOMan.instance.GetZDO(p.ReadZDOID());
                            Actor assaulter = ActorFor(sender);
                            // An assault needs a tracked outpost whose kind is not 4, an eligible
                            // sender, and an attacker within 600 units of it.
                            if (ruin == null || assaulter == null || !Eligible(sender) || ruin.GetInt("vr_outpost", 0) == 0 || ruin.GetInt("vr_kind", 0) == 4 || Vector3.Distance(assaulter.Position, ruin.GetPosition()) > 600f) return;
                            string cid = "fort:" + ruin.GetInt("vr_outpost", 0);
                            // The cooldown is keyed per outpost, so other peers also wait out the
                            // 300 seconds after the first accepted assault.
                            float until; if (cooldown.TryGetValue(cid, out until) && until > Time.unscaledTime) return;
                            cooldown[cid] = Time.unscaledTime + 300f;
                            // The stored region is clamped to 1 to 19 before dispatch.
                            Dispatch(assaulter, Mathf.Clamp(ruin.GetInt("vr_region", 1), 1, 19), false, -1, true, false, false);
                        }
                        else
                        {
                            Actor actor = ActorFor(sender);
                            if (actor == null) return;
                            // The remaining request types all carry one integer argument and act
                            // on the sender's progress array.
                            int argument = p.ReadInt();
                            int[] state = State(actor.Id);
                            if (t == "sync")
                            {
                                // Arguments above 900 are treated as protocol numbers. A
                                // mismatching one gets a single notice per peer, which is tracked
                                // in obsoleteSince, and gets no state.
                                if (argument > 900 && argument != RealmVillageRequirements.CurrentProtocol)
                                {
                                    if (!obsoleteSince.ContainsKey(sender))
                                    {
                                        obsoleteSince[sender] = Time.unscaledTime;
                                        Notice(sender, "Richiesta Valhalla Realms0.9.75 con Dvergr Pieces + Patch, Culinary Horizons e Balrond Shipyard. Importa il pacchetto completo nel profilo Gale e riavvia. Il solo aggiornamento DLL non installa queste nuove dipendenze.");
                                    }
                                    return;
                                }
                                if (argument == RealmVillageRequirements.CurrentProtocol)
                                {
                                    // The current protocol adds one boolean, stored as this peer's
                                    // event-audio flag.
                                    eventAudio[sender] = p.ReadBool();
                                    obsoleteSince.Remove(sender);
                                    // The first successful handshake per peer sends the login
                                    // recovery token. The first ready peer overall sets the
                                    // session origin 180 seconds ahead, and that also becomes the
                                    // first spawn time.
                                    if (ready.Add(sender))
                                    {
                                        ZPackage recovery = new ZPackage();
                                        recovery.Write("login_recovery");
                                        recovery.Write(UnityEngine.Random.Range(1, int.MaxValue)); registered.InvokeRoutedRPC(sender, Rpc, recovery);
                                        if (sessionOrigin < 0d)
                                        {
                                            sessionOrigin = Time.unscaledTime + 180f;
                                            nextSpawn = (float)sessionOrigin;
                                            log.LogInfo("EVENT SCHEDULE: prepare=180 active=1800 rest=1200 interval=600; first session at " + sessionOrigin);
                                        }
                                        organized[sender] = (float)sessionOrigin;
                                    }
                                }
                                // Peers already marked ready get their state on every sync, so
                                // repeat syncs refresh the client.
                                if (ready.Contains(sender)) { Sync(sender, state); SyncRaidJoiners(); }
                            }
                            else if (t == "claim")
                            {
                                // Claims for a region whose world boss is resetting are ignored
                                // without notice.
                                if (WorldBossResetting(argument)) return;
                                if (!ready.Contains(sender)) { Notice(sender, "Aggiorna il client alla versione 0.9.75 e installa le dipendenze del villaggio."); return; }
                                if (argument >= 1 && argument <= 8)
                                {
                                    // Each chapter has one flag bit. For example, argument 3 gives
                                    // 1 << 2, which is 4.
                                    int bit = 1 << argument - 1;
                                    // The claim needs the chapter to be complete and its bit to be
                                    // unset, so a chapter is rewarded only once.
                                    if (!RealmProgress.Chapter(state, argument) || (state[RealmProgress.Flags] & bit) != 0) return;
                                    // Progress is saved before the reward and the sync are sent.
                                    state[RealmProgress.Flags] |= bit; Save(actor.Id, state); SendReward(sender, argument); Sync(sender, state);
                                    Notice(sender, (argument <= 8 ? "Runa ottenuta: " : "Capitolo completato: ") + RealmTerrain.Names[argument - 1] + ". Ricompense ai tuoi piedi.");
                                }
                                // The epilogue needs the final-reward argument, a ready campaign
                                // and an unset epilogue flag, which is then set so it is granted
                                // once.
                                if (argument == RealmProgress.FinalReward && RealmCampaign.Ready(state) && (state[RealmProgress.Flags] & RealmProgress.Epilogue) == 0)
                                {
                                    state[RealmProgress.Flags] |= RealmProgress.Epilogue; Save(actor.Id, state); SendReward(sender, RealmProgress.FinalReward); Sync(sender, state);
                                    Notice(sender, "Le Otto Rune sono riunite. Il Mare Spezzato e di nuovo aperto.");
                                }
                            }
                            else if (t == "music_event" && Admin(sender))
                            {
                                // Admins pick a battle by index, and the region comes from their
                                // own position.
                                if (argument >= 0 && argument < RealmLore.Battles.Length) Dispatch(actor, RaidRegion(actor.Position), false, argument, true, false, false);
                            }
                            else if (t == "event" || t == "boss")
                            {
                                if (Admin(sender))
                                {
                                    int current = RealmTerrain.Region(actor.Position.x, actor.Position.z);
                                    // A region number in range forces the admin to stand in that
                                    // realm. Any other argument uses the current location.
                                    if (argument >= 1 && argument <= RealmTerrain.Count && current != argument) { Notice(sender, "Raggiungi prima il regno richiesto."); return; }
                                    // Outside any realm, the fallback is the sea region for
                                    // exterior points, then the biome theme.
                                    if (current == 0 && Exterior(actor.Position))
                                        current = RealmTerrain.SeaRegion(actor.Position.x, actor.Position.z);
                                    if (current == 0) current = NativeTheme(actor.Position);
                                    Dispatch(actor, current, t == "boss", -1, true, false, false);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) { log.LogWarning("Content packet: " + e.Message); }
        }

        /// <summary>
        /// On a client this can only display text for the local peer; on the server it routes a
        /// notice packet to the peer.
        /// </summary>
        private void Notice(long peer, string text)
        {
            if (!ZNet.instance.IsServer()) { if (peer == ZNet.GetUID() && MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true); return; }
            ZPackage p = new ZPackage(); p.Write("notice"); p.Write(text); registered.InvokeRoutedRPC(peer, Rpc, p);
        }
        private void SendReward(long peer, int r)
        {
            // Each client drops the reward at its own feet.
            ZPackage rewardPacket = new ZPackage(); rewardPacket.Write("reward"); rewardPacket.Write(r);
            registered.InvokeRoutedRPC(peer, Rpc, rewardPacket);
        }
        /// <summary>
        /// Only the owner of a valid view reports, which matches Death's check that the ZDO owner
        /// is the sender.
        /// </summary>
        internal void Report(ZNetView view)
        {
            if (!InWorld() || registered == null || !view || !view.IsValid() || !view.IsOwner()) return;
            ZPackage p = new ZPackage(); p.Write("death"); p.Write(view.GetZDO().m_uid); registered.InvokeRoutedRPC(ServerID(), Rpc, p);
        }
        private void Death(long sender, ZDOID id)
        {
            // A death is rejected if the ZDO is missing, owned by someone other than the sender,
            // already counted, or only a finale preview.
            ZDO zdo = ZDOMan.instance.GetZDO(id); if (zdo == null || zdo.GetOwner() != sender || counted.Contains(id) || zdo.GetInt("vr_finale_preview", 0) > 0) return;
            if (WorldBossDeath(sender, zdo)) return;
            int r = zdo.GetInt("vr_region", 0), kind = zdo.GetInt("vr_kind", 0);
            bool ship = zdo.GetInt("vr_ship", 0) > 0;
            // Counted deaths need a realm region. Ships must not be friendly; non-ships need a
            // kind of at least 1.
            if (r < 1 || r > RealmTerrain.Count || (!ship && kind < 1) || (ship && zdo.GetInt("vr_friendly", 0) > 0)) return;
            // The ID is recorded before crediting, so a second report of the same death is
            // ignored.
            counted.Add(id); zdo.Set("vr_dead", 1);
            if (RealmOutposts.Instance) RealmOutposts.Instance.GuardDefeated(zdo);
            // Only a defeated event raid boss of kind 2 or 6 qualifies: not an outpost, camp or
            // world boss, not retiring, with health at or below 0. The vr_raid_pause_rewarded flag
            // limits the bonus to once per boss.
            if (!ship && (kind == 2 || kind == 6) && zdo.GetInt("vr_eventnpc", 0) == 1 && zdo.GetInt("vr_outpost", 0) == 0 && zdo.GetInt("vr_camp_boss", 0) == 0
                && zdo.GetInt("vr_worldboss_role", 0) == 0 && !RealmEncounterLife.Retiring(zdo) && zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f
                && zdo.GetInt("vr_raid_pause_rewarded", 0) == 0)
            {
                zdo.Set("vr_raid_pause_rewarded", 1);
                raidLocks.RewardBossPause(Time.unscaledTime);
                foreach (Actor participant in Actors())
                {
                    Sync(participant.Peer, State(participant.Id));
                    Notice(participant.Peer, "Boss del raid sconfitto: +5 minuti di pausa prima del prossimo raid.");
                }
                log.LogInfo("Raid boss victory rest awarded: id=" + id + " bonus=300 seconds; once per actual boss, next raid delayed");
            }
            // Region 19 deaths can still grant the raid pause, but they stop here and give no
            // quest credit.
            if (r == 19) return;
            Vector3 position = zdo.GetPosition(); bool nativeDeath = Exterior(position);
            bool countsQuest = RealmQuestPolicy.EnemyBelongs(r, RealmTerrain.Region(position.x, position.z), nativeDeath,
                RealmTerrain.SeaRegion(position.x, position.z));
            if (!ship && WorldBossResetting(r)) return;
            if (!ship) WorldBossCreditDeath(zdo, r, kind, countsQuest);
            foreach (Actor participant in Actors())
            {
                // Only participants within 540 units of the corpse get credit.
                if (Vector3.Distance(participant.Position, zdo.GetPosition()) >= 540f) continue;
                int[] q = State(participant.Id);
                // A ship adds to the ship counter. Kind 2 adds to the region's boss counter, kind
                // 5 or a non-event-boss kind 6 adds to mini-boss, and kind 1 adds to the region's
                // own slot at r - 1.
                if (ship) q[RealmProgress.Ships]++;
                else if (countsQuest && kind == 2) { q[RealmProgress.Boss(r)]++; }
                else
                {
                    if (countsQuest && (kind == 5 || kind == 6 && zdo.GetInt("vr_event_boss", 0) == 0)) q[RealmProgress.Mini(r)]++;
                    else if (countsQuest && kind == 1) q[r - 1]++;
                }
                Save(participant.Id, q); Sync(participant.Peer, q);
            }
            // If the fleet loot cannot be sent, coins and a ruby drop 2 units above the wreck
            // instead.
            if (ship && !RealmFleetLoot.Send(zdo)) { Drop("Coins", 60, zdo.GetPosition() + Vector3.up * 2f); Drop("Ruby", 1, zdo.GetPosition() + Vector3.up * 2f); }
            log.LogInfo("Encounter defeated region=" + r + " kind=" + kind + " ship=" + ship + " id=" + id);
        }
        private void Reward(Vector3 point, int r)
        {
            // The amounts scale with the chapter number. For example, r = 5 gives 300 coins, 4
            // rubies and 3 AmberPearl.
            Drop("Coins", 100 + r * 40, point); Drop("Ruby", r <= 4 ? 2 : 4, point);
            Drop(r == 2 || r == 6 ? "Crystal" : r == 4 || r == 8 ? "SurtlingCore" : "AmberPearl", 3, point);
        }
        private void Drop(string prefab, int amount, Vector3 point)
        {
            GameObject source = ZNetScene.instance.GetPrefab(prefab); if (!source) { log.LogWarning("Missing reward prefab " + prefab); return; }
            ItemDrop item = source.GetComponent<ItemDrop>(); if (!item) return;
            // Amounts are split into stacks no larger than the item's maximum. For example, with a
            // maximum of 999, 1000 coins drop as 999 and 1.
            int max = Math.Max(1, item.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                int stack = Math.Min(amount, max); amount -= stack;
                ItemDrop drop = UnityEngine.Object.Instantiate(source, point + Vector3.up * 1.5f, Quaternion.identity).GetComponent<ItemDrop>();
                // The SaveDrop delegate is called on each spawned stack.
                if (drop) { drop.m_itemData.m_stack = stack; SaveDrop.Invoke(drop, null); }
            }
        }
        private void SpawnCycle()
        {
            List<Vector3> active = new List<Vector3>();
            foreach (Actor c in Actors())
            {
                // Players who are ineligible, resting, or within 200 units of the ±32768 edge are
                // skipped.
                if (!Eligible(c.Peer) || raidLocks.RestRemaining(c.Peer, Time.unscaledTime) > 0d || Mathf.Abs(c.Position.x) >= 32568f || Mathf.Abs(c.Position.z) >= 32568f) continue;
                // Positions already served within 1080 units are skipped, so nearby players share
                // one dispatch per cycle.
                bool overlap = false; foreach (Vector3 p in active) if (Vector3.Distance(p, c.Position) < 1080f) { overlap = true; break; }
                if (overlap) continue;
                int r = RealmTerrain.Region(c.Position.x, c.Position.z);
                int automatic = r == 0 ? (Exterior(c.Position) ? RealmTerrain.SeaRegion(c.Position.x, c.Position.z) : NativeTheme(c.Position)) : r;
                if (r == 19) continue;
                // A boss is chosen only in realms 1 to 8 when the progress check allows it and
                // this boss is not yet beaten. The spot must also be a sea boss region or ground
                // at height 28 or more.
                bool boss = r >= 1 && r <= 8 && RealmProgress.BeforeBoss(State(c.Id), automatic) && State(c.Id)[RealmProgress.Boss(automatic)] == 0 && (RealmExpansion.SeaBoss(automatic) || WorldGenerator.instance.GetHeight(c.Position.x, c.Position.z) >= 28f);
                active.Add(c.Position); Dispatch(c, automatic, boss, -1, true, false, false);
            }
        }
        /// <summary>
        /// The session origin stays negative until the first player completes the handshake.
        /// </summary>
        private bool Eligible(long peer) { return ready.Contains(peer) && sessionOrigin >= 0d && RealmSchedule.IsActive(Time.unscaledTime, sessionOrigin); }
        private void PatrolCycle()
        {
            // Patrols run only when native raids are allowed and none is active.
            if (!AllowNativeRaid() || NativeRaid() != null) return;
            List<Vector3> active = new List<Vector3>();
            List<Actor> actorsHere = Actors();
            foreach (Actor actor in actorsHere)
            {
                // Unless original events are enabled, players within 11000 units of the world
                // center (11000 squared is 121000000) are skipped.
                if (!originalEvents.Value && actor.Position.x * actor.Position.x + actor.Position.z * actor.Position.z <= 121000000f) continue;
                if (!Eligible(actor.Peer) || raidLocks.RestRemaining(actor.Peer, Time.unscaledTime) > 0d) continue;
                // Any resting player within 540 units blocks a patrol for this player.
                bool shared = actorsHere.Exists(other => Vector3.Distance(actor.Position, other.Position) < 540f && raidLocks.RestRemaining(other.Peer, Time.unscaledTime) > 0d);
                if (shared || Mathf.Abs(actor.Position.x) > 32568f || Mathf.Abs(actor.Position.z) > 32568f) continue;
                bool overlap = false; foreach (Vector3 p in active) if (Vector3.Distance(actor.Position, p) < 1080f) { overlap = true; break; }
                if (overlap) continue; active.Add(actor.Position);
                int nearby = actorsHere.FindAll(other => Vector3.Distance(actor.Position, other.Position) < 540f).Count;
                int r = RealmTerrain.Region(actor.Position.x, actor.Position.z);
                if (r == 0) r = Exterior(actor.Position) ? RealmTerrain.SeaRegion(actor.Position.x, actor.Position.z) : NativeTheme(actor.Position);
                // The loop stops after the first successful dispatch, so each cycle starts at most
                // one patrol.
                if (r != 19 && Dispatch(actor, r, false, -1, false, false, false)) break;
            }
        }

        /// <summary>
        /// Maps the biome at the point to a themed region number. Any biome not listed falls back
        /// to 1.
        /// </summary>
        internal static int NativeTheme(Vector3 p)
        {
            Heightmap.Biome b = WorldGenerator.instance.GetBiome(p.x, p.z);
            if (b == Heightmap.Biome.Mountain || b == Heightmap.Biome.DeepNorth) return 2;
            if (b == Heightmap.Biome.Swamp) return 7;
            if (b == Heightmap.Biome.AshLands) return 4;
            if (b == Heightmap.Biome.BlackForest) return 5;
            if (b == Heightmap.Biome.Mistlands) return 6;
            if (b == Heightmap.Biome.Ocean) return 3;
            return 1;
        }

        /// <summary>
        /// Realms 1 to 8 are returned directly; other points use the sea region when exterior,
        /// otherwise the biome theme.
        /// </summary>
        internal static int RaidRegion(Vector3 point)
        {
            int owner = RealmTerrain.Region(point.x, point.z);
            if (owner >= 1 && owner <= 8) return owner;
            return Exterior(point) ? RealmTerrain.SeaRegion(point.x, point.z) : NativeTheme(point);
        }

        internal bool RaidWave(int r, int party)
        {
            // Players inside an allied safe zone get no wave.
            if (!Player.m_localPlayer || RealmAlliedSafeZones.Contains(Player.m_localPlayer.transform.position)) return false;
            encounterParty = party; raidSpawning = true;
            // The finally block resets raidSpawning even if Encounter throws, so the flag never
            // stays set.
            try { return Encounter(Player.m_localPlayer, r, false); }
            finally { raidSpawning = false; }
        }

        private void SpawnRaidCaptain(Player player, int r)
        {
            // Ground below height 28 counts as exterior and selects a marine model instead of the
            // region's boss.
            Vector3 point; bool exterior = WorldGenerator.instance.GetHeight(player.transform.position.x, player.transform.position.z) < 28f;
            if (!Point(player, r, exterior, out point)) return;
            // The track index is clamped into the battle list, so an out-of-range encounterTrack
            // still produces a name.
            SpawnCreature(exterior ? RealmMarine.Model(r, true, 0) : Boss[r - 1], point, r, 6, RealmLore.Battles[Math.Max(0, Math.Min(RealmLore.Battles.Length - 1, encounterTrack))] + " - Condottiero", 0f);
        }
    }
}
