/*
 * Keeps a server-side index of world objects (ZDOs) tagged with a Hel arena realm and part index,
 * and validates arenas against it. Reset binds the index to one ZDOMan and world and subscribes to
 * destroy events. Observed then adds, moves or removes each object, and Completed marks the scan
 * done. Lookups prune stale ids in bounded batches and throw when more work remains, so callers
 * retry. ValidateComplete runs a time-sliced check of every expected part, and a per-realm
 * revision counter plus a reset epoch detect changes made between its yields.
 */
namespace ValhallaRealms {
 using System;
 using System.Collections;
 using System.Collections.Generic;
 using System.Diagnostics;
 using UnityEngine;
    /// <summary>Authenticated exact retained Hel arena indexes, reset/budgeted complete validation and actual footprint methods consumed by the validated HelArenaGeometry helper.</summary>
    public static class RealmHelArenaIndex {
    private const string Region="vr_worldboss_arena_region",Version="vr_worldboss_arena_version",Part="vr_worldboss_arena_part";
    private const string SourceHash="83254c951cf6609e92d08fd1a3fc07241c893d0f4fb8cb5aa1076bd8887e0906";
    /// <summary>
    /// Expected rejects these indexes only while they are at or below
    /// RealmHelArenaGeometry.SourcePartCount.
    /// </summary>
    private static readonly int[] omitted={1,2,3,4,37,39,41,47,58,108,113,558,605,2321,2389,2397};
    /// <summary>
    /// Maps realm, then original part index, to the ids claiming that slot. A slot can briefly hold
    /// several ids, and ExistingPart treats two live matches as an error.
    /// </summary>
    private static readonly Dictionary<int,Dictionary<int,HashSet<ZDOID>>> arenas=new Dictionary<int,Dictionary<int,HashSet<ZDOID>>>();
    /// <summary>
    /// Lets Forget locate an id's slot from the id alone, and lets Observed notice when an object
    /// moved to another realm or part.
    /// </summary>
    private static readonly Dictionary<ZDOID,Slot> reverse=new Dictionary<ZDOID,Slot>();
    /// <summary>
    /// Ids stay indexed in arenas even while listed here. CheckBlocked must empty a realm's set
    /// before lookups in that realm succeed.
    /// </summary>
    private static readonly Dictionary<int,HashSet<ZDOID>> blocked=new Dictionary<int,HashSet<ZDOID>>();
    /// <summary>
    /// Bumped by every add, move or removal. Validate compares it before and after its yields, and
    /// realms never seen read as 0.
    /// </summary>
    private static readonly Dictionary<int,long> revisions=new Dictionary<int,long>();
    /// <summary>
    /// subscribed records which manager carries the OnDestroyed handler, so Reset moves the handler
    /// only when the manager instance changes.
    /// </summary>
    private static ZDOMan manager,subscribed;
    /// <summary>
    /// epoch is never cleared; each Reset increments it so suspended enumerators can tell a reset
    /// happened.
    /// </summary>
    private static long world,epoch;
    private static bool complete;
    public static string LastFailure{get;private set;}
    public static bool Ready=>complete&&BindingMatches()&&RealmCampObjectIndex.Ready;

    private struct Slot{internal int Realm,Part;internal Slot(int realm,int part){Realm=realm;Part=part;}}
    /// <summary>
    /// Requires a server, the same ZDOMan instance, the same world UID, and a case-insensitive
    /// match of the content hash. If any check fails, Observed ignores input and Ready is false.
    /// </summary>
    private static bool BindingMatches(){return ZNet.instance&&ZNet.instance.IsServer()&&manager!=null&&manager==ZDOMan.instance&&world==ZNet.instance.GetWorldUID()&&string.Equals(SourceHash,RealmContent.HelSourceHash,StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Indexes above SourcePartCount pass up to 2729 inclusive. Zero or negative indexes fail, and
    /// the rest fail only when listed in omitted.
    /// </summary>
    private static bool Expected(int index){if(index>RealmHelArenaGeometry.SourcePartCount)return index<=2729;if(index<=0)return false;for(int i=0;i<omitted.Length;i++)if(index==omitted[i])return false;return true;}
    private static long Revision(int realm){long r;return revisions.TryGetValue(realm,out r)?r:0L;}
    private static void Changed(int realm){revisions[realm]=Revision(realm)+1L;}
    /// <summary>Rebind and reset exactly at scan start.</summary>
    internal static void Reset(long newWorld,ZDOMan newManager){
        if(subscribed!=newManager){
            if(subscribed!=null)subscribed.m_onZDODestroyed-=OnDestroyed;
            subscribed=newManager;
            if(subscribed!=null)subscribed.m_onZDODestroyed+=OnDestroyed;
        }
        // The index stays not Ready until Completed confirms this same binding.
        manager=newManager;world=newWorld;complete=false;++epoch;
        arenas.Clear();reverse.Clear();blocked.Clear();revisions.Clear();LastFailure=null;
    }
    /// <summary>Mark the exact scan complete only if world+manager are still current.</summary>
    internal static void Completed(long scannedWorld,ZDOMan scannedManager){
        // A scan finishing for an older binding leaves the index incomplete instead of marking the
        // new one ready.
        if(scannedWorld!=world||scannedManager!=manager||!BindingMatches()){complete=false;LastFailure="Shared scan completed for a different binding";return;}
        complete=true;
    }
    /// <summary>
    /// An exception here clears complete, so every public lookup throws until the next Reset and
    /// Completed cycle.
    /// </summary>
    private static void OnDestroyed(ZDO data){try{if(data!=null&&BindingMatches())Forget(data.m_uid);}catch(Exception e){complete=false;LastFailure="Arena destruction notification failed: "+e.Message;}}
    public static long BindingEpoch{get{RequireReady();return epoch;}}
    public static long Generation(int realm){RequireReady();return Revision(realm);}
    private static void RequireReady(){if(!Ready)throw new InvalidOperationException("Hel arena index is incomplete, unsupported or bound to a different world/ZDOMan");}
    private static void Forget(ZDOID id){
        // Unknown ids are ignored without a revision bump. Containers are removed once empty, so a
        // present slot always has at least one id.
        Slot old;if(!reverse.TryGetValue(id,out old))return;reverse.Remove(id);
        Dictionary<int,HashSet<ZDOID>> slots;HashSet<ZDOID> set;
        if(arenas.TryGetValue(old.Realm,out slots)&&slots.TryGetValue(old.Part,out set)){set.Remove(id);if(set.Count==0)slots.Remove(old.Part);if(slots.Count==0)arenas.Remove(old.Realm);}
        if(blocked.TryGetValue(old.Realm,out set)){set.Remove(id);if(set.Count==0)blocked.Remove(old.Realm);}
        Changed(old.Realm);
    }
    /// <summary>Authenticated namespace observer: add/transfer/remove one exact ZDO.</summary>
    internal static void Observed(ZDO data){
        if(data==null||!BindingMatches())return;
        int realm=data.GetInt(Region,0);Slot old;bool had=reverse.TryGetValue(data.m_uid,out old);
        // A missing or non-positive region means the object no longer belongs to any arena.
        if(realm<=0){if(had)Forget(data.m_uid);return;}
        int part=data.GetInt(Part,0);
        // Only a change of realm or part triggers Forget. Re-observing the same slot re-adds
        // idempotently but still bumps the revision.
        if(had&&(old.Realm!=realm||old.Part!=part))Forget(data.m_uid);
        Dictionary<int,HashSet<ZDOID>> slots;HashSet<ZDOID> set;
        if(!arenas.TryGetValue(realm,out slots)){slots=new Dictionary<int,HashSet<ZDOID>>();arenas[realm]=slots;}
        if(!slots.TryGetValue(part,out set)){set=new HashSet<ZDOID>();slots[part]=set;}
        set.Add(data.m_uid);reverse[data.m_uid]=new Slot(realm,part);
        // The part index must be Expected and the version must equal the geometry version, or the
        // id goes into blocked for its realm.
        bool ok=Expected(part)&&data.GetInt(Version,0)==RealmHelArenaGeometry.Version;
        if(!ok)(blocked.TryGetValue(realm,out set)?set:(blocked[realm]=new HashSet<ZDOID>())).Add(data.m_uid);
        else if(blocked.TryGetValue(realm,out set)){set.Remove(data.m_uid);if(set.Count==0)blocked.Remove(realm);}
        Changed(realm);
    }
    /// <summary>Validate any blocked retained ZDOs as a gameplay barrier without callbacks.</summary>
    private static void CheckBlocked(int realm){
        HashSet<ZDOID> set;if(!blocked.TryGetValue(realm,out set))return;
        List<ZDOID> stale=new List<ZDOID>();List<ZDO> fresh=new List<ZDO>();int inspected=0;bool malformed=false;
        // Checks at most 32 blocked ids per call. Vanished or re-tagged objects are forgotten, and
        // still-present ones re-observed. A still-invalid object in this realm stops the loop.
        foreach(ZDOID id in set){if(++inspected>32)break;ZDO d=manager.GetZDO(id);if(d==null||d.GetInt(Region,0)!=realm){stale.Add(id);if(d!=null)fresh.Add(d);}else{if(!Expected(d.GetInt(Part,0))||d.GetInt(Version,0)!=RealmHelArenaGeometry.Version){malformed=true;break;}stale.Add(id);fresh.Add(d);}}
        // Forget runs before Observed so re-observation starts from a clean slot. A re-tagged
        // object is filed under its new realm and may become blocked there.
        for(int i=0;i<stale.Count;i++)Forget(stale[i]);for(int i=0;i<fresh.Count;i++)Observed(fresh[i]);
        if(malformed)throw new InvalidOperationException("Arena has an unsupported version or malformed original part index");
        // With more than 32 blocked ids, each call drains one batch and throws until the set is
        // empty.
        if(blocked.TryGetValue(realm,out set)&&set.Count>0)throw new InvalidOperationException("Arena stale-entry pruning pending; bounded retry required");
    }
    /// <summary>Exact keyed exactly-one lookup by original blueprint row index.</summary>
    public static ZDOID ExistingPart(int realm,int originalPartIndex){
        RequireReady();
        // The realm must be 1 or higher, and the index must pass Expected.
        if(realm<1||!Expected(originalPartIndex))throw new ArgumentOutOfRangeException("originalPartIndex","Only retained ORIGINAL blueprint row indices are accepted");
        CheckBlocked(realm);
        Dictionary<int,HashSet<ZDOID>> slots;HashSet<ZDOID> set;
        // An empty or unseen slot returns ZDOID.None instead of throwing.
        if(!arenas.TryGetValue(realm,out slots)||!slots.TryGetValue(originalPartIndex,out set))return ZDOID.None;
        List<ZDOID> stale=new List<ZDOID>();List<ZDO> fresh=new List<ZDO>();ZDOID found=ZDOID.None;int count=0,inspected=0;bool bounded=false;
        // Ids whose object vanished or no longer carries this realm and part are pruned. A version
        // mismatch or a second live match throws at once, before pruning runs. The 33rd id sets
        // bounded.
        foreach(ZDOID id in set){if(++inspected>32){bounded=true;break;}ZDO d=manager.GetZDO(id);if(d==null||d.GetInt(Region,0)!=realm||d.GetInt(Part,0)!=originalPartIndex){stale.Add(id);if(d!=null)fresh.Add(d);continue;}if(d.GetInt(Version,0)!=RealmHelArenaGeometry.Version)throw new InvalidOperationException("Existing arena part has a conflicting version");found=id;if(++count>1)throw new InvalidOperationException("Duplicate live ZDOs for arena original part "+originalPartIndex);}
        // Pruning is applied before the bounded throw, so each retry sees up to 32 fewer stale
        // ids.
        for(int i=0;i<stale.Count;i++)Forget(stale[i]);for(int i=0;i<fresh.Count;i++)Observed(fresh[i]);
        if(bounded)throw new InvalidOperationException("Arena slot pruning exceeds bounded lookup; retry required");
        return count==1?found:ZDOID.None;
    }
    /// <summary>Public sync/cache gateway: exact-bound shared index plus controller aggregate.</summary>
    public static void NotePart(ZDO data){if(!BindingMatches())throw new InvalidOperationException("Arena NotePart world/ZDOMan binding unavailable");RealmCampObjectIndex.Add(data);}
    /// <summary>Explicit gateway-owned binding so the geometry helper never discovers or subscribes independently.</summary>
    public static void BindGeometry(Func<int,Bounds,bool> footprintClear){if(footprintClear==null)throw new ArgumentNullException("footprintClear");RealmHelArenaGeometry.ExistingPart=ExistingPart;RealmHelArenaGeometry.NotePart=NotePart;RealmHelArenaGeometry.FootprintClear=footprintClear;}
    /// <summary>
    /// This runs lazily: RequireReady and CheckBlocked run only on the first MoveNext. Each slot
    /// passes through ExistingPart, so a slot whose ids all went stale ends the enumeration with an
    /// exception.
    /// </summary>
    public static IEnumerable<ZDO> ForArena(int realm){
        RequireReady();CheckBlocked(realm);
        Dictionary<int,HashSet<ZDOID>> slots;if(!arenas.TryGetValue(realm,out slots))yield break;
        // Re-checked per item because the caller may resume after a reset. A copy is walked
        // because ExistingPart prunes and re-observes stale ids in this map.
        long e=epoch;foreach(var kv in new Dictionary<int,HashSet<ZDOID>>(slots)){if(!Ready||e!=epoch)throw new InvalidOperationException("Arena index invalidated during enumeration");if(!Expected(kv.Key))throw new InvalidOperationException("Unexpected indexed arena slot");ZDO d=manager.GetZDO(ExistingPart(realm,kv.Key));if(d==null)throw new InvalidOperationException("Arena partial or stale; use budgeted ValidateComplete before gameplay decisions");yield return d;}
    }
    /// <summary>Nonblocking cooperative complete validation; the result is reported once the validation finishes or is abandoned.</summary>
    public static IEnumerator ValidateComplete(int realm,Vector3 anchor,Action<bool,Bounds> result){
        Validation v=new Validation();IEnumerator worker=Validate(realm,anchor,v);
        try{
            // C# forbids yield return inside a try that has a catch, so the step is caught into
            // error first. A failure stores LastFailure and ends early, and finally still reports
            // Success false.
            while(true){bool ok=false;object current=null;Exception error=null;try{ok=worker.MoveNext();if(ok)current=worker.Current;}catch(Exception e){error=e;}if(error!=null){LastFailure=error.Message;yield break;}if(!ok)yield break;yield return current;}
        }finally{IDisposable disposable=worker as IDisposable;if(disposable!=null)disposable.Dispose();if(result!=null)result(v.Success,v.Bounds);}
    }
    /// <summary>
    /// Iterators cannot take ref or out parameters, so Validate writes its outcome into this shared
    /// object.
    /// </summary>
    private sealed class Validation{internal bool Success;internal Bounds Bounds;}
    private static IEnumerator Validate(int realm,Vector3 anchor,Validation result){
        RequireReady();CheckBlocked(realm);
        // Snapshots the epoch and this realm's revision so any later reset or index change aborts
        // the run.
        long start=epoch,gen=Revision(realm);bool measured=false;
        // The measuring enumerator is passed up through ValidateComplete to the host coroutine
        // runner. If its callback never reports success, measured stays false and validation
        // fails.
        yield return RealmHelArenaGeometry.MeasureBounds((ok,b)=>measured=ok);
        if(!measured)throw new InvalidOperationException("Actual collider/renderer footprint unavailable");
        Stopwatch ws=Stopwatch.StartNew();int found=0;
        foreach(int index in RealmHelArenaGeometry.PartIndices){
            // ExistingPart's own pruning calls Forget and bumps the revision, so pruning in one
            // step aborts at the next check.
            if(!Ready||epoch!=start||Revision(realm)!=gen)throw new InvalidOperationException("Arena changed during validation");
            ZDOID id=ExistingPart(realm,index);ZDO d=manager.GetZDO(id);if(d==null||!RealmHelArenaGeometry.MatchesPart(d,index,anchor))throw new InvalidOperationException("Missing or transform/prefab-mismatched arena part "+index);++found;
            // Yields once 2 ms have passed since the last yield, then restarts the budget.
            if(ws.ElapsedMilliseconds>=2L){yield return null;ws.Restart();}
        }
        // The same checks repeat after the last part, and every expected part must have been
        // found.
        if(!Ready||epoch!=start||Revision(realm)!=gen||found!=RealmHelArenaGeometry.ExpectedPartCount)throw new InvalidOperationException("Arena incomplete/changed at validation completion");
        // The measured local bounds are shifted to world space by moving their center by the
        // anchor.
        result.Bounds=RealmHelArenaGeometry.LocalBounds;result.Bounds.center+=anchor;result.Success=true;LastFailure=null;
    }
    }
}
