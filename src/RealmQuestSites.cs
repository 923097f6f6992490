/*
 * Plans quest camp sites for realm regions 1 to 8 in the background once a world and a nonzero
 * planner seed are known. Update watches the world UID and RealmCampRotation.PlannerSeed; on any
 * change it clears cached results and restarts the Prepare coroutine. Prepare scans each region's
 * grid through Candidates, pauses between frames, stores up to five well-spaced sites chosen by
 * RandomSelect, and for regions 1 and 2 also looks for one larger flat footprint kept in
 * RareVillage and RareAllied. For and Get read the cache. RealmRaidCadence counts distinct tokens
 * per 3000-unit cycle and flags every second and third confirmation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValhallaRealms
{
    public sealed class RealmQuestSites : MonoBehaviour
    {
        /// <summary>
        /// Y is the highest sampled height plus 0.4, Slope is the highest minus the lowest sampled
        /// height, and Slot is the point's index in its region's final selection.
        /// </summary>
        public sealed class Point { public int Region; public int Slot; public double X, Z, Y, Slope; }
        /// <summary>
        /// Filled one region at a time by Prepare, so readers can see early regions planned before
        /// later ones.
        /// </summary>
        static readonly Dictionary<int, List<Point>> ready = new Dictionary<int, List<Point>>();
        long world;
        int planner;
        static int seed;
        internal static Point RareAllied, RareVillage;

        /// <summary>
        /// An unplanned region yields a new empty list on each call rather than a shared one.
        /// </summary>
        internal static IList<Point> For(int r){ List<Point> p; return ready.TryGetValue(r, out p) ? p : new List<Point>(); }
        /// <summary>
        /// Returns null both for an out-of-range slot and for a region with no plan yet.
        /// </summary>
        internal static Point Get(int r, int slot){ var p=For(r); return slot<0 || slot>=p.Count ? null : p[slot]; }

        void Update()
        {
            // Resetting world to 0 makes re-entry into any world count as a change and trigger a
            // full replan.
            if(!RealmContent.InWorld()){ world=0; ready.Clear(); return; }
            int chosen=RealmCampRotation.PlannerSeed;
            if(chosen==0) return;
            // Replans only when the world or the planner seed has changed since the last run.
            if(world==ZNet.instance.GetWorldUID() && planner==chosen) return;
            planner=chosen;
            world=ZNet.instance.GetWorldUID();
            seed=WorldGenerator.instance.m_world.m_seed;
            ready.Clear();
            RareVillage=null;
            RareAllied=null;
            // Stops any earlier Prepare first, so a stale run cannot write into ready after it has
            // been cleared.
            StopAllCoroutines();
            StartCoroutine(Prepare(world, seed));
        }

        /// <summary>
        /// Deterministic greedy pick: drops nulls and points with Slope above 3, sorts by Slope,
        /// then X, then Z, and takes the flattest points that stay at least 420 units (420² =
        /// 176400) from every point already taken, up to five. It removes from and sorts the list
        /// passed in, so callers hand it a copy.
        /// </summary>
        internal static List<Point> Select(List<Point> candidates)
        {
            candidates.RemoveAll(p => p==null || p.Slope>3);
            candidates.Sort((a,b)=>{ int c=a.Slope.CompareTo(b.Slope); if(c!=0) return c; c=a.X.CompareTo(b.X); return c==0?a.Z.CompareTo(b.Z):c; });
            var selected=new List<Point>();
            for(int i=0;i<candidates.Count;i++)
            {
                var point=candidates[i];
                bool separated=true;
                for(int j=0;j<selected.Count;j++)
                {
                    var other=selected[j];
                    double x=point.X-other.X, z=point.Z-other.Z;
                    if(x*x+z*z<176400d){ separated=false; break; }
                }
                if(!separated) continue;
                point.Slot=selected.Count;
                selected.Add(point);
                if(selected.Count==5) break;
            }
            return selected;
        }

        /// <summary>
        /// Checks a 5 by 5 grid at 20-unit spacing, an 80 by 80 area around the point: every sample
        /// must lie in region 1 at height 34 or more, and the spread of heights may not exceed 3,
        /// or it returns false at once.
        /// </summary>
        static bool ForgeFootprint(Point point, int worldSeed)
        {
            double min=double.MaxValue, max=double.MinValue;
            for(int ox=-2; ox<=2; ox++) for(int oz=-2; oz<=2; oz++)
            {
                double sampleX=point.X+ox*20, sampleZ=point.Z+oz*20;
                if(RealmTerrain.Region(sampleX,sampleZ)!=1) return false;
                double height=RealmPoisonSea.PlanningHeight(sampleX,sampleZ,worldSeed,1);
                if(height<34) return false;
                min=Math.Min(min,height); max=Math.Max(max,height);
                if(max-min>3) return false;
            }
            return true;
        }

        /// <summary>
        /// Seeded random pick of up to five sites 420 units apart. The same seed, plan and realm
        /// always shuffle the same way, so the result repeats.
        /// </summary>
        internal static List<Point> RandomSelect(List<Point> candidates, int worldSeed, int plan, int realm)
        {
            // In realm 1, hazard points are dropped only when a poison sea layout exists and was
            // built for a different planner.
            candidates.RemoveAll(p=>p==null || p.Slope>3 || (realm==1 && RealmPoisonSea.Layout!=null && plan!=RealmPoisonSea.Layout.Planner && RealmPoisonSea.Hazard((float)p.X,(float)p.Z)));
            // The canonical set is computed before the footprint filter, from the Slope-filtered
            // list.
            var canonical=Select(new List<Point>(candidates));
            if(realm==1) candidates.RemoveAll(point=>!ForgeFootprint(point,worldSeed));
            var separated=new List<Point>();
            for(int i=0;i<candidates.Count;i++)
            {
                bool near=false;
                for(int j=0;j<canonical.Count;j++)
                {
                    double x=candidates[i].X-canonical[j].X, z=candidates[i].Z-canonical[j].Z;
                    if(x*x+z*z<67600d){ near=true; break; }
                }
                // Keeps candidates at least 260 units (260² = 67600) from every canonical site, so
                // the random pick tends to differ from the deterministic one.
                if(!near) separated.Add(candidates[i]);
            }
            // With fewer than 10 such points the spacing preference is dropped and every remaining
            // candidate is used.
            if(separated.Count<10) separated=candidates;
            List<Point> best=new List<Point>();
            var rng=new System.Random(worldSeed ^ plan ^ (realm*7919));
            for(int attempt=0;attempt<64;attempt++)
            {
                // The first 32 attempts shuffle the preferred points, the last 32 the full
                // candidate list; each attempt copies so the source order is untouched.
                var work=new List<Point>(attempt < 32 ? separated : candidates);
                for(int i=work.Count-1;i>0;i--)
                {
                    int j=rng.Next(i+1);
                    var exchange=work[i];
                    work[i]=work[j];
                    work[j]=exchange;
                }
                var selected=new List<Point>();
                for(int i=0;i<work.Count;i++)
                {
                    var point=work[i];
                    bool tooClose=false;
                    for(int j=0;j<selected.Count;j++)
                    {
                        var other=selected[j];
                        double x=point.X-other.X, z=point.Z-other.Z;
                        if(x*x+z*z<176400d){ tooClose=true; break; }
                    }
                    if(tooClose) continue;
                    selected.Add(point);
                    if(selected.Count==5) break;
                }
                // Only a strictly larger result replaces best, so the earliest attempt wins ties.
                if(selected.Count>best.Count) best=selected;
                if(best.Count==5) break;
            }
            // Slots are renumbered here because Select may have already written slots onto these
            // same Point objects.
            for(int i=0;i<best.Count;i++) best[i].Slot=i;
            return best;
        }

        /// <summary>
        /// Walks a 96-unit grid inside a circle of 0.82 times the region radius. It skips cells
        /// outside the region or within 380 units (380² = 144400) of the town, then tests a 3 by 3
        /// patch at 27-unit spacing. A patch that leaves the region or dips below height 34 yields
        /// null instead of a point.
        /// </summary>
        internal static IEnumerable<Point> Candidates(int r, int worldSeed)
        {
            double radius=RealmTerrain.Radius(r)*0.82;
            double originX=RealmTerrain.CenterX(r), originZ=RealmTerrain.CenterZ(r);
            for(double x=-radius; x<=radius; x+=96)
            for(double z=-radius; z<=radius; z+=96)
            {
                if(x*x+z*z>radius*radius) continue;
                double sx=originX+x, sz=originZ+z;
                if(RealmTerrain.Region(sx,sz)!=r) continue;
                double townX=sx-RealmTerrain.TownX(r), townZ=sz-RealmTerrain.TownZ(r);
                if(townX*townX+townZ*townZ<144400d) continue;
                double min=double.MaxValue, max=double.MinValue;
                bool land=true;
                // The `&& land` test ends the outer loop after the inner break.
                for(int a=-1;a<=1 && land;a++)
                for(int b=-1;b<=1;b++)
                {
                    double px=sx+a*27, pz=sz+b*27;
                    if(RealmTerrain.Region(px,pz)!=r){ land=false; break; }
                    double height=RealmPoisonSea.PlanningHeight(px,pz,worldSeed,r);
                    if(height<34) { land=false; break; }
                    min=Math.Min(min,height); max=Math.Max(max,height);
                }
                yield return land ? new Point{Region=r,X=sx,Z=sz,Y=max+0.4,Slope=max-min} : null;
            }
        }

        /// <summary>
        /// expected is the world UID this run was started for; the run ends as soon as the field
        /// world no longer matches it.
        /// </summary>
        IEnumerator Prepare(long expected, int worldSeed)
        {
            var budget=Stopwatch.StartNew();
            for(int r=1;r<=8;r++)
            {
                var all=new List<Point>();
                int tested=0;
                foreach(var point in Candidates(r,worldSeed))
                {
                    if(point!=null) all.Add(point);
                    // Yields after every 32 grid cells or once 2 ms have passed, restarting the
                    // timer after each yield.
                    if(++tested%32==0 || budget.ElapsedMilliseconds>=2L){ yield return null; budget.Restart(); }
                    if(world!=expected) yield break;
                }
                // Passes a copy so RandomSelect's removals leave all intact for the rare-site
                // searches below.
                var selected=RandomSelect(new List<Point>(all),worldSeed,planner,r);
                ready[r]=selected;
                // Looks for the allied base among region 2 points at least 420 units from every
                // chosen site. It samples a 5 by 5 grid at 36 by 30 spacing, a 144 by 120 area,
                // and keeps the flattest fully valid one.
                if(r==2)
                {
                    Point allied=null;
                    for(int i=0;i<all.Count;i++)
                    {
                        var point=all[i];
                        if(point==null) continue;
                        bool separated=true;
                        for(int j=0;j<selected.Count;j++)
                        {
                            var other=selected[j];
                            double x=point.X-other.X, z=point.Z-other.Z;
                            if(x*x+z*z<176400d){ separated=false; break; }
                        }
                        if(!separated) continue;
                        double min=double.MaxValue, max=double.MinValue;
                        bool every=true;
                        for(int a=-2;a<=2 && every;a++)
                        for(int b=-2;b<=2;b++)
                        {
                            double x=point.X+a*36, z=point.Z+b*30;
                            if(RealmTerrain.Region(x,z)!=2 || RealmPoisonSea.PlanningHeight(x,z,worldSeed,2)<34)
                            {
                                every=false;
                                break;
                            }
                            var height=RealmPoisonSea.PlanningHeight(x,z,worldSeed,2);
                            min=Math.Min(min,height); max=Math.Max(max,height);
                        }
                        if(every && (allied==null || max-min<allied.Slope))
                            allied=new Point{Region=2,X=point.X,Z=point.Z,Y=max+0.4,Slope=max-min};
                        if(budget.ElapsedMilliseconds>=2L){ yield return null; budget.Restart(); }
                    }
                    // A height spread of up to 6 is accepted; otherwise RareAllied stays null.
                    if(allied!=null && allied.Slope<=6)
                    {
                        RareAllied=allied;
                        UnityEngine.Debug.Log("Rare northern allied base site: "+allied.X+","+allied.Z+" slope="+allied.Slope);
                    }
                    else UnityEngine.Debug.LogWarning("Rare northern base awaits a suitable large footprint");
                }
                // Same search for the region 1 village with 22 by 16 spacing, an 88 by 64 area,
                // accepting a height spread of at most 3.5.
                if(r==1)
                {
                    Point village=null;
                    for(int i=0;i<all.Count;i++)
                    {
                        var point=all[i];
                        bool separated=true;
                        for(int j=0;j<selected.Count;j++)
                        {
                            var other=selected[j];
                            double x=point.X-other.X, z=point.Z-other.Z;
                            if(x*x+z*z<176400d){ separated=false; break; }
                        }
                        if(!separated) continue;
                        double min=double.MaxValue, max=double.MinValue;
                        bool every=true;
                        for(int a=-2;a<=2 && every;a++)
                        for(int b=-2;b<=2;b++)
                        {
                            double x=point.X+a*22, z=point.Z+b*16;
                            if(RealmTerrain.Region(x,z)!=1 || RealmPoisonSea.PlanningHeight(x,z,worldSeed,1)<34)
                            {
                                every=false;
                                break;
                            }
                            var height=RealmPoisonSea.PlanningHeight(x,z,worldSeed,1);
                            min=Math.Min(min,height); max=Math.Max(max,height);
                        }
                        if(every && (village==null || max-min<village.Slope))
                            village=new Point{Region=1,X=point.X,Z=point.Z,Y=max+0.4,Slope=max-min};
                        if(budget.ElapsedMilliseconds>=2L){ yield return null; budget.Restart(); }
                    }
                    if(village!=null && village.Slope<=3.5)
                    {
                        RareVillage=village;
                        UnityEngine.Debug.Log("First-realm OGvillage footprint ready: "+village.X+","+village.Z+" slope="+village.Slope);
                    }
                    else UnityEngine.Debug.LogWarning("First-realm OGvillage awaits suitable footprint");
                }
                UnityEngine.Debug.Log("Valhalla quest camp plan: region="+r+" sites="+selected.Count+" seed="+worldSeed+"; randomized server planner="+planner+"; five active quest slots");
                // The partial selection stays stored in ready even when fewer than five sites were
                // found.
                if(selected.Count<5)
                    UnityEngine.Debug.LogError("Valhalla quest camp plan incomplete for region "+r+"; chapter cannot be declared ready.");
                yield return null;
            }
        }
    }

    /// <summary>
    /// Tracks distinct confirmations inside fixed 3000-unit cycles measured from an origin.
    /// </summary>
    internal sealed class RealmRaidCadence
    {
        long cycle=long.MinValue;
        int count;
        readonly HashSet<int> confirmed=new HashSet<int>();
        internal int Count { get { return count; } }
        /// <summary>
        /// Setting cycle to long.MinValue makes the next Confirm start a fresh cycle.
        /// </summary>
        internal void Clear(){ cycle=long.MinValue; count=0; confirmed.Clear(); }
        /// <summary>
        /// Returns 0 when origin is negative, the schedule is inactive, or the token was already
        /// confirmed this cycle. Otherwise it returns bit 1 on every second confirmation and bit 2
        /// on every third. For six distinct tokens A to F the results are 0, 1, 2, 1, 0, 3.
        /// </summary>
        internal int Confirm(int token,double now,double origin)
        {
            if(origin<0 || !RealmSchedule.IsActive(now,origin)) return 0;
            long c=(long)Math.Floor((now-origin)/3000d);
            // A new cycle index resets the count and the seen tokens, so duplicates are only
            // rejected within one cycle.
            if(c!=cycle){ cycle=c; count=0; confirmed.Clear(); }
            if(!confirmed.Add(token)) return 0;
            count++;
            return (count%2==0 ? 1:0) | (count%3==0 ? 2:0);
        }
    }
}
