/*
 * Walks living guard characters owned by this peer around a stored three-point ground route,
 * checking once per second of unscaled time. The route is planned only once, from the village
 * centre or the outpost home, and saved on the ZDO for later passes to read back. The guard is
 * moved by pointing MonsterAI's follow target at a hidden marker on the current waypoint. The
 * stuck timer drives planning retries, waypoint skips and teleports.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace ValhallaRealms{public sealed class RealmGuardPatrol:MonoBehaviour{ZNetView view;Character character;MonsterAI ai;GameObject target;float next,stuck;Vector3 last;int waypoint;
void Awake(){view=GetComponent<ZNetView>();character=GetComponent<Character>();ai=GetComponent<MonsterAI>();last=transform.position;stuck=Time.unscaledTime;}
/// <summary>
/// Work runs at most once per second, and only on the peer that owns the ZDO.
/// </summary>
void Update(){if(!RealmContent.InWorld()||!view||!view.IsValid()||!view.IsOwner()||!character||!ai||character.IsDead()||Time.unscaledTime<next)return;next=Time.unscaledTime+1f;ZDO z=view.GetZDO();
// Recruited allies and ship crews are never given guard routes; drop any
// route target they may still be following.
if(z.GetLong("vr_ally_owner",0)!=0 || z.GetZDOID("vr_shipcrew")!=ZDOID.None){if(target)ai.SetFollowTarget(null);return;}
// With no stored duty, planning waits 12 seconds from the last failure or progress and covers only
// the guard and allied scout names; for example, village 7 gives garrison 100007, and with no
// village the outpost id is used.
if(z.GetInt("vr_garrison",0)==0){if(Time.unscaledTime-stuck<12 || (!character.m_name.StartsWith("Guardia",StringComparison.Ordinal)&&character.m_name.IndexOf("Esploratore alleato",StringComparison.Ordinal)<0))return;int village=z.GetInt("vr_village",0);int garrison=village>0?(100000+village):z.GetInt("vr_outpost",0);Vector3 home=village>0?RealmSettlements.Center(village):z.GetVec3("vr_ally_home",transform.position);
// A zero garrison or a failed plan restarts the stuck timer, so the next attempt comes at least 12
// seconds later.
List<Vector3> points;List<Vector3> outside;if(garrison==0||!RealmGarrison.GroundPlan(garrison,village>0?0:1,home,out points,out outside)){stuck=Time.unscaledTime;return;}
// Only once a ground route has been found is the guard duty stored.
z.Set("vr_garrison",garrison);z.Set("vr_guard_kind",village>0?0:1);z.Set("vr_guard_center",home);for(int i=0;i<3;i++)z.Set("vr_guard_route"+i,points[i]);}
// While an enemy is present the stuck timer keeps resetting, so combat never counts toward a skip
// or a teleport.
character.m_faction=Character.Faction.Players;ai.SetHuntPlayer(false);ai.m_attackPlayerObjects=false;if(RealmCombatTargets.HasEnemy(ai)){stuck=Time.unscaledTime;return;}Vector3 point=z.GetVec3("vr_guard_route"+waypoint,transform.position);
// A guard that stays off the route point's floor for a while is moved onto
// that point, provided the space there is clear.
if(Mathf.Abs(transform.position.y-point.y)>2f && Time.unscaledTime-stuck>15f && !Physics.CheckCapsule(point+Vector3.up*.5f,point+Vector3.up*1.3f,.28f,~4,QueryTriggerInteraction.Ignore)){transform.position=point;Rigidbody b=GetComponent<Rigidbody>();if(b)b.position=point;z.SetPosition(point);stuck=Time.unscaledTime;last=point;Debug.Log("Valhalla allied guard unstuck to verified ground-floor route; no recruited ally moved");}
// Within 1.6 units the guard moves to the next point, wrapping from 2 back to 0.
if(Vector3.Distance(transform.position,point)<1.6f){waypoint=(waypoint+1)%3;point=z.GetVec3("vr_guard_route"+waypoint,point);stuck=Time.unscaledTime;}
// Moving more than one unit counts as progress; after 25 seconds without progress the current
// waypoint is skipped.
if(Vector3.Distance(last,transform.position)>1f){last=transform.position;stuck=Time.unscaledTime;}if(Time.unscaledTime-stuck>25f){waypoint=(waypoint+1)%3;stuck=Time.unscaledTime;ai.ResetPatrolPoint();return;}
// The marker is created once and reused on every pass.
if(!target){target=new GameObject("Ronda alleata - punto di percorso");target.hideFlags=HideFlags.HideAndDontSave;}
target.transform.position=point;ai.ResetPatrolPoint();ai.SetFollowTarget(target);}
/// <summary>
/// Removes the marker this component created.
/// </summary>
void OnDestroy(){if(target)Destroy(target);}}}
