// Stand-in for the Jotunn modding library: its plug-in, the managers that add cloned items, pieces,
// prefabs, status effects, skills and translations to the game, and their config and entity types.
// The plug-in raises OnVanillaPrefabsAvailable once the game's item database and scene exist.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.24.3")]
    public sealed class Main : BaseUnityPlugin
    {
        private ObjectDB announced;

        private void Update()
        {
            if (!ObjectDB.instance || !ZNetScene.instance || announced == ObjectDB.instance) return;
            announced = ObjectDB.instance;
            Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        }
    }
}

namespace Jotunn.Utils
{
    /// <summary>Copies game prefabs into new prefabs and resolves the names configs refer to.</summary>
    public static class PrefabCloner
    {
        private static readonly MethodInfo MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public static T Copy<T>(T value) where T : class => value == null ? null : (T)MemberwiseClone.Invoke(value, null);

        public static GameObject Find(string name) =>
            (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null) ?? (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null)
            ?? throw new ArgumentException("Prefab " + name + " does not exist.");

        public static Piece.Requirement[] Requirements(RequirementConfig[] configs) =>
            (configs ?? Array.Empty<RequirementConfig>()).Select(c => new Piece.Requirement
            {
                m_resItem = Find(c.Item).GetComponent<ItemDrop>(), m_amount = c.Amount, m_amountPerLevel = c.AmountPerLevel, m_recover = c.Recover
            }).ToArray();

        public static CraftingStation Station(string name) =>
            string.IsNullOrEmpty(name) ? null : ZNetScene.instance?.GetPrefab(name)?.GetComponent<CraftingStation>();
    }
}

namespace Jotunn.Configs
{
    public sealed class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
    }

    public sealed class ItemConfig
    {
        public string Name, Description, CraftingStation, RepairStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
        public bool Enabled = true;
    }

    public sealed class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
        public bool Enabled = true;
    }

    public sealed class SkillConfig
    {
        public string Identifier, Name, Description;
        public float IncreaseStep = 1f;
        public Sprite Icon;
    }

    public static class PieceTables
    {
        public static string Hammer => "_HammerPieceTable";
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomRecipe
    {
        public Recipe Recipe { get; }
        public CustomRecipe(Recipe recipe) => Recipe = recipe;
    }

    /// <summary>A copy of a game item with its own definition and a recipe from the config.</summary>
    public sealed class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = Engine.ClonePrefab(PrefabCloner.Find(basePrefabName), name);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            var data = ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
            data.m_shared = PrefabCloner.Copy(data.m_shared);
            data.m_shared.m_attack = data.m_shared.m_attack?.Clone();
            data.m_shared.m_name = config.Name ?? data.m_shared.m_name;
            data.m_shared.m_description = config.Description ?? data.m_shared.m_description;
            data.m_dropPrefab = ItemPrefab;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = ItemDrop;
            recipe.m_enabled = config.Enabled;
            recipe.m_craftingStation = PrefabCloner.Station(config.CraftingStation);
            recipe.m_repairStation = PrefabCloner.Station(config.RepairStation);
            recipe.m_minStationLevel = config.MinStationLevel;
            recipe.m_resources = PrefabCloner.Requirements(config.Requirements);
            Recipe = new CustomRecipe(recipe);
        }
    }

    /// <summary>A copy of a game piece with its own name, table, category and cost.</summary>
    public sealed class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }

        public CustomPiece(string name, string basePrefabName, PieceConfig config)
        {
            PiecePrefab = Engine.ClonePrefab(PrefabCloner.Find(basePrefabName), name);
            Piece = PiecePrefab.GetComponent<Piece>();
            Piece.m_name = config.Name ?? Piece.m_name;
            Piece.m_description = config.Description ?? Piece.m_description;
            Piece.m_category = config.Category ?? Piece.m_category;
            Piece.m_enabled = config.Enabled;
            Piece.m_craftingStation = PrefabCloner.Station(config.CraftingStation);
            Piece.m_resources = PrefabCloner.Requirements(config.Requirements);
            PieceTable = config.PieceTable;
        }
    }

    public sealed class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        /// <summary>
        /// The fixReference argument is ignored in this stub, while Jotunn uses it to have mock
        /// references in the effect resolved.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;
    }

    public sealed class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            // Translations for any language other than English are dropped here and English ones
            // go straight into the game's Localization, whereas Jotunn keeps translations for
            // every language.
            if (language != "English") return;
            foreach (var pair in translations) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A new prefab: a unit cube, optionally networked.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = Engine.Prefab(name);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            prefab.AddComponent<BoxCollider>();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<MeshFilter>();
            return prefab;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (!ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddItem(CustomItem item)
        {
            // This stub writes straight into ObjectDB.instance, so it needs the item database to
            // exist already, whereas Jotunn holds custom items and registers them whenever the
            // item database loads.
            var db = ObjectDB.instance;
            if (db.GetItemPrefab(item.ItemPrefab.name)) return false;
            db.m_items.Add(item.ItemPrefab);
            db.m_recipes.Add(item.Recipe.Recipe);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            var db = ObjectDB.instance;
            if (db.GetStatusEffect(statusEffect.StatusEffect.name.GetStableHashCode())) return false;
            db.m_StatusEffects.Add(statusEffect.StatusEffect);
            return true;
        }
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Adds the piece to the named build table, found on the tools in the item database.</summary>
        public bool AddPiece(CustomPiece piece)
        {
            // The build table is looked up in the live item database at call time, so unlike
            // Jotunn, which registers pieces when the game loads, this stub rejects a piece if the
            // table is not loaded yet.
            var table = ObjectDB.instance.m_items.Select(item => item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces)
                .FirstOrDefault(t => t && t.name == piece.PieceTable);
            if (!table || table.m_pieces.Contains(piece.PiecePrefab)) return false;
            table.m_pieces.Add(piece.PiecePrefab);
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            return true;
        }
    }

    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
    }

    /// <summary>Registers custom skills; each identifier gets its own skill type.</summary>
    public sealed class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();
        private readonly Dictionary<Skills.SkillType, SkillConfig> skills = new Dictionary<Skills.SkillType, SkillConfig>();

        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            var type = (Skills.SkillType)(1000 + Math.Abs(skillConfig.Identifier.GetStableHashCode() % 100000));
            skills[type] = skillConfig;
            return type;
        }

        public Skills.SkillType AddSkill(string identifier, string name, string description, float increaseStep, Sprite icon) =>
            AddSkill(new SkillConfig { Identifier = identifier, Name = name, Description = description, IncreaseStep = increaseStep, Icon = icon });

        public SkillConfig GetSkill(Skills.SkillType type) => skills.TryGetValue(type, out var config) ? config : null;
    }
}
