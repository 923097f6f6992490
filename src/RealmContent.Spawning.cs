/*
 * Spawns hostile encounters around a player, draws on-screen overlays each GUI frame, and polls a
 * deployment control file on the server. SpawnRaidGiant and Encounter check how crowded the area
 * is with Nearby, pick a location with Point, and then hand off to SpawnCreature or SpawnShip.
 * SpawnCreature settles the final prefab and label, tags the networked object's data, and
 * increments the shared spawned counter, which Encounter compares to decide whether it succeeded.
 * OnGUI draws the rune panel, the event timer and the journal, in that order. GroundDeploymentPoll
 * rereads its config at most every five seconds and sets the gf permission flags that the other gf
 * methods read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValhallaRealms
{
    public sealed partial class RealmContent : MonoBehaviour
    {
        /// <summary>
        /// Does nothing unless the player stands on terrain of height 32 or more, the region roll
        /// passes, and at most 12 + 2 × encounterParty raid enemies are nearby. For example, with a
        /// party of 3 the limit is 18, so a 19th nearby enemy blocks the spawn.
        /// </summary>
        private void SpawnRaidGiant(Player player, int region)
        {
            // Because the conditions short-circuit, RealmGiants.Roll is only called when the
            // height test has already passed.
            if (WorldGenerator.instance.GetHeight(player.transform.position.x, player.transform.position.z) < 32f
                || !RealmGiants.Roll(region)
                || Nearby(player.transform.position) > 12 + encounterParty * 2)
            {
                return;
            }
            Vector3 point;
            // The capsule runs from 2 to 7 units above the point with radius 2.5 and checks every
            // layer except layer 2 (mask -5). Any overlap there cancels the spawn, so the giant is
            // never placed inside geometry.
            if (!Point(player, region, false, out point)
                || Physics.CheckCapsule(point + Vector3.up * 2f, point + Vector3.up * 7f, 2.5f, -5, QueryTriggerInteraction.Ignore))
            {
                return;
            }
            // Kind 6 is a hostile kind, so SpawnCreature gives the giant a 1.35 scale and sets it
            // to hunt the player.
            GameObject giant = SpawnCreature(RealmGiants.Prefab(region), point, region, 6, RealmGiants.Name(region), 0f);
            if (giant)
            {
                // The name is read back from the spawned object's data because SpawnCreature may
                // have replaced the passed label with a raid-family or rank name. The view is
                // valid here because SpawnCreature destroys and returns null for any instance
                // without one.
                Notice(player.GetOwner(), "Un campione raggiunge l incursione: " + giant.GetComponent<ZNetView>().GetZDO().GetString("vr_name", "Campione"));
            }
        }

        /// <summary>
        /// Counts living characters within 450 units (3D distance) whose data marks them as kind 1,
        /// 2, 5 or 6. Both spawners compare this count against a limit that grows with party size.
        /// </summary>
        internal int Nearby(Vector3 position)
        {
            int count = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character && !character.IsDead() && Vector3.Distance(character.transform.position, position) < 450f)
                {
                    ZNetView view = character.GetComponent<ZNetView>();
                    if (view && view.IsValid() && IsRaidEnemy(view.GetZDO()))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// A missing vr_kind key reads as 0, so untagged creatures and kind 3 are never counted as
        /// raid enemies.
        /// </summary>
        private static bool IsRaidEnemy(ZDO data)
        {
            int kind = data.GetInt("vr_kind", 0);
            return kind == 1 || kind == 2 || kind == 5 || kind == 6;
        }

        /// <summary>
        /// Makes up to 40 random attempts on a ring 45–95 units from the player. On success it
        /// writes the point and returns true. After 40 failures it returns false and leaves point
        /// at Vector3.zero.
        /// </summary>
        private bool Point(Player player, int region, bool water, out Vector3 point)
        {
            point = Vector3.zero;
            for (int attempt = 0; attempt < 40; attempt++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float distance = UnityEngine.Random.Range(45f, 95f);
                // Example: angle 0 and distance 60 give a candidate 60 units along +x from the
                // player, still at the player's height until y is set below.
                Vector3 candidate = player.transform.position + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                bool exterior = Exterior(player.transform.position);
                // A candidate is rejected if it lies on the other side of the Exterior test from
                // the player, or if its zone is not loaded; unloaded zones have no ground to
                // query.
                if (Exterior(candidate) != exterior || !ZoneSystem.instance.IsZoneLoaded(candidate))
                {
                    continue;
                }
                int candidateRegion = RealmTerrain.Region(candidate.x, candidate.z);
                float height = WorldGenerator.instance.GetHeight(candidate.x, candidate.z);
                if (water)
                {
                    // Water mode accepts only terrain at height 15 or lower and then fixes y at 30
                    // rather than using the terrain height.
                    if (height > 15f)
                    {
                        continue;
                    }
                    candidate.y = 30f;
                }
                else
                {
                    float ground;
                    // When the player is on the Exterior side, the candidate must be in the
                    // requested region. Otherwise it must be in region 0, whatever region was
                    // asked for.
                    bool wrongRegion = exterior ? candidateRegion != region : candidateRegion != 0;
                    if (wrongRegion || height < 32f || !ZoneSystem.instance.GetGroundHeight(candidate, out ground))
                    {
                        continue;
                    }
                    // Lifts the point 0.7 above the queried ground so the creature does not start
                    // embedded in the terrain.
                    candidate.y = ground + 0.7f;
                }
                // Points inside allied safe zones use up an attempt without ending the loop.
                if (!RealmAlliedSafeZones.Contains(candidate))
                {
                    point = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if something was spawned, or if a boss was requested and one is already
        /// present. It returns false when the area is too crowded, no point is found, or a land
        /// boss is requested while the player is at sea.
        /// </summary>
        private bool Encounter(Player player, int region, bool boss)
        {
            // Snapshot of the counter. SpawnCreature and SpawnShip increment spawned, and the
            // final comparison against this value is the method's success result.
            int spawnedBefore = spawned;
            if (boss)
            {
                // A living kind-2 creature of the same region with finale stage 0 within 650 units
                // counts as the boss already being present. The method reports true without
                // spawning a second one.
                foreach (Character character in Character.GetAllCharacters())
                {
                    ZNetView view = character ? character.GetComponent<ZNetView>() : null;
                    if (view && view.IsValid() && !character.IsDead()
                        && Vector3.Distance(character.transform.position, player.transform.position) <= 650f)
                    {
                        ZDO data = view.GetZDO();
                        if (data.GetInt("vr_kind", 0) == 2 && data.GetInt("vr_region", 0) == region && data.GetInt("vr_finale_stage", 0) == 0)
                        {
                            Notice(player.GetOwner(), "Il custode e gia presente nelle vicinanze.");
                            return true;
                        }
                    }
                }
            }
            // The limit here is 14 + 2 × encounterParty, two more than SpawnRaidGiant allows. With
            // a party of 2, up to 18 nearby enemies still permit an encounter.
            if (Nearby(player.transform.position) > 14 + encounterParty * 2)
            {
                return false;
            }
            // The sea test uses the player's terrain height below 28, while Point's land mode
            // requires 32. A player standing at 30 is treated as on land and the search looks for
            // candidates at 32 or above.
            bool atSea = WorldGenerator.instance.GetHeight(player.transform.position.x, player.transform.position.z) < 28f;
            if (boss && RealmExpansion.SeaBoss(region))
            {
                atSea = true;
            }
            Vector3 point;
            if (!Point(player, region, atSea, out point))
            {
                log.LogInfo("Encounter postponed: no loaded safe spawn point in region " + region);
                return false;
            }
            // atSea is forced true only for sea bosses, so this branch runs when the player's
            // terrain is below 28 and the region's boss is not a sea boss. A spawn point has
            // already been found at that stage, but nothing is spawned.
            if (boss && !RealmExpansion.SeaBoss(region) && atSea)
            {
                Notice(player.GetOwner(), "Il custode di " + RealmTerrain.Names[region - 1] + " ti attende sulla terraferma.");
                return false;
            }
            if (atSea)
            {
                if (boss)
                {
                    SpawnCreature(RealmMarine.Model(region, true, 0), point, region, 2, BossName[region - 1], 0f);
                }
                else if (RealmVariety.Draw(300 + region, 8) == 0)
                {
                    SpawnCreature(RealmMarine.Model(region, true, 0), point, region, 6, "Leviatano di " + Seas[region - 1], 0f);
                    Notice(player.GetOwner(), "Un leviatano emerge da " + Seas[region - 1] + "!");
                }
                else if (UnityEngine.Random.value < 0.5f)
                {
                    SpawnShip(point, region);
                    Notice(player.GetOwner(), "Evento: vele nemiche in " + Seas[region - 1] + "!");
                }
                else
                {
                    string model = RealmMarine.Model(region, false, RealmVariety.Draw(700 + region, 4));
                    string label;
                    // Regions 4 and 2 get fixed predator labels; every other region builds its
                    // label from its sea name.
                    if (region == 4)
                    {
                        label = "Serpe delle Braci";
                    }
                    else if (region == 2)
                    {
                        label = "Serpe del Gelo";
                    }
                    else
                    {
                        label = "Predatore di " + Seas[region - 1];
                    }
                    SpawnCreature(model, point, region, 1, label, 0f);
                    Notice(player.GetOwner(), "Evento: un predatore emerge da " + Seas[region - 1] + ".");
                }
            }
            else if (boss)
            {
                SpawnCreature(Boss[region - 1], point, region, 2, BossName[region - 1], 0f);
                Notice(player.GetOwner(), "Il custode si desta: " + BossName[region - 1]);
            }
            else
            {
                string enemy = RealmVariety.Enemy(region, Enemy[region - 1]);
                // A "Serpent" result is swapped for "Draugr" on land, and the mini-boss gets the
                // same kind of swap just below.
                if (enemy == "Serpent")
                {
                    enemy = "Draugr";
                }
                // Elites are never rolled while raidSpawning is set; otherwise 30% of leaders use
                // the region's mini-boss with kind 6.
                bool elite = !raidSpawning && UnityEngine.Random.value < 0.3f;
                string miniBoss = MiniBoss[region - 1];
                if (miniBoss == "Serpent")
                {
                    miniBoss = "Draugr_Elite";
                }
                SpawnCreature(elite ? miniBoss : enemy, point, region, elite ? 6 : 1, RealmIdentities.Name(region, elite), 0f);
                SpawnCreature(RealmVariety.Enemy(region, Enemy[region - 1]), point + Vector3.right * 5f, region, 1, RealmIdentities.Name(region, false), 0f);
                // Extra members number Math.Min(4, (encounterParty − 1) / 2) with integer
                // division. Party 1 gives 0, party 5 gives 2, and party 11 would give 5 but is
                // capped at 4. They sit in a row 3 units apart, 6 units forward of the point.
                for (int extra = 0; extra < Math.Min(4, (encounterParty - 1) / 2); extra++)
                {
                    SpawnCreature(RealmVariety.Enemy(region, Enemy[region - 1]), point + new Vector3(extra * 3, 0f, 6f), region, 1, RealmIdentities.Name(region, false), 0f);
                }
                SpawnCreature(Fauna[region - 1], point + Vector3.forward * 15f, region, 3, "Fauna di " + RealmTerrain.Names[region - 1], 0f);
                Notice(player.GetOwner(), "Evento: i guardiani di " + RealmTerrain.Names[region - 1] + " sono in movimento.");
            }
            // SpawnCreature returns null without counting for rejected or missing prefabs, so an
            // encounter whose spawns all failed reports false.
            return spawned > spawnedBefore;
        }

        /// <summary>
        /// Finalises the prefab and label, instantiates the creature, and tags its data. It returns
        /// the instance, or null when the point is in a safe zone, the kind is refused, the prefab
        /// is missing, or the instance lacks a valid ZNetView or Character.
        /// </summary>
        private GameObject SpawnCreature(string prefab, Vector3 point, int region, int kind, string name, float size = 0f)
        {
            // Kind 5 is stored as kind 6 from here on, so every later test sees 6 for such calls.
            if (kind == 5)
            {
                kind = 6;
            }
            // Hostile kinds (1, 2, 5, 6) are never placed inside allied safe zones, even when the
            // caller's point came from Point.
            if ((kind == 1 || kind == 2 || kind == 5 || kind == 6) && RealmAlliedSafeZones.Contains(point))
            {
                return null;
            }
            // Kind 3 is refused whenever region is zero or more.
            if (kind == 3 && region >= 0)
            {
                return null;
            }
            // A creature joins a raid family only during a raid or raid spawning, when no explicit
            // size is passed, when it is not a marine prefab, and when its kind is 1, 5 or 6. Raid
            // bosses of kind 2 keep their prefab.
            bool raidMember = (raidSpawning || RealmRaids.Active)
                && size <= 0f
                && !RealmMarine.IsMarine(prefab)
                && (kind == 1 || kind == 5 || kind == 6);
            // -1 means no family. Any family of 0 or more replaces both the prefab and the display
            // name before the rank is picked.
            int family = raidMember ? RealmRaidFamilies.Resolve(region, encounterTrack) : -1;
            if (family >= 0)
            {
                prefab = RealmRaidFamilies.Model(family, kind, prefab);
                name = RealmRaidFamilies.Label(family, region, kind);
            }
            // && binds tighter than ||, so the last flag is true when an explicit size is given,
            // or when this is a raid member whose family is not 0. A returned rank overrides the
            // prefab and name once more.
            RealmRenegadeRanks.Rank rank = RealmRenegadeRanks.Pick(region, kind, RealmMarine.IsMarine(prefab), size > 0f || raidMember && family != 0);
            if (rank != null)
            {
                prefab = rank.Prefab;
                name = rank.Name;
            }
            GameObject template = ZNetScene.instance.GetPrefab(prefab);
            if (!template)
            {
                log.LogWarning("Missing creature " + prefab);
                return null;
            }
            GameObject instance = UnityEngine.Object.Instantiate(template, point, Quaternion.identity);
            ZNetView view = instance.GetComponent<ZNetView>();
            Character character = instance.GetComponent<Character>();
            // An instance without a valid network view or Character component is destroyed at
            // once, so no untagged object stays in the world.
            if (!view || !view.IsValid() || !character)
            {
                ZNetScene.instance.Destroy(instance);
                return null;
            }
            ZDO data = view.GetZDO();
            // The rank is stamped before the other tags; the family is stored as family + 1, so a
            // stored 0 means no family and family 0 is stored as 1.
            RealmRenegadeRanks.Stamp(data, rank);
            if (family >= 0)
            {
                data.Set("vr_raid_family", family + 1);
                if (region == 1)
                {
                    data.Set("vr_void_theme", 1);
                }
            }
            data.Set("vr_region", region);
            data.Set("vr_track", encounterTrack);
            data.Set("vr_kind", kind);
            data.Set("vr_name", name);
            // The marine test uses the final prefab, which may differ from the one the caller
            // passed after the family or rank swap.
            if (RealmMarine.IsMarine(prefab))
            {
                data.Set("vr_marine", 1);
            }
            if (RealmRaids.Active || raidSpawning)
            {
                data.Set("vr_eventnpc", 1);
            }
            float scale;
            // An explicit size wins. Otherwise kinds 2 and 6 get 1.35 and all other kinds get 1.
            if (size > 0f)
            {
                scale = size;
            }
            else if (kind == 2 || kind == 6)
            {
                scale = 1.35f;
            }
            else
            {
                scale = kind == 5 ? 1.2f : 1f;
            }
            data.Set("vr_scale", scale);
            // Only creatures that RealmEncounterLife accepts get an expiry, computed by Deadline
            // with 600.
            if (RealmEncounterLife.Candidate(data, character))
            {
                data.Set("vr_life_until", RealmEncounterLife.Deadline(600));
            }
            // Apply writes difficulty into the data for this kind and party size before Initialize
            // applies that data to the live character, so the order of these two calls matters.
            RealmDifficulty.Apply(data, kind, encounterParty);
            RealmDifficulty.Initialize(character, data);
            BaseAI ai = instance.GetComponent<BaseAI>();
            if (ai && (kind == 1 || kind == 2 || kind == 5 || kind == 6))
            {
                ai.SetHuntPlayer(true);
                // SetAlerted is invoked by reflection through AccessTools, which looks the method
                // up by name, so hostile kinds start hunting and already alerted.
                AccessTools.Method(typeof(BaseAI), "SetAlerted").Invoke(ai, new object[] { true });
            }
            instance.AddComponent<RealmCreature>();
            // The counter rises only here, after every rejection point has been passed, so
            // Encounter's before/after comparison counts only real spawns.
            spawned++;
            log.LogInfo("Spawn " + name + " at " + point);
            return instance;
        }

        /// <summary>
        /// The final flag is true in 20% of calls, and only while encounterTrack is below 31.
        /// spawned is incremented without checking the fleet result, so the ship branch of
        /// Encounter always reports success.
        /// </summary>
        private void SpawnShip(Vector3 point, int region)
        {
            RealmFleet.Spawn(point, region, encounterParty, encounterTrack < 31 && UnityEngine.Random.value < 0.2f);
            spawned++;
        }

        /// <summary>
        /// Collects the screen rectangles of the visible inventory panels, asks
        /// RealmRuneLayout.Place for a free area, and draws the eight-rune checklist there. Nothing
        /// is drawn if no area is returned.
        /// </summary>
        private void DrawInventoryRunes()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!gui || !gui.m_player)
            {
                return;
            }
            List<RealmRuneLayout.Panel> occupied = new List<RealmRuneLayout.Panel>();
            RectTransform[] panels = { gui.m_player, gui.m_container, gui.m_crafting, gui.m_info };
            foreach (RectTransform panel in panels)
            {
                if (!panel || !panel.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Canvas canvas = panel.GetComponentInParent<Canvas>();
                // Overlay canvases need a null camera for the screen conversion; other render
                // modes use the canvas's world camera.
                Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                Vector3[] corners = new Vector3[4];
                panel.GetWorldCorners(corners);
                Vector2 min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
                Vector2 max = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
                float extra = panel == gui.m_player ? 80f * Mathf.Abs(panel.lossyScale.x) : 0f;
                // World-to-screen points have their origin at the bottom left, but GUI rectangles
                // start at the top left, so y is flipped with Screen.height − max.y. Each rect
                // gets 12 of padding on every side, and the player panel is widened by 80 × its
                // scale. Example: min (100,200) and max (500,700) on a 1080-high screen give x 88,
                // y 368, width 424, height 524.
                occupied.Add(new RealmRuneLayout.Panel(min.x - 12f, Screen.height - max.y - 12f, max.x - min.x + extra + 24f, max.y - min.y + 24f));
            }
            RealmRuneLayout.Panel place;
            if (!RealmRuneLayout.Place(Screen.width, Screen.height, occupied, out place))
            {
                return;
            }
            float x = place.X;
            float y = place.Y;
            float width = place.Width;
            float height = place.Height;
            Rect area = new Rect(x, y, width, height);
            Color previous = GUI.color;
            GUI.color = new Color(0.06f, 0.045f, 0.035f, 0.94f);
            GUI.DrawTexture(area, Texture2D.whiteTexture);
            GUI.color = previous;
            GUI.Box(area, "Le Otto Rune");
            if (runeStyle == null)
            {
                runeStyle = new GUIStyle(GUI.skin.label);
                runeStyle.wordWrap = true;
                runeStyle.normal.textColor = new Color(1f, 0.94f, 0.8f);
            }
            runeStyle.fontSize = width >= 360f ? 15 : 13;
            // The content is 232 high, eight rows at 29 each, so the list only scrolls when the
            // view is shorter than that. runeScroll keeps the scroll position between frames.
            runeScroll = GUI.BeginScrollView(new Rect(x + 10f, y + 28f, width - 20f, height - 36f), runeScroll, new Rect(0f, 0f, width - 40f, 232f));
            for (int rune = 1; rune <= 8; rune++)
            {
                GUI.Label(new Rect(4f, (rune - 1) * 29, width - 104f, 28f), RealmTerrain.Names[rune - 1], runeStyle);
                // Rune n is shown as claimed when bit n−1 of the Flags entry is set; rune 3 tests
                // mask 4.
                GUI.Label(new Rect(width - 94f, (rune - 1) * 29, 48f, 28f), (local[RealmProgress.Flags] & (1 << (rune - 1))) != 0 ? "OK" : "—", runeStyle);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Shows nothing during the intro, or when no phase is scheduled and the fury is inactive;
        /// &amp;&amp; binds before ||. Otherwise it builds status lines and places a dark box at
        /// the top centre, moving it below the HUD when the space between HUD panels is too narrow.
        /// </summary>
        private void DrawEventTimer()
        {
            if (phaseEnds <= 0f && !RealmCampRotation.FuryActive || RealmIntro.Active)
            {
                return;
            }
            bool preparing = prepareEnds > Time.unscaledTime;
            bool breather = breatherEnds > Time.unscaledTime && !RealmRaids.Active;
            List<string> lines = new List<string>();
            if (RealmRaids.Active)
            {
                int remaining = RealmRaids.Remaining;
                lines.Add("Incursione: " + RealmLore.Battles[RealmRaids.Track] + "   " + remaining / 60 + ":" + (remaining % 60).ToString("00"));
            }
            // Breather takes precedence over preparation, which takes precedence over the phase
            // end. Example: 125.7 seconds left truncates to 125 and shows as 2:05.
            int seconds = Mathf.Max(0, (int)((breather ? breatherEnds : preparing ? prepareEnds : phaseEnds) - Time.unscaledTime));
            string phase = breather ? "Pausa dopo evento" : preparing ? "Preparazione" : sessionActive ? "Finestra eventi" : "Pausa eventi";
            lines.Add(phase + "   " + seconds / 60 + ":" + (seconds % 60).ToString("00"));
            if (!RealmRaids.Active && !preparing && !string.IsNullOrEmpty(queuedLabel))
            {
                lines.Add("In coda: " + queuedLabel);
            }
            if (RealmCampRotation.FuryActive)
            {
                // During the fury all earlier lines are dropped, and only the fury countdown and
                // its note are shown.
                lines.Clear();
                // Rounded up, so 0.3 seconds left still shows 0:01 rather than 0:00.
                int fury = (int)Math.Ceiling((double)RealmCampRotation.FuryRemaining);
                lines.Add("LA FURIA DI ODINO   " + fury / 60 + ":" + (fury % 60).ToString("00"));
                lines.Add("Rinnovo degli accampamenti durante la pausa");
            }
            else
            {
                lines.Add("Evento finale in coda: " + RealmCampRotation.FinaleLabel);
            }
            if (timerStyle == null)
            {
                timerStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16, wordWrap = true };
                timerStyle.normal.textColor = new Color(1f, 0.95f, 0.84f);
            }
            float left = 12f;
            float right = Screen.width - 12;
            float bottom = 0f;
            if (Hud.instance)
            {
                RectTransform[] hudPanels =
                {
                    Hud.instance.m_actionBarRoot ? Hud.instance.m_actionBarRoot.GetComponent<RectTransform>() : null,
                    Hud.instance.m_statusEffectListRoot
                };
                foreach (RectTransform panel in hudPanels)
                {
                    if (!panel || !panel.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    Canvas canvas = panel.GetComponentInParent<Canvas>();
                    Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                    Vector3[] corners = new Vector3[4];
                    panel.GetWorldCorners(corners);
                    Vector2 min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
                    Vector2 max = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
                    float top = Screen.height - max.y;
                    float lower = Screen.height - min.y;
                    // Only panels near the top edge count: the top must be at most 180, the panel
                    // must not lie entirely above the screen, and it must be at most 220 tall.
                    if (top > 180f || lower < 0f || lower - top > 220f)
                    {
                        continue;
                    }
                    bottom = Mathf.Max(bottom, lower);
                    // Panels centred left of the screen's middle push the left limit right, and
                    // the rest pull the right limit left. Example: on a 1920 screen, a left panel
                    // ending at 700 sets left to 712.
                    if ((min.x + max.x) * 0.5f < Screen.width * 0.5f)
                    {
                        left = Mathf.Max(left, max.x + 12f);
                    }
                    else
                    {
                        right = Mathf.Min(right, min.x - 12f);
                    }
                }
            }
            float width = Mathf.Min(420f, right - left);
            float y = 8f;
            float x;
            // When at least 260 units are free, the box is centred and clamped inside the free
            // band. Continuing the example, width 420 gives x = clamp(750, 712, 1488) = 750.
            // Otherwise it is centred on the full screen, just below the lowest matching HUD
            // panel.
            if (width >= 260f)
            {
                x = Mathf.Clamp(Screen.width * 0.5f - width * 0.5f, left, right - width);
            }
            else
            {
                width = Mathf.Min(420, Screen.width - 24);
                x = (Screen.width - width) * 0.5f;
                y = bottom + 8f;
            }
            // Height is 12 plus each line's wrapped height, with a minimum of 22 per line. The
            // same per-line height is recomputed when drawing so the labels fill the box exactly.
            float height = 12f;
            foreach (string line in lines)
            {
                height += Mathf.Max(22f, timerStyle.CalcHeight(new GUIContent(line), width - 16f));
            }
            Rect area = new Rect(x, y, width, height);
            Color previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            GUI.DrawTexture(area, Texture2D.whiteTexture);
            GUI.color = previous;
            float lineY = y + 6f;
            foreach (string line in lines)
            {
                float lineHeight = Mathf.Max(22f, timerStyle.CalcHeight(new GUIContent(line), width - 16f));
                GUI.Label(new Rect(x + 8f, lineY, width - 16f, lineHeight), line, timerStyle);
                lineY += lineHeight;
            }
        }

        /// <summary>
        /// Unity calls this for each GUI event. The rune panel is drawn only while the inventory is
        /// open, the timer always, and the journal only while journal is set.
        /// </summary>
        private void OnGUI()
        {
            if (!Player.m_localPlayer || !InWorld())
            {
                return;
            }
            if (InventoryGui.IsVisible())
            {
                DrawInventoryRunes();
            }
            DrawEventTimer();
            if (!journal)
            {
                return;
            }
            if (bodyStyle == null)
            {
                bodyStyle = new GUIStyle(GUI.skin.label);
                bodyStyle.wordWrap = true;
                bodyStyle.fontSize = 16;
            }
            Rect panel = JournalPanel();
            GUI.Box(panel, "Le Otto Rune - Il Giudizio di Odino");
            GUILayout.BeginArea(new Rect(panel.x + 18f, panel.y + 35f, panel.width - 36f, panel.height - 50f));
            scroll = GUILayout.BeginScrollView(scroll);
            GUILayout.Label("La Rotta dei Corvi: cerca le case lunghe degli alleati, affronta i condottieri delle fortezze e naviga tra flotte e guardiani dei mari. Il crollo del vecchio bordo ha riaperto il mare. Otto custodi hanno disperso le rune che tenevano uniti i regni. Naviga, affronta i loro seguaci e riunisci le rune.", bodyStyle);
            for (int chapter = 1; chapter <= 8; chapter++)
            {
                GUILayout.Space(14f);
                GUILayout.Label(chapter + ". " + RealmTerrain.Names[chapter - 1] + " - " + BossName[chapter - 1]);
                GUILayout.Label(RealmCampaign.Stories[chapter - 1], bodyStyle);
                // Each progress count is capped for display: camps at 5, realm enemies at 10 and
                // event bosses at 2, whatever the stored value.
                GUILayout.Label("Accampamenti distrutti: " + Math.Min(5, local[RealmProgress.Camps(chapter)]) + "/5");
                GUILayout.Label("Nemici del regno: " + Math.Min(10, local[chapter - 1]) + "/10   Boss degli eventi: " + Math.Min(2, local[RealmProgress.Mini(chapter)]) + "/2");
                WorldBossJournalRow(chapter);
                int bit = 1 << (chapter - 1);
                // A chapter shows one of three states: reward already claimed (its flag bit is
                // set), a claim button once RealmProgress.Chapter reports it complete, or the
                // reward preview. Chapter 3 previews 100 + 3 × 40 = 220 coins.
                if ((local[RealmProgress.Flags] & bit) != 0)
                {
                    GUILayout.Label("Ricompensa del capitolo riscossa.");
                }
                else if (RealmProgress.Chapter(local, chapter))
                {
                    if (GUILayout.Button("Riscuoti la ricompensa del capitolo"))
                    {
                        Request("claim", chapter);
                    }
                }
                else
                {
                    GUILayout.Label("Ricompensa: " + (100 + chapter * 40) + " monete, gemme e materiali del regno.");
                }
                // Chapter 1 shows only a text hint, while every other chapter gets a button that
                // marks its five quest sites.
                if (chapter == 1)
                {
                    GUILayout.Label("Conquista cinque accampamenti nemici casuali diversi: contano per questa quest.", bodyStyle);
                }
                else if (GUILayout.Button("Mostra i 5 accampamenti della quest"))
                {
                    RealmOutposts.ShowQuestSites(chapter);
                }
                if (GUILayout.Button("Mostra " + RealmSettlements.Names[chapter - 1]))
                {
                    Minimap.instance.ShowPointOnMap(RealmSettlements.Center(chapter));
                }
            }
            GUILayout.Space(15f);
            GUILayout.Label("Terra del Valhalla - Giudizio finale");
            GUILayout.Label("Riunisci le Otto Rune, poi parla con Hugin, araldo del giudizio, al Santuario degli Einherjar. Tre Valchirie precedono Odino. Il giudizio e condiviso sul server.", bodyStyle);
            if (GUILayout.Button("Mostra il Santuario del Valhalla"))
            {
                Minimap.instance.ShowPointOnMap(RealmSettlements.Center(19));
            }
            GUILayout.Space(15f);
            GUILayout.Label("Accampamenti conquistati nel mondo: " + RealmOutposts.ConqueredCount);
            GUILayout.Label("Elimina la guarnigione, poi distruggi il Nucleo del comando per conquistare un accampamento. Le strutture restano utilizzabili e i difensori non ricompaiono.", bodyStyle);
            GUILayout.Label("Navi nemiche affondate: " + local[RealmProgress.Ships]);
            // Short-circuiting means the epilogue button is only created, and can only be clicked,
            // when the campaign is ready and the Epilogue bit is still clear.
            if (RealmCampaign.Ready(local) && (local[RealmProgress.Flags] & RealmProgress.Epilogue) == 0 && GUILayout.Button("Epilogo: riunisci le Otto Rune"))
            {
                Request("claim", RealmProgress.FinalReward);
            }
            if ((local[RealmProgress.Flags] & RealmProgress.Epilogue) != 0)
            {
                GUILayout.Label("Epilogo completato. Le rotte di Valhalla sono nuovamente aperte.");
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Runs only on the server and at most once every 5 seconds. A permission becomes true only
        /// when the key appears once in the [Deployment] section with a valid Boolean and the bound
        /// config entry agrees. Any read or parse error forces both permissions off.
        /// </summary>
        private void GroundDeploymentPoll()
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || Time.unscaledTime < gfDeploymentNext)
            {
                return;
            }
            gfDeploymentNext = Time.unscaledTime + 5f;
            bool select = false;
            bool build = false;
            string error = null;
            try
            {
                // The config is created once with both keys defaulting to false. Saving on set is
                // turned off, so the file changes only through the explicit Save here.
                if (gfDeploymentFile == null)
                {
                    gfDeploymentFile = new ConfigFile(Path.Combine(Paths.ConfigPath, "ValhallaGroundArenaDeployment.cfg"), true);
                    gfDeploymentFile.SaveOnConfigSet = false;
                    gfSelectEntry = gfDeploymentFile.Bind("Deployment", "SelectCandidate", false, "Read-only native measurement/occupancy review. Does not create geometry.");
                    gfBuildEntry = gfDeploymentFile.Bind("Deployment", "BuildCandidate", false, "Explicit construction authorization after reviewing the selection report. False pauses construction.");
                    gfDeploymentFile.Save();
                }
                gfDeploymentFile.Reload();
                string section = "";
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string raw in File.ReadAllLines(gfDeploymentFile.ConfigFilePath))
                {
                    string line = raw.Trim();
                    // The file is also scanned as raw text, so a key repeated in the file can be
                    // detected. Lines outside [Deployment], blank lines, comment lines and lines
                    // without '=' are skipped.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    if (!section.Equals("Deployment", StringComparison.OrdinalIgnoreCase) || line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                    {
                        continue;
                    }
                    int separator = line.IndexOf('=');
                    if (separator < 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, separator).Trim();
                    if (!key.Equals("SelectCandidate", StringComparison.OrdinalIgnoreCase) && !key.Equals("BuildCandidate", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    bool value;
                    // HashSet.Add returns false for a repeat, compared without regard to case, so
                    // "selectcandidate" after "SelectCandidate" throws. Values other than true or
                    // false also throw; TryParse ignores case.
                    if (!seen.Add(key) || !bool.TryParse(line.Substring(separator + 1).Trim(), out value))
                    {
                        throw new InvalidDataException("Duplicate or invalid deployment Boolean: " + key);
                    }
                    if (key.Equals("SelectCandidate", StringComparison.OrdinalIgnoreCase))
                    {
                        select = value;
                    }
                    else
                    {
                        build = value;
                    }
                }
                // A key missing from the file leaves its local value false, so the permission
                // stays off even if the bound entry says true.
                select = select && gfSelectEntry.Value;
                build = build && gfBuildEntry.Value;
            }
            catch (Exception exception)
            {
                select = build = false;
                error = exception.Message;
            }
            // A permission change restarts the gf cycle by clearing gfNext and
            // gfCandidateReported. Turning build on also clears gfIndexCaptured.
            bool changed = select != gfSelectAllowed || build != gfBuildAllowed;
            gfSelectAllowed = select;
            gfBuildAllowed = build;
            if (changed)
            {
                gfNext = 0f;
                gfCandidateReported = false;
                if (build)
                {
                    gfIndexCaptured = false;
                }
            }
            // A report is sent on the first poll, on every change and on every error. A rejected
            // file reports CONTROLS_REJECTED with the exception message.
            if (changed || error != null || !gfDeploymentReported)
            {
                gfDeploymentReported = true;
                string status = error == null
                    ? (select || build ? "CONTROLS_RELOADED" : "DISABLED_NO_CONSTRUCTION")
                    : "CONTROLS_REJECTED";
                GroundDeploymentReport(status, false, error);
            }
        }

        /// <summary>
        /// Once the build is done this stays true. After selection, work continues while building
        /// is allowed, or while selection is allowed and the candidate has not yet been reported.
        /// Before selection, it depends on the select permission alone.
        /// </summary>
        private bool GroundDeploymentCanWork()
        {
            if (gfBuilt)
            {
                return true;
            }
            if (gfSelected)
            {
                return gfBuildAllowed || gfSelectAllowed && !gfCandidateReported;
            }
            return gfSelectAllowed;
        }

        /// <summary>
        /// The poll is throttled, so within five seconds of the last read this returns the cached
        /// build permission.
        /// </summary>
        private bool GroundDeploymentMayBuild()
        {
            GroundDeploymentPoll();
            return gfBuildAllowed;
        }

        /// <summary>
        /// Sends a BUILDING report at most every 2 seconds, however often it is called.
        /// </summary>
        private void GroundDeploymentProgress()
        {
            if (Time.unscaledTime < gfProgressNext)
            {
                return;
            }
            gfProgressNext = Time.unscaledTime + 2f;
            GroundDeploymentReport("BUILDING", true, null);
        }
    }
}
