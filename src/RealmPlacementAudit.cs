/*
 * Decides, on the server, whether a candidate camp or arena footprint is clear of protected
 * geometry, using a grid of circles held in 128-unit cells. The grid is filled from an approved,
 * hash-checked inventory CSV, from live ZDOs passed to Observe, and, in the Prepare coroutine,
 * from zone locations, outpost and settlement rotation sites and arena proposals. Update starts
 * Prepare only while no peers are connected. Prepare also measures camp templates to get placement
 * radii. BeginScan and CompletedScan bracket a ZDO scan, and Clear refuses until approval,
 * measurement and a completed scan all hold. Any Fail latches the audit shut until the world,
 * ZDOMan or ZNetScene changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
namespace ValhallaRealms{public sealed class RealmPlacementAudit:MonoBehaviour{static RealmPlacementAudit instance;long world;ZDOMan manager;ZNetScene scene;readonly Dictionary<long,List<Circle>> cells=new Dictionary<long,List<Circle>>();readonly Dictionary<ZDOID,Circle> live=new Dictionary<ZDOID,Circle>();readonly Dictionary<int,float> modelRadii=new Dictionary<int,float>();readonly Dictionary<int,Bounds> prefabBounds=new Dictionary<int,Bounds>();bool approved,measured,working,failed,observedComplete;float radius,next;public string LastFailure{get;private set;}static bool Scenic(string name){return name=="YggaShoot_small1"||name=="YggdrasilRoot"||name=="giant_sword1"||name=="giant_sword2";}static bool Finite(float n){return !float.IsNaN(n)&&!float.IsInfinity(n);}static long Cell(int x,int z){return ((long)x<<32)|(uint)z;}bool Bound=>ZNet.instance&&ZNet.instance.IsServer()&&manager==ZDOMan.instance&&scene==ZNetScene.instance&&world==ZNet.instance.GetWorldUID();
 /// <summary>
 /// Does nothing when no component instance exists.
 /// </summary>
 internal static void BeginScan(long uid,ZDOMan current){if(instance)instance.BindScan(uid,current);}
 /// <summary>
 /// A new world, manager or scene discards every grid, cache and status flag. The scan-complete
 /// flag is reset on every call, so Clear stays closed until CompletedScan confirms this scan.
 /// </summary>
 void BindScan(long uid,ZDOMan current){if(manager!=current||world!=uid||scene!=ZNetScene.instance){StopAllCoroutines();manager=current;world=uid;scene=ZNetScene.instance;cells.Clear();live.Clear();prefabBounds.Clear();approved=measured=working=failed=false;radius=0;next=0;}observedComplete=false;}
 /// <summary>
 /// Only marks the scan complete if it still belongs to the world and manager this instance is
 /// bound to.
 /// </summary>
 internal static void CompletedScan(long uid,ZDOMan current){if(instance&&instance.Bound&&instance.world==uid&&instance.manager==current)instance.observedComplete=true;}
 /// <summary>
 /// The camp delegate passes model 4 when r is 1 and the camp is neither large nor a village, so
 /// that model's own radius is used. Every other case passes -1, which selects the largest template
 /// radius.
 /// </summary>
 void Awake(){instance=this;RealmCampRotation.PlacementClear=(uid,r,b,large,village)=>Clear(uid,r,b,false,r==1&&!large&&!village?4:-1);}void OnDestroy(){if(instance==this){instance=null;RealmCampRotation.PlacementClear=null;}}
/// <summary>
/// Add rejects circles with non-finite values, radii outside (0, 4096] or centres beyond 1,000,000
/// by failing the whole audit. Otherwise it inserts the circle into every cell its bounding square
/// touches: X=100, R=50 spans floor(50/128)=0 to floor(150/128)=1, so two columns. A bucket holding
/// more than 128 circles drops superseded ones first.
/// </summary>
void Fail(string reason){failed=true;approved=false;LastFailure=reason;UnityEngine.Debug.LogWarning("Camp placement audit closed: "+reason);}void Add(Circle c){if(!Finite(c.X)||!Finite(c.Z)||!Finite(c.R)||c.R<=0||c.R>4096||Mathf.Abs(c.X)>1000000||Mathf.Abs(c.Z)>1000000){Fail("Invalid protected geometry");return;}for(int x=Mathf.FloorToInt((c.X-c.R)/128f);x<=Mathf.FloorToInt((c.X+c.R)/128f);x++)for(int z=Mathf.FloorToInt((c.Z-c.R)/128f);z<=Mathf.FloorToInt((c.Z+c.R)/128f);z++){long k=Cell(x,z);List<Circle> bucket;if(!cells.TryGetValue(k,out bucket))cells[k]=bucket=new List<Circle>();if(bucket.Count>128)bucket.RemoveAll(item=>!item.Active);bucket.Add(c);}}
/// <summary>
/// Rebinds like BindScan but leaves the scan flag alone. Preparation then runs at most once per 10
/// seconds of unscaled time, only while no peers are connected, and never twice at once or after
/// success or failure.
/// </summary>
void Update(){if(!RealmContent.InWorld()||!ZNet.instance.IsServer()||ZDOMan.instance==null||!ZNetScene.instance)return;if(manager!=ZDOMan.instance||world!=ZNet.instance.GetWorldUID()||scene!=ZNetScene.instance){StopAllCoroutines();manager=ZDOMan.instance;scene=ZNetScene.instance;world=ZNet.instance.GetWorldUID();cells.Clear();live.Clear();prefabBounds.Clear();approved=measured=working=failed=false;radius=0;next=0;}if(failed||measured||working||Time.unscaledTime<next||ZNet.instance.GetPeers().Count!=0)return;next=Time.unscaledTime+10;working=true;StartCoroutine(Prepare(world,manager));}
 /// <summary>
 /// Approval needs all of these: an enabled flag, a matching world, both files present, a status
 /// text starting with COMPLETE that holds the world and seed lines, and a SHA-256 of the CSV equal
 /// to the configured hash in either case. Rows are parsed from the same hashed bytes. A malformed
 /// row throws, and Prepare turns that into Fail. Scenic landmarks, and structure-like rows whose
 /// prefab has a Piece, Container or Ship, are measured and counted but not stored, leaving them to
 /// live observation.
 /// </summary>
 bool ReadInventoryApproval(){var cfg=new ConfigFile(Path.Combine(Paths.ConfigPath,"ValhallaPlacementApproval.cfg"),false);if(!cfg.Bind("Approval","Approved",false,"").Value)return false;if(cfg.Bind("Approval","World",0L,"").Value!=world)return false;string csv=Path.Combine(Paths.ConfigPath,"Valhalla-terrain-exclusions.csv"),status=csv+".status";if(!File.Exists(csv)||!File.Exists(status))return false;string statusText=File.ReadAllText(status);if(!statusText.StartsWith("COMPLETE")||!statusText.Contains("world="+world+"\n")||!statusText.Contains("seed=92839021"))return false;byte[] bytes=File.ReadAllBytes(csv);string hash;using(var sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");if(!string.Equals(hash,cfg.Bind("Approval","InventorySha256","","").Value,StringComparison.OrdinalIgnoreCase))return false;int applied=0;var circles=new List<Circle>();using(var r=new StreamReader(new MemoryStream(bytes))){if(r.ReadLine()!="x,z,radius,reason,prefab")return false;string line;while((line=r.ReadLine())!=null){string[] f=line.Split(',');if(f.Length<4||!float.TryParse(f[0],NumberStyles.Float,CultureInfo.InvariantCulture,out float x)||!float.TryParse(f[1],NumberStyles.Float,CultureInfo.InvariantCulture,out float z)||!float.TryParse(f[2],NumberStyles.Float,CultureInfo.InvariantCulture,out float rc)||!Finite(x)||!Finite(z)||!Finite(rc)||rc<=0||rc>4096)throw new InvalidDataException("Invalid occupancy circle");if(f.Length>=5){var native=scene.GetPrefab(f[4]);bool scenicNatural=f[3]=="landmark"&&Scenic(f[4]);bool structureish=f[3]=="structure"||f[3]=="container"||f[3]=="ship"||f[3]=="settlement";if(scenicNatural||(structureish&&native&&(native.GetComponent<Piece>()||native.GetComponent<Container>()||native.GetComponent<Ship>()))){if(!native)throw new InvalidDataException("Missing protected native prefab: "+f[4]);Measure(native);applied++;continue;}}circles.Add(new Circle{X=x,Z=z,R=rc,Natural=f[3]=="natural-geometry"});}}
 // Circles enter the grid only after every row parsed. A file with no remaining circles leaves
 // approval off.
 if(circles.Count==0)return false;foreach(var c in circles)Add(c);approved=true;UnityEngine.Debug.Log("Placement current native protection: "+applied+" historical circles replaced by complete native live geometry; fresh scan still required.");
 return true;}
 /// <summary>
 /// Moves all eight corners of a local box through the matrix and grows the result. The first
 /// corner seeds it, so the default origin box is never included.
 /// </summary>
 static void Include(ref Bounds result,ref bool any,Bounds local,Matrix4x4 matrix,string prefab){foreach(var c in Corners(local)){var w=matrix.MultiplyPoint3x4(c);if(!Finite(w.x)||!Finite(w.y)||!Finite(w.z))throw new InvalidOperationException("Non-finite protected/template geometry: "+prefab);if(!any){result=new Bounds(w,Vector3.zero);any=true;}else result.Encapsulate(w);}}
 /// <summary>
 /// Throws unless the instance is bound to the current server world.
 /// </summary>
 internal static Bounds MeasureArenaPart(GameObject prefab){if(!instance||!instance.Bound||!prefab)throw new InvalidOperationException("Native placement measurement is not bound");return instance.Measure(prefab);}
 /// <summary>
 /// Returns the root-relative box around every non-trigger collider, mesh filter and skinned mesh,
 /// including inactive children. It is cached under the prefab name's stable hash.
 /// </summary>
 Bounds Measure(GameObject prefab){Bounds b;int key=prefab.name.GetStableHashCode();if(prefabBounds.TryGetValue(key,out b))return b;bool any=false;Bounds result=default;
  // Combined with each child's localToWorld, this gives a child-to-root matrix, so the box does
  // not depend on where the prefab sits in the world.
  var rootInverse=prefab.transform.worldToLocalMatrix;
  // A sphere becomes a cube of its diameter. A capsule takes max(height, 2·radius) along its axis
  // and its diameter elsewhere. A mesh collider without a mesh is skipped, and any other collider
  // type throws.
  foreach(var col in prefab.GetComponentsInChildren<Collider>(true)){if(col.isTrigger)continue;Bounds local;var box=col as BoxCollider;var sphere=col as SphereCollider;var cap=col as CapsuleCollider;var mesh=col as MeshCollider;if(box){local=new Bounds(box.center,box.size);}else if(sphere){local=new Bounds(sphere.center,Vector3.one*sphere.radius*2f);}else if(cap){var size=Vector3.one*cap.radius*2f;size[cap.direction]=Mathf.Max(cap.height,cap.radius*2f);local=new Bounds(cap.center,size);}else if(mesh){if(!mesh.sharedMesh)continue;local=mesh.sharedMesh.bounds;}else throw new InvalidOperationException("Unmeasurable protected/template collider: "+prefab.name+" type="+col.GetType().Name+" child="+col.name);Include(ref result,ref any,local,rootInverse*col.transform.localToWorldMatrix,prefab.name);}
  foreach(var mesh in prefab.GetComponentsInChildren<MeshFilter>(true))if(mesh.sharedMesh)Include(ref result,ref any,mesh.sharedMesh.bounds,rootInverse*mesh.transform.localToWorldMatrix,prefab.name);
  foreach(var skin in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))if(skin.sharedMesh)Include(ref result,ref any,skin.localBounds,rootInverse*skin.transform.localToWorldMatrix,prefab.name);
  // Only successful measurements are cached. A prefab with no geometry throws every time.
  if(!any)throw new InvalidOperationException("Protected/template geometry unavailable: "+prefab.name);prefabBounds[key]=result;return result;}
 internal static void Observe(ZDO data){if(instance)instance.ObserveNative(data);}
 /// <summary>
 /// Objects count as protected if they have a creator or ally owner, are planted or tamed, or carry
 /// an arena marker. An unknown prefab fails the audit only if protected, and players are ignored.
 /// The radius is the farthest rotated, scaled corner horizontally from the object's origin plus
 /// 12: a 4×4 box centred on the origin gives √8≈2.83+12≈14.83. A moved or resized object has its
 /// old circle deactivated and a new one added. ArenaRealm is set only for objects without a
 /// creator: ground arenas get 1, otherwise the region value is used.
 /// </summary>
 void ObserveNative(ZDO data){if(!Bound||failed||data==null)return;var prefab=scene.GetPrefab(data.GetPrefab());bool protectedData=data.GetLong("creator",0)!=0||data.GetLong("vr_ally_owner",0)!=0||data.GetBool("planted",false)||data.GetBool("tamed",false)||data.GetInt("vr_worldboss_arena_region",0)!=0||data.GetInt("vr_groundarena",0)==1;if(!prefab){if(protectedData)Fail("Unknown protected prefab "+data.GetPrefab());return;}if(prefab.GetComponent<Player>())return;if(!protectedData&&!Scenic(prefab.name)&&!prefab.GetComponent<Piece>()&&!prefab.GetComponent<Container>()&&!prefab.GetComponent<Ship>())return;try{var bounds=Measure(prefab);var scale=data.GetVec3(ZDOVars.s_scaleHash,prefab.transform.localScale);var matrix=Matrix4x4.TRS(Vector3.zero,data.GetRotation(),scale);float r=0;foreach(var c in Corners(bounds)){var w=matrix.MultiplyPoint3x4(c);r=Mathf.Max(r,new Vector2(w.x,w.z).magnitude);}r+=12;var p=data.GetPosition();if(live.TryGetValue(data.m_uid,out var old)){if(old.X==p.x&&old.Z==p.z&&old.R==r)return;old.Active=false;}var circle=new Circle{X=p.x,Z=p.z,R=r,Natural=!protectedData&&RealmBlueprints.NaturalClearable(prefab,data),ArenaRealm=data.GetLong("creator",0)==0?(data.GetInt("vr_groundarena",0)==1?1:data.GetInt("vr_worldboss_arena_region",0)):0};live[data.m_uid]=circle;Add(circle);}catch(Exception ex){Fail(ex.Message);}}
 internal static bool NativeNaturalIntersects(Bounds footprint,GameObject prefab,ZDO data){
  // Any failure, including a throwing Measure, yields false rather than closing the audit.
  if(!instance||!prefab||data==null)return false;try{var bounds=instance.Measure(prefab);var matrix=Matrix4x4.TRS(data.GetPosition(),data.GetRotation(),data.GetVec3(ZDOVars.s_scaleHash,prefab.transform.localScale));
   Bounds actual=default;bool any=false;foreach(var c in Corners(bounds)){var w=matrix.MultiplyPoint3x4(c);if(!any){actual=new Bounds(w,Vector3.zero);any=true;}else actual.Encapsulate(w);}
   // Overlap is tested only on X and Z, with each side of the footprint widened by 2.
   return any&&actual.max.x>=footprint.min.x-2&&actual.min.x<=footprint.max.x+2&&actual.max.z>=footprint.min.z-2&&actual.min.z<=footprint.max.z+2;
  }catch{return false;}}
 internal static bool ArenaClear(long uid,int region,Bounds candidate){return instance&&instance.Clear(uid,region,candidate,true);}
 /// <summary>
 /// The anchor replaces the centre derived from the arena's local bounds when reservation circles
 /// are matched.
 /// </summary>
 internal static bool ArenaAdditionClear(long uid,int region,Bounds candidate,Vector3 anchor){return instance&&instance.Clear(uid,region,candidate,true,-1,anchor);}
 internal static string ArenaFailure=>instance?instance.LastFailure:"placement audit unavailable";
 /// <summary>
 /// The region may range from 0 to RealmTerrain.Count inclusive. After a Fail, the stored failure
 /// reason is kept instead of the prerequisite summary.
 /// </summary>
 bool Clear(long uid,int region,Bounds candidate,bool arena=false,int model=-1,Vector3? knownArenaAnchor=null){if(!Bound||uid!=world||!approved||!measured||!observedComplete||failed||!RealmCampObjectIndex.Ready||region<0||region>RealmTerrain.Count){if(!failed)LastFailure="placement prerequisites: bound="+Bound+" approved="+approved+" measured="+measured+" observed="+observedComplete;return false;}
 // probe is the candidate's horizontal half-diagonal. Arenas use only probe, while camps use the
 // larger of probe and the template radius. Camps are also rejected near any peer: with rs=100, a
 // peer within 300 blocks the spot. Superseded and natural circles never block. Arenas also pass
 // their own realm's arena circles and same-realm reservations centred within 4 units of the
 // anchor. Circles block when the centre distance is at most the sum of the radii.
 var p=candidate.center;float probe=new Vector2(candidate.extents.x,candidate.extents.z).magnitude,selected=radius;if(model>=0&&!modelRadii.TryGetValue(model,out selected)){LastFailure="Requested camp model not measured";return false;}var rs=arena?probe:Mathf.Max(selected,probe);var valhallaCenter=knownArenaAnchor??(arena?p-RealmHelArenaGeometry.LocalBounds.center:p);if(!Finite(p.x)||!Finite(p.z)||!Finite(rs)||rs<=0||rs>4096)return false;if(!arena)foreach(var peer in ZNet.instance.GetPeers())if(new Vector2(peer.m_refPos.x-p.x,peer.m_refPos.z-p.z).sqrMagnitude<(rs+200)*(rs+200))return false;for(int x=Mathf.FloorToInt((p.x-rs)/128f);x<=Mathf.FloorToInt((p.x+rs)/128f);x++)for(int z=Mathf.FloorToInt((p.z-rs)/128f);z<=Mathf.FloorToInt((p.z+rs)/128f);z++)if(cells.TryGetValue(Cell(x,z),out var list))foreach(var o in list){if(!o.Active||o.Natural)continue;if(arena){if(o.ArenaRealm==region)continue;if(o.ReservedRealm==region&&new Vector2(o.X-valhallaCenter.x,o.Z-valhallaCenter.z).sqrMagnitude<16)continue;}if(new Vector2(o.X-p.x,o.Z-p.z).sqrMagnitude<=(o.R+rs)*(o.R+rs)){LastFailure="protected footprint x="+o.X+" z="+o.Z+" radius="+o.R+" candidateRadius="+rs+" reservationRealm="+o.ReservedRealm;return false;}}
 LastFailure=null;return true;}
 /// <summary>
 /// Active turns false when a newer circle for the same ZDO replaces this one. Both realm fields
 /// stay 0 unless set.
 /// </summary>
 sealed class Circle{internal float X,Z,R;internal bool Natural,Active=true;internal int ReservedRealm;internal int ArenaRealm;}
/// <summary>
/// Models 0 to 10 are measured from their planning parts. A missing prefab leaves that model out of
/// modelRadii, and the run quits silently if the binding changes or a peer joins. Part scale
/// overrides the prefab scale unless it is one. The model radius is the farthest corner
/// horizontally plus 44. The loop yields whenever a frame's work reaches 2 ms.
/// </summary>
System.Collections.IEnumerator Prepare(long expected,ZDOMan bound){try{bool ready=false;try{ready=ReadInventoryApproval();}catch(Exception ex){Fail(ex.Message);}if(!ready)yield break;var sw=Stopwatch.StartNew();float largest=0;bool arena=false,village=false;for(int model=0;model<=10;model++){bool hasGeometry=true;float r=0;foreach(var part in RealmBlueprints.PlanningParts(model)){if(!Bound||world!=expected||manager!=bound||ZNet.instance.GetPeers().Count!=0)yield break;var prefab=scene.GetPrefab(part.Id);if(!prefab){hasGeometry=false;break;}if(!RealmBlueprints.PlanningAllowed(prefab))continue;Bounds b;try{b=Measure(prefab);}catch(Exception ex){Fail(ex.Message);yield break;}var s=part.Scale!=Vector3.one?part.Scale:prefab.transform.localScale;var m=Matrix4x4.TRS(part.Position,part.Rotation,s);foreach(var c in Corners(b)){var w=m.MultiplyPoint3x4(c);r=Mathf.Max(r,new Vector2(w.x,w.z).magnitude);}if(sw.Elapsed.TotalMilliseconds>=2){yield return null;sw.Restart();}}if(hasGeometry){modelRadii[model]=r+44;largest=Mathf.Max(largest,r);if(model==3)arena=true;if(model==4)village=true;}}
 // Models 3 and 4 must both measure. The default radius is the largest raw model reach plus 44.
 // Locations get their exterior radius plus 24, at least 32. The finally block clears working only
 // for the same binding, so a newer run keeps its flag.
 if(!arena||!village||!Finite(largest)||largest<=0||largest>4000){Fail("Required camp templates cannot be measured");yield break;}radius=largest+24+8+12;foreach(var l in ZoneSystem.instance.GetLocationList()){var p=l.m_position;Add(new Circle{X=p.x,Z=p.z,R=Mathf.Max(32,l.m_location.m_exteriorRadius+24)});}foreach(var site in RealmOutposts.RotationSites())Add(new Circle{X=site.Point.x,Z=site.Point.z,R=180});foreach(var site in RealmSettlements.RotationSites())Add(new Circle{X=site.Point.x,Z=site.Point.z,R=180});for(int i=0;i<RealmHelArenaProposals.Count;i++){var proposal=RealmHelArenaProposals.Get(i);Add(new Circle{X=proposal.X,Z=proposal.Z,R=192,ReservedRealm=proposal.Realm});}if(!Bound||world!=expected||manager!=bound||ZNet.instance.GetPeers().Count!=0)yield break;measured=true;LastFailure=null;UnityEngine.Debug.Log("Camp placement templates measured: radius="+radius+"; fresh approved inventory and live native protection required.");}finally{if(world==expected&&manager==bound)working=false;}}
 /// <summary>
 /// Yields the eight corners by flipping each extent's sign.
 /// </summary>
 static IEnumerable<Vector3> Corners(Bounds b){for(float sx=-1;sx<=1;sx+=2)for(float sy=-1;sy<=1;sy+=2)for(float sz=-1;sz<=1;sz+=2)yield return b.center+Vector3.Scale(b.extents,new Vector3(sx,sy,sz));}
}}
