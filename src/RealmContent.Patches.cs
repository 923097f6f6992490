/*
 * Holds per-region content tables (sea names, enemy, boss, mini-boss and fauna prefab names, boss
 * titles and story texts) and Harmony patches that gate the game's native random raids, report
 * deaths of tagged creatures and ships, block input and map clicks while the journal is open, and
 * add elemental and bounded damage for tagged attackers. The patches read ZDO keys such as
 * vr_kind, vr_region and vr_ship, so spawning code and these hooks share state through networked
 * object data. Coroutines start a local encounter with retries and an acknowledgement, place
 * delayed raid bosses, and run a ground arena deployment phase under error handling.
 */
using System;
using System.Collections;
using System.Collections.Generic;using HarmonyLib;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Networking;

namespace ValhallaRealms
{
    public sealed partial class RealmContent : MonoBehaviour
    {
        /// <summary>
        /// Each table is read as [region-1] (see MiniBoss[r-1] and Boss[r-1] below), so the eight
        /// base entries line up with regions 1 to 8, and RealmExpansion.Extend merges each with its
        /// matching extra list.
        /// </summary>
        internal static readonly string[] Seas = RealmExpansion.Extend(new[]{"Mare dei Rinnegati","Mare del Gelo","Abissi Occidentali","Mare delle Ceneri","Acque Runiche","Mare di Cristallo","Acque degli Echi","Mare di Ossidiana"}, RealmExpansion.Seas);
        static readonly string[] Enemy = RealmExpansion.Extend(new[]{"Draugr","Hatchling","Serpent","Surtling","Greydwarf_Shaman","StoneGolem","Wraith","Goblin"}, RealmExpansion.Enemy);
        /// <summary>
        /// Entries may repeat (Troll appears twice), so two regions can share one boss prefab.
        /// </summary>
        static readonly string[] Boss = RealmExpansion.Extend(new[]{"VR_NecronnirLich","Fenring","Serpent","Troll","Troll","StoneGolem","Draugr_Elite","GoblinBrute"}, RealmExpansion.Boss);
        static readonly string[] MiniBoss = RealmExpansion.Extend(new[]{"Draugr_Elite","Fenring","Serpent","Surtling","Greydwarf_Elite","StoneGolem","Draugr_Elite","GoblinBrute"}, RealmExpansion.MiniBoss);
        static readonly string[] Fauna = RealmExpansion.Extend(new[]{"Hare","Wolf","Neck","Asksvin","Deer","Hare","Boar","Lox"}, RealmExpansion.Fauna);
        static readonly string[] BossName = RealmExpansion.Extend(new[]{"Necronnir, il Lich della Forgia delle Anime","Skadi, Zanna del Gelo","Divoratore degli Abissi","Hrafn, Custode delle Braci","Radice Antica","Cuore di Cristallo","Re degli Echi","Il Forgiatore Nero"}, RealmExpansion.BossNames);
        static readonly string[] Story = RealmExpansion.Extend(new[]{"La Legione del Vuoto alimenta Necronnir con le anime dei naufraghi. Spezza cinque nuclei del comando, abbatti dieci legionari e due araldi, poi libera la Runa del Giuramento dalla Forgia delle Anime.","Una runa pulsa sotto il ghiaccio. Le creature del gelo vegliano sulla tana di Skadi.","La terza runa giace nella gola del Divoratore. Cerca i serpenti nel mare profondo.","Hrafn tiene accesa una fiamma che non dovrebbe esistere. Attraversa la cenere e spegni il suo patto.","Gli alberi ricordano il nome del traditore. I guardiani runici proteggono la Radice Antica.","Il cristallo custodisce una voce imprigionata. Sconfiggi i suoi guardiani per liberarne il Cuore.","Le voci della palude ripetono un giuramento spezzato. Segui gli echi fino al loro re.","Il Forgiatore vuole riunire le rune per chiudere il mare. Prendi l'ultima prima che completi la forgia."}, RealmExpansion.Stories);
        /// <summary>
        /// Both methods are looked up once, at type initialisation, through AccessTools by name.
        /// </summary>
        static readonly MethodInfo Banner = AccessTools.Method(typeof(MessageHud),"ShowBiomeFoundMsg");
        static readonly MethodInfo SaveDrop = AccessTools.Method(typeof(ItemDrop),"Save");
        internal static readonly bool GroundArenaReleaseEnabled = true;

        /// <summary>
        /// The four classes below are plain mutable data holders with no behaviour of their own.
        /// </summary>
        sealed class PendingRaid { public long Peer; public long[] Peers; public int Region; public int Track; public bool Boss, Automatic; public Vector3 Origin; public float Since; }
        sealed class Actor { public long Peer, Id; public Vector3 Position; public bool Alive = true; }
        /// <summary>
        /// Joined is a set, so a peer added more than once is stored once.
        /// </summary>
        sealed class RunningRaid { public long Leader; public int Region, Party, Track; public bool Storm; public Vector3 Center; public float Ends; public int Token; public long StartedTicks, EndsTicks; public bool NativeAudio; public HashSet<long> Joined = new HashSet<long>(); }
        sealed class Permit { public long Peer; public long[] Peers; public int Region, Party, Track; public bool Boss, Storm; public Vector3 Center; public float Expires; }
        [HarmonyPatch(typeof(RandEventSystem),"StartRandomEvent")]
        static class NativeRaidStartPatch
        {
            /// <summary>
            /// Returning false skips the original. Native events run freely outside a world,
            /// without an Instance or on clients; on the server they run only when AllowNativeRaid
            /// agrees.
            /// </summary>
            static bool Prefix()
            {
                return !InWorld() || !Instance || !ZNet.instance.IsServer() || Instance.AllowNativeRaid();
            }
        }
        [HarmonyPatch(typeof(RandEventSystem),"SetRandomEvent")]
        static class NativeRaidEndPatch
        {
            /// <summary>
            /// The private m_randomEvent field is captured before the call so the postfix can tell
            /// whether it changed. Clearing (null argument) is always allowed; on the server a new
            /// event is set only when none is running and AllowNativeRaid agrees.
            /// </summary>
            static bool Prefix(RandEventSystem __instance, RandomEvent __0, out RandomEvent __state)
            {
                __state = (RandomEvent)AccessTools.Field(typeof(RandEventSystem),"m_randomEvent").GetValue(__instance);
                return __0 == null || !InWorld() || !Instance || !ZNet.instance.IsServer() || (__state == null && Instance.AllowNativeRaid());
            }

            /// <summary>
            /// Harmony runs this postfix even when the prefix skipped the original, so both the
            /// blocked and the allowed cases arrive here.
            /// </summary>
            static void Postfix(RandEventSystem __instance, RandomEvent __0, RandomEvent __state)
            {
                if (!InWorld()) return;
                // If the prefix blocked the set, the field still holds __state, and the
                // ReferenceEquals test stops the widening. Otherwise the range is tripled with a
                // floor of 540: 96 becomes 540, 200 becomes 600.
                if (__0 != null) { if ((RandomEvent)AccessTools.Field(typeof(RandEventSystem),"m_randomEvent").GetValue(__instance) is RandomEvent current && !ReferenceEquals(current,__state)) current.m_eventRange = Mathf.Max(540f,__0.m_eventRange * 3f); }
                else if (__state != null && Instance && ZNet.instance.IsServer()) Instance.NativeRaidEnded(__state.m_pos,__state.m_eventRange);
            }
        }
        [HarmonyPatch(typeof(Character),"OnDeath")]
        static class DeathPatch
        {
            /// <summary>
            /// Runs before OnDeath while the ZDO is still readable. Creatures with
            /// vr_worldboss_role 1 are ignored here.
            /// </summary>
            static void Prefix(Character __instance)
            {
                var view=__instance.GetComponent<ZNetView>(); if (view && view.IsValid() && view.GetZDO().GetInt("vr_worldboss_role",0)==1) return;
                // vr_runedrop is set to 1 before RealmRunes.Drop, so a second death call on the
                // same object drops no second rune. Only the owner drops the rune, but every
                // tagged creature (vr_kind > 0) is reported.
                if (Instance && view && view.IsValid() && view.GetZDO().GetInt("vr_kind",0)>0) { if(view.IsOwner() && view.GetZDO().GetInt("vr_finale_preview",0)==0 && view.GetZDO().GetInt("vr_kind",0)==2 && view.GetZDO().GetInt("vr_region",0)<=8 && view.GetZDO().GetInt("vr_runedrop",0)==0) { view.GetZDO().Set("vr_runedrop",1); RealmRunes.Drop(view.GetZDO().GetInt("vr_region",0),__instance.transform.position); } Instance.Report(view); }
            }
        }
        [HarmonyPatch(typeof(Player),"TakeInput")]
        static class JournalInputPatch
        {
            /// <summary>
            /// Forcing the result false means the player acts on no input while the journal is
            /// open.
            /// </summary>
            static void Postfix(ref bool __result)
            { if (Instance && Instance.journal && InWorld()) { __result=false; } }
        }
        [HarmonyPatch(typeof(GameCamera),"UpdateMouseCapture")]
        static class JournalCursorPatch
        {
            /// <summary>
            /// Runs after the camera's own capture logic on each call, so it overrides the cursor
            /// lock set there.
            /// </summary>
            static void Postfix()
            { if (Instance && Instance.journal && InWorld()) { Cursor.lockState=CursorLockMode.None; Cursor.visible=true; } }
        }
        [HarmonyPatch(typeof(Minimap),"UpdateMap")]
        static class JournalMapInputPatch
        {
            /// <summary>
            /// The third argument of UpdateMap is forced false while the pointer is over the
            /// journal.
            /// </summary>
            static void Prefix(ref bool __2)
            { if (OverJournal()) __2 = false; }
        }
        [HarmonyPatch]
        static class JournalMapClickPatch
        {
            /// <summary>
            /// Returning false skips each targeted map click handler while the pointer is over the
            /// journal.
            /// </summary>
            static bool Prefix()
            { return !OverJournal(); }

            /// <summary>
            /// Names that don't resolve are skipped, so Harmony is never handed a null target.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (string name in new[]{"OnMapLeftDown","OnMapLeftClick","OnMapDblClick","OnMapMiddleClick","RemovePinUnderPointer"})
                {
                    MethodInfo method=AccessTools.Method(typeof(Minimap),name);
                    if (method!=null) yield return method;
                }
            }
        }
        [HarmonyPatch(typeof(Character),"Damage")]
        static class ElementalAttackPatch
        {
            /// <summary>
            /// Only attackers tagged with vr_kind 1, 2, 4, 5 or 6 are changed; other hits pass
            /// through untouched.
            /// </summary>
            static void Prefix(HitData __0)
            {
                Character attacker=__0.GetAttacker(); if(!attacker) return;
                ZNetView view=attacker.GetComponent<ZNetView>(); if(!view || !view.IsValid()) return;
                ZDO source=view.GetZDO(); int kind=source.GetInt("vr_kind",0);
                if(kind!=1 && kind!=2 && kind!=4 && kind!=5 && kind!=6) return;
                // Power is 18 for kind 2, 12 for kind 5 and 7 otherwise. A missing region falls
                // back to 1 for the theme lookup.
                float power=kind==5?12f:(kind==2?18f:7f); int theme=RealmExpansion.Theme(source.GetInt("vr_region",1));
                int stage=source.GetInt("vr_finale_stage",0);
                // Stage and theme bonuses stack: a kind 1 attacker at stage 2 with theme 4 gains 7
                // fire twice, 14 in all.
                if(stage==1) __0.m_damage.m_frost+=power;
                if(stage==2) __0.m_damage.m_fire+=power;
                if(stage==3||stage==4) __0.m_damage.m_lightning+=power;
                if(theme==2||theme==6) __0.m_damage.m_frost+=power;
                if(theme==4||theme==8) __0.m_damage.m_fire+=power;
                if(theme==5) __0.m_damage.m_lightning+=power;
                if(theme==7) __0.m_damage.m_poison+=power;
                // The whole hit is rescaled instead of being replaced. With a total of 50 and
                // vr_power 1.5, BoundedDamage receives 75 with the floor and cap, and its result
                // divided by 50 becomes the Modify factor applied to each damage type. The amount
                // > 0 check avoids dividing by zero.
                float amount=__0.m_damage.GetTotalDamage(); float mult=source.GetFloat("vr_power",1f);
                float floor=source.GetFloat("vr_damagefloor",0f), ceiling=source.GetFloat("vr_damagecap",float.MaxValue);
                if(amount>0f) __0.m_damage.Modify(RealmBalance.BoundedDamage(amount*mult,floor,ceiling)/amount);
            }
        }
        [HarmonyPatch(typeof(Ship),"OnDestroyed")]
        static class ShipDeathPatch
        {
            /// <summary>
            /// Only ships tagged with vr_ship above 0 are reported when destroyed.
            /// </summary>
            static void Prefix(Ship __instance)
            { var view=__instance.GetComponent<ZNetView>(); if (Instance && view && view.IsValid() && view.GetZDO().GetInt("vr_ship",0)>0) Instance.Report(view); }
        }
        [HarmonyPatch(typeof(Ship),"UpdateOwner")]
        static class RaiderOwnershipPatch
        {
            /// <summary>
            /// Tagged ships skip native owner reassignment; untagged ships or ships without a valid
            /// view run it normally.
            /// </summary>
            static bool Prefix(Ship __instance)
            { var view=__instance.GetComponent<ZNetView>(); return !view || !view.IsValid() || view.GetZDO().GetInt("vr_ship",0)==0; }
        }
        /// <summary>
        /// Complete needs 10 enemies, 2 minis and 5 camps; Bosses, Kills and Cycle do not count
        /// toward it.
        /// </summary>
        sealed class WorldBossRecord { public int Enemies,Minis,Bosses,Camps; public long Kills,Cycle; public bool ResetPending; public bool Complete=>Enemies>=10 && Minis>=2 && Camps>=5;
            public string Pending=""; public string Active=""; public ZDOID Actor=ZDOID.None; }
        sealed class WorldBossDeathClaim { public ZDOID Actor; public int Region,Category; public long Owner,Cycle; public string Token=""; }
        /// <summary>
        /// Retries every 2 real seconds for up to 30. Each attempt recomputes the region from the
        /// player's position, overwriting r, and party is clamped to 1..10.
        /// </summary>
        IEnumerator StartEncounter(int token,int r,bool boss,int party,bool storm,int song)
        {
            float deadline=Time.unscaledTime+30f; bool started=false;
            encounterParty=Math.Max(1,Math.Min(10,party)); encounterTrack=song;
            while(InWorld() && Player.m_localPlayer && Time.unscaledTime<deadline)
            {
                r=RaidRegion(Player.m_localPlayer.transform.position);
                long timeout=RealmEncounterLife.PendingRaidDeadline;
                // For the attempt only, the pending raid deadline becomes now plus the song's
                // duration in ticks.
                RealmEncounterLife.PendingRaidDeadline=RealmEncounterLife.Now()+TimeSpan.FromSeconds(RealmLore.Duration(song)).Ticks;
                raidSpawning=true;
                try { started=Encounter(Player.m_localPlayer,r,boss); }
                finally { raidSpawning=false; RealmEncounterLife.PendingRaidDeadline=timeout; }
                if(started) break;
                yield return new WaitForSecondsRealtime(2f);
            }
            if(started && InWorld() && Player.m_localPlayer)
            {
                RealmRaids.Begin(r,encounterParty,Player.m_localPlayer.transform.position,true,storm,song,-1f);
                if(!boss) SpawnRaidGiant(Player.m_localPlayer,r);
            }
            // The acknowledgement carries the token and the outcome and is sent whether or not the
            // encounter started, as long as the RPC is registered.
            if(InWorld() && registered!=null)
            {
                var package=new ZPackage(); package.Write("encounter_ack"); package.Write(token); package.Write(started); registered.InvokeRoutedRPC(ServerID(),Rpc,package);
            }
        }
        IEnumerator ScheduledMilestones(int flags,int party,int song)
        {
            // Retries every 2 real seconds for up to 45 until Point finds a spawn position.
            encounterParty=Math.Max(1,Math.Min(10,party)); encounterTrack=song; float deadline=Time.unscaledTime+45f; bool placed=false;
            while(InWorld() && Player.m_localPlayer && Time.unscaledTime<deadline)
            {
                // Ground below height 28 counts as coast, which switches the spawn model to
                // RealmMarine.Model.
                Player p=Player.m_localPlayer; int r=RaidRegion(p.transform.position); bool coast=WorldGenerator.instance.GetHeight(p.transform.position.x,p.transform.position.z)<28f;
                if(!Point(p,r,coast,out Vector3 origin)){ yield return new WaitForSecondsRealtime(2f); continue; }
                // Bit 1 spawns a mini-boss and bit 2 spawns a lord 8 units to the right, so flags
                // 3 places both in one pass. A Serpent chosen on land is swapped for Draugr_Elite.
                if((flags&1)!=0){ string m=coast?RealmMarine.Model(r,true,0):MiniBoss[r-1]; if(m=="Serpent" && !coast) m="Draugr_Elite"; SpawnCreature(m,origin,r,6,"Boss d'incursione di "+RealmTerrain.Names[r-1],0f); Notice(p.GetOwner(),"Seconda incursione: arriva un boss!"); }
                // vr_event_boss marks the lord on its ZDO.
                if((flags&2)!=0){ GameObject h=SpawnCreature(coast?RealmMarine.Model(r,true,0):Boss[r-1],origin+Vector3.right*8f,r,6,"Signore d'incursione - "+RealmLore.Battles[song],0f); if(h){ ZNetView view=h.GetComponent<ZNetView>(); if(view && view.IsValid()) view.GetZDO().Set("vr_event_boss",1); } Notice(p.GetOwner(),"Terza incursione: arriva il boss dell'orda!"); }
                placed=true;
                break;
            }
            if(!placed) UnityEngine.Debug.LogWarning("Scheduled raid rank postponed: no safe loaded spawn point before deadline.");
        }

        IEnumerator GroundDeploymentRun(long uid)
        {
            // If the arena is built and indexed, only validation runs; otherwise preparation runs.
            IEnumerator phase=gfBuilt && gfIndexCaptured ? GroundValidateComplete(uid) : GroundPrepare(uid);
            bool successful=false;
            try
            {
                // The inner phase is stepped by hand because C# forbids yield inside a try that
                // has a catch; this way its exceptions can be caught.
                while(true)
                {
                    bool more=false; object yielded=null; Exception error=null;
                    try { more=phase.MoveNext(); if(more) yielded=phase.Current; }
                    catch(Exception exception) { error=exception; }
                    // On an exception the arena is invalidated, REJECTED is reported, and the run
                    // stops.
                    if(error!=null) { GroundInvalidate(); GroundDeploymentReport("REJECTED",false,error.Message); UnityEngine.Debug.LogWarning("Ground arena deployment refused: "+error.Message); yield break; }
                    if(!more)
                    {
                        successful=true;
                        yield break;
                    }
                    // The inner phase's yield value is passed through, so Unity waits on it
                    // unchanged.
                    yield return yielded;
                }
            }
            finally
            {
                (phase as IDisposable)?.Dispose();
                // The finally block runs when the iterator completes or is disposed. It clears
                // gfWorking and reports completion only after a clean finish with the arena built.
                gfWorking=false;
                if(successful && gfBuilt) GroundDeploymentReport(gfVerified?"COMPLETE_VERIFIED":"COMPLETE_NOT_VERIFIED",gfVerified,null);
            }
        }

        static IEnumerable<ZDO> GroundObjects()
        {
            // The private sector index is read by reflection. Because this is an iterator, the
            // exception is thrown on the first MoveNext, not when the method is called.
            if(AccessTools.Field(typeof(ZDOMan),"m_objectsBySector").GetValue(ZDOMan.instance) is not List<ZDO>[] sectors) throw new InvalidOperationException("Native sector index missing");
            foreach(List<ZDO> sector in sectors)
            {
                if(sector==null) continue;
                // Each sector is copied with ToArray, so objects added or removed during the lazy
                // enumeration don't break the loop. Null sectors and entries are skipped.
                foreach(ZDO zdo in sector.ToArray()) if(zdo!=null) yield return zdo;
            }
        }
    }
}
