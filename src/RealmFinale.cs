/*
 * Runs a four-stage boss sequence in region 19 through one routed RPC whose first string names the
 * action. A client polls "status" and gets back "state": the defeat count and whether a champion
 * lives. On "challenge" the server issues a token and asks the challenger to spawn the champion
 * locally. The challenger reports "spawned", and the server's two-second tick makes it active only
 * once its ZDO matches. The owner's death hook sends "death", the server advances and saves the
 * count per world, and at four defeats each player may claim one reward.
 */
using System;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
namespace ValhallaRealms;

/// <summary>
/// One instance, held in Instance. It drives the client side (menu, banners, local spawning,
/// rewards) and, on the host, also holds the authoritative stage, the active champion and the spawn
/// permit.
/// </summary>
public sealed class RealmFinale:MonoBehaviour{
 public static RealmFinale Instance;
 /// <summary>
 /// names is indexed by stage 0..3, so names[stage] is the next opponent.
 /// </summary>
 const string Rpc="Valhalla_FinalJudgment_v1";static readonly string[] names={"Eir, Ala delle Brine","Geir, Lancia delle Braci","Skogul, Scudo del Tuono","Odino, Padre di Tutti"};
 /// <summary>
 /// Server state: stage counts defeats (0..4). token, spawner and permitUntil form a 30-second
 /// permit for one challenger. pending holds the reported ZDOID until the tick confirms it and
 /// moves it to active.
 /// </summary>
 ZRoutedRpc rpc;ConfigFile file;ConfigEntry<int> saved;long world;float next,permitUntil;int stage,token;long spawner;ZDOID active=ZDOID.None,pending=ZDOID.None;bool menu;
 /// <summary>
 /// Client copy of the last "state" packet. The first three are static, so they can be read without
 /// the instance.
 /// </summary>
 internal static bool FightActive;internal static int Serial;internal static int MusicTrack=10;int clientStage;bool clientAlive;float queryAt;
 /// <summary>
 /// Shared spawn point for champions and their reinforcements: 85 units along negative z from the
 /// centre for index 19.
 /// </summary>
 internal static Vector3 Arena(){return RealmSettlements.Center(19)+new Vector3(0,0,-85);}
 /// <summary>
 /// The host addresses packets to its own UID; a client with no server peer yet gets 0.
 /// </summary>
 static long Server(){if(ZNet.instance.IsServer()){return ZNet.GetUID();}var peer=ZNet.instance.GetServerPeer();return peer==null?0L:peer.m_uid;}
 void Awake(){Instance=this;new Terminal.ConsoleCommand("vr_finale","Apri il giudizio nel Santuario del Valhalla",_=>Open(),false,false,false,false,false,false);} 
 /// <summary>
 /// Opens only inside region 19, and the status request refreshes clientStage and clientAlive for
 /// the menu.
 /// </summary>
 public void Open(){if(Player.m_localPlayer&&RealmTerrain.Region(Player.m_localPlayer.transform.position.x,Player.m_localPlayer.transform.position.z)==19){menu=true;Send("status");}}
 /// <summary>
 /// Before registration or outside a world the action is dropped, not queued.
 /// </summary>
 void Send(string action){if(rpc==null||!RealmContent.InWorld()){return;}var p=new ZPackage();p.Write(action);rpc.InvokeRoutedRPC(Server(),Rpc,p);} 
 void Update(){
  // Leaving resets world to 0, so re-entering any world, even the same one, reruns the load block.
  // Registration repeats whenever ZRoutedRpc.instance is replaced.
  if(!RealmContent.InWorld()){world=0;FightActive=false;menu=false;return;} if(rpc!=ZRoutedRpc.instance&&ZRoutedRpc.instance!=null){rpc=ZRoutedRpc.instance;rpc.Register<ZPackage>(Rpc,Packet);}
  // The server reloads the defeat count from a file named after the world UID and clamps it to
  // 0..4. It then rebuilds active by scanning all loaded ZDOs for a living, non-preview champion
  // tagged stage+1; with 2 defeats it looks for vr_finale_stage 3.
  if(world!=ZNet.instance.GetWorldUID()){world=ZNet.instance.GetWorldUID();active=ZDOID.None;FightActive=false;spawner=0;if(ZNet.instance.IsServer()){file=new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath,"ValhallaFinale-"+world+".cfg"),true);saved=file.Bind("Judgment","Defeated",0,"0..3 valkyries defeated; 4 Odin defeated. Back up with world.");stage=Mathf.Clamp(saved.Value,0,4);var objects=(System.Collections.Generic.Dictionary<ZDOID,ZDO>)AccessTools.Field(typeof(ZDOMan),"m_objectsByID").GetValue(ZDOMan.instance);foreach(var z in objects.Values){if(z.GetInt("vr_finale_stage")==stage+1&&z.GetInt("vr_dead")==0&&z.GetInt("vr_finale_preview")==0){active=z.m_uid;break;}}
    // Logs whether each of these prefabs can be found.
    foreach(string n in new[]{"odin","Odin","Valkyrie","DvergerMageIce","DvergerMageFire","Draugr_Elite"}){var asset=ZNetScene.instance.GetPrefab(n);Debug.Log("Valhalla finale asset "+n+" available="+(asset!=null));}
    Debug.Log("Valhalla FINAL JUDGMENT ready: defeated="+stage+" active="+active+"; eight runes required.");}
  }
  // Outside region 19 the menu and fight flag are cleared. Inside, status is polled every 3
  // unscaled seconds, so the menu and FightActive stay current without a broadcast.
  if(Player.m_localPlayer){var p=Player.m_localPlayer.transform.position;bool inside=RealmTerrain.Region(p.x,p.z)==19;if(!inside){FightActive=false;menu=false;}else if(Time.unscaledTime>queryAt){queryAt=Time.unscaledTime+3f;Send("status");}if(menu&&Input.GetKeyDown(KeyCode.Escape)){menu=false;}}
  // Everything below is host-only and runs at most every 2 unscaled seconds.
  if(!ZNet.instance.IsServer()||Time.unscaledTime<next){return;} next=Time.unscaledTime+2;
  // The reported ZDO must already be owned by the challenger and carry the current token and
  // stage+1 before it becomes active. The challenger is then sent the new state.
  if(spawner!=0&&pending!=ZDOID.None){var z=ZDOMan.instance.GetZDO(pending);if(z!=null&&z.GetOwner()==spawner&&z.GetInt("vr_finale_token")==token&&z.GetInt("vr_finale_stage")==stage+1){active=pending;pending=ZDOID.None;long who=spawner;spawner=0;Status(who);}}
  // A vanished active ZDO frees the slot, and an unused permit expires after 30 seconds.
  if(active!=ZDOID.None&&ZDOMan.instance.GetZDO(active)==null){active=ZDOID.None;} if(spawner!=0&&Time.unscaledTime>permitUntil){spawner=0;}
 }
 /// <summary>
 /// True while a champion is active or a spawn permit is outstanding.
 /// </summary>
 static internal bool ServerBusy=>Instance&&(Instance.active!=ZDOID.None||Instance.spawner!=0);
 /// <summary>
 /// Writes action, stage and alive, matching the read order in the "state" branch.
 /// </summary>
 void Status(long peer){var p=new ZPackage();p.Write("state");p.Write(stage);p.Write(active!=ZDOID.None);rpc.InvokeRoutedRPC(peer,Rpc,p);} 
 /// <summary>
 /// Finds the sender's player ID and position through its peer's character ZDO. The host has no
 /// peer entry, so its local player is used instead. Succeeds only with a nonzero ID inside region
 /// 19.
 /// </summary>
 bool Actor(long peer,out long player,out Vector3 position){var np=ZNet.instance.GetPeer(peer);var z=np==null?null:ZDOMan.instance.GetZDO(np.m_characterID);player=z==null?0L:z.GetLong("playerID");position=z==null?Vector3.zero:z.GetPosition();if(np==null&&Player.m_localPlayer&&peer==ZNet.GetUID()){player=Player.m_localPlayer.GetPlayerID();position=Player.m_localPlayer.transform.position;}return player!=0&&RealmTerrain.Region(position.x,position.z)==19;}
 void Notice(long peer,string text){var p=new ZPackage();p.Write("notice");p.Write(text);rpc.InvokeRoutedRPC(peer,Rpc,p);} 
 /// <summary>
 /// Each branch reads fields in the order the sender wrote them. Any exception, such as from a
 /// short packet, is logged and the packet dropped.
 /// </summary>
 void Packet(long sender,ZPackage p){try{ if(!RealmContent.InWorld()){return;} string a=p.ReadString();
  // Serial and the name banner fire only for a living champion not already known, e.g. alive at
  // stage 1 after alive at stage 0, or after not alive. Track 9 is chosen only for stage 3.
  if(a=="state"){ if(sender!=Server()){return;} int s=p.ReadInt();bool b=p.ReadBool();if(s!=clientStage||b!=clientAlive){if(b){Serial++;}} if(b){if(s!=clientStage||!clientAlive){if(s>=0&&s<4&&MessageHud.instance){AccessTools.Method(typeof(MessageHud),"ShowBiomeFoundMsg").Invoke(MessageHud.instance,new object[]{names[s],true});}}} clientStage=s;clientAlive=b;FightActive=b&&Player.m_localPlayer&&RealmTerrain.Region(Player.m_localPlayer.transform.position.x,Player.m_localPlayer.transform.position.z)==19;MusicTrack=s==3?9:10;return;}
  if(a=="notice"){ if(sender==Server()&&MessageHud.instance){MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,p.ReadString());} return;}
  // Accepted only from the server. The client then owns the champion it creates, which the server
  // later checks against spawner.
  if(a=="spawn"){ if(sender!=Server()||!Player.m_localPlayer){return;} int token=p.ReadInt();int step=p.ReadInt();int party=p.ReadInt();Vector3 point=p.ReadVector3();
   // Rejects steps outside 0..3 and points more than 250 units from the player.
   if(step<0||step>3||RealmTerrain.Region(Player.m_localPlayer.transform.position.x,Player.m_localPlayer.transform.position.z)!=19||Vector3.Distance(Player.m_localPlayer.transform.position,point)>250){return;}
   // The token goes on the ZDO before the report, so the server tick can match it against the
   // permit.
   var g=Spawn(step,party,point);if(!g){return;} g.GetComponent<ZNetView>().GetZDO().Set("vr_finale_token",token);var pa=new ZPackage();pa.Write("spawned");pa.Write(token);pa.Write(g.GetComponent<ZNetView>().GetZDO().m_uid);rpc.InvokeRoutedRPC(Server(),Rpc,pa);return;}
  if(a=="reward"){ if(sender!=Server()||!Player.m_localPlayer){return;}
    foreach(var rw in new[]{new{id="Coins",count=2000},new{id="Ruby",count=20},new{id="Crystal",count=20}}){
      var pf=ZNetScene.instance.GetPrefab(rw.id);if(!pf){continue;}
      // Prefabs without ItemDrop, or with a stack size below 1, drop in stacks of 1.
      var item=pf.GetComponent<ItemDrop>();int maxStack=item?Mathf.Max(1,item.m_itemData.m_shared.m_maxStackSize):1;
     // Splits each count into full stacks plus a remainder: with a stack size of 50, 2000 coins
     // drop as 40 stacks; with 999, as 999, 999 and 2.
     for(int left=rw.count;left>0;){
      int amount=Math.Min(maxStack,left);left-=amount;
      var g=UnityEngine.Object.Instantiate(pf,Player.m_localPlayer.transform.position+Vector3.up*2,Quaternion.identity);
      var drop=g.GetComponent<ItemDrop>();
      // Save is invoked after the stack size is changed, so the new amount is stored with the
      // item.
      if(drop){drop.m_itemData.m_stack=amount;AccessTools.Method(typeof(ItemDrop),"Save").Invoke(drop,null);}
     }
    }
    return;}
  // Every branch from here is handled only by the server.
  if(!ZNet.instance.IsServer()){return;}
  // Only the permit holder with the current token can set pending. The tick still re-checks the
  // ZDO before using it.
  if(a=="spawned"){int tk=p.ReadInt();ZDOID id=p.ReadZDOID();if(sender!=spawner||tk!=token){return;}pending=id;return;}
  // A death counts only for the active champion at stage+1, reported by its owner, with health at
  // or below 0 and not a preview. The new count is saved before active and the permit are cleared.
  if(a=="death"){ ZDOID id=p.ReadZDOID();var z=ZDOMan.instance.GetZDO(id);if(id!=active||z==null||z.GetOwner()!=sender||z.GetInt("vr_finale_stage")!=stage+1||z.GetFloat("health",1)>0||z.GetInt("vr_finale_preview")>0){return;} stage=RealmFinalePolicy.Advance(stage,z.GetInt("vr_finale_stage"),id==active,z.GetFloat("health",1)<=0); saved.Value=stage;file.Save(); active=ZDOID.None;spawner=0;
    if(RealmContent.Instance){RealmContent.Instance.PauseAllEvents();}
    // Saves the world right after the advance, alongside the config file.
    ZNet.instance.Save(true,false,false);
    // The host has no peer entry for itself, so its local player is told separately.
    string said=stage==4?"Odino e stato sconfitto. Il giudizio di Valhalla e compiuto!":"Valchiria sconfitta: "+stage+"/3. Il prossimo giudizio attende al santuario.";foreach(var pe in ZNet.instance.GetPeers()){Status(pe.m_uid);Notice(pe.m_uid,said);}if(Player.m_localPlayer){Status(ZNet.GetUID());Notice(ZNet.GetUID(),said);}Debug.Log("Valhalla FINAL JUDGMENT committed: defeated="+stage);return;}
  // Later actions need a resolvable player inside region 19; otherwise nothing is replied.
  long by;Vector3 where;if(!Actor(sender,out by,out where)){return;}
  if(a=="status"){Status(sender);return;}
  // Beyond 180 units from the sanctuary centre, only a notice is returned.
  if(Vector3.Distance(where,RealmSettlements.Center(19))>180){Notice(sender,"Raggiungi il Santuario degli Einherjar.");return;}
  // The rune check is per player ID, not per peer.
  if(!RealmContent.Instance||!RealmContent.Instance.HasRunes(by)){ Notice(sender,"Sconfiggi gli otto custodi e conquista le Otto Rune: puoi riscuotere le ricompense nel diario.");return;}
  // Rescans loaded ZDOs first, so a champion that survived from before this session blocks a
  // second spawn.
  if(a=="challenge"){ if(active==ZDOID.None){var objects=(System.Collections.Generic.Dictionary<ZDOID,ZDO>)AccessTools.Field(typeof(ZDOMan),"m_objectsByID").GetValue(ZDOMan.instance);foreach(var z in objects.Values){if(z.GetInt("vr_finale_stage")==stage+1&&z.GetInt("vr_dead")==0&&z.GetInt("vr_finale_preview")==0){active=z.m_uid;break;}}}
   // At 4 defeats no further challenge is possible.
   if(stage>=4){Notice(sender,"Il giudizio e gia compiuto.");return;}
   if(!RealmFinalePolicy.CanChallenge(stage,active!=ZDOID.None||spawner!=0,true,true)){Notice(sender,"Un giudizio e gia in corso.");return;}
   // The token is drawn from 1 to int.MaxValue - 1 and is never 0, so a ZDO never tagged (GetInt
   // returns 0) can't match it. The permit is set before the spawn request goes out.
   if(RealmContent.Instance&&!RealmContent.Instance.AllowNativeRaid()){Notice(sender,"Attendi la fine dell evento e la pausa di dieci minuti.");return;} token=UnityEngine.Random.Range(1,int.MaxValue);spawner=sender;permitUntil=Time.unscaledTime+30;
   // Every peer within 540 units of the challenger counts towards the party, and so does the host's
   // local player; the total is clamped to 1..6.
   int party=Player.m_localPlayer&&Vector3.Distance(Player.m_localPlayer.transform.position,where)<540?1:0;foreach(var pe in ZNet.instance.GetPeers()){if(Vector3.Distance(pe.m_refPos,where)<540){party++;}}
   // Only the challenger receives the request: current token, stage as step index, clamped party
   // and a point 2 units above the arena.
   var pk=new ZPackage();pk.Write("spawn");pk.Write(token);pk.Write(stage);pk.Write(Mathf.Clamp(party,1,6));pk.Write(Arena()+Vector3.up*2);rpc.InvokeRoutedRPC(sender,Rpc,pk);return;}
  // The claim flag is keyed by player ID in the per-world file and saved before the reward is
  // sent, so each ID is paid at most once, even across restarts.
  if(a=="claim"&&stage==4){var key=file.Bind("Rewards",by.ToString(),false,"Final judgment reward claimed");if(key.Value){Notice(sender,"Ricompensa del giudizio gia riscossa.");return;}key.Value=true;file.Save();
   var pr=new ZPackage();pr.Write("reward");rpc.InvokeRoutedRPC(sender,Rpc,pr);
   Notice(sender,"Giudizio completato: ricompensa del Padre di Tutti.");return;}
 }catch(Exception e){Debug.LogWarning("Valhalla finale: "+e.Message);}}
 /// <summary>
 /// Takes the first prefab in the step's list that exists and has both Character and MonsterAI; if
 /// none qualifies, nothing spawns.
 /// </summary>
 static GameObject Spawn(int step,int party,Vector3 point,bool preview=false){string[][] chain={new[]{"FallenValkyrie","DvergerMageIce","Draugr_Ranged"},new[]{"FallenValkyrie","DvergerMageFire","Surtling"},new[]{"FallenValkyrie","Draugr_Elite"},new[]{"DvergerMageFire","Draugr_Elite"}};GameObject prefab=null;foreach(var n in chain[step]){prefab=ZNetScene.instance.GetPrefab(n);if(prefab&&prefab.GetComponent<Character>()&&prefab.GetComponent<MonsterAI>()){break;}prefab=null;}if(!prefab){return null;}
  // Previews get a flag and an expiry 180 game seconds ahead; Report and the death handler ignore
  // them. Only the FallenValkyrie prefab is marked native, which makes RealmFinaleChampion skip
  // RealmFinaleLook.
  var g=UnityEngine.Object.Instantiate(prefab,point,Quaternion.identity);var v=g.GetComponent<ZNetView>();var c=g.GetComponent<Character>();if(!v||!v.IsValid()||!c){ZNetScene.instance.Destroy(g);return null;}var d=v.GetZDO();d.Set("vr_region",19);d.Set("vr_kind",2);if(preview){d.Set("vr_finale_preview",1);d.Set("vr_preview_until",(float)(ZNet.instance.GetTimeSeconds()+180));}d.Set("vr_finale_stage",step+1);if(prefab.name=="FallenValkyrie"){d.Set("vr_native_finale",1);}d.Set("vr_name",names[step]);d.Set("vr_scale",step==3?1.8f:1.35f);
  // Max health from the difficulty pass is cut to 55% for stages 0..2 and kept whole for stage 3:
  // 30000 becomes 16500. Initialize runs after the cut.
  RealmDifficulty.Apply(d,2,party);d.Set("vr_maxhp",d.GetFloat("vr_maxhp",30000f)*(step==3?1f:.55f));RealmDifficulty.Initialize(c,d);
  c.m_faction=Character.Faction.Undead;g.AddComponent<RealmCreature>();g.AddComponent<RealmFinaleChampion>();
  if(MessageHud.instance){AccessTools.Method(typeof(MessageHud),"ShowBiomeFoundMsg").Invoke(MessageHud.instance,new object[]{names[step],true});}
  Debug.Log("Valhalla final champion spawned: "+names[step]+" native="+prefab.name);return g;}
 /// <summary>
 /// Spawns a one-person preview of any stage at the arena, only while the local player is in region
 /// 19.
 /// </summary>
 internal static GameObject Preview(int step){if(step<0||step>3||!RealmContent.InWorld()||!Player.m_localPlayer){return null;}var p=Player.m_localPlayer.transform.position;if(RealmTerrain.Region(p.x,p.z)!=19){return null;}return Spawn(step,1,Arena()+Vector3.up*2,true);}
 /// <summary>
 /// Only the owning client reports, and only non-preview finale champions.
 /// </summary>
 internal static void Report(ZNetView v){if(!Instance||Instance.rpc==null||!v||!v.IsValid()||!v.IsOwner()||v.GetZDO().GetInt("vr_finale_stage")==0||v.GetZDO().GetInt("vr_finale_preview")>0){return;}var p=new ZPackage();p.Write("death");p.Write(v.GetZDO().m_uid);Instance.rpc.InvokeRoutedRPC(Server(),Rpc,p);}
 /// <summary>
 /// Runs as a prefix, so the report is sent while the dying character is still valid.
 /// </summary>
 [HarmonyPatch(typeof(Character),"OnDeath")]static class ChampionDeath{static void Prefix(Character __instance){RealmFinale.Report(__instance.GetComponent<ZNetView>());}}
 /// <summary>
 /// While the menu is open, TakeInput returns false, so clicks on the GUI don't move or act for the
 /// player.
 /// </summary>
 [HarmonyPatch(typeof(Player),"TakeInput")]static class MenuInput{static void Postfix(ref bool __result){if(Instance&&Instance.menu){__result=false;}}}
 /// <summary>
 /// Runs after the camera's capture update so the cursor stays unlocked while the menu is open.
 /// </summary>
 [HarmonyPatch(typeof(GameCamera),"UpdateMouseCapture")]static class Cursor{static void Postfix(){if(Instance&&Instance.menu){UnityEngine.Cursor.lockState=CursorLockMode.None;UnityEngine.Cursor.visible=true;}}}
 /// <summary>
 /// Reads clientStage and clientAlive. The challenge button shows only below stage 4 with no living
 /// champion; the claim button only at stage 4.
 /// </summary>
 void OnGUI(){if(!menu||!RealmContent.InWorld()){return;}Rect r=new Rect(Screen.width/2-240,Screen.height/2-190,480,380);GUI.Box(r,"Il giudizio del Valhalla");GUILayout.BeginArea(new Rect(r.x+20,r.y+40,440,320));GUILayout.Label("Le Otto Rune hanno richiamato lo sguardo del Padre di Tutti. Supera le tre Valchirie prima di affrontare Odino.");for(int i=0;i<4;i++){GUILayout.Label((clientStage>i?"[Vinta] ":clientStage==i?"[Prossima] ":"[Bloccata] ")+names[i]);}if(clientStage<4&&!clientAlive){if(GUILayout.Button("Accetta il prossimo giudizio",GUILayout.Height(40))){Send("challenge");menu=false;}}if(clientStage==4){if(GUILayout.Button("Riscuoti la ricompensa finale",GUILayout.Height(40))){Send("claim");}}if(GUILayout.Button("Chiudi",GUILayout.Height(32))){menu=false;}GUILayout.EndArea();}
}

/// <summary>
/// Runs on every client that loads a champion; AI tuning and reinforcement waves run only on the
/// owner.
/// </summary>
public sealed class RealmFinaleChampion:MonoBehaviour{
  ZNetView view;Character character;float next;int wave;
 void Awake(){view=GetComponent<ZNetView>();character=GetComponent<Character>();}
 void Update(){
  if(!view||!view.IsValid()||!character){return;}character.m_faction=Character.Faction.Undead;
  if(view.GetZDO().GetInt("vr_native_finale")==0&&!GetComponent<RealmFinaleLook>()){gameObject.AddComponent<RealmFinaleLook>();}
  // Hunting is enabled on every client. The rest runs every 2 unscaled seconds on the owner while
  // the champion is alive.
  var ai=GetComponent<BaseAI>();if(ai){ai.SetHuntPlayer(true);}if(!view.IsOwner()||character.IsDead()||Time.unscaledTime<next){return;}next=Time.unscaledTime+2;
  // Keeps the monster awake and away from player buildings, and raises view and chase ranges to at
  // least 200 and 300.
  var m=ai as MonsterAI;if(m){m.m_sleeping=false;m.m_attackPlayerObjects=false;m.m_enableHuntPlayer=true;m.m_viewRange=Mathf.Max(m.m_viewRange,200);m.m_maxChaseDistance=Mathf.Max(m.m_maxChaseDistance,300);
    // Picks the nearest living player closer than 220 units; if none is that close, no focus call
    // is made.
    Player target=null;float best=220;foreach(var p in Player.GetAllPlayers()){if(p&&!p.IsDead()){float d=Vector3.Distance(transform.position,p.transform.position);if(d<best){target=p;best=d;}}                                                                    }
   if(target){RealmCombatTargets.Focus(m,target);} }
  // The ratio divides by at least 1. Wave 0 fires at or below 65% health and wave 1 at or below
  // 30%, two at most; 6000 of 10000 gives 0.6, which triggers the first. The counter lives only in
  // this component.
  float healthRatio=character.GetHealth()/Mathf.Max(1,character.GetMaxHealth()); if(wave>=2||healthRatio>(wave==0?.65f:.3f)){return;} wave++;
  // Each wave adds two ranged draugr 20 units to either side of the arena. A preview champion
  // passes its flag and expiry to them. Difficulty uses the champion's vr_party, or 1 if unset.
  for(int i=0;i<2;++i){var raider=ZNetScene.instance.GetPrefab("Draugr_Ranged");if(!raider){continue;}var g=UnityEngine.Object.Instantiate(raider,RealmFinale.Arena()+new Vector3(i==0?-20:20,2,15),Quaternion.identity);var z=g.GetComponent<ZNetView>();if(z&&z.IsValid()){var d=z.GetZDO();d.Set("vr_region",19);d.Set("vr_kind",1);d.Set("vr_name","Einherjar del Giudizio");if(view.GetZDO().GetInt("vr_finale_preview")>0){d.Set("vr_finale_preview",1);d.Set("vr_preview_until",view.GetZDO().GetFloat("vr_preview_until"));}d.Set("vr_scale",1f);RealmDifficulty.Apply(d,1,view.GetZDO().GetInt("vr_party",1));RealmDifficulty.Initialize(g.GetComponent<Character>(),d);g.AddComponent<RealmCreature>();}}
 }
}
