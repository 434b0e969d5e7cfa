/*
 * Builds a test host for the companion plug-in. The constructor points BepInEx's config path at a
 * folder, creates the object and routing managers and the network and game objects, registers
 * item, creature, player and piece prefabs, then spawns the local player. A test calls Set for
 * config values, then Load for any dependency plug-ins, then Start. Start writes the .cfg file and
 * only then adds DraleVia.Plugin, so every Set must come before it. Step advances frames through
 * Engine. Dispose clears the static state these steps set and deletes the config folder only when
 * the world created it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DraleVia.Example;

/// <summary>
/// The host's part, done as the game and the plug-in loader would: the network session, the scene
/// with its prefabs, the item database, the local player, the loaded plug-ins and the frame loop.
/// </summary>
public sealed class World : IDisposable
{
    /// <summary>
    /// Player id given to the local player; AddPeer takes its own player ids.
    /// </summary>
    public const long LocalPlayerId = 100;
    /// <summary>
    /// 1 for a server world and 2 for a client; also handed to the ZDOMan constructor.
    /// </summary>
    public readonly long Uid;
    public readonly string ConfigPath;
    public readonly ZNet Net;
    public readonly ZNetScene Scene;
    public readonly ObjectDB Items;
    public readonly MessageHud Hud;
    public readonly GameObject Manager;
    public readonly Player Player;
    public BaseUnityPlugin Plugin { get; private set; }
    /// <summary>
    /// Keyed by section and key, so a second Set for the same pair replaces the first; nothing is
    /// written until Start.
    /// </summary>
    private readonly Dictionary<(string, string), string> settings = new();
    /// <summary>
    /// True only when the constructor made its own temporary folder; Dispose deletes the folder
    /// only then, so a folder the caller passed in survives.
    /// </summary>
    private readonly bool temporaryConfig;

    /// <summary>A world on a server (uid 1) or a client (uid 2), with its local player at the origin.</summary>
    public World(bool server = true, string configPath = null)
    {
        Uid = server ? 1 : 2;
        temporaryConfig = configPath == null;
        // A GUID in "N" format gives each world its own temporary folder, so two worlds never
        // share a config file.
        ConfigPath = configPath ?? Path.Combine(Path.GetTempPath(), "dralevia-" + Guid.NewGuid().ToString("N"));
        // This is a static shared by the whole process, so a later World overwrites it.
        Paths.ConfigPath = ConfigPath;
        // Neither instance is stored here; Dispose later resets ZDOMan.instance and
        // ZRoutedRpc.instance.
        new ZDOMan(Uid);
        new ZRoutedRpc(server);
        var network = new GameObject("_NetworkManager");
        Net = network.AddComponent<ZNet>();
        Net.m_isServer = server;
        Scene = network.AddComponent<ZNetScene>();
        var game = new GameObject("_GameMain");
        Items = game.AddComponent<ObjectDB>();
        Hud = game.AddComponent<MessageHud>();
        game.AddComponent<EnvMan>();
        game.AddComponent<ZoneSystem>();
        game.AddComponent<Menu>();
        game.AddComponent<GameCamera>();
        // Must run before the Spawn call below, because Spawn looks prefabs up in Scene.
        AddPrefabs();
        Player = Spawn("Player", Vector3.zero).GetComponent<Player>();
        Player.SetPlayerID(LocalPlayerId, "Ragnar");
        // Makes this the static local player, which is what CompanionMenu.Update reads.
        Player.m_localPlayer = Player;
        // Load and Start attach their plug-in components to this object.
        Manager = new GameObject("BepInEx_Manager");
    }

    /// <summary>Writes a setting into the plug-in's config file before it starts.</summary>
    public void Set(string section, string key, string value) => settings[(section, key)] = value;

    /// <summary>Loads another plug-in, as the loader does before the plug-ins that depend on it.</summary>
    public T Load<T>(string version = null) where T : BaseUnityPlugin, new()
    {
        var plugin = Manager.AddComponent<T>();
        // T must carry a BepInPlugin attribute: without one, metadata is null and the next line
        // throws.
        var metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
        // Only the version is replaced. The GUID and name still come from the attribute, so code
        // reading PluginInfos sees the given version.
        if (version != null) metadata = new BepInPlugin(metadata.GUID, metadata.Name, version);
        // This uses the indexer, so loading the same GUID twice replaces the earlier entry instead
        // of throwing.
        Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
        return plugin;
    }

    /// <summary>Starts the companion plug-in: its Awake runs and patches the game.</summary>
    public DraleVia.Plugin Start()
    {
        var file = Path.Combine(ConfigPath, DraleVia.Plugin.Guid + ".cfg");
        Directory.CreateDirectory(ConfigPath);
        // GroupBy keeps first-seen order, so each section becomes a "[section]" header followed by
        // "key = value" lines. For example, Set("General", "Enabled", "false") writes "[General]"
        // and then "Enabled = false".
        File.WriteAllLines(file, settings.GroupBy(s => s.Key.Item1)
            .SelectMany(g => new[] { "[" + g.Key + "]" }.Concat(g.Select(s => s.Key.Item2 + " = " + s.Value))));
        // The file already exists when the component is added, so the plug-in finds these settings
        // when it binds its config.
        var plugin = Manager.AddComponent<DraleVia.Plugin>();
        Plugin = plugin;
        return plugin;
    }

    /// <summary>
    /// Advances the loop by the given number of frames, each lasting deltaTime seconds; by default
    /// that is one step of 0.02 s.
    /// </summary>
    public void Step(int frames = 1, float deltaTime = 0.02f) => Engine.Steps(frames, deltaTime);

    /// <summary>
    /// An unknown prefab name throws ArgumentException here, instead of passing null to
    /// Instantiate.
    /// </summary>
    public GameObject Spawn(string prefab, Vector3 position) =>
        Object.Instantiate(Scene.GetPrefab(prefab) ?? throw new ArgumentException("No prefab " + prefab), position, Quaternion.identity);

    /// <summary>Tames a creature the way feeding does: its taming time runs out, then it is tamed.</summary>
    public static Tameable Tame(GameObject creature)
    {
        var tame = creature.GetComponent<Tameable>();
        // Taking away the whole m_tamingTime leaves no taming time before Tame runs.
        tame.DecreaseRemainingTime(tame.m_tamingTime);
        tame.Tame();
        return tame;
    }

    /// <summary>Another player's peer, with its character in this world; for a client the first peer is the server.</summary>
    public Player AddPeer(long uid, string name, long playerId, Vector3 position)
    {
        var player = Spawn("Player", position).GetComponent<Player>();
        player.SetPlayerID(playerId, name);
        // The character's ZDO is owned by the peer's uid, not by this world.
        player.m_nview.GetZDO().SetOwner(uid);
        Net.GetPeers().Add(new ZNetPeer { m_uid = uid, m_characterID = player.GetZDOID(), m_playerName = name });
        return player;
    }

    /// <summary>
    /// Builds a networked item prefab but registers it nowhere: AddPrefabs adds it to Items and
    /// Scene. Tools pass a maxStack of 1.
    /// </summary>
    public static GameObject Item(string name, string itemName, int maxStack = 50)
    {
        var prefab = Engine.Prefab(name);
        prefab.AddComponent<ZNetView>();
        var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = itemName;
        shared.m_maxStackSize = maxStack;
        return prefab;
    }

    /// <summary>A creature that bites, eats the given foods and can be tamed.</summary>
    public static GameObject Creature(string name, float health, Character.Faction faction, float bite, params GameObject[] foods)
    {
        var prefab = Engine.Prefab(name);
        prefab.layer = LayerMask.NameToLayer("character");
        prefab.AddComponent<ZNetView>();
        var body = prefab.AddComponent<Humanoid>();
        body.m_name = name;
        body.m_health = health;
        body.m_faction = faction;
        body.m_rightItem = new ItemDrop.ItemData();
        body.m_rightItem.m_shared.m_name = name + " bite";
        body.m_rightItem.m_shared.m_damages.m_slash = bite;
        // Each food must have an ItemDrop, because that component goes into the consume list; with
        // no foods, the list is empty.
        prefab.AddComponent<MonsterAI>().m_consumeItems = foods.Select(f => f.GetComponent<ItemDrop>()).ToList();
        // Tame runs out this 60 s in a single call.
        prefab.AddComponent<Tameable>().m_tamingTime = 60f;
        prefab.AddComponent<Animator>();
        prefab.AddComponent<CharacterAnimEvent>();
        prefab.AddComponent<CapsuleCollider>();
        return prefab;
    }

    /// <summary>
    /// Unlike Item and Creature, this registers the piece in Scene itself, which is why it is an
    /// instance method.
    /// </summary>
    private GameObject Piece(string name, string pieceName)
    {
        var prefab = Engine.Prefab(name);
        prefab.layer = LayerMask.NameToLayer("piece");
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Piece>().m_name = pieceName;
        prefab.AddComponent<BoxCollider>();
        prefab.AddComponent<MeshRenderer>();
        prefab.AddComponent<MeshFilter>();
        Scene.m_prefabs.Add(prefab);
        return prefab;
    }

    private void AddPrefabs()
    {
        var meat = Item("RawMeat", "$item_meat_raw");
        var fish = Item("FishRaw", "$item_fish_raw");
        var staff = Item("StaffSkeleton", "$item_stafflightning", 1);
        var hammer = Item("Hammer", "$item_hammer", 1);
        var table = Engine.Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        table.name = "_HammerPieceTable";
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        Items.m_items.AddRange(new[]
        {
            meat, fish, staff, hammer, Item("SurtlingCore", "$item_surtlingcore"), Item("ElderBark", "$item_elderbark"),
            Item("Iron", "$item_iron"), Item("Crystal", "$item_crystal"), Item("Stone", "$item_stone"),
            Item("Upgrader0Weapon", "$item_upgrader_weapon")
        });
        // Every item also goes into Scene, so Spawn can create items.
        Scene.m_prefabs.AddRange(Items.m_items);

        var player = Engine.Prefab("Player");
        player.layer = LayerMask.NameToLayer("character");
        player.AddComponent<ZNetView>();
        player.AddComponent<Player>().m_health = 100f;
        player.AddComponent<PlayerController>();
        player.AddComponent<CapsuleCollider>();
        var wolf = Creature("Wolf", 80f, Character.Faction.ForestMonsters, 10f, meat);
        var cub = Creature("Wolf_cub", 20f, Character.Faction.ForestMonsters, 2f, meat);
        // The cub grows into the wolf and the wolf breeds cubs, so the two prefabs refer to each
        // other.
        cub.AddComponent<Growup>().m_grownPrefab = wolf;
        wolf.AddComponent<Procreation>().m_offspring = cub;
        Scene.m_prefabs.AddRange(new[]
        {
            player, wolf, cub, Creature("Boar", 20f, Character.Faction.AnimalsVeg, 5f, meat),
            Creature("Greyling", 30f, Character.Faction.ForestMonsters, 5f), Creature("BMP_NeckFriendly", 40f, Character.Faction.AnimalsVeg, 3f)
        });
        Piece("guard_stone", "$piece_guardstone").AddComponent<PrivateArea>();
        Piece("forge", "$piece_forge").AddComponent<CraftingStation>().m_name = "$piece_forge";
    }

    public void Dispose()
    {
        // Resets every static the world set, so the next World starts from scratch.
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        Player.m_localPlayer = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        if (temporaryConfig && Directory.Exists(ConfigPath)) Directory.Delete(ConfigPath, true);
    }
}
