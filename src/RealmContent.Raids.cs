/*
 * Coordinates server-side raid encounters and realm progress for connected players. Actors are
 * built from peers, and Dispatch either issues a short-lived spawn permit by routed RPC or queues
 * a PendingRaid. PumpRaids expires those permits, retries the queue, and has SyncRaidJoiners
 * rebroadcast the running raid. All of this shares eventPlaylist track reservations, raidLocks,
 * cooldowns and nextSpawn. Camp conquest credit is stored as CampClaims config keys and recounted
 * into the player state.
 */
using System; using System.Collections.Generic; using System.IO; using System.Reflection; using System.Linq;
using HarmonyLib;
using BepInEx; using BepInEx.Configuration; using BepInEx.Logging;
using UnityEngine; using UnityEngine.UI; using TMPro;
namespace ValhallaRealms {
 public sealed partial class RealmContent:MonoBehaviour{
  /// <summary>
  /// Linear scan that returns the first player owned by the sender id, or null, so callers can fall
  /// back when no network peer exists.
  /// </summary>
  Player Sender(long sender){foreach(var p in Player.GetAllPlayers()) if(p && p.GetOwner()==sender)return p;return null;}

  // Dedicated clients have no Player component, so the player id comes from the network object keys.
  Actor ActorFor(long sender){ var peer=ZNet.instance.GetPeer(sender); if(peer!=null){ var zdo=ZDOMan.instance.GetZDO(peer.m_characterID); long id=zdo==null?0:zdo.GetLong("playerID",0); if(id==0)id=peer.m_playerID; return id==0?null:new Actor{Peer=sender,Id=id,Position=zdo==null?peer.m_refPos:zdo.GetPosition(),Alive=zdo!=null&&zdo.GetFloat("health",1)>0&&!zdo.GetBool("dead",false)}; } Player p=Sender(sender); return p?new Actor{Peer=sender,Id=p.GetPlayerID(),Position=p.transform.position}:null;}
  /// <summary>
  /// The hosting server's own player is added through its own UID, separately from the peer loop;
  /// actors whose id resolves to 0 are skipped.
  /// </summary>
  List<Actor> Actors(){var list=new List<Actor>();foreach(var peer in ZNet.instance.GetPeers()){var actor=ActorFor(peer.m_uid);if(actor!=null)list.Add(actor);}if(Player.m_localPlayer&&ZNet.instance.IsServer()){var actor=ActorFor(ZNet.GetUID());if(actor!=null)list.Add(actor);}return list;}
  /// <summary>
  /// Reads the private m_randomEvent field by reflection; a non-null result is treated by Dispatch
  /// as a native raid in progress.
  /// </summary>
  static RandomEvent NativeRaid(){return RandEventSystem.instance?(RandomEvent)AccessTools.Field(typeof(RandEventSystem),"m_randomEvent").GetValue(RandEventSystem.instance):null;}
  // One creature-sync domain on a shared map: a native or mod raid anywhere blocks ours,
  // and a pending raid holds back the next native one everywhere.
  internal bool AllowNativeRaid(){return !RealmFinale.ServerBusy&&!raidLocks.AnyBusy(Time.unscaledTime);}
  internal void PauseAllEvents(){foreach(var a in Actors()){raidLocks.Pause(a.Peer,Time.unscaledTime);Sync(a.Peer,State(a.Id));}}
  /// <summary>
  /// Server only: pushes the next spawn 300 seconds out from now, then pauses and resyncs every
  /// actor.
  /// </summary>
  internal void NativeRaidEnded(Vector3 point,float radius){if(!ZNet.instance.IsServer())return;nextSpawn=Time.unscaledTime+300; foreach(var a in Actors()){raidLocks.Pause(a.Peer,Time.unscaledTime); Sync(a.Peer,State(a.Id));}}
  internal void ShipReward(long peer,ZDOID boat,int tier){var p=new ZPackage();p.Write("ship_loot");p.Write(boat);p.Write(tier);registered.InvokeRoutedRPC(peer,Rpc,p);}
  /// <summary>
  /// Only regions 1 to 8 count; for example, a region with 4 credited camps still needs camps, and
  /// one with 5 does not.
  /// </summary>
  internal bool NeedsCamps(long player,int region){return region>=1&&region<=8&&State(player)[RealmProgress.Camps(region)]<5;}
  /// <summary>
  /// The claim key is "player_region_camp"; Bind creates it as false when absent, so a camp that
  /// was never visited counts as still needed.
  /// </summary>
  internal bool NeedsCampVisit(long player,int region,int camp){return !WorldBossResetting(region)&&player!=0&&NeedsCamps(player,region)&&!progressFile.Bind("CampClaims",player+"_"+region+"_"+camp,false,"").Value;}
  internal bool ExplorationGoal(long player,int region,Vector3 from,out Vector3 target,out string label){target=Vector3.zero;label=null; if(region<1||region>8||!ZNet.instance.IsServer())return false;int[] state=State(player);
   // Rune delivery takes priority: flag bit region-1 is tested, so region 3 checks 1<<2. Without a
   // land route this returns false even though target and label were set.
   if(RealmProgress.Chapter(state,region)&&(state[RealmProgress.Flags]&(1<<(region-1)))==0){target=RealmSettlements.Center(region);label="Consegna della runa: "+RealmTerrain.Names[region-1];return RealmOutposts.LandRoute(from,target,region);}
   // Otherwise picks the nearest living region object within 1800 units that is reachable by land:
   // kind 1 while the region counter is below 10, or kind 5 or 6 while the mini counter is below
   // 2.
   var objects=(Dictionary<ZDOID,ZDO>)AccessTools.Field(typeof(ZDOMan),"m_objectsByID").GetValue(ZDOMan.instance);float best=1800;foreach(var zdo in objects.Values){int kind=zdo.GetInt("vr_kind");if(zdo.GetInt("vr_region")==region&&zdo.GetInt("vr_dead")==0&&(kind==1&&state[region-1]<10||(kind==5||kind==6)&&state[RealmProgress.Mini(region)]<2)){var p=zdo.GetPosition();float d=Vector3.Distance(from,p);if(d<best&&RealmOutposts.LandRoute(from,p,region)){best=d;target=p;label=kind==2?"Custode: "+BossName[region-1]:"Obiettivo del regno: "+zdo.GetString("vr_name",RealmTerrain.Names[region-1]);}}}return label!=null;}
  internal bool HasRunes(long id){return progressFile!=null&&RealmCampaign.Ready(State(id));}
  /// <summary>
  /// A point outside the claimed region gets a plain reward with the region clamped to 1..18 and no
  /// camp credit. The key uses the character id, so a duplicate claim returns early, and the count
  /// is rebuilt from keys instead of incremented.
  /// </summary>
  internal void ConquestReward(long peer,int region,int camp,Vector3 point){ if(WorldBossResetting(region))return; if(RealmTerrain.Region(point.x,point.z)!=region){ SendReward(peer,Mathf.Clamp(region,1,18));return;} var actor=ActorFor(peer); if(actor==null||region<1||region>8)return;if(!WorldBossCreditCamp(region,camp))return;string openingKey=actor.Id+"_"+region+"_"+camp;BepInEx.Configuration.ConfigEntry<bool> opening=progressFile.Bind("CampClaims",openingKey,false,"One credit per character and conquered command core");if(opening.Value)return;opening.Value=true;progressFile.Save();int[] state=State(actor.Id);state[RealmProgress.Camps(region)]=CampCount(actor.Id,region);Save(actor.Id,state);Sync(peer,state);SendReward(peer,region);}
  int CampCount(long player,int region){ int count=0;string prefix=player+"_"+region+"_";
   // The definitions are copied because Bind runs inside the loop. The trailing underscore keeps
   // player 12 region 1 ("12_1_") from matching region 10 keys ("12_10_3").
   foreach(ConfigDefinition key in new List<ConfigDefinition>(RealmPersistedConfig.Definitions(progressFile,"CampClaims"))){ if(key.Section=="CampClaims"&&key.Key.StartsWith(prefix,StringComparison.Ordinal)&&progressFile.Bind("CampClaims",key.Key,false,"").Value)count++;} return count;}
  /// <summary>
  /// Returns true only when a permit is issued. reservedTrack means the caller already owns the
  /// track, so failures here never release it.
  /// </summary>
  bool Dispatch(Actor actor,int r,bool boss,int chosen=-1,bool queueIfBusy=true,bool immediate=false,bool reservedTrack=false){
   // The distance check compares squared lengths, which avoids a square root; region 19 is reached
   // only through the immediate path.
   if(RealmCampRotation.FuryActive||r==19&&!immediate||!RealmTopology.Active(r)||!ready.Contains(actor.Peer)||!originalEvents.Value&&actor.Position.x*actor.Position.x+actor.Position.z*actor.Position.z<=11000f*11000f)return false;
   // The party size is taken before the initiator is appended, so an ineligible initiator joins
   // the peer list without raising the count.
   var list=Actors().FindAll(a=>Eligible(a.Peer)&&a.Alive&&Vector3.Distance(a.Position,actor.Position)<540); int party=Math.Max(1,list.Count);if(!list.Exists(a=>a.Peer==actor.Peer))list.Add(actor);
   // A storm needs ground below height 28 and then a 35% roll.
   bool storm=WorldGenerator.instance.GetHeight(actor.Position.x,actor.Position.z)<28&&UnityEngine.Random.value<.35f;
   int track=reservedTrack?chosen:eventPlaylist.Reserve(chosen);
   // The notice is sent only when the player named a specific track that could not be reserved.
   if(track<0){if(chosen>=0&&!reservedTrack)Notice(actor.Peer,"Nome evento gia usato o prenotato: completa prima il catalogo della sessione.");return false;}
   long[] peers=list.ConvertAll(a=>a.Peer).ToArray();
   bool nativeBusy=NativeRaid()!=null||RealmFinale.ServerBusy;
   if(nativeBusy||!raidLocks.TryStart(peers,Time.unscaledTime,RealmLore.Duration(track))){
    // A nearby duplicate has the same boss flag and either the same track or is also automatic; it
    // drops this request and releases the track.
    if(queueIfBusy){int nearby=0;foreach(var pending in pendingRaids)if(Vector3.Distance(pending.Origin,actor.Position)<540){nearby++;if(pending.Boss==boss&&(pending.Track==track||(pending.Automatic&&chosen<0))){if(!reservedTrack)eventPlaylist.Release(track);return false;}}
     // At most one other raid may be queued within 540 units, and 24 in total; a queued raid keeps
     // its track reserved.
     if(nearby<2&&pendingRaids.Count<24){pendingRaids.Add(new PendingRaid{Peer=actor.Peer,Peers=peers,Region=r,Track=track,Boss=boss,Automatic=chosen<0,Origin=actor.Position,Since=Time.unscaledTime});UpdateMusicHolds(peers);Notice(actor.Peer,"Incursione in coda: "+RealmLore.Battles[track]);log.LogInfo("Raid queued peer="+actor.Peer+" track="+track);return false;}}
    if(!reservedTrack)eventPlaylist.Release(track);return false;}
   // Cooldown keys are "region:playerId" and last for the track duration plus 300 seconds.
   foreach(var member in list)cooldown[r+":"+member.Id]=Time.unscaledTime+RealmLore.Duration(track)+300;
   // The permit is keyed by a random seed and lapses after 45 seconds; PumpRaids cleans up permits
   // that are never confirmed.
   int seed=UnityEngine.Random.Range(1,int.MaxValue);permits[seed]=new Permit{Peer=actor.Peer,Peers=peers,Region=r,Party=party,Track=track,Boss=boss,Storm=storm,Center=actor.Position,Expires=Time.unscaledTime+45};
   // The client must read the fields in this exact order.
   var p=new ZPackage();p.Write("encounter");p.Write(seed);p.Write(r);p.Write(boss);p.Write(party);p.Write(actor.Position);p.Write(storm);p.Write(track);
   registered.InvokeRoutedRPC(actor.Peer,Rpc,p);log.LogInfo("Encounter permit peer="+actor.Peer+" region="+r+" boss="+boss+" party="+party+" interval=600"); return true;}
  void PumpRaids(){
   SyncRaidJoiners();
   // Iterates over a snapshot of the keys because entries are removed; an expired permit frees its
   // track and aborts the leader's lock start.
   foreach(int seed in new List<int>(permits.Keys))if(Time.unscaledTime>=permits[seed].Expires){var expired=permits[seed];permits.Remove(seed);eventPlaylist.Release(expired.Track);raidLocks.AbortStart(expired.Peer,Time.unscaledTime);log.LogWarning("Encounter permit expired without spawn confirmation peer="+expired.Peer);}
   // Entries whose actor is gone or that waited more than 3600 seconds are dropped; i-- keeps the
   // next entry from being skipped.
   for(int i=0;i<pendingRaids.Count;i++){var pending=pendingRaids[i];UpdateMusicHolds(pending.Peers);var actor=ActorFor(pending.Peer);if(actor==null||Time.unscaledTime-pending.Since>3600){eventPlaylist.Release(pending.Track);pendingRaids.RemoveAt(i--);UpdateMusicHolds(pending.Peers);continue;}
    // Retried with queueIfBusy false so a failure neither requeues nor duplicates the entry; at
    // most one queued raid is dispatched per pump.
    if(!Eligible(actor.Peer))continue;pending.Region=RaidRegion(actor.Position);pending.Origin=actor.Position;if(Dispatch(actor,pending.Region,pending.Boss,pending.Track,false,false,true)){pendingRaids.RemoveAt(i);UpdateMusicHolds(pending.Peers);return;}}}
  /// <summary>
  /// At the end time every joined peer gets raid_stop_v2, and nextSpawn is pulled down to no later
  /// than the end plus 300 seconds.
  /// </summary>
  void SyncRaidJoiners(){if(runningRaid==null)return;if(Time.unscaledTime>=runningRaid.Ends){foreach(long id in runningRaid.Joined){var mp=new ZPackage();mp.Write("raid_stop_v2");mp.Write(runningRaid.Token);registered.InvokeRoutedRPC(id,Rpc,mp);}nextSpawn=Mathf.Min(nextSpawn,runningRaid.Ends+300);runningRaid=null;return;}
   // If the leader is gone or dead, authority passes to the first ready living actor; if there is
   // none, the old leader stays.
   var actors=Actors();var authority=ActorFor(runningRaid.Leader);if(authority==null||!authority.Alive){authority=actors.Find(a=>ready.Contains(a.Peer)&&a.Alive);if(authority!=null){runningRaid.Leader=authority.Peer;log.LogInfo("Raid spawn authority transferred peer="+authority.Peer+"; existing enemies retained.");}}
   if(authority!=null){runningRaid.Center=authority.Position;runningRaid.Region=RaidRegion(authority.Position);}
   // Party counts ready living actors within 540 units, clamped to 1..10; any ready peer without
   // event audio switches NativeAudio on for the raid.
   int nearby=0;foreach(var actor in actors){if(!ready.Contains(actor.Peer))continue;if(actor.Alive&&Vector3.Distance(actor.Position,runningRaid.Center)<=540)nearby++;bool audio;if(!eventAudio.TryGetValue(actor.Peer,out audio)||!audio)runningRaid.NativeAudio=true;}runningRaid.Party=Math.Max(1,Math.Min(10,nearby));
   // Joined is a set, so a peer is added as a lock participant only once.
   foreach(var actor in actors){if(!ready.Contains(actor.Peer))continue;if(runningRaid.Joined.Add(actor.Peer)){raidLocks.AddParticipant(actor.Peer,Time.unscaledTime);log.LogInfo("Raid immediate join synchronized peer="+actor.Peer+" event="+runningRaid.Token+" remaining="+RealmEventSync.Remaining(ZNet.instance.GetTime().Ticks,runningRaid.EndsTicks));}
    // Every ready actor receives the full state on each pump, not only new joiners.
    var mp=new ZPackage();mp.Write("raid_state_v2");mp.Write(runningRaid.Token);mp.Write(runningRaid.Region);mp.Write(runningRaid.Party);mp.Write(runningRaid.Center);mp.Write(runningRaid.Storm);mp.Write(runningRaid.Track);mp.Write(runningRaid.StartedTicks);mp.Write(runningRaid.EndsTicks);mp.Write(runningRaid.Leader);mp.Write(runningRaid.NativeAudio);registered.InvokeRoutedRPC(actor.Peer,Rpc,mp);}}
  /// <summary>
  /// music_hold is sent even when it is false, so peers no longer waiting have their hold cleared.
  /// </summary>
  void UpdateMusicHolds(long[] peers){foreach(var peer in peers){bool holding=false;foreach(var pending in pendingRaids)if(Array.IndexOf(pending.Peers,peer)>=0&&raidLocks.RestRemaining(peer,Time.unscaledTime)<=0){holding=true;break;}var mp=new ZPackage();mp.Write("music_hold");mp.Write(holding);registered.InvokeRoutedRPC(peer,Rpc,mp);}}
  void TryImmediateLogin(Actor actor){
   if(RealmCampRotation.FuryActive)return;
   // The host is empty when no peer exists, as with the server's own player.
   ZNetPeer peer=ZNet.instance.GetPeer(actor.Peer);string host=peer==null?"":peer.m_socket.GetHostName(); if(!RealmOneLogin.Matches(immediateLoginConsumed.Value,Admin(actor.Peer),host))return;
   // The flag is saved before anything else so the exception is spent even if the dispatch fails.
   immediateLoginConsumed.Value=true;eventSettings.Save();if(RandEventSystem.instance)RandEventSystem.instance.ResetRandomEvent();
   // Tracks held by pending raids and permits are released before those collections are cleared;
   // otherwise they would stay reserved.
   foreach(PendingRaid pending in pendingRaids)eventPlaylist.Release(pending.Track);foreach(Permit held in permits.Values)eventPlaylist.Release(held.Track);raidLocks.Clear();pendingRaids.Clear();musicUntil.Clear();cooldown.Clear();permits.Clear();organized[actor.Peer]=Time.unscaledTime;sessionOrigin=Time.unscaledTime;nextSpawn=Time.unscaledTime+600;nextPatrol=Time.unscaledTime+600;
   // Region 0 falls back to the sea region outside or the native theme inside; immediate lets
   // region 19 pass, and queueing is off.
   int region=RealmTerrain.Region(actor.Position.x,actor.Position.z); if(region==0)region=Exterior(actor.Position)?RealmTerrain.SeaRegion(actor.Position.x,actor.Position.z):NativeTheme(actor.Position);bool fired=Dispatch(actor,region,false,-1,false,true,false);Sync(actor.Peer,State(actor.Id));Notice(actor.Peer,fired?"Eccezione singola: incursione immediata. Dopo questo evento tornano le pause normali.":"Eccezione singola consumata: questa posizione non consente l incursione.");log.LogInfo("ONE-SHOT LOGIN consumed; immediate encounter="+fired+"; region="+region+"; future logins retain normal preparation."); }
  /// <summary>
  /// Without a peer, only the server's own UID counts. Otherwise ZNet's private IsAdmin is checked,
  /// then the admin list with the raw host and the "Steam_" and "V_" prefixes.
  /// </summary>
  internal bool Admin(long sender){ZNetPeer peer=ZNet.instance.GetPeer(sender); if(peer==null)return ZNet.instance.IsServer()&&sender==ZNet.GetUID();string host=peer.m_socket.GetHostName(); if((bool)AccessTools.Method(typeof(ZNet),"IsAdmin").Invoke(ZNet.instance,new object[]{host}))return true;var admins=ZNet.instance.GetAdminList();return admins.Contains(host)||admins.Contains("Steam_"+host)||admins.Contains("V_"+host);}
 }
}
