/*
 * Certifies boss spawn positions inside a Hel arena. It measures the boss prefab's solid colliders
 * into a box that covers any yaw, plus capsules, then tests that shape with rays and overlap boxes
 * against the configured layer masks. Each public probe except MeasureBossForMaintenance first
 * passes Context, so the owner must assign the delegate adapters and masks, and Awake must have
 * run, before any probe can succeed. ProbeSpawn takes a seed, settles it on ground or sinks it
 * under water for realm 3, and then requires ProbeContains and an unobstructed box. Failures
 * return false or null and leave a reason in LastFailure, and all probes share one hit buffer and
 * one overlap buffer.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using CompressionLevel = System.IO.Compression.CompressionLevel;

namespace ValhallaRealms {
// Physics probes that certify a boss spawn point inside a validated Hel arena.
public sealed class RealmHelArenaPhysics : MonoBehaviour
{
    /// <summary>
    /// Small gap used to lift the body off its support, to inset probe corners from volume edges,
    /// and as the tolerance in terrain and ground contact checks.
    /// </summary>
    const float Clearance = 0.08f;
    /// <summary>
    /// Adapters supplied by the owner. Context refuses to probe while RuntimeProbesAuthorized,
    /// BossPrefab, BossStature, AllPartsLoadedAndValidated or VolumeInsideArena is null, and the
    /// others are checked where they are used.
    /// </summary>
    public Func<bool> RuntimeProbesAuthorized;
    public Func<int,string> BossPrefab;
    public Func<int,float> BossStature;
    public Func<long,int,Vector3,Bounds,bool> AllPartsLoadedAndValidated;
    /// <summary>
    /// Read only by ProbeSpawn. A null delegate or a null or non-finite seed makes ProbeSpawn
    /// return null.
    /// </summary>
    public Func<long,int,Vector3,Bounds,Vector3?> InteriorSpawnSeed;
    public Func<long,int,Vector3,Bounds,Bounds,bool> VolumeInsideArena;
    /// <summary>
    /// Returns the water height at a point, or null where there is none. It is consulted only for
    /// realm 3.
    /// </summary>
    public Func<Vector3,float?> NativeWaterSurface;
    /// <summary>
    /// The ZDOID returned here is the one overlap that Clear tolerates when allowOwnActor is set.
    /// </summary>
    public Func<long,int,ZDOID> CurrentActor;
    public Func<long,int,ZDO,bool> IsValidatedArenaPart;
    /// <summary>
    /// Context requires GroundMask and ObstacleMask to be non-zero. EnclosureMask is checked only
    /// by NativeArenaVolume and StrictNativeEnclosure.
    /// </summary>
    public int EnclosureMask;
    public int GroundMask;
    public int ObstacleMask;
    /// <summary>
    /// ProbeSpawn rejects this window unless it is finite and in (0, 8].
    /// </summary>
    public float SeedGroundProbeBelow = 2f;
    public string LastFailure { get; private set; }
    /// <summary>
    /// thread stays 0 until Awake runs, so every probe fails before that. Both 128-slot buffers are
    /// reused by all queries, and a query that fills a buffer counts as failure because further
    /// hits may have been dropped.
    /// </summary>
    int thread; readonly Collider[] overlaps = new Collider[128]; readonly RaycastHit[] hits = new RaycastHit[128];
    void Awake() { thread = Thread.CurrentThread.ManagedThreadId; }
    /// <summary>
    /// Records the reason and returns false, so checks can be written as `condition || No(reason)`.
    /// </summary>
    bool No(string reason) { LastFailure = reason; return false; }
    static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
    /// <summary>
    /// Besides finiteness, this rejects bounds with zero or negative size on any axis.
    /// </summary>
    static bool Finite(Bounds b) { return Finite(b.center)&&Finite(b.size)&&b.size.x>0&&b.size.y>0&&b.size.z>0; }
    /// <summary>
    /// Checks run in a fixed order: thread, authorization, world and realm binding, adapters, then
    /// part validation. The reason recorded is the first one that fails.
    /// </summary>
    bool Context(long uid,int realm,Vector3 anchor,Bounds arena) {
        if(thread==0 || Thread.CurrentThread.ManagedThreadId!=thread) return No("Unity main thread required");
        if(RuntimeProbesAuthorized==null || !RuntimeProbesAuthorized()) return No("Runtime physics probes not authorized");
        // The world uid must equal the running world's, and realm must lie in 1..8.
        if(!ZNet.instance || !ZNetScene.instance || ZNet.instance.GetWorldUID()!=uid || realm<1 || realm>8 || !Finite(anchor) || !Finite(arena)) return No("Invalid world/arena binding");
        if(BossPrefab==null || BossStature==null || AllPartsLoadedAndValidated==null || VolumeInsideArena==null || GroundMask==0 || ObstacleMask==0) return No("Root geometry/catalog/native layer adapters missing");
        return AllPartsLoadedAndValidated(uid,realm,anchor,arena) || No("All native Hel and supplemental court parts must be loaded and currently validated");
    }
    /// <summary>
    /// The first point seeds a zero-size box at that point, and later points grow it. The any flag
    /// keeps a default Bounds from pulling the origin into the box.
    /// </summary>
    static void AddCorner(ref Bounds box,ref bool any,Vector3 p) {
        if(!Finite(p)) throw new InvalidOperationException("Non-finite native collider measurement");
        if(!any){box=new Bounds(p,Vector3.zero);any=true;return;} box.Encapsulate(p);
    }
    /// <summary>
    /// A capsule as a segment A–B plus a radius, in the scaled root space of the prefab.
    /// </summary>
    sealed class Capsule { internal Vector3 A,B; internal float Radius; }
    sealed class Body { internal Bounds Box; internal List<Capsule> Capsules=new List<Capsule>(); }
    /// <summary>
    /// Throws InvalidOperationException on any unusable input, and the public callers turn that
    /// into a failure reason.
    /// </summary>
    Body Measure(int realm) {
        string prefabName=BossPrefab(realm); float stature=BossStature(realm);
        if(String.IsNullOrEmpty(prefabName)||!Finite(stature)||stature<=0) throw new InvalidOperationException("Final boss prefab/stature not supplied");
        GameObject prefab=ZNetScene.instance.GetPrefab(prefabName);
        if(!prefab || !prefab.GetComponent<Character>()) throw new InvalidOperationException("Native boss asset unavailable: "+prefabName);
        // Realm 3 is bound to the prefab named Serpent, whose capsules the water test needs.
        if(realm==3 && prefabName!="Serpent") throw new InvalidOperationException("Region3 requires the real Serpent asset");
        // The scale applies stature on top of the prefab's own localScale. rootWorldToLocal
        // removes the root's placement, so colliders are measured relative to the root.
        Body body=new Body(); bool any=false; var scale=Matrix4x4.Scale(prefab.transform.localScale*stature); var rootWorldToLocal=prefab.transform.worldToLocalMatrix;
        foreach(Collider collider in prefab.GetComponentsInChildren<Collider>(true)) {
            if(!collider.enabled || collider.isTrigger) continue;
            // Maps collider-local coordinates into the scaled root space.
            Matrix4x4 matrix=scale*rootWorldToLocal*collider.transform.localToWorldMatrix;
            Vector3 ax=matrix.MultiplyVector(Vector3.right),ay=matrix.MultiplyVector(Vector3.up),az=matrix.MultiplyVector(Vector3.forward);
            float sx=ax.magnitude,sy=ay.magnitude,sz=az.magnitude;
            // Axis lengths give per-axis scale. If any pair of normalized axes has a dot product
            // above 0.0001 the transform is sheared, and the sphere and capsule math below assumes
            // orthogonal axes.
            if(!Finite(sx)||!Finite(sy)||!Finite(sz)||Mathf.Min(sx,Mathf.Min(sy,sz))<=0||Mathf.Abs(Vector3.Dot(ax/sx,ay/sy))>0.0001f||Mathf.Abs(Vector3.Dot(ax/sx,az/sz))>0.0001f||Mathf.Abs(Vector3.Dot(ay/sy,az/sz))>0.0001f) throw new InvalidOperationException("Sheared/degenerate native collider transform requires explicit physics measurement");
            BoxCollider b=collider as BoxCollider; SphereCollider s=collider as SphereCollider; CapsuleCollider c=collider as CapsuleCollider; MeshCollider m=collider as MeshCollider; Bounds local;
            // Box colliders contribute only the eight corners added below.
            if(b) local=new Bounds(b.center,b.size);
            else if(s) { local=new Bounds(s.center,Vector3.one*s.radius*2); Vector3 sc=matrix.MultiplyPoint3x4(s.center); float sr=s.radius*Mathf.Max(sx,Mathf.Max(sy,sz)); AddCorner(ref body.Box,ref any,sc-Vector3.one*sr); AddCorner(ref body.Box,ref any,sc+Vector3.one*sr);}
            else if(c) {
                // The local box is a diameter on the cross axes and max(height, diameter) along
                // the capsule axis. For example, radius 0.5, height 0.6 and direction 1 give size
                // (1,1,1).
                Vector3 size=Vector3.one*c.radius*2;size[c.direction]=Mathf.Max(c.height,c.radius*2);local=new Bounds(c.center,size);
                Vector3 axis=Vector3.zero;axis[c.direction]=1;Vector3 worldAxis=matrix.MultiplyVector(axis);float axisScale=worldAxis.magnitude;
                // The world radius uses the larger scale of the two cross axes, and the
                // half-segment is half the scaled height minus that radius, clamped at 0. For
                // example, height 4, axisScale 2, radius 0.5 and radiusScale 2 give worldRadius 1
                // and half 4·2·0.5−1 = 3.
                float radiusScale=c.direction==0?Mathf.Max(sy,sz):c.direction==1?Mathf.Max(sx,sz):Mathf.Max(sx,sy);float worldRadius=c.radius*radiusScale;float half=Mathf.Max(0f,c.height*axisScale*.5f-worldRadius);
                Vector3 center=matrix.MultiplyPoint3x4(c.center);var capsule=new Capsule{A=center-worldAxis/axisScale*half,B=center+worldAxis/axisScale*half,Radius=worldRadius};
                body.Capsules.Add(capsule);AddCorner(ref body.Box,ref any,Vector3.Min(capsule.A,capsule.B)-Vector3.one*worldRadius);AddCorner(ref body.Box,ref any,Vector3.Max(capsule.A,capsule.B)+Vector3.one*worldRadius);
            } else if(m && m.sharedMesh) local=m.sharedMesh.bounds; else throw new InvalidOperationException("Unsupported native boss collider: "+collider.GetType().Name);
            // Mesh colliders reach this check with only their shared mesh bounds as a measurement.
            if(!Finite(local.center)||!Finite(local.size)) throw new InvalidOperationException("Invalid collider dimensions");
            // The eight transformed corners of each collider's local box are added for every
            // collider type, on top of the sphere and capsule extents added above.
            for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2)
                AddCorner(ref body.Box,ref any,matrix.MultiplyPoint3x4(local.center+Vector3.Scale(local.extents,new Vector3(x,y,z))));
        }
        // Throws when no enabled, non-trigger collider was measured.
        if(!any || !Finite(body.Box)) throw new InvalidOperationException("No measurable solid native boss colliders");
        // Preserve measured heights, but widen the horizontal footprint to a
        // square centered on the root that covers the body at any yaw.
        Vector3 min=body.Box.min,max=body.Box.max;
        // Gives the XZ distance from the root axis to the farthest box corner. For example, x in
        // [−1,3] and z in [−2,4] give sqrt(3²+4²) = 5, so the footprint becomes 10 by 10.
        float horizontal=Mathf.Sqrt(Mathf.Pow(Mathf.Max(Mathf.Abs(min.x),Mathf.Abs(max.x)),2)+Mathf.Pow(Mathf.Max(Mathf.Abs(min.z),Mathf.Abs(max.z)),2));
        body.Box=new Bounds(new Vector3(0,body.Box.center.y,0),new Vector3(horizontal*2,body.Box.size.y,horizontal*2));
        // The realm 3 water test reads capsules only, so a realm 3 body without any capsule is
        // refused.
        if(realm==3 && body.Capsules.Count==0) throw new InvalidOperationException("Real Serpent capsule data missing; water probe refused");
        return body;
    }
    /// <summary>
    /// Casts straight down and picks the nearest hit that is not part of a Character and whose
    /// normal.y is at least 0.5, which means a slope of at most 60 degrees.
    /// </summary>
    bool Ground(Vector3 start,float distance,out RaycastHit ground) {
        ground=default(RaycastHit); int n=Physics.RaycastNonAlloc(start,Vector3.down,hits,distance,GroundMask,QueryTriggerInteraction.Ignore);
        if(n==hits.Length) return No("Ground ray buffer saturated");
        float best=float.MaxValue; bool found=false;
        for(int i=0;i<n;i++){RaycastHit h=hits[i]; if(h.collider && !h.collider.GetComponentInParent<Character>() && h.normal.y>=.5f&&h.distance<best){best=h.distance;ground=h;found=true;}}
        return found || No("Native support/depth ray unavailable");
    }
    /// <summary>
    /// The world box is axis-aligned at the body box offset by at. allowOwnActor is true only when
    /// called from ProbeContains.
    /// </summary>
    bool Clear(Body body,Vector3 at,long uid,int realm,bool allowOwnActor) {
        Bounds w=new Bounds(at+body.Box.center,body.Box.size); int n=Physics.OverlapBoxNonAlloc(w.center,w.extents,overlaps,Quaternion.identity,ObstacleMask,QueryTriggerInteraction.Ignore);
        if(n==overlaps.Length) return No("Collision buffer saturated");
        for(int i=0;i<n;i++) if(overlaps[i]) {
            // The overlaps tolerated are the players' bodies and the current actor's own ZDO carrying
            // matching boss role, world and region tags. Every other overlap fails.
            if(allowOwnActor){Character ch=overlaps[i].GetComponentInParent<Character>();ZNetView view=ch?ch.GetComponent<ZNetView>():null;if(ch is Player)continue;ZDO z=view&&view.IsValid()?view.GetZDO():null;if(z!=null&&CurrentActor!=null&&z.m_uid==CurrentActor(uid,realm)&&z.GetInt("vr_worldboss_role")==1&&z.GetLong("vr_worldboss_world")==uid&&z.GetInt("vr_worldboss_region")==realm)continue;} return No("Native boss clearance obstructed");
        }
        // Reached only when every overlap was absent or tolerated.
        return true;
    }
    /// <summary>
    /// distance is the length of the floor ray cast from just above the water surface at each
    /// sample.
    /// </summary>
    bool Water(Body body,Vector3 at,float distance) {
        if(NativeWaterSurface==null) return No("Native water surface adapter missing");
        // Both ends and the midpoint of every measured capsule must reach
        // below the native water surface.
        foreach(Capsule c in body.Capsules) for(int i=0;i<=2;i++){
            // Samples t = 0, 0.5 and 1 along the capsule. The sample's lowest point, p.y minus the
            // radius, must lie below the surface.
            Vector3 p=at+Vector3.Lerp(c.A,c.B,i*.5f);float? surface=NativeWaterSurface(p);
            if(!surface.HasValue||!Finite(surface.Value)||p.y-c.Radius>=surface.Value) return No("Real Serpent capsule is not in native water");
            // Resolve the local water floor at this cross-section and require
            // enough depth for the whole measured body height.
            if(!Ground(new Vector3(p.x,surface.Value+Clearance,p.z),distance,out RaycastHit floor)||surface.Value-floor.point.y<body.Box.size.y+.16f) return No("Native water depth insufficient for measured Serpent volume");
        }
        // With no capsules the loop is skipped and the test passes, which Measure prevents for
        // realm 3.
        return true;
    }
    /// <summary>
    /// Applies the same thread, authorization, world and realm checks as Context but needs no
    /// arena. Unlike the probes, it throws instead of recording LastFailure.
    /// </summary>
    public Bounds MeasureBossForMaintenance(long uid,int realm) {
        if(thread==0||Thread.CurrentThread.ManagedThreadId!=thread||RuntimeProbesAuthorized==null||!RuntimeProbesAuthorized()||!ZNet.instance||ZNet.instance.GetWorldUID()!=uid||!ZNetScene.instance||realm<1||realm>8||BossPrefab==null||BossStature==null) throw new InvalidOperationException("Native boss measurement is not authorized/bound");
        return Measure(realm).Box;
    }
    /// <summary>
    /// Returns the certified spawn point, or null with LastFailure set. Exceptions from Measure or
    /// the adapters are caught and recorded.
    /// </summary>
    public Vector3? ProbeSpawn(long uid,int realm,Vector3 anchor,Bounds arena) {
        try {
            if(!Context(uid,realm,anchor,arena)||InteriorSpawnSeed==null)return null;
            // Measure runs before the seed is requested, so a bad boss asset fails first.
            Body body=Measure(realm);Vector3?seed=InteriorSpawnSeed(uid,realm,anchor,arena);
            if(!seed.HasValue||!Finite(seed.Value)){LastFailure="Validated interior spawn seed missing";return null;}
            // Serpent rests in native water with its top just below the surface;
            // ProbeContains still certifies the capsule water depth.
            Vector3 spawn=seed.Value;if(realm==3){float? surface=NativeWaterSurface==null?(float?)null:NativeWaterSurface(spawn);if(!surface.HasValue||!Finite(surface.Value)){No("Native water surface unavailable");return null;}spawn.y=surface.Value-body.Box.max.y-Clearance;}
            else {
                // Other regions rest on the nearest native support within a short
                // window below the seed.
                if(!Finite(SeedGroundProbeBelow)||SeedGroundProbeBelow<=0||SeedGroundProbeBelow>8){No("Invalid local seed support window");return null;}
                // The ray starts 0.16 above the seed and reaches SeedGroundProbeBelow below it.
                // For example, seed y 10 with window 2 gives start 10.16 and distance 2.16,
                // reaching down to 8.0.
                if(!Ground(new Vector3(spawn.x,spawn.y+.16f,spawn.z),SeedGroundProbeBelow+.16f,out RaycastHit genericGround))return null;
                // Places the body's bottom Clearance above the hit. For example, a hit at 8.0 with
                // box min.y −0.5 gives spawn y 8.58.
                spawn.y=genericGround.point.y-body.Box.min.y+Clearance;
            }
            // ProbeContains lifts the body and tolerates the current actor. The final Clear then
            // re-tests at the spawn itself with no tolerance beyond players.
            if(!ProbeContains(uid,realm,anchor,arena,spawn)||!Clear(body,spawn,uid,realm,false))return null;
            LastFailure=null;return spawn;
        } catch(Exception ex){No(ex.Message);return null;}
    }
    /// <summary>
    /// Checks that a volume sits on validated arena parts. Its bottom is sampled on a 3x3 grid
    /// inset by Clearance.
    /// </summary>
    public bool NativeArenaVolume(long uid,int realm,Vector3 anchor,Bounds arena,Bounds volume) {
        if(!Context(uid,realm,anchor,arena)) return false;
        if(!Finite(volume)||IsValidatedArenaPart==null||EnclosureMask==0) return No("Native platform adapters missing");
        // XZ must lie fully inside the arena. The bottom must lie between arena.min.y and
        // arena.max.y+0.16, while the top may rise above the arena.
        if(volume.min.x < arena.min.x || volume.max.x > arena.max.x || volume.min.z < arena.min.z || volume.max.z > arena.max.z || volume.min.y < arena.min.y || volume.min.y > arena.max.y + .16f) return No("Boss body outside measured arena platform footprint");
        // Insetting by Clearance keeps rays off the exact volume edges. Extents smaller than
        // Clearance collapse to 0, so the samples meet at the center.
        Vector3 ext=Vector3.Max(Vector3.zero,volume.extents-Vector3.one*Clearance);
        for(int x=-1;x<=1;x++) for(int z=-1;z<=1;z++) {
            Vector3 start=new Vector3(volume.center.x+ext.x*x,volume.min.y+.16f,volume.center.z+ext.z*z);
            // Rays start 0.16 above the volume's bottom and reach 12 units for realm 3 and 0.5
            // otherwise.
            int n=Physics.RaycastNonAlloc(start,Vector3.down,hits,realm==3?12f:.5f,EnclosureMask,QueryTriggerInteraction.Ignore);if(n==hits.Length)return No("Platform support ray buffer saturated");
            Collider c=null;float best=float.MaxValue;Vector3 normal=Vector3.zero;
            for(int i=0;i<n;i++){RaycastHit h=hits[i];if(h.collider && !h.collider.GetComponentInParent<Character>()&&h.distance<best){c=h.collider;best=h.distance;normal=h.normal;}}
            if(realm!=3){
                // Outside the water region, the native terrain height must not rise
                // above the bottom of the boss body.
                if(!ZoneSystem.instance||!ZoneSystem.instance.GetGroundHeight(start,out float native)) return No("Actual native terrain height unavailable under boss body");
                // Native terrain may sit at most Clearance above the volume's bottom.
                if(!Finite(native)||native > volume.min.y + Clearance) return No("Native terrain penetrates the arena platform/boss body");
            }
            // A support normal with y at least 0.7, a slope of roughly 45 degrees or less, counts
            // as walkable.
            if(!c||normal.y<.7f) return No("Arena platform lacks walkable support under the complete boss body");
            ZNetView view=c.GetComponentInParent<ZNetView>();ZDO zdo=view&&view.IsValid()?view.GetZDO():null;
            // The support collider's parent ZDO must pass the IsValidatedArenaPart adapter.
            if(zdo==null||!IsValidatedArenaPart(uid,realm,zdo)) return No("Arena platform support is not an exact validated Hel part");
        }
        LastFailure=null;return true;
    }
    /// <summary>
    /// Requires validated parts to box the volume in horizontally from nine sample points and
    /// vertically on a 3x3 grid below and above.
    /// </summary>
    public bool StrictNativeEnclosure(long uid,int realm,Vector3 anchor,Bounds arena,Bounds volume) {
        try {
            if(!Context(uid,realm,anchor,arena)||!Finite(volume)||EnclosureMask==0||IsValidatedArenaPart==null) return No("Strict enclosure adapters missing");
            // Both volume corners must lie in the arena, which bounds the whole axis-aligned
            // volume.
            if(!arena.Contains(volume.min) || !arena.Contains(volume.max)) return No("Volume outside measured broadphase cap");
            // Rays longer than the arena diagonal can reach any wall inside the arena from any
            // sample point.
            float distance=arena.size.magnitude+.16f;
            var probes=new List<Vector3>();probes.Add(volume.center);
            // The center plus the eight inset corners must see validated walls
            // in all four horizontal directions.
            Vector3 ext=Vector3.Max(Vector3.zero,volume.extents-Vector3.one*Clearance);
            // The y loop places corners at both the bottom and top of the volume.
            for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2) probes.Add(volume.center+Vector3.Scale(ext,new Vector3(x,y,z)));
            // Stops at the first direction without a validated wall, and HelWall has already
            // recorded the reason.
            foreach(Vector3 p in probes){if(!HelWall(uid,realm,p,Vector3.right,distance)||!HelWall(uid,realm,p,Vector3.left,distance)||!HelWall(uid,realm,p,Vector3.forward,distance)||!HelWall(uid,realm,p,Vector3.back,distance)) return false;}
            // Floor and ceiling must also be validated parts on a 3x3 grid.
            for(int x=-1;x<=1;x++)for(int z=-1;z<=1;z++){Vector3 low=volume.center+new Vector3(ext.x*x,-ext.y,ext.z*z),high=volume.center+new Vector3(ext.x*x,ext.y,ext.z*z);if(!HelWall(uid,realm,low,Vector3.down,distance)||!HelWall(uid,realm,high,Vector3.up,distance))return false;}
            return true;
        } catch(Exception ex){return No(ex.Message);}
    }
    /// <summary>
    /// Only the nearest non-Character hit counts. Its ZDO needs creator 0, an arena region equal to
    /// realm, a version equal to RealmHelArenaGeometry.Version, a positive part number, and the
    /// adapter's approval.
    /// </summary>
    bool HelWall(long uid,int realm,Vector3 at,Vector3 direction,float distance) {
        int n=Physics.RaycastNonAlloc(at,direction,hits,distance,EnclosureMask,QueryTriggerInteraction.Ignore);
        if(n==hits.Length) return No("Enclosure ray buffer saturated");
        Collider nearest=null;float best=float.MaxValue;
        for(int i=0;i<n;i++){RaycastHit h=hits[i];if(h.collider && !h.collider.GetComponentInParent<Character>() && h.distance<best){best=h.distance;nearest=h.collider;}}
        if(!nearest) return No("Open native chamber; enclosure not certified");
        ZNetView view=nearest.GetComponentInParent<ZNetView>();ZDO z=view&&view.IsValid()?view.GetZDO():null;
        return z!=null && z.GetLong("creator",0)==0&&z.GetInt("vr_worldboss_arena_region")==realm&&z.GetInt("vr_worldboss_arena_version")==RealmHelArenaGeometry.Version&&z.GetInt("vr_worldboss_arena_part")>0&&IsValidatedArenaPart(uid,realm,z) || No("Nearest solid enclosure hit is not an exact validated Hel part");
    }
    /// <summary>
    /// Certifies a body at the given point against the arena adapter, then against water or ground
    /// support, then against obstacles.
    /// </summary>
    public bool ProbeContains(long uid,int realm,Vector3 anchor,Bounds arena,Vector3 at) {
        try {
            if(!Finite(at) || !Context(uid,realm,anchor,arena)) return false;
            Body body=Measure(realm);Bounds measured=new Bounds(at+body.Box.center,body.Box.size);
            // LastFailure is cleared first so that a reason set by VolumeInsideArena survives. The
            // generic message is used only when the adapter set none.
            LastFailure=null; if(!VolumeInsideArena(uid,realm,anchor,arena,measured)){if(String.IsNullOrEmpty(LastFailure))No("Measured volume outside validated real arena geometry");return false;}
            // The reach is the arena height plus two body heights plus 32, so the floor ray can
            // pass through the whole body and arena.
            if(realm==3&&!Water(body,at,arena.size.y+body.Box.size.y*2+32)) return false;
            // Outside the water region, the nearest native ground below must
            // support the measured volume without intersecting it.
            if(realm!=3){
                float distance=arena.size.y+body.Box.size.y*2+32;
                // The ray starts Clearance above the body's top and passes through the body's
                // space. The first support hit must be no higher than the bottom plus Clearance.
                if(!Ground(new Vector3(at.x,measured.max.y+Clearance,at.z),distance,out RaycastHit ground)||ground.point.y>measured.min.y+Clearance) return No("Native ground support intersects/does not support measured boss volume");
            }
            // The body is lifted by the same Clearance the ground test allows, so the floor it
            // rests on is no obstacle.
            if(!Clear(body,at+Vector3.up*Clearance,uid,realm,true)) return false;
            // On success the failure reason is cleared.
            LastFailure=null;return true;
        } catch(Exception ex){return No(ex.Message);}
    }
}

// Fixed arena anchor proposals per realm, as XZ world coordinates.
public static class RealmHelArenaProposals
{
    public const float Radius = 192f;
    public const string SourceSHA256 = "BCC27D9082D74361991A07E2EDD66A37D99CB31CBC64623C6162D50637C02032";
    /// <summary>
    /// An immutable anchor proposal. Realm ties it to one realm, and X and Z are world coordinates.
    /// </summary>
    public struct Proposal { public readonly int Realm; public readonly float X, Z; public Proposal(int r,float x,float z){Realm=r;X=x;Z=z;} }

    /// <summary>
    /// Holds 28 entries: three per realm 1–8, then four more for realm 1. Matches refers to them by
    /// index, so the order matters.
    /// </summary>
    static readonly Proposal[] values=new Proposal[]{
        new Proposal(1, 1.164800E+04f, 1.152000E+03f), new Proposal(1, 1.529600E+04f, 1.152000E+03f),
        new Proposal(1, 1.408000E+04f, -6.400000E+02f), new Proposal(2, -1.856000E+03f, 1.241600E+04f),
        new Proposal(2, 2.048000E+03f, 1.427200E+04f), new Proposal(2, 1.216000E+03f, 1.516800E+04f),
        new Proposal(3, -1.516800E+04f, -1.472000E+03f), new Proposal(3, -1.305600E+04f, 2.176000E+03f),
        new Proposal(3, -1.216000E+04f, 1.728000E+03f), new Proposal(4, 1.216000E+03f, -1.516800E+04f),
        new Proposal(4, -6.400000E+01f, -1.318400E+04f), new Proposal(4, 1.216000E+03f, -1.401600E+04f),
        new Proposal(5, 9.984000E+03f, 1.030400E+04f), new Proposal(5, 1.171200E+04f, 1.344000E+04f),
        new Proposal(5, 1.324800E+04f, 1.107200E+04f), new Proposal(6, -1.331200E+04f, 1.324800E+04f),
        new Proposal(6, -1.228800E+04f, 1.107200E+04f), new Proposal(6, -7.360000E+03f, 1.145600E+04f),
        new Proposal(7, -1.369600E+04f, -1.356800E+04f), new Proposal(7, -1.235200E+04f, -8.960000E+03f),
        new Proposal(7, -1.491200E+04f, -1.312000E+04f), new Proposal(8, 7.360000E+03f, -1.190400E+04f),
        new Proposal(8, 1.145600E+04f, -1.574400E+04f), new Proposal(8, 7.616000E+03f, -1.286400E+04f),
        new Proposal(1, 1.587200E+04f, 6.400000E+02f), new Proposal(1, 1.536000E+04f, 1.664000E+03f),
        new Proposal(1, 1.484800E+04f, 2.176000E+03f), new Proposal(1, 1.587200E+04f, -1.152000E+03f)
    };
    public static int Count { get { return values.Length; } }
    /// <summary>
    /// Plain array indexing, which throws for an index outside 0..Count−1.
    /// </summary>
    public static Proposal Get(int i){ return values[i]; }
    /// <summary>
    /// Index −1 matches only a zero anchor, whatever the realm. Otherwise the index must be in
    /// range, the realm must match, and X and Z must be exactly equal as floats, while Y is
    /// ignored.
    /// </summary>
    public static bool Matches(int realm,int i,Vector3 anchor){
        if(i==-1) return anchor==Vector3.zero;
        return i>=0 && i<values.Length && values[i].Realm==realm && anchor.x==values[i].X && anchor.z==values[i].Z;
    }
}

// Local spawn seed offsets relative to an arena anchor.
static class RealmHelArenaSeeds
{
    /// <summary>
    /// Eighteen offsets in arena-anchor space. Y gives the height relative to the anchor.
    /// </summary>
    internal static readonly Vector3[] Local=new Vector3[]{
        new Vector3(-100,6,0),
        new Vector3(100,129,0), new Vector3(90,129,15), new Vector3(110,129,-15),
        new Vector3(100,6,0), new Vector3(90,6,15), new Vector3(110,6,-15),
        new Vector3(-13.739904f,5.709f,-18.45605f), new Vector3(-1.842374f,5.831314f,10.94336f), new Vector3(-4.710424f,5.977493f,15.14356f),
        new Vector3(21.598785f,6.689072f,-9.310057f), new Vector3(13.981966f,7.902512f,-8.615966f), new Vector3(29.172516f,10.24437f,-20.32202f),
        new Vector3(29.608067f,10.53378f,-6.201415f), new Vector3(20.231596f,23.46062f,-7.5734854f), new Vector3(17.360996f,24.16823f,-11.16577f),
        new Vector3(-10.944614f,45.26318f,-7.081786f), new Vector3(-1.457794f,45.52893f,2.36548f)
    };
}
}
