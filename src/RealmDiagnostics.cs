/*
 * Adds diagnostic console commands, a cinematic preview menu and a client frame-time sampler for
 * the Valhalla realm content. Awake binds the CinemaMenu entry in its own config file and
 * registers every command. The commands and OnGUI read that entry, and on the main menu they reach
 * the cinematics catalog through reflection. Update samples frame timing in 30-second windows and,
 * for a character named ValhallaQA, opens the console once per world session. Three Harmony
 * patches read the static instance through Controls to freeze look, input and cursor capture. That
 * only works after Awake has set instance and filmMenu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValhallaRealms
{
    /// <summary>
    /// Awake stores itself in the static instance field, which is how the static Harmony patch
    /// classes reach filmMenu and inputLock. If several components exist, the one that ran Awake
    /// last is used.
    /// </summary>
    public sealed class RealmDiagnostics : MonoBehaviour
    {
        /// <summary>
        /// Stays null until Awake runs, and Controls returns false while it is null, so none of the
        /// input patches act before then.
        /// </summary>
        static private RealmDiagnostics instance;
        /// <summary>
        /// Bound in Awake. It gates the vr_previewsea, vr_review and vr_cleanupqa commands, the
        /// OnGUI menu and the automatic QA console. PreviewStartup reads the same setting from the
        /// raw file text instead.
        /// </summary>
        private ConfigEntry<bool> filmMenu;
        /// <summary>
        /// Main-menu state: false shows only the opening button, and true draws the catalog window
        /// until a clip is picked or it is closed.
        /// </summary>
        private bool catalogOpen;
        /// <summary>
        /// Starts true, so the input freeze applies as soon as the other Controls conditions hold.
        /// "vr_review controls" toggles it, and the in-world GUI button sets it back to true.
        /// </summary>
        private bool inputLock = true;
        /// <summary>
        /// One-shot flag so Update opens the console only once per stay in a world. Update clears
        /// it when the world or local player is gone.
        /// </summary>
        private bool reviewConsole;
        /// <summary>
        /// GUILayout.BeginScrollView returns the new scroll offset each frame, so it must be kept
        /// between OnGUI calls.
        /// </summary>
        private Vector2 filmScroll;
        /// <summary>
        /// Unscaled-time deadline of the current 30-second sample window. Zero means no window has
        /// started yet.
        /// </summary>
        private float perfUntil;
        /// <summary>
        /// Sum of the frame deltas and the single largest delta seen in the current window, both in
        /// seconds.
        /// </summary>
        private float perfElapsed, perfWorst;
        /// <summary>
        /// Number of frames with a positive delta in the current window, which is the divisor's
        /// counterpart for avgFPS.
        /// </summary>
        private int perfFrames;

        /// <summary>
        /// Reads the private static s_instance of CinematicsManager through reflection. Callers
        /// treat a null result as "no cinematics available" and return.
        /// </summary>
        static private object Cinema()
        {
            // GetValue(null) is used because the field is static, so no target object is needed.
            return AccessTools.Field(typeof(CinematicsManager), "s_instance").GetValue(null);
        }

        /// <summary>
        /// Builds the diagnostics config file, then registers the commands. The commands are plain
        /// delegates that close over this component's fields, so they see later changes to filmMenu
        /// and inputLock.
        /// </summary>
        void Awake()
        {
            instance = this;
            // Passing saveOnInit as true makes BepInEx write the file at startup, so the
            // CinemaMenu line exists on disk for PreviewStartup to find.
            var cfg = new ConfigFile(Path.Combine(Paths.ConfigPath,
                  "ValhallaDiagnostics.cfg"), true);
            // Defaults to false, so every filmMenu-gated feature stays off until the file is
            // edited.
            this.filmMenu = cfg.Bind("Preview", "CinemaMenu", false,
                  "Local menu-only cinematic previews. Does not change unlocks or world progress.");
            // Works only on the main menu. With no argument it lists the catalog, and with an
            // index it plays that entry.
            new Terminal.ConsoleCommand("vr_films", "Menu principale: vr_films [indice]. Anteprima locale senza modificare sblocchi o progressi.", delegate(Terminal.ConsoleEventArgs args)
            {
                // A local player exists only in a world, so the command refuses to run there and
                // points to the main-menu preview instead.
                if (Player.m_localPlayer != null) {
                    args.Context.AddString("Usa l'anteprima dei filmati dal menu principale.");
                    return; }
                object cinema = Cinema();
                if (cinema == null) { return; }
                // Any enumerable works here. If the field is missing or is not a sequence, the as
                // cast yields null and the command returns silently.
                IEnumerable catalog = AccessTools.Field(
                    typeof(CinematicsManager), "m_videos").GetValue(cinema) as IEnumerable;
                if (catalog == null) { return; }
                // Stays -1 when no index is given, which selects listing mode. A negative argument
                // such as "vr_films -3" also lists, because requested < 0 still holds and no index
                // can equal it.
                int requested = -1;
                // A non-numeric argument returns without any output.
                if (args.Args.Length > 1 && !int.TryParse(args.Args[1], out requested)) {
                    return; }
                int index = 0;
                foreach (object movie in catalog)
                {
                    string name = (string)AccessTools.Field(
                        movie.GetType(), "m_name").GetValue(movie);
                    object clip = AccessTools.Field(movie.GetType(), "m_videoClip").GetValue(movie);
                    // Reads the clip's length property through reflection and formats it to one
                    // decimal, so 12 becomes "12.0". Entries without a clip print "unavailable".
                    string length = clip == null ? "unavailable" :
                        Convert.ToDouble(clip.GetType().GetProperty("length")
                            .GetValue(clip, null)).ToString("F1");
                    if (requested < 0) {
                        args.Context.AddString(index + " - " + name + " (" + length + " s)");
                        UnityEngine.Debug.Log("Valhalla cinematic catalog: " + index +
                          " - " + name + " length=" + length);
                    }
                    // Indices count every catalog entry, including clipless ones, so they can
                    // differ from the GUI list, which skips those. A match plays only if
                    // CinematicsManager has a two-parameter Play method taking a string first.
                    if (requested == index) {
                        foreach (MethodInfo method in typeof(CinematicsManager).GetMethods(
                          BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
                            if (method.Name == "Play" && method.GetParameters().Length == 2 &&
                                method.GetParameters()[0].ParameterType == typeof(string)) {
                                // Playback goes through FejdStartup.instance. The reflective
                                // search above decides only whether this call is made.
                                FejdStartup.instance.OnCinematicsPlay(name);
                                UnityEngine.Debug.Log("Valhalla cinematic preview: " +
                                    name + "; unlock state unchanged.");
                                // Returning here ends the enumeration after the first matching
                                // entry.
                                return;
                            }
                        }
                    }
                    // Advanced for every entry, whether or not it has a clip, so numbering matches
                    // catalog order.
                    ++index;
                }
            });
            // The preview itself lives in RealmLichPrefab.Preview. A null result means it was not
            // placed, and the fallback message gives the conditions it needs.
            new Terminal.ConsoleCommand("vr_previewlich", "Admin: anteprima temporanea di Necronnir il Lich. Nessun progresso quest.", delegate(Terminal.ConsoleEventArgs args)
            {
                GameObject preview = RealmLichPrefab.Preview();
                args.Context.AddString(preview != null
                    ? "Necronnir il Lich: anteprima passiva180secondi."
                    : "Servono terreno asciutto caricato e nessuna altra anteprima attiva.");
            }, devCommand: true);
            // Needs an integer from 0 to 6. Without one it prints the index legend and places
            // nothing.
            new Terminal.ConsoleCommand("vr_previewraid", "Admin: anteprima Rinnegati [0..6 boss]. Una alla volta, 180 secondi, nessun progresso quest.", delegate(Terminal.ConsoleEventArgs args)
            {
                int requested;
                if (args.Args.Length < 2 || !int.TryParse(args.Args[1], out requested)) {
                    args.Context.AddString("0 Custode; 1 Incisore; 2 Anima; 3 Ossario; 4 Sepolcriere; 5 Voce; 6 Colosso. Usa vr_clearpreviews fra due modelli.");
                    return; }
                // RealmRenegadeRanks.Preview decides validity. Range and placement checks happen
                // there, and null is reported as failure.
                GameObject preview = RealmRenegadeRanks.Preview(requested);
                args.Context.AddString(preview != null
                    ? "Anteprima Rinnegati: 180 secondi, senza progresso quest."
                    : "Serve terreno asciutto e caricato davanti a te, indice 0..6; rimuovi prima l altra anteprima con vr_clearraidpreview.");
            }, devCommand: true);
            // Missing or non-numeric arguments return silently. RealmFinale.Preview returns null
            // outside the arena or for a bad index.
            new Terminal.ConsoleCommand("vr_previewboss",
                "Admin: anteprima temporanea nel Valhalla [0 Eir, 1 Geir, 2 Skogul, 3 Odino]. Nessun avanzamento quest.",
                delegate(Terminal.ConsoleEventArgs args)
                {
                    int which;
                    if (args.Args.Length < 2 || !int.TryParse(args.Args[1], out which)) { return; }
                    GameObject preview = RealmFinale.Preview(which);
                    args.Context.AddString(preview != null
                        ? "Anteprima temporanea: scade in tre minuti, non completa il giudizio."
                        : "Raggiungi prima l'arena del Valhalla; indice0..3.");
                }, isCheat: true, devCommand: true);
            // Runs only when CinemaMenu is enabled and an argument is given, and otherwise it is
            // silent. RealmMarine.Preview returns a bool rather than an object.
            new Terminal.ConsoleCommand("vr_previewsea", "Admin diagnostica: predatore temporaneo in mare esterno [0 Serpent, 1 Bonemaw]. Nessun avanzamento quest.", delegate(Terminal.ConsoleEventArgs args)
            {
                if (!filmMenu.Value || args.Args.Length < 2) { return; }
                int kind;
                if (!int.TryParse(args.Args[1], out kind)) { return; }
                args.Context.AddString(RealmMarine.Preview(kind)
                    ? "Predatore diagnostico: scade in tre minuti."
                    : "Serve mare profondo e caricato davanti al personaggio, fuori dal mondo originale.");
            }, isCheat: true, devCommand: true);
            // Scans every loaded ZNetView and removes only those whose ZDO has a positive
            // vr_forge_preview. Unloaded zones are not touched.
            new Terminal.ConsoleCommand("vr_clearraidpreview", "Admin: rimuove soltanto le anteprime temporanee dei Rinnegati.", delegate(Terminal.ConsoleEventArgs args)
            {
                foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) {
                    if (view && view.IsValid() && view.GetZDO().GetInt("vr_forge_preview", 0) > 0) {
                        // Ownership is claimed before Destroy so the destroy is issued from the
                        // owning client.
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(view.gameObject);
                    }
                }
            }, devCommand: true);
            // Same pattern as vr_clearraidpreview, but it matches the vr_finale_preview key, so
            // each command removes only its own preview kind.
            new Terminal.ConsoleCommand("vr_clearpreviews", "Admin: rimuove solo i campioni diagnostici temporanei caricati.", delegate(Terminal.ConsoleEventArgs args)
            {
                foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) {
                    if (view && view.IsValid() && view.GetZDO().GetInt("vr_finale_preview", 0) > 0) {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(view.gameObject);
                    }
                }
            }, isCheat: true, devCommand: true);
            // Reports vanilla giant/frost/sea/Odin/Valkyrie registry entries
            // without instantiating or changing authority.
            new Terminal.ConsoleCommand("vr_models", "Elenca i prefab nativi dei giganti, gelo, Odino e Valchirie nel registro caricato.",
                delegate(Terminal.ConsoleEventArgs args)
                {
                    // ZNetScene exists only inside a loaded world, and m_prefabs is read from it
                    // below.
                    if (ZNetScene.instance == null)
                    {
                        args.Context.AddString("Carica un mondo per consultare il registro.");
                        return;
                    }
                    // Reads the registered prefab list only. Nothing is instantiated and no
                    // ownership changes.
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        if (prefab == null) { continue; }
                        // Lowercasing once lets every keyword test below match regardless of case.
                        string name = prefab.name.ToLowerInvariant();
                        // Keeps a prefab only when its name contains at least one listed keyword.
                        // Any one match is enough.
                        if (!name.Contains("troll") && !name.Contains("giant") &&
                            !name.Contains("jotun") && !name.Contains("odin") &&
                            !name.Contains("valkyrie") && !name.Contains("frost") &&
                            !name.Contains("serpent") && !name.Contains("leviathan") &&
                            !name.Contains("bonemaw")) { continue; }
                        // Prefabs without a Character are dropped unless their exact lowercase
                        // name is odin, valkyrie or valkyrie_end. Those three are printed with
                        // character=False.
                        Character character = prefab.GetComponent<Character>();
                        if (character == null && name != "odin" && name != "valkyrie" &&
                            name != "valkyrie_end") { continue; }
                        // hp and scale are added only when a Character exists. Otherwise a line
                        // reads like "Name character=False combatAI=False".
                        string line = prefab.name + " character=" + (character != null) +
                            " combatAI=" + (prefab.GetComponent<MonsterAI>() != null) +
                            (character != null ? " hp=" + character.m_health +
                            " scale=" + prefab.transform.localScale : "");
                        args.Context.AddString(line);
                        UnityEngine.Debug.Log("Valhalla model catalog: " + line);
                    }
                });
            // Dispatches on the first argument: controls, friendlyfire, talk, lights, camera,
            // spawners, encounters, ships, citizens, structures, map, close and look. Any other
            // word, or none, falls through to the player status at the end.
            new Terminal.ConsoleCommand("vr_review", "Anteprima locale: status, structures, citizens, talk, close, map, look [yaw] [pitch]. Richiede diagnostica attiva e admin.",
                delegate(Terminal.ConsoleEventArgs args)
                {
                    // Every action needs CinemaMenu on, a loaded realm world and a local player.
                    // Otherwise the command is silent.
                    if (!filmMenu.Value || !RealmContent.InWorld() || Player.m_localPlayer == null) { return; }
                    Player player = Player.m_localPlayer;
                    // Defaults to "status", which no branch matches, so a bare "vr_review" prints
                    // the player summary.
                    string action = args.Args.Length > 1 ? args.Args[1] : "status";
                    if (action == "controls")
                    {
                        // Only flips the flag. Controls still needs the other conditions,
                        // including the ValhallaQA name, before input is actually frozen.
                        inputLock = !inputLock;
                        args.Context.AddString(inputLock
                            ? "Controlli di prova bloccati; camera stabile."
                            : "Controlli di gioco ripristinati per la prova.");
                        return;
                    }
                    // Picks the nearest allied Character strictly closer than 8 m. range shrinks
                    // to each closer hit, so the last kept one is the closest.
                    if (action == "friendlyfire")
                    {
                        Character ally = null;
                        float range = 8f;
                        foreach (Character other in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
                        {
                            if (other == null || !RealmAllies.Allied(other)) { continue; }
                            float distance = Vector3.Distance(player.transform.position, other.transform.position);
                            if (distance < range) { ally = other; range = distance; }
                        }
                        // The probe runs as a coroutine on this component because it has to wait
                        // before reading health again.
                        if (ally != null) { StartCoroutine(FriendlyFireProbe(ally)); return; }
                        args.Context.AddString("Nessun alleato entro8metri.");
                        return;
                    }
                    if (action == "talk")
                    {
                        // The mine label restricts the search to citizens
                        // owned by the local player.
                        bool mine = args.Args.Length > 2 && args.Args[2] == "mine";
                        // Same nearest-within-8 m search as friendlyfire, but over RealmCitizen
                        // components.
                        RealmCitizen citizen = null;
                        float distance = 8f;
                        foreach (RealmCitizen resident in UnityEngine.Object.FindObjectsByType<RealmCitizen>(FindObjectsSortMode.None))
                        {
                            if (resident == null) { continue; }
                            ZNetView view = resident.GetComponentInParent<ZNetView>();
                            // With "mine", residents without a valid ZNetView, or whose
                            // vr_ally_owner differs from this player's ID, are skipped.
                            if (mine && (view == null || !view.IsValid() ||
                                view.GetZDO().GetLong("vr_ally_owner", 0) != player.GetPlayerID())) { continue; }
                            float measured = Vector3.Distance(player.transform.position, resident.transform.position);
                            if (measured < distance) { citizen = resident; distance = measured; }
                        }
                        // Opens the citizen's interaction as if the player used it, then hides the
                        // chat window so the dialogue is not covered.
                        if (citizen != null) { citizen.Interact(player, false, false);
                            ((Terminal)Console.instance).m_chatWindow.gameObject.SetActive(false); return; }
                        args.Context.AddString("Nessun cittadino entro8metri.");
                        return;
                    }
                    if (action == "lights")
                    {
                        // Lists only fireplaces whose ZDO has a nonzero vr_atmos. Other fires in
                        // range are ignored.
                        foreach (Fireplace fire in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
                        {
                            ZNetView view = fire != null ? fire.GetComponent<ZNetView>() : null;
                            if (view == null || !view.IsValid() || view.GetZDO().GetInt("vr_atmos", 0) == 0) { continue; }
                            // state defaults to 1 and fuel to 0 when the ZDO has no value, so a
                            // missing key shows those defaults.
                            string status = "Light " + fire.gameObject.name + " burning=" + fire.IsBurning() +
                                " infinite=" + fire.m_infiniteFuel + " state=" + view.GetZDO().GetInt(ZDOVars.s_state, 1) +
                                " fuel=" + view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) +
                                " pos=" + fire.transform.position;
                            args.Context.AddString(status);
                            UnityEngine.Debug.Log("Valhalla review: " + status);
                        }
                        return;
                    }
                    if (action == "camera")
                    {
                        // Reports the player position, liquid level, look direction and current
                        // environment name, or "none" when EnvMan has no environment.
                        GameCamera gameCamera = GameCamera.instance;
                        Camera main = Camera.main;
                        EnvSetup env = EnvMan.instance ? EnvMan.instance.GetCurrentEnvironment() : null;
                        string status = "Camera player=" + player.transform.position +
                            " liquid=" + player.GetLiquidLevel() + " look=" + player.GetLookDir() +
                            " env=" + (env == null ? "none" : env.m_name);
                        if (main) { status += " camera=" + main.transform.position +
                            " rotation=" + main.transform.eulerAngles + " far=" + main.farClipPlane; }
                        if (gameCamera)
                        {
                            // m_freeFly, m_playerPos and m_distance are private GameCamera fields
                            // read through reflection. They are printed through object.ToString.
                            status += " free=" + AccessTools.Field(typeof(GameCamera),
                                "m_freeFly").GetValue(gameCamera) + " base=" +
                                AccessTools.Field(typeof(GameCamera), "m_playerPos").GetValue(gameCamera) +
                                " distance=" + AccessTools.Field(typeof(GameCamera),
                                "m_distance").GetValue(gameCamera);
                        }
                        args.Context.AddString(status);
                        UnityEngine.Debug.Log("Valhalla review: " + status);
                        return;
                    }
                    if (action == "spawners")
                    {
                        foreach (SpawnSystem spawner in UnityEngine.Object.FindObjectsByType<SpawnSystem>(FindObjectsSortMode.None))
                        {
                            // m_heightmap is private and read through reflection. A spawner
                            // without one reports map=False and alt="no map".
                            Heightmap heightmap = AccessTools.Field(typeof(SpawnSystem),
                                "m_heightmap").GetValue(spawner) as Heightmap;
                            int invalid = 0;
                            if (spawner.m_spawnLists != null)
                            {
                                foreach (SpawnSystemList list in spawner.m_spawnLists)
                                {
                                    if (list == null || list.m_spawners == null) { continue; }
                                    foreach (SpawnSystem.SpawnData data in list.m_spawners)
                                    {
                                        // Counts a spawn entry as invalid when the entry, its
                                        // prefab or its required-environment list is null. Null
                                        // lists themselves are skipped, not counted.
                                        if (data == null || data.m_prefab == null ||
                                            data.m_requiredEnvironments == null) { ++invalid; }
                                    }
                                }
                            }
                            // alt shows "no map", "null" when the corner biome list is null, or
                            // the list's count.
                            string status = "Spawner pos=" + spawner.transform.position +
                                " map=" + (heightmap != null) + " alt=" + (heightmap == null ? "no map" :
                                (heightmap.m_cornerAltBiomes == null ? "null" :
                                heightmap.m_cornerAltBiomes.Count.ToString())) + " invalid=" + invalid;
                            args.Context.AddString(status);
                            UnityEngine.Debug.Log("Valhalla review: " + status);
                        }
                        return;
                    }
                    if (action == "encounters")
                    {
                        int active = 0;
                        // Counts Characters within 650 m that RealmEncounterLife.Candidate
                        // accepts. The total printed after the loop is the number of these.
                        foreach (Character creature in Character.GetAllCharacters())
                        {
                            ZNetView view = creature != null ? creature.GetComponent<ZNetView>() : null;
                            if (view == null || !view.IsValid() || Vector3.Distance(creature.transform.position,
                                player.transform.position) > 650f || !RealmEncounterLife.Candidate(view.GetZDO(), creature)) { continue; }
                            ZDO zdo = view.GetZDO();
                            // Lifetimes are stored as ticks of 100 ns. An until value 900,000,000
                            // ticks after Now gives left=90. A missing key defaults to Now, so
                            // left is 0, and an expired lifetime gives a negative number.
                            double left = TimeSpan.FromTicks(zdo.GetLong("vr_life_until",
                                RealmEncounterLife.Now()) - RealmEncounterLife.Now()).TotalSeconds;
                            string status = "Encounter " + creature.m_name + " left=" + Math.Round(left) +
                                " retreating=" + zdo.GetInt("vr_retreating", 0) +
                                " kind=" + zdo.GetInt("vr_kind", 0);
                            args.Context.AddString(status);
                            UnityEngine.Debug.Log("Valhalla review: " + status);
                            ++active;
                        }
                        args.Context.AddString("Disposable encounters loaded=" + active);
                        return;
                    }
                    if (action == "ships")
                    {
                        // Reports only ships whose ZDO has a nonzero vr_ship.
                        foreach (Ship ship in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
                        {
                            ZNetView shipView = ship != null ? ship.GetComponent<ZNetView>() : null;
                            if (shipView == null || !shipView.IsValid() || shipView.GetZDO().GetInt("vr_ship", 0) == 0) { continue; }
                            int crew = 0;
                            string bindings = "";
                            // For each ship, scans all characters for a vr_shipcrew ZDOID equal to
                            // the ship's uid. The cost grows with ships times characters.
                            foreach (Character creature in Character.GetAllCharacters())
                            {
                                ZNetView view = creature != null ? creature.GetComponent<ZNetView>() : null;
                                if (view == null || !view.IsValid() || view.GetZDO().GetZDOID("vr_shipcrew") != shipView.GetZDO().m_uid) { continue; }
                                ++crew;
                                MonsterAI ai = creature.GetComponent<MonsterAI>();
                                // m_targetCreature is private, so it is read through reflection.
                                // Crew without a MonsterAI show "none".
                                Character target = ai ? AccessTools.Field(typeof(MonsterAI), "m_targetCreature").GetValue(ai) as Character : null;
                                bindings += " [" + creature.m_name + "->" + (target ? target.m_name : "none") + "]";
                            }
                            string status = "Ship " + ship.name + " pos=" + ship.transform.position +
                                " friendly=" + shipView.GetZDO().GetInt("vr_friendly", 0) + " crew=" + crew + bindings;
                            args.Context.AddString(status);
                            UnityEngine.Debug.Log("Valhalla review: " + status);
                        }
                        return;
                    }
                    if (action == "citizens")
                    {
                        // Lists allies strictly closer than 200 m with their owner ID, order value
                        // and current health.
                        foreach (Character resident in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
                        {
                            if (resident == null || !RealmAllies.Allied(resident) || Vector3.Distance(resident.transform.position,
                                player.transform.position) >= 200f) { continue; }
                            ZDO zdo = resident.GetComponent<ZNetView>().GetZDO();
                            string status = "Ally " + resident.m_name + " pos=" + resident.transform.position +
                                " owner=" + zdo.GetLong("vr_ally_owner", 0) +
                                " order=" + zdo.GetInt("vr_ally_order", 0) + " hp=" + resident.GetHealth();
                            args.Context.AddString(status);
                            UnityEngine.Debug.Log("Valhalla review: " + status);
                        }
                        return;
                    }
                    if (action == "structures")
                    {
                        // A SortedDictionary makes the material counts print in alphabetical key
                        // order.
                        SortedDictionary<string, int> counts = new SortedDictionary<string, int>();
                        int total = 0;
                        float health = 0f;
                        foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                        {
                            // Counts only objects whose vr_village int equals exactly 19.
                            if (view == null || !view.IsValid() || view.GetZDO().GetInt("vr_village", 0) != 19) { continue; }
                            GameObject prefab = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
                            if (prefab == null) { continue; }
                            ++total;
                            // The tests run in order: "grausten" anywhere in the name wins first,
                            // then the stone, wood and ashwood prefixes, and anything else is
                            // "other". For example, "Piece_grausten_wall" counts as grausten and
                            // "stone_floor" as stone.
                            string material = prefab.name.IndexOf("grausten", StringComparison.OrdinalIgnoreCase) >= 0 ? "grausten" :
                                prefab.name.StartsWith("stone", StringComparison.OrdinalIgnoreCase) ? "stone" :
                                prefab.name.StartsWith("wood", StringComparison.OrdinalIgnoreCase) ? "wood" :
                                prefab.name.StartsWith("ashwood", StringComparison.OrdinalIgnoreCase) ? "ashwood" : "other";
                            int current;
                            // TryGetValue leaves current at 0 for a new key, so the first hit
                            // stores 1.
                            counts.TryGetValue(material, out current);
                            counts[material] = current + 1;
                            WearNTear wear = view.GetComponent<WearNTear>();
                            // Adds the ZDO health, falling back to the prefab's m_health when the
                            // ZDO has none. Pieces without WearNTear add nothing but still count
                            // toward the total.
                            if (wear != null) { health += view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health); }
                        }
                        string status = "Valhalla structures: total=" + total + " healthSum=" + health;
                        foreach (KeyValuePair<string, int> pair in counts) { status += " " + pair.Key + "=" + pair.Value; }
                        args.Context.AddString(status);
                        UnityEngine.Debug.Log(status);
                        return;
                    }
                    if (action == "map")
                    {
                        // Opens the large map and hides the console so the map is visible.
                        if (Minimap.instance) { Minimap.instance.SetMapMode(Minimap.MapMode.Large); }
                        ((Terminal)Console.instance).m_chatWindow.gameObject.SetActive(false);
                        return;
                    }
                    if (action == "close")
                    {
                        ((Terminal)Console.instance).m_chatWindow.gameObject.SetActive(false);
                        return;
                    }
                    if (action == "look")
                    {
                        // Needs both yaw and pitch, parsed with invariant culture so "12.5" is
                        // read the same in every locale. NaN or infinite values abort without
                        // output.
                        if (args.Args.Length < 4 ||
                            !float.TryParse(args.Args[2], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float yaw) ||
                            !float.TryParse(args.Args[3], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float pitch) ||
                            float.IsNaN(yaw) || float.IsInfinity(yaw) ||
                            float.IsNaN(pitch) || float.IsInfinity(pitch)) { return; }
                        // Caps pitch to ±70 degrees, so "look 0 90" is applied as pitch 70.
                        pitch = Mathf.Clamp(pitch, -70f, 70f);
                        // Writes the private m_lookPitch so the player's stored pitch matches the
                        // direction set on the next line.
                        AccessTools.Field(typeof(Player), "m_lookPitch").SetValue(player, pitch);
                        // In Unity, positive pitch tilts the forward vector downward and yaw turns
                        // it about Y, so yaw 90 with pitch 0 faces +X.
                        player.SetLookDir(Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward, 0f);
                        // Invokes the private UpdateEyeRotation so the new view applies at once
                        // rather than on the next input update.
                        AccessTools.Method(typeof(Character), "UpdateEyeRotation").Invoke(player, null);
                        return;
                    }
                    // The fallback summary shows the name, position, health, god mode and death
                    // state.
                    string output = "QA player=" + player.GetPlayerName() + " pos=" + player.transform.position +
                        " hp=" + player.GetHealth() + " god=" + player.InGodMode() +
                        " dead=" + player.IsDead();
                    args.Context.AddString(output);
                    UnityEngine.Debug.Log("Valhalla review: " + output);
                },
                true, false, false, false, false, false, null, false, false, true);
            // Removes only recent named supply drops near the player. Inventories are untouched,
            // as the log line states.
            new Terminal.ConsoleCommand("vr_cleanupqa", "Solo ValhallaQA: rimuove i rifornimenti diagnostici recenti presso il punto iniziale.", delegate(Terminal.ConsoleEventArgs args)
            {
                Player player = Player.m_localPlayer;
                if (!filmMenu.Value || !RealmContent.InWorld() || player == null) { return; }
                // Allowed only for a character named ValhallaQA, ignoring case and outer spaces,
                // within 800 m of the origin on the ground plane. The check uses x²+z² against
                // 640000, which is 800², so x=600, z=600 gives 720000 and is refused.
                if (!string.Equals(player.GetPlayerName().Trim(), "ValhallaQA",
                    StringComparison.OrdinalIgnoreCase) ||
                    player.transform.position.x * player.transform.position.x +
                    player.transform.position.z * player.transform.position.z > 640000f) {
                    args.Context.AddString("Pulizia esclusivamente per ValhallaQA entro800m dall'origine. Personaggio: " + player.GetPlayerName() + " posizione=" + player.transform.position);
                    return; }
                // The set uses the default comparer, so prefab names must match exactly, including
                // case.
                HashSet<string> supplies = new HashSet<string>(new string[] {
                    "LoxPieUncooked", "BreadDough", "BakedPoteitrUncooked",
                    "MeadBaseHealthMajor", "MeadBaseStaminaMedium", "MeadBaseEitrMinor",
                    "MooseKebab", "OatmealLingonberryJam", "FishSoup",
                    "MeadHealthMajor", "MeadStaminaMedium", "MeadEitrMinor" });
                // Game-time ticks. The window keeps drops spawned within the last 60 minutes, with
                // both ends inclusive.
                long now = ZNet.instance.GetTime().Ticks;
                long oldest = now - TimeSpan.FromMinutes(60).Ticks;
                int removed = 0;
                foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    // Ignores drops farther than 80 m from the player.
                    if (!drop || Vector3.Distance(drop.transform.position,
                        player.transform.position) > 80f) { continue; }
                    ZNetView view = drop.GetComponent<ZNetView>();
                    if (!view || !view.IsValid()) { continue; }
                    GameObject prefab = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
                    // Drops without a spawn time read 0, which falls outside the window, so they
                    // are kept.
                    long spawned = view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
                    if (prefab && supplies.Contains(prefab.name) && spawned >= oldest && spawned <= now) {
                        view.ClaimOwnership(); ZNetScene.instance.Destroy(drop.gameObject); ++removed; }
                }
                args.Context.AddString("Rifornimenti diagnostici recenti rimossi: " + removed);
                UnityEngine.Debug.Log("Valhalla QA supply cleanup: " + removed +
                    " drops; only named supplies <=60min and <=80m at original spawn; inventories untouched.");
            }, isCheat: true, devCommand: true);
        }

        /// <summary>
        /// Runs each frame. It resets state out of the world, otherwise samples frame times and
        /// then may open the QA console once.
        /// </summary>
        void Update()
        {
            // Leaving the world resets the review console and the
            // performance sample.
            if (!RealmContent.InWorld() || !Player.m_localPlayer)
            {
                // Clearing these means a new world visit starts a fresh window and can open the
                // console again.
                reviewConsole = false;
                perfUntil = 0f;
                perfElapsed = perfWorst = 0f;
                perfFrames = 0;
                return;
            }
            // Called every in-world frame, before sampling.
            RealmPerformance.Report();
            // Starts the first 30-second window on the first in-world frame.
            if (perfUntil <= 0f) { perfUntil = Time.unscaledTime + 30f; }
            float delta = Time.unscaledDeltaTime;
            // Zero-length frames are skipped so they do not inflate the frame count.
            if (delta > 0f)
            {
                ++perfFrames;
                perfElapsed += delta;
                if (delta > perfWorst) { perfWorst = delta; }
            }
            // At the window end, avgFPS is frames divided by elapsed seconds. For example, 1800
            // frames over 30.0 s gives 60.0, and a worst delta of 0.05 s prints as 50.0 ms.
            if (Time.unscaledTime >= perfUntil)
            {
                if (perfElapsed > 0f)
                {
                    Debug.Log("Valhalla client performance: avgFPS=" + (perfFrames / perfElapsed).ToString("F1") +
                        " worstFrameMs=" + (perfWorst * 1000f).ToString("F1") + " samples=" + perfFrames);
                }
                // The next window starts from the current time, not from the old deadline, so any
                // overshoot is not carried over.
                perfUntil = Time.unscaledTime + 30f;
                perfElapsed = perfWorst = 0f;
                perfFrames = 0;
            }
            // Opens the console only with CinemaMenu on, not already done this visit, for
            // ValhallaQA, outside the intro, and when the console exists.
            if (this.filmMenu == null || !this.filmMenu.Value || this.reviewConsole || !string.Equals(Player.m_localPlayer.GetPlayerName(), "ValhallaQA", StringComparison.OrdinalIgnoreCase) || Player.m_localPlayer.InIntro() || Console.instance == null) { return; }
            // Opens the normal console command palette for the QA player only.
            this.reviewConsole = true;
            // Enables the console for the session first, so the window shown next can accept
            // commands.
            Console.SetConsoleEnabledForThisSession();
            ((Terminal)Console.instance).m_chatWindow.gameObject.SetActive(true);
            ((Terminal)Console.instance).m_input.ActivateInputField();
        }

        /// <summary>
        /// Shared gate for the three patches, evaluated each time they run. Every condition must
        /// hold: a live instance, inputLock, CinemaMenu on, in a realm world, and a local player
        /// named ValhallaQA.
        /// </summary>
        static private bool Controls()
        {
            return instance != null && instance.inputLock && instance.filmMenu != null &&
                instance.filmMenu.Value &&
                RealmContent.InWorld() && Player.m_localPlayer != null &&
                string.Equals(Player.m_localPlayer.GetPlayerName(), "ValhallaQA", StringComparison.OrdinalIgnoreCase);
        }

        [HarmonyPatch(typeof(Player), "SetMouseLook")]
        private static class ReviewLook
        {
            /// <summary>
            /// A Harmony prefix returning false skips the original SetMouseLook, so the mouse
            /// cannot turn the view while Controls holds.
            /// </summary>
            static private bool Prefix() { return !Controls(); }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class ReviewInput
        {
            /// <summary>
            /// Overrides the original result after it runs, so the player reads no gameplay input
            /// while Controls holds.
            /// </summary>
            static private void Postfix(ref bool __result)
            {
                if (Controls()) { __result = false; }
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class ReviewCursor
        {
            /// <summary>
            /// Runs after the camera's own capture logic and undoes its cursor lock, leaving a
            /// free, visible cursor for the console.
            /// </summary>
            static private void Postfix()
            {
                if (Controls())
                {
                    UnityEngine.Cursor.lockState = CursorLockMode.None;
                    UnityEngine.Cursor.visible = true;
                }
            }
        }

        [HarmonyPatch(typeof(CinematicsManager), "Awake")]
        private static class PreviewStartup
        {
            /// <summary>
            /// Reads the raw file text rather than filmMenu, so it does not depend on this
            /// component's Awake having run. It matches only the exact text "CinemaMenu = true" and
            /// then clears m_introOnStartup.
            /// </summary>
            static private void Postfix(CinematicsManager __instance)
            {
                string path = Path.Combine(Paths.ConfigPath, "ValhallaDiagnostics.cfg");
                if (File.Exists(path) && File.ReadAllText(path).Contains("CinemaMenu = true"))
                {
                    __instance.m_introOnStartup = false;
                }
            }
        }

        /// <summary>
        /// Applies 1 blunt damage credited to the local player, then compares health after 0.5 s.
        /// unchanged=True means the hit had no effect within a 0.001 tolerance.
        /// </summary>
        private IEnumerator FriendlyFireProbe(Character ally)
        {
            float before = ally.GetHealth();
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 1f;
            hit.SetAttacker(Player.m_localPlayer);
            ally.Damage(hit);
            // The wait gives the hit time to be applied before health is read again.
            yield return new WaitForSeconds(0.5f);
            // Unity's null check also catches an ally destroyed during the wait, and in that case
            // no result is printed.
            if (ally != null)
            {
                string result = "Valhalla friendly-fire probe: before=" + before + " after=" + ally.GetHealth() +
                    " unchanged=" + (Mathf.Abs(before - ally.GetHealth()) < 0.001f);
                UnityEngine.Debug.Log(result);
                if (Console.instance != null) { ((Terminal)Console.instance).AddString(result); }
            }
        }

        /// <summary>
        /// Draws only with CinemaMenu on. In a world it shows a console button, and on the main
        /// menu it shows the cinematic catalog.
        /// </summary>
        void OnGUI()
        {
            if (this.filmMenu == null || !this.filmMenu.Value) { return; }
            if (Player.m_localPlayer)
            {
                // Pressing the button turns the input freeze back on before opening the console.
                if (GUI.Button(new Rect(Screen.width - 490, 40, 235, 32), "Apri console locale (prova)"))
                {
                    inputLock = true;
                    Console.SetConsoleEnabledForThisSession();
                    if (Console.instance != null) { ((Terminal)Console.instance).m_chatWindow.gameObject.SetActive(true); ((Terminal)Console.instance).m_input.ActivateInputField(); }
                }
                // Returning here keeps the catalog code, which needs CinematicsManager, off while
                // in a world.
                return;
            }
            object cinema = Cinema();
            if (cinema == null) { return; }
            // IsPlaying is looked up by reflection. If it is not found, the check is skipped and
            // the menu stays drawable.
            var isPlaying = AccessTools.Method(typeof(CinematicsManager), "IsPlaying", Type.EmptyTypes);
            if (isPlaying != null && (bool)isPlaying.Invoke(cinema, null)) { return; }
            if (!catalogOpen)
            {
                if (GUI.Button(new Rect(Screen.width - 270, 40, 250, 36),
                    "Anteprime cinematics (locale)")) { catalogOpen = true; }
                return;
            }

            // Caps the window at 550 by 650 while keeping margins. On a 1920×1080 screen it is
            // 550×650 at x=685, and a 500-wide screen gets width 460.
            float width = Mathf.Min(550, Screen.width - 40);
            float height = Mathf.Min(650, Screen.height - 80);
            Rect area = new Rect((Screen.width - width) / 2f, 40, width, height);
            GUI.Box(area, "Filmati nativi: nessuno sblocco permanente");
            // The inner area is inset 15 px at the sides and 30 px at the top so it sits inside
            // the box title.
            GUILayout.BeginArea(new Rect(area.x + 15, area.y + 30,
                width - 30, height - 45));
            filmScroll = GUILayout.BeginScrollView(filmScroll);
            IEnumerable videos = AccessTools.Field(
                typeof(CinematicsManager), "m_videos").GetValue(cinema) as IEnumerable;
            if (videos != null)
            {
                foreach (object movie in videos)
                {
                    string name = (string)AccessTools.Field(
                        movie.GetType(), "m_name").GetValue(movie);
                    // Missing local platform clips are excluded instead of
                    // offering an apparently broken row.
                    object clip = AccessTools.Field(movie.GetType(), "m_videoClip").GetValue(movie);
                    // Clipless entries are left out here, unlike the console listing, which prints
                    // them as "unavailable".
                    if (clip == null) { continue; }
                    // Falls back to the raw name when Localization is not ready.
                    string label = Localization.instance != null ?
                        Localization.instance.Localize(name) : name;
                    if (GUILayout.Button(label, GUILayout.Height(34)))
                    {
                        // Closing before playback means the window is gone when the menu is drawn
                        // again.
                        catalogOpen = false;
                        foreach (MethodInfo method in typeof(CinematicsManager).GetMethods(
                          BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        {
                            if (method.Name == "Play" && method.GetParameters().Length == 2 &&
                                method.GetParameters()[0].ParameterType == typeof(string))
                            {
                                FejdStartup.instance.OnCinematicsPlay(name);
                                UnityEngine.Debug.Log("Valhalla cinematic preview: " +
                                    name + "; unlock state unchanged.");
                                break;
                            }
                        }
                        // Stops listing after a click, since the window is closing.
                        break;
                    }
                }
            }
            // Begin and End calls must stay paired. The early returns above all happen before
            // BeginArea, which keeps them balanced.
            GUILayout.EndScrollView();
            if (GUILayout.Button("Chiudi", GUILayout.Height(30))) { catalogOpen = false; }
            GUILayout.EndArea();
        }
    }

    /// <summary>
    /// Called every in-world frame on a client with a local player. The 30 s avgFPS sample and its
    /// log line are kept by RealmDiagnostics.Update itself, so there is nothing more to report here.
    /// </summary>
    public static class RealmPerformance
    {
        public static void Report() { }
    }
}
