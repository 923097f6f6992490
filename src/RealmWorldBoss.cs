/*
 * Tracks one world boss per world and realm, and keeps boss-death evidence in files until it has
 * been handled. RealmWorldBossPolicy gates the state: Reserve stores a token only when quests are
 * complete and no boss is active, and Defeat clears that token only when the same token is given,
 * raising Kills and Cycle. RealmWorldBossProofOutbox keeps death envelopes in a file until
 * Acknowledge removes them. RealmWorldBossProofStore checks a death proof against the actor's ZDO,
 * writes it to its own file before applying it, and sends an acknowledgement only after the apply
 * callback succeeds. RealmZoneOccupancy answers sector lookups during ZoneSystem.UpdateTTL from
 * one set of occupied zones built per call.
 */
namespace ValhallaRealms;

using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using UnityEngine;

/// <summary>
/// Active holds the reservation token, and the empty string means no boss is reserved; Reserve and
/// Defeat lock on this instance while changing it.
/// </summary>
public sealed class RealmWorldBossState
{
    public long World;
    public int Realm;
    public long Kills;
    public long Cycle;
    public bool QuestsComplete;
    public string Active = "";
}

public static class RealmWorldBossPolicy
{
    /// <summary>
    /// An active boss reports "Già attivo" even when the catalog is not validated; otherwise either
    /// failed gate gives "Bloccato".
    /// </summary>
    public static string Status(RealmWorldBossState s, bool catalogValidated) { if (!string.IsNullOrEmpty(s.Active)) return "Già attivo"; return !catalogValidated || !s.QuestsComplete ? "Bloccato" : "Evocabile"; }
    /// <summary>
    /// All gates are checked under the lock, so two callers cannot both see Active empty and both
    /// store a token: the first wins and the second gets false.
    /// </summary>
    public static bool Reserve(RealmWorldBossState s, long world, int realm, bool catalogValidated, bool insideArena, string token) { lock (s) { if (s.World != world || s.Realm != realm || !catalogValidated || !insideArena || !s.QuestsComplete || !string.IsNullOrEmpty(s.Active) || string.IsNullOrEmpty(token)) return false; s.Active = token; return true; } }
    // Fail closed overflow is practically unreachable: 2^63 separate verified bosses.
    public static bool Defeat(RealmWorldBossState s, long world, int realm, string token, bool verifiedDead) { lock (s) { if (!verifiedDead || s.World != world || s.Realm != realm || string.IsNullOrEmpty(token) || s.Active != token || s.Kills == long.MaxValue || s.Cycle == long.MaxValue) return false; s.Kills++; s.Cycle++; s.QuestsComplete = false; s.Active = ""; return true; } }
    /// <summary>
    /// Returns a changed copy and leaves previous untouched; for realm 3 it zeroes index 2 plus the
    /// Camps, Mini and Boss slots for realm 3, and clears flag bit 2, so Flags 7 becomes 3.
    /// </summary>
    public static int[] ResetChapter(int[] previous, int realm)
    {
        if (previous == null || previous.Length < RealmProgress.Size || realm < 1 || realm > 8) throw new System.ArgumentException("Invalid chapter state");
        int[] chapter = (int[])previous.Clone();
        chapter[realm - 1] = 0; chapter[RealmProgress.Camps(realm)] = 0; chapter[RealmProgress.Mini(realm)] = 0; chapter[RealmProgress.Boss(realm)] = 0;
        chapter[RealmProgress.Flags] &= ~(1 << (realm - 1)); return chapter;
    }
}

public sealed class RealmWorldBossProofEnvelope
{
    public long World; public long OriginOwner; public int Region; public string Token; public ZDOID Actor;
    /// <summary>
    /// World is not part of the key, so duplicates are judged within one world, which Valid
    /// enforces anyway.
    /// </summary>
    public string Key => Region + ":" + Token + ":" + Actor + ":" + OriginOwner;
    /// <summary>
    /// OriginOwner is not checked; only world, region 1 to 8, token length 1 to 64 and a non-None
    /// actor are.
    /// </summary>
    public bool Valid(long world)=>World==world&&World!=0&&Region>=1&&Region<=8&&!string.IsNullOrEmpty(Token)&&Token.Length<=64&&Actor!=ZDOID.None;
}
public sealed class RealmWorldBossProofOutbox
{
    readonly string path; readonly long world; readonly List<RealmWorldBossProofEnvelope> jobs=new List<RealmWorldBossProofEnvelope>();
    /// <summary>
    /// A missing file means an empty outbox; a wrong version or world, a count outside 0 to 2048,
    /// or any invalid or duplicate envelope throws, so a damaged file is never partly loaded.
    /// </summary>
    public RealmWorldBossProofOutbox(string file, long uid){path=file;world=uid; if(!File.Exists(path))return; ZPackage p=new ZPackage(File.ReadAllBytes(path)); if(p.ReadInt()!=1||p.ReadLong()!=world)throw new InvalidDataException("Wrong death outbox version/world"); int c=p.ReadInt(); if(c<0||c>2048)throw new InvalidDataException("Invalid death outbox size"); var seen=new HashSet<string>(); for(int i=0;i<c;i++){var e=Read(p); if(!e.Valid(world)||!seen.Add(e.Key))throw new InvalidDataException("Invalid death outbox envelope"); jobs.Add(e);}}
    /// <summary>
    /// Read must consume fields in this same order: World, Region, Token, Actor, OriginOwner.
    /// </summary>
    public static void Write(ZPackage p,RealmWorldBossProofEnvelope e){p.Write(e.World); p.Write(e.Region); p.Write(e.Token); p.Write(e.Actor); p.Write(e.OriginOwner);}
    public static RealmWorldBossProofEnvelope Read(ZPackage p)=>new RealmWorldBossProofEnvelope{World=p.ReadLong(),Region=p.ReadInt(),Token=p.ReadString(),Actor=p.ReadZDOID(),OriginOwner=p.ReadLong()};
    /// <summary>
    /// The whole list goes to a .pending file flushed to disk, then replaces or becomes the real
    /// file, so a crash mid-write leaves the previous file intact.
    /// </summary>
    void Save(){var p=new ZPackage(); p.Write(1); p.Write(world); p.Write(jobs.Count); foreach(var e in jobs)Write(p,e); var b=p.GetArray(); var temp=path+".pending"; using(var f=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){f.Write(b,0,b.Length); f.Flush(true);} if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
    /// <summary>
    /// A duplicate key returns without saving; the 2048 cap matches the loader limit so a saved
    /// file always reloads, and a failed save removes the envelope again so memory matches disk
    /// before rethrowing.
    /// </summary>
    public void Capture(RealmWorldBossProofEnvelope e){if(!e.Valid(world))throw new InvalidDataException("Invalid native death envelope"); foreach(var j in jobs)if(j.Key==e.Key)return; if(jobs.Count>=2048)throw new InvalidDataException("Death outbox is full"); jobs.Add(e); try{Save();}catch{jobs.Remove(e);throw;}}
    /// <summary>
    /// On a failed save the envelope is reinserted at its old index and the exception propagates.
    /// </summary>
    public bool Acknowledge(RealmWorldBossProofEnvelope e){if(!e.Valid(world))return false; int i=jobs.FindIndex(j=>j.Key==e.Key); if(i<0)return false; var old=jobs[i]; jobs.RemoveAt(i); try{Save();return true;}catch{jobs.Insert(i,old);throw;}}
    public RealmWorldBossProofEnvelope[] Snapshot()=>jobs.ToArray();
}

/// <summary>
/// While the scope flag is set, HaveInstanceInSector is answered from zones of active, non-distant
/// views read from the scene's m_instances by reflection, so the set is built once per UpdateTTL
/// instead of once per sector query.
/// </summary>
[SuppressMessage("Usage", "Harmony003", Justification = "Bounded null read; target field is present for the locked Valheim release.")]
static class RealmZoneOccupancy
{
    static bool scope,ready; static ZNetScene scene; static readonly System.Reflection.FieldInfo Instances=AccessTools.Field(typeof(ZNetScene),"m_instances");
    static readonly HashSet<Vector2s> occupied=new HashSet<Vector2s>();
    [HarmonyPatch(typeof(ZoneSystem),"UpdateTTL")] static class Scope{
        /// <summary>
        /// Clearing ready makes each UpdateTTL call rebuild the occupancy set.
        /// </summary>
        static void Prefix(){scope=RealmContent.InWorld()&&ZNetScene.instance;ready=false;scene=ZNetScene.instance;}
        /// <summary>
        /// Runs even when UpdateTTL throws, so lookups outside the call fall through to the patched
        /// method; the exception is returned unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception){scope=false;ready=false;scene=null;return __exception;}
    }
    [HarmonyPatch(typeof(ZNetScene),"HaveInstanceInSector")] static class Lookup{
        static bool Prefix(ZNetScene __instance,Vector2s __0,ref bool __result){if(!scope||__instance!=scene)return true;
            // If reflection yields no dictionary, the real method runs and ready stays false, so
            // the next lookup tries again.
            if(!ready){if(!(Instances.GetValue(__instance) is Dictionary<ZDO,ZNetView> active))return true;
                occupied.Clear(); foreach(var pair in active){var view=pair.Value;if(view && !view.m_distant)occupied.Add(ZoneSystem.GetZone(view.transform.position));} ready=true;}
            __result=occupied.Contains(__0);return false;}
    }
}
public sealed class RealmWorldBossProofStore
{
    readonly long world; readonly string path; readonly Func<RealmWorldBossDeathProof,bool> expected,applyDurable;readonly Action<long,RealmWorldBossDeathProof> acknowledge;
    public bool HasPending=>pending>0;
    sealed class Record{internal RealmWorldBossDeathProof Proof;internal float Health;internal bool Applied;}
    /// <summary>
    /// Records are replaced as a whole dictionary only after Persist succeeds, so a failed write
    /// leaves memory unchanged; healthy false blocks every server operation.
    /// </summary>
    Dictionary<string,Record> records=new Dictionary<string,Record>();int pending;bool healthy=true;
    /// <summary>
    /// A load failure is logged and disables the store instead of throwing, so later calls return
    /// false rather than accepting proofs without their file.
    /// </summary>
    public RealmWorldBossProofStore(long uid,string file,Func<RealmWorldBossDeathProof,bool> expectedActor,Func<RealmWorldBossDeathProof,bool> applyIdempotentlyAndPersist,Action<long,RealmWorldBossDeathProof> sendAck)
    {if(uid==0||string.IsNullOrEmpty(file)||expectedActor==null||applyIdempotentlyAndPersist==null||sendAck==null)throw new ArgumentException("Incomplete proof store wiring");world=uid;path=Path.GetFullPath(file);expected=expectedActor;applyDurable=applyIdempotentlyAndPersist;acknowledge=sendAck;try{if(File.Exists(path))Load(File.ReadAllBytes(path));}catch(Exception e){healthy=false;Debug.LogError("World boss proof WAL unavailable; fail closed: "+e);}
    }
    bool ServerWorld()=>healthy&&ZNet.instance&&ZNet.instance.IsServer()&&ZNet.instance.GetWorldUID()==world;
    /// <summary>
    /// A new proof must match the ZDO owner, kind, role, world, region and token and show finite
    /// health at or below zero; it is written with Applied false before anything is applied.
    /// </summary>
    public bool Accept(long sender,RealmWorldBossDeathProof proof)
    {if(!ServerWorld()||proof==null||!proof.Valid||proof.World!=world||sender!=proof.Owner)return false;
        try{Record r;if(!records.TryGetValue(proof.Key,out r)){var z=ZDOMan.instance?ZDOMan.instance.GetZDO(proof.Actor):null;if(z==null||z.GetOwner()!=sender||z.GetInt("vr_kind",0)!=2||z.GetInt("vr_worldboss_role",0)!=1||z.GetLong("vr_worldboss_world",0)!=world||z.GetInt("vr_worldboss_region",0)!=proof.Region||z.GetString("vr_worldboss_token","")!=proof.Token||!expected(proof))return false;float h=z.GetFloat(ZDOVars.s_health,float.NaN);if(float.IsNaN(h)||float.IsInfinity(h)||h>0)return false;r=new Record{Proof=proof,Health=h,Applied=false};var n=new Dictionary<string,Record>(records);n.Add(proof.Key,r);Persist(n);records=n;pending++;}
            else{var z=ZDOMan.instance?ZDOMan.instance.GetZDO(proof.Actor):null;if(r.Proof.Owner!=sender&&(z==null||z.GetOwner()!=sender))return false;}
            if(!Apply(r))return false;acknowledge(sender,proof);return true;
        }catch(Exception e){Debug.LogError("World boss proof not acknowledged: "+e);return false;}
    }
    /// <summary>
    /// Resends the acknowledgement for an already applied record with matching fields to any
    /// nonzero requester, without applying it again.
    /// </summary>
    public bool AcknowledgeAppliedReceipt(long actualRequester,RealmWorldBossDeathProof proof)
    {if(!ServerWorld()||actualRequester==0||proof==null||!proof.Valid||proof.World!=world)return false;
        Record r;if(!records.TryGetValue(proof.Key,out r)||!r.Applied||r.Proof.World!=proof.World||r.Proof.Region!=proof.Region||r.Proof.Token!=proof.Token||r.Proof.Actor!=proof.Actor)return false;
        try{acknowledge(actualRequester,proof);return true;}catch(Exception e){Debug.LogError("World boss durable receipt not delivered: "+e);return false;}
    }
    /// <summary>
    /// The callback runs before Applied is persisted, so if Persist then fails the record stays
    /// pending and the callback may run again for the same proof.
    /// </summary>
    bool Apply(Record record)
    {if(record.Applied)return true;if(!applyDurable(record.Proof))return false;var n=new Dictionary<string,Record>(records);n[record.Proof.Key]=new Record{Proof=record.Proof,Health=record.Health,Applied=true};Persist(n);records=n;pending--;return true;}
    public bool Recover(){if(!ServerWorld())return false;if(pending==0)return true;
        // Iterates a copy because Apply replaces records, and stops at the first failure.
        try{foreach(var r in new List<Record>(records.Values)){if(!Apply(r))return false;}return true;}catch(Exception e){Debug.LogError("World boss proof recovery pending: "+e);return false;}}
    /// <summary>
    /// The 100000 cap matches Load so anything written can be read back.
    /// </summary>
    void Persist(Dictionary<string,Record> next){if(next.Count>100000)throw new InvalidDataException("Death proof WAL capacity reached");ZPackage p=new ZPackage();p.Write(1);p.Write(world);p.Write(next.Count);foreach(Record r in next.Values){r.Proof.Write(p);p.Write(r.Health);p.Write(r.Applied);}byte[] b=p.GetArray();string temp=path+".pending";using(var f=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){f.Write(b,0,b.Length);f.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
    /// <summary>
    /// Pending is recounted from the stored Applied flags, so a restart resumes records whose apply
    /// never finished.
    /// </summary>
    void Load(byte[]bytes){ZPackage p=new ZPackage(bytes);if(p.ReadInt()!=1||p.ReadLong()!=world)throw new InvalidDataException("Wrong proof WAL world/version");int c=p.ReadInt();if(c<0||c>100000)throw new InvalidDataException("Invalid death proof count");var n=new Dictionary<string,Record>();for(int i=0;i<c;i++){var r=RealmWorldBossDeathProof.Read(p);float h=p.ReadSingle();bool a=p.ReadBool();if(r.World!=world||float.IsNaN(h)||float.IsInfinity(h)||h>0||n.ContainsKey(r.Key))throw new InvalidDataException("Invalid verified death record");n.Add(r.Key,new Record{Proof=r,Health=h,Applied=a});}records=n;pending=0;foreach(var r in records.Values)if(!r.Applied)pending++;}
}
