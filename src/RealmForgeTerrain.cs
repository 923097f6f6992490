/*
 * Fits a layout of 25 anchors, where index 24 is the gate, onto terrain: TryPlan samples ground
 * around each rotated anchor and along gate-to-pillar lines, Remember keeps the accepted plan per
 * key, and Publish writes per-anchor height offsets into a ZDO so Local can raise unrotated layout
 * points from either the plan or that ZDO.
 */
using System.Collections.Generic; using UnityEngine;
namespace ValhallaRealms {
internal static class RealmForgeTerrain {
 internal sealed class Plan { internal Vector3 Origin; internal Quaternion Yaw; internal float[] Heights; }
 static readonly Dictionary<int,Plan> plans=new();
 internal static void Reset(int key){plans.Remove(key);}
 static Vector3 Anchor(int i){return i==24?new Vector3(0,0f,24.5f):Vector3.Scale(RealmForgeObjectives.Target(i),new Vector3(1,0,1));}
 /// <summary>
 /// Ties keep the lower index, and the search starts from the gate index 24.
 /// </summary>
 static int Nearest(Vector3 p)
 {int best=24;float d=float.MaxValue;for(int i=0;i<25;i++){var a=Anchor(i);float q=(p.x-a.x)*(p.x-a.x)+(p.z-a.z)*(p.z-a.z);if(q<d){d=q;best=i;}}return best;}
 static bool Ground(Vector3 at,out float height){height=0;return ZoneSystem.instance&&ZoneSystem.instance.IsZoneLoaded(at)&&ZoneSystem.instance.GetGroundHeight(at,out height)&&height>=32f;}
 /// <summary>
 /// Anchors 8 to 23 take the origin height unchecked; each other anchor needs nine ground samples 2
 /// m apart, all at height 32 or more in loaded zones and spreading at most 1.2 m, and takes the
 /// highest plus 0.15, e.g. samples of 40.0 to 40.9 give 41.05.
 /// </summary>
 internal static bool TryPlan(Vector3 origin,Quaternion yaw,out Plan plan)
 {plan=null;float low;if(!Ground(origin,out low))return false;origin.y=low;float[] h=new float[25];for(int i=0;i<25;i++){if(i>=8&&i<24){h[i]=origin.y;continue;}Vector3 center=origin+yaw*Anchor(i);float lo=float.MaxValue,hi=float.MinValue;foreach(float dx in new[]{-2f,0f,2f})foreach(float dz in new[]{-2f,0f,2f}){float v;if(!Ground(center+new Vector3(dx,0,dz),out v))return false;lo=Mathf.Min(lo,v);hi=Mathf.Max(hi,v);}if(hi-lo>1.2f)return false;h[i]=hi+.15f;}
  // Gate-to-pillar lines are sampled every 1.5 m or less, e.g. 10 m gives n=7 and 8 points; a step
  // of more than 0.75 m rejects the plan.
  Vector3 gate=origin+yaw*Anchor(24);for(int t=0;t<RealmForgeObjectivePolicy.Pillars;t++){Vector3 pillar=origin+yaw*Anchor(t);int n=System.Math.Max(1,(int)System.Math.Ceiling(Vector3.Distance(gate,pillar)/1.5f));float prev=0;for(int k=0;k<=n;k++)if(!Ground(Vector3.Lerp(gate,pillar,k/(float)n),out float g)||(k>0&&Mathf.Abs(g-prev)>.75f))return false;else prev=g;}
  plan=new Plan{Origin=origin,Yaw=yaw,Heights=h};return true;}
 internal static void Remember(int key,Plan plan){plans[key]=plan;}
 /// <summary>
 /// The offset comes from the anchor nearest the point, relative to the origin, with the gate
 /// lowered a further 4.5.
 /// </summary>
 internal static float Offset(Plan plan,Vector3 local){int i=Nearest(local);return plan.Heights[i]-plan.Origin.y-(i==24?4.5f:0);}
 internal static Vector3 Local(Plan plan,Vector3 local){local.y+=Offset(plan,local);return local;}
 internal static void Publish(int key,ZDO core){if(!plans.TryGetValue(key,out Plan p))return;for(int i=0;i<25;i++)core.Set("vr_forge_ground_"+i,p.Heights[i]-p.Origin.y-(i==24?4.5f:0f));core.Set("vr_forge_ground_layout",1);}
 internal static Vector3 Local(ZDO core,Vector3 local){if(core!=null&&core.GetInt("vr_forge_ground_layout")==1){int i=Nearest(local);local.y+=core.GetFloat("vr_forge_ground_"+i);}return local;}
 static void Add(List<RealmBlueprints.Part> parts,string id,float x,float y,float z,Vector3 scale){parts.Add(new RealmBlueprints.Part{Id=id,Position=new Vector3(x,y,z),Rotation=Quaternion.identity,Scale=scale});}
 internal static List<RealmBlueprints.Part> Parts()
 {var parts=new List<RealmBlueprints.Part>();
  for(int p=0;p<RealmForgeObjectivePolicy.Pillars;p++){var c=Anchor(p);
   Add(parts,"blackmarble_2x2x2",c.x,1,c.z,new Vector3(1.8f,.75f,1.8f));
   for(int lift=1;lift<=5;lift++)Add(parts,"blackmarble_2x2x2",c.x,lift*2f,c.z,Vector3.one);
   for(int pole=0;pole<7;pole++)Add(parts,"woodiron_pole",c.x,pole*2f,c.z,Vector3.one);
   for(int bell=0;bell<3;bell++)Add(parts,"blackmarble_2x2x2",c.x,11f+bell*.7f,c.z,new Vector3(1.6f-bell*.45f,.35f,1.6f-bell*.45f));}
  for(int side=-1;side<=1;side+=2)for(int lift=0;lift<5;lift++)Add(parts,"blackmarble_1x1",side*3.5f,5+lift,24.5f,Vector3.one);
  return parts;}
}}
