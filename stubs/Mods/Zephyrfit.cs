// Stand-in for the Zephyrfit Taming mod (Zephyrfit.Taming, version 0.1.67): its plug-in and the
// parts of it other mods reach. Tamed creatures get a sex whose factor scales their maximum health
// (SexStats); tamed bears and small tames defend their master (BearDefense, SmallTameDefense); a
// saddled tame takes guard orders (MountGuardOrders); a follower's body lets its master pass
// through (FollowerContact). Its Harmony patches hook the game where the mod does: taming and level
// changes refresh the health, and a tame told to follow a player gets a FollowerContact.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Zephyrfit.Taming
{
    [BepInPlugin("Zephyrfit.Taming", "Zephyrfit Taming", "0.1.67")]
    public sealed class TamingPlugin : BaseUnityPlugin
    {
        /// <summary>True once the settings are bound; until then the health rules are unknown.</summary>
        public static bool ConfigReady;
        internal static ConfigEntry<float> MaleHealth, FemaleHealth;
        private Harmony harmony;

        private void Awake()
        {
            MaleHealth = Config.Bind("Sex", "MaleHealth", 1.2f, "Health factor of tamed males.");
            FemaleHealth = Config.Bind("Sex", "FemaleHealth", 1.1f, "Health factor of tamed females.");
            ConfigReady = true;
            harmony = new Harmony("Zephyrfit.Taming");
            harmony.Patch(AccessTools.Method(typeof(Tameable), nameof(Tameable.Tame)), postfix: new HarmonyMethod(typeof(TamingPlugin), nameof(Tamed)));
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.SetLevel)), postfix: new HarmonyMethod(typeof(TamingPlugin), nameof(LevelSet)));
            harmony.Patch(AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.SetFollowTarget)), postfix: new HarmonyMethod(typeof(TamingPlugin), nameof(FollowSet)));
        }

        private void OnDestroy()
        {
            ConfigReady = false;
            harmony?.UnpatchAll(harmony.Id);
        }

        private static void Tamed(Tameable __instance) => SexStats.Refresh(__instance.GetComponent<Character>());
        private static void LevelSet(Character __instance) => SexStats.Refresh(__instance);

        private static void FollowSet(MonsterAI __instance, GameObject go)
        {
            var master = go ? go.GetComponent<Player>() : null;
            var character = __instance.GetComponent<Character>();
            if (!master || !character || !character.IsTamed()) return;
            var contact = __instance.GetComponent<FollowerContact>() ?? __instance.gameObject.AddComponent<FollowerContact>();
            contact.master = master;
        }
    }

    public static class SexStats
    {
        private static readonly int SexKey = "zf_sex_v1".GetStableHashCode();
        private static readonly int BaseKey = "zf_sex_hp_base_v1".GetStableHashCode();
        private static readonly int MaximumKey = "zf_sex_hp_cap_v1".GetStableHashCode();

        /// <summary>Tamed creatures have a sex; players and wild creatures do not.</summary>
        public static bool Supported(Component creature)
        {
            var character = creature ? creature.GetComponent<Character>() : null;
            return character && !character.IsPlayer() && creature.GetComponent<Tameable>() && character.IsTamed();
        }

        /// <summary>The sex is rolled once and kept in the object data: 1 male, 2 female.</summary>
        private static int Sex(Character creature)
        {
            var data = creature.m_nview.GetZDO();
            var sex = data.GetInt(SexKey);
            if (sex == 0 && creature.m_nview.IsOwner()) data.Set(SexKey, sex = Random.value < 0.5f ? 1 : 2);
            return sex;
        }

        public static float HealthFactor(Character creature) =>
            Sex(creature) == 1 ? TamingPlugin.MaleHealth.Value : TamingPlugin.FemaleHealth.Value;

        /// <summary>
        /// Scales the maximum health by the sex factor. A maximum this mod wrote itself already holds
        /// the factor, so its recorded base is scaled again instead; any other maximum is a new base.
        /// </summary>
        public static void Refresh(Character creature)
        {
            if (!TamingPlugin.ConfigReady || !Supported(creature) || !creature.m_nview.IsOwner()) return;
            var data = creature.m_nview.GetZDO();
            var current = creature.GetMaxHealth();
            var recorded = data.GetFloat(BaseKey);
            var baseHealth = recorded > 0f && current == data.GetFloat(MaximumKey) ? recorded : current;
            data.Set(BaseKey, baseHealth);
            NativeHealth(creature, baseHealth * HealthFactor(creature), true);
        }

        /// <summary>Writes the maximum health and records it; keepFraction keeps the health share.</summary>
        public static void NativeHealth(Character creature, float maximum, bool keepFraction)
        {
            var previous = creature.GetMaxHealth();
            var health = creature.GetHealth();
            creature.SetMaxHealth(maximum);
            creature.m_nview.GetZDO().Set(MaximumKey, maximum);
            if (keepFraction && previous > 0f) creature.SetHealth(maximum * health / previous);
        }
    }

    public static class BearDefense
    {
        /// <summary>Tamed bears defend their master.</summary>
        public static bool Applies(Character creature) =>
            creature && creature.IsTamed() && creature.gameObject.name.Replace("(Clone)", "") is "Bjorn" or "Unbjorn";
    }

    public static class SmallTameDefense
    {
        /// <summary>Tames of at most 100 base health defend their master too.</summary>
        public static bool Applies(Character creature) =>
            creature && !creature.IsPlayer() && creature.IsTamed() && creature.GetMaxHealthBase() <= 100f;
    }

    public static class MountGuardOrders
    {
        /// <summary>A saddled tame this peer owns can take guard orders; its view is handed out.</summary>
        public static bool Ready(MonsterAI ai, out ZNetView view)
        {
            view = ai ? ai.GetComponent<ZNetView>() : null;
            var character = ai ? ai.GetComponent<Character>() : null;
            return view && view.IsOwner() && character && character.IsTamed() && view.GetZDO().GetBool(ZDOVars.s_haveSaddle);
        }
    }

    /// <summary>While a follower follows its master, its body lets the master pass through.</summary>
    public sealed class FollowerContact : MonoBehaviour
    {
        public Player master;

        private void Update()
        {
            if (!master) return;
            var ai = GetComponent<MonsterAI>();
            if (!ai || ai.GetFollowTarget() != master.gameObject)
            {
                Restore();
                return;
            }
            var body = GetComponent<CapsuleCollider>();
            if (body) body.isTrigger = true;
        }

        /// <summary>Makes the body solid again and forgets the master.</summary>
        private void Restore()
        {
            var body = GetComponent<CapsuleCollider>();
            if (body) body.isTrigger = false;
            master = null;
        }
    }
}
