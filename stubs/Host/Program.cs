// Stand-in game program. It does the host game's part and no more: it loads the plug-ins as BepInEx's
// chainloader does, loads content, signs the profile in, then runs commands from standard input: any
// [ConCommand] as the developer console runs it, and play commands that do what the game does at that point.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using EntityStates;
using RoR2;
using RoR2.Items;
using RoR2.Networking;
using RoR2.UI;
using RoR2.UI.LogBook;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace StandIn.Host;

/// <summary>
/// Parses the command line into the static fields, boots plug-ins, content and the first profile,
/// then reads standard input one line at a time. Text after '#' is dropped, each command is echoed
/// before it runs, and a failing command prints its inner exception while the loop goes on. Typing
/// quit or reaching the end of input tears down the plug-ins, the signed-in users and the network.
/// A run always begins on the host, which opens a server first, and every object the run creates is
/// kept in runObjects so that EndRun can destroy them together. Host and client exchange a single
/// message type carrying a string and a number. A joining client sends its survivor and platform
/// id, and the host answers with a welcome and the current run and scene, which the client then
/// sets up locally.
/// </summary>
static class Program
{
    static string gameRoot = "game";
    static ulong steamId;
    static string platformId;
    static readonly List<GameObject> plugins = new List<GameObject>();

    static int Main(string[] args)
    {
        var folders = new List<string>(); var profile = "Player";
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--game": gameRoot = args[++i]; break;
                case "--plugins": folders.Add(args[++i]); break;
                case "--profile": profile = args[++i]; break;
                case "--steam": steamId = ulong.Parse(args[++i]); break;
                case "--platform": platformId = args[++i]; break;
                default: Console.WriteLine("Usage: Host --game DIR --plugins DIR [--plugins DIR] [--profile NAME] [--steam ID] [--platform ID]"); return 2;
            }
        Boot(folders, profile);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var text = line.Split('#')[0].Trim();
            if (text == "") continue;
            Console.WriteLine("> " + text);
            if (text == "quit") break;
            try { Execute(text.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Console.WriteLine("Command failed: " + (e is TargetInvocationException t ? t.InnerException : e)); }
        }
        Quit();
        return 0;
    }

    /// <summary>The game's start: plug-ins, content, achievements, load event, then the profile's sign-in.</summary>
    static void Boot(List<string> folders, string profile)
    {
        Directory.CreateDirectory(gameRoot);
        if (steamId != 0) Facepunch.Steamworks.Client.Start(steamId);
        Chainloader.Initialize(Path.GetFullPath(gameRoot));
        var assemblies = folders.SelectMany(f => Directory.GetFiles(f, "*.dll")).Where(f => Path.GetFileName(f) != "GameStandIn.dll").Select(f => Assembly.LoadFrom(Path.GetFullPath(f))).ToList();
        plugins.AddRange(Chainloader.Load(assemblies).Select(p => p.gameObject));
        DevConsole.Register(assemblies.Append(typeof(Run).Assembly));
        RoR2.ContentManagement.ContentManager.LoadContent();
        RoR2Application.Loaded();
        SignIn(profile);
    }

    static void Quit()
    {
        foreach (var g in plugins) Object.Destroy(g);
        foreach (var u in LocalUserManager.readOnlyLocalUsersList.ToList()) LocalUserManager.SignOut(u);
        client?.Disconnect(); NetworkServer.Shutdown();
    }

    static LocalUser User => LocalUserManager.GetFirstLocalUser() ?? throw new InvalidOperationException("No local user is signed in");

    static SurvivorDef Survivor(string name) => SurvivorCatalog.FindSurvivorDef(name) ?? throw new ArgumentException("Unknown survivor " + name);

    static void Execute(string[] w)
    {
        switch (w[0])
        {
            case "signin": SignIn(w[1]); break;
            case "signout": LocalUserManager.SignOut(LocalUserManager.readOnlyLocalUsersList.First(u => u.userProfile.fileName == w[1])); break;
            case "survivor": User.survivor = Survivor(w[1]); if (client != null) SendAddPlayer(); break;
            case "run": StartRun(w[1]); break;
            case "scene": LoadScene(w[1]); break;
            case "karma": KarmaManager.instance.karmaEnabled = int.Parse(w[1]) > 0; KarmaManager.instance.karma = int.Parse(w[1]); break;
            case "state": SetState(w[1], w[2], true); break;
            case "force": SetState(w[1], w[2], false); break;
            case "spawn": Encounter(w[1]).BeginEncounter(); break;
            case "kill": Encounter(w[1]).combatSquad.KillAll(); break;
            case "outro": VoidRaidGauntletController.instance.SpawnOutroPortal(); break;
            case "meridian":
                var state = (MeridianEventState)Enum.Parse(typeof(MeridianEventState), w[1]);
                if (state == MeridianEventState.MeridianEventCleared) MeridianEventTriggerInteraction.instance.HandleMeridianEventClearedState(); else MeridianEventTriggerInteraction.instance.HandleNodeGateActivation(state);
                break;
            case "page": Page(w[1] == "ready"); break;
            case "pet": Object.FindObjectOfType<FrogController>().Pet(); break;
            case "die": User.cachedMaster.Kill(); break;
            case "gameover": GameOver(w[1] == "win"); break;
            case "wait": Engine.Run(float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture)); break;
            case "logbook": LogBookController.Open(); break;
            case "charselect": User.survivor = Survivor(w[1]); CharacterSelectController.Open(User, User.survivor); Engine.Run(0.5f); break;
            case "ui": Engine.Frame(); Console.WriteLine(Screen.Describe()); break;
            case "click": if (!Screen.Click(int.Parse(w[1]))) Console.WriteLine("No button " + w[1]); break;
            case "objectives": Engine.Run(0.5f); foreach (var p in Object.FindObjectsOfType<ObjectivePanelController>()) foreach (var l in p.lines) Console.WriteLine(l); break;
            case "skin": Skin(Survivor(w[1]), uint.Parse(w[2])); break;
            case "eclipse": User.userProfile.SetEclipseLevel(Survivor(w[1]), int.Parse(w[2])); break;
            case "profile": PrintProfile(User.userProfile); break;
            case "content": PrintContent(); break;
            case "save": Save(w[1]); break;
            case "load": Load(w[1]); break;
            case "host": StartServer(int.Parse(w[1])); Console.WriteLine("Hosting on 127.0.0.1:" + w[1]); break;
            case "join": Join(int.Parse(w[1])); break;
            default:
                if (!DevConsole.Has(w[0])) throw new ArgumentException("Unknown command " + w[0]);
                DevConsole.Run(w[0], w.Skip(1));
                break;
        }
    }

    static void SignIn(string name)
    {
        var user = LocalUserManager.SignIn(UserProfile.Load(Path.Combine(gameRoot, "UserProfiles"), name));
        if (NetworkServer.active || client != null) NetworkUserFor(user);
        Console.WriteLine("Signed in: " + name);
    }

    /// <summary>A local player's network user, made when the player enters a network session.</summary>
    static NetworkUser NetworkUserFor(LocalUser user)
    {
        if (user.currentNetworkUser) return user.currentNetworkUser;
        var go = new GameObject("NetworkUser", typeof(NetworkUser)); Object.DontDestroyOnLoad(go);
        var nu = go.GetComponent<NetworkUser>();
        nu.localUser = user; nu.id = steamId != 0 ? new NetworkUserId(steamId) : platformId != null ? new NetworkUserId(0, platformId) : default;
        user.currentNetworkUser = nu;
        return nu;
    }

    static void Page(bool ready)
    {
        var body = User.cachedBody ?? throw new InvalidOperationException("No body");
        var book = body.GetComponent<CursedBookBodyBehavior>() ?? body.gameObject.AddComponent<CursedBookBodyBehavior>();
        var index = DLC4Content.CursedBookSpells.Die.itemDef.itemIndex;
        var slot = book.GetSpellSlotFromItemIndex(index);
        if (slot == null) book.slots.Add(slot = new CursedBookBodyBehavior.SpellSlot { itemIndex = index });
        slot.uses = ready ? 1 : 0; slot.isConsumed = !ready;
    }

    static void Skin(SurvivorDef survivor, uint index)
    {
        var loadout = new Loadout(); User.userProfile.CopyLoadout(loadout);
        loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex(survivor.bodyPrefab), index);
        User.userProfile.SetLoadout(loadout);
    }

    static void PrintProfile(UserProfile p)
    {
        Console.WriteLine("Profile " + p.fileName + ": " + p.achievementsList.Count + " achievements, " + p.unlockables.Count + " unlockables");
        foreach (var a in p.achievementsList) Console.WriteLine("  achievement " + a + " (" + Language.GetString(AchievementManager.GetAchievementDef(a)?.nameToken) + ")");
        foreach (var u in p.unlockables) Console.WriteLine("  unlockable " + u);
        foreach (var s in p.loadout.bodyLoadoutManager.skins) Console.WriteLine("  skin " + BodyCatalog.GetBodyName(s.Key) + " " + s.Value + " (" + SkinCatalog.GetBodySkinDef(s.Key, (int)s.Value)?.name + ")");
        foreach (var e in p.eclipseLevels) Console.WriteLine("  eclipse " + e.Key + " " + e.Value);
    }

    static void PrintContent()
    {
        Console.WriteLine(UnlockableCatalog.defs.Count + " unlockables, " + AchievementManager.defs.Count + " achievements");
        foreach (var a in AchievementManager.allAchievementDefs) Console.WriteLine("  " + a.identifier + ": " + Language.GetString(a.nameToken) + " -> " + a.unlockableRewardIdentifier + " (" + Language.GetString(UnlockableCatalog.GetUnlockableDef(a.unlockableRewardIdentifier)?.nameToken) + ")");
        foreach (var body in BodyCatalog.bodies) foreach (var skin in SkinCatalog.GetBodySkinDefs(BodyCatalog.FindBodyIndex(body))) Console.WriteLine("  skin " + body.name + " " + skin.name + (skin.unlockableDef ? " unlocked by " + skin.unlockableDef.cachedName : ""));
    }

    // ---- Runs and scenes, on the host ----

    static readonly Dictionary<string, DifficultyIndex> difficulties = new Dictionary<string, DifficultyIndex>(StringComparer.OrdinalIgnoreCase)
        { ["Drizzle"] = DifficultyIndex.Easy, ["Rainstorm"] = DifficultyIndex.Normal, ["Monsoon"] = DifficultyIndex.Hard };
    static readonly List<GameObject> runObjects = new List<GameObject>();

    static DifficultyIndex Difficulty(string name) => difficulties.TryGetValue(name, out var d) ? d : (DifficultyIndex)Enum.Parse(typeof(DifficultyIndex), name, true);

    static void StartRun(string difficulty)
    {
        if (client != null) throw new InvalidOperationException("Only the host starts a run");
        if (Run.instance) throw new InvalidOperationException("A run is already active");
        StartServer(0);
        var d = Difficulty(difficulty);
        BeginRun(d, d >= DifficultyIndex.Eclipse1 ? typeof(EclipseRun) : typeof(Run));
        // Unlike the game, which picks the first stage at random from its stage-one scenes, every
        // run started here begins on golemplains.
        LoadScene("golemplains");
    }

    /// <summary>What the game does when a run starts: the run and its managers, a master per player, the HUD.</summary>
    static void BeginRun(DifficultyIndex difficulty, Type mode)
    {
        var go = new GameObject(mode.Name, mode, typeof(RunArtifactManager)); Object.DontDestroyOnLoad(go); runObjects.Add(go);
        var run = (Run)go.GetComponent(mode); run.selectedDifficulty = difficulty;
        foreach (var e in RoR2.ExpansionManagement.ExpansionCatalog.expansionDefs) run.expansions.Add(e);
        var karma = new GameObject("KarmaManager", typeof(KarmaManager)); Object.DontDestroyOnLoad(karma); runObjects.Add(karma);
        foreach (var nu in NetworkUser.readOnlyInstancesList.Where(n => n.localUser != null || NetworkServer.active)) MasterFor(nu);
        foreach (var u in LocalUserManager.readOnlyLocalUsersList)
        {
            var hud = ObjectivePanelController.Open(u.cachedMaster).gameObject; Object.DontDestroyOnLoad(hud); runObjects.Add(hud);
        }
        run.Begin();
        Console.WriteLine("Run started: " + difficulty + " (" + mode.Name + ")");
        if (NetworkServer.active) Broadcast(RunStartMsg, mode.Name, (ulong)difficulty);
    }

    static CharacterMaster MasterFor(NetworkUser nu)
    {
        if (nu.master) return nu.master;
        var go = new GameObject("PlayerMaster", typeof(CharacterMaster)); Object.DontDestroyOnLoad(go); runObjects.Add(go);
        nu.master = go.GetComponent<CharacterMaster>(); nu.master.teamIndex = TeamIndex.Player; nu.master.playerControlled = true;
        return nu.master;
    }

    static void LoadScene(string name)
    {
        if (!Run.instance) throw new InvalidOperationException("No run is active");
        Scenes.Load(name);
        if (NetworkServer.active)
        {
            foreach (var nu in NetworkUser.readOnlyInstancesList) if (nu.master && nu.GetSurvivorPreference()) nu.master.SpawnBody(nu.GetSurvivorPreference().bodyPrefab);
            Broadcast(SceneMsg, name, 0);
        }
        Console.WriteLine("Scene: " + name);
    }

    static void GameOver(bool win)
    {
        var run = Run.instance ?? throw new InvalidOperationException("No run is active");
        run.GameOver(new GameEndingDef { isWin = win, name = win ? "MainEnding" : "StandardLoss" });
        if (NetworkServer.active) Broadcast(GameOverMsg, win ? "win" : "lose", 0);
        EndRun();
        Console.WriteLine("Game over: " + (win ? "win" : "lose"));
    }

    static void EndRun()
    {
        foreach (var nu in NetworkUser.readOnlyInstancesList) nu.master = null;
        foreach (var g in runObjects) Object.Destroy(g);
        runObjects.Clear();
    }

    static void SetState(string machineName, string stateName, bool finish)
    {
        var machine = Object.FindObjectsOfType<EntityStateMachine>().FirstOrDefault(m => string.Equals(m.customName, machineName, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No state machine " + machineName);
        var type = typeof(EntityState).Assembly.GetTypes().FirstOrDefault(t => typeof(EntityState).IsAssignableFrom(t) && !t.IsAbstract && t.FullName.StartsWith(machine.family, StringComparison.Ordinal)
            && (t.FullName == machine.family + stateName || t.FullName.EndsWith("." + stateName, StringComparison.Ordinal) || t.FullName.EndsWith("+" + stateName, StringComparison.Ordinal))) ?? throw new ArgumentException("No state " + stateName + " for " + machineName);
        // As in the game, a state that ends on its own marks itself finished on the server before the machine moves on.
        if (finish && machine.state != null)
            for (var t = machine.state.GetType(); t != null; t = t.BaseType) t.GetField("finishedServer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)?.SetValue(machine.state, true);
        machine.SetState((EntityState)Activator.CreateInstance(type));
        Console.WriteLine(machineName + " -> " + type.FullName);
    }

    static ScriptedCombatEncounter Encounter(string name) => Object.FindObjectsOfType<ScriptedCombatEncounter>().FirstOrDefault(e => e.name == name) ?? throw new ArgumentException("No encounter " + name);

    // ---- ProperSave ----

    static void Save(string path)
    {
        var run = Run.instance ?? throw new InvalidOperationException("No run is active");
        var file = new ProperSave.SaveFile();
        file.run["difficulty"] = run.selectedDifficulty.ToString(); file.run["mode"] = run.GetType().Name; file.run["scene"] = SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName ?? "";
        file.Write(path);
        Console.WriteLine("Saved " + path);
    }

    static void Load(string path)
    {
        var file = ProperSave.SaveFile.Read(path);
        if (Run.instance) EndRun();
        StartServer(0);
        BeginRun((DifficultyIndex)Enum.Parse(typeof(DifficultyIndex), file.run["difficulty"]), file.run["mode"] == nameof(EclipseRun) ? typeof(EclipseRun) : typeof(Run));
        LoadScene(file.run["scene"]);
        ProperSave.Loading.Ended(file);
        Console.WriteLine("Loaded " + path);
    }

    // ---- The network session ----

    const short AddPlayerMsg = 1001, WelcomeMsg = 1002, RunStartMsg = 1003, SceneMsg = 1004, GameOverMsg = 1005;
    static NetworkClient client;

    sealed class GameMessage : MessageBase
    {
        public string Text; public ulong Number;
        public override void Serialize(NetworkWriter writer) { writer.Write(Text); writer.Write(Number); }
        public override void Deserialize(NetworkReader reader) { Text = reader.ReadString(); Number = reader.ReadUInt64(); }
    }

    static void Broadcast(short type, string text, ulong number) => NetworkServer.SendToAll(type, new GameMessage { Text = text, Number = number });

    static void StartServer(int port)
    {
        if (NetworkServer.active) return;
        if (client != null) throw new InvalidOperationException("A client cannot host");
        NetworkServer.Listen(port);
        NetworkServer.RegisterHandler(AddPlayerMsg, AddPlayer);
        NetworkServer.onDisconnect += conn => { foreach (var nu in NetworkManagerSystem.GetConnectionNetworkUsers(conn).ToList()) { Console.WriteLine("Player left: " + nu.id.value); if (nu.master) Object.Destroy(nu.master.gameObject); Object.Destroy(nu.gameObject); } };
        foreach (var u in LocalUserManager.readOnlyLocalUsersList) NetworkUserFor(u);
        NetworkManagerSystem.ServerStarted();
    }

    /// <summary>A joining player: its network user on the host, with its platform id, and a body if a run is on.</summary>
    static void AddPlayer(NetworkMessage msg)
    {
        var m = msg.ReadMessage<GameMessage>();
        var nu = NetworkManagerSystem.GetConnectionNetworkUsers(msg.conn).FirstOrDefault();
        if (!nu)
        {
            var go = new GameObject("NetworkUser", typeof(NetworkUser)); Object.DontDestroyOnLoad(go);
            nu = go.GetComponent<NetworkUser>(); nu.connection = msg.conn; nu.id = new NetworkUserId(m.Number);
            Console.WriteLine("Player joined: " + m.Number);
        }
        nu.survivorPreference = SurvivorCatalog.FindSurvivorDef(m.Text);
        msg.conn.Send(WelcomeMsg, new GameMessage { Number = nu.netId.Value });
        if (!Run.instance) return;
        var master = MasterFor(nu);
        if (!master.GetBody() && nu.survivorPreference) master.SpawnBody(nu.survivorPreference.bodyPrefab);
        msg.conn.Send(RunStartMsg, new GameMessage { Text = Run.instance.GetType().Name, Number = (ulong)Run.instance.selectedDifficulty });
        msg.conn.Send(SceneMsg, new GameMessage { Text = SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName });
    }

    static void Join(int port)
    {
        if (NetworkServer.active) throw new InvalidOperationException("The host cannot join");
        client = new NetworkClient();
        client.RegisterHandler(WelcomeMsg, msg => { NetworkUserFor(User).netId = new NetworkInstanceId((uint)msg.ReadMessage<GameMessage>().Number); Console.WriteLine("Joined as network user " + User.currentNetworkUser.netId.Value); });
        client.RegisterHandler(RunStartMsg, msg => { var m = msg.ReadMessage<GameMessage>(); if (Run.instance) EndRun(); BeginRun((DifficultyIndex)m.Number, m.Text == nameof(EclipseRun) ? typeof(EclipseRun) : typeof(Run)); });
        client.RegisterHandler(SceneMsg, msg => { var m = msg.ReadMessage<GameMessage>(); if (Run.instance) LoadScene(m.Text); });
        client.RegisterHandler(GameOverMsg, msg => { EndRun(); Console.WriteLine("Game over: " + msg.ReadMessage<GameMessage>().Text); });
        client.onDisconnect += _ => { client = null; EndRun(); NetworkManagerSystem.ClientStopped(); Console.WriteLine("Disconnected"); };
        client.Connect("127.0.0.1", port);
        NetworkManagerSystem.ClientStarted(client);
        SendAddPlayer();
        Console.WriteLine("Connected to 127.0.0.1:" + port);
    }

    static void SendAddPlayer() => client.connection.Send(AddPlayerMsg, new GameMessage { Text = User.survivor?.cachedName, Number = steamId });
}
