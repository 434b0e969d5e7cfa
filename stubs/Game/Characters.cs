// Stand-in for the game's characters: health and level in the object data, damage and death,
// walking, collision layers, status effects, skills, attacks and the player.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Boss, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();
    public ZNetView m_nview;
    public HitData m_lastHit;
    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 10f;
    public float m_speed = 2f;
    public float m_runSpeed = 6f;
    public float m_turnSpeed = 300f;
    public bool m_attached;
    /// <summary>Where the character walks this frame (set by its AI or controls); zero stands still.</summary>
    public Vector3 m_moveDir;
    public bool m_run;
    /// <summary>The speed the last UpdateWalking moved at, after status effects.</summary>
    public float m_currentSpeed;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    private float m_staggerDamage;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview) m_nview.Register<HitData>("RPC_Damage", (sender, hit) => Damage(hit));
        s_characters.Add(this);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        UpdateLayer();
        if (!m_nview.IsOwner() || IsDead()) return;
        m_seman.Update(Time.fixedDeltaTime);
        UpdateWalking(Time.fixedDeltaTime);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    private ZDO Data => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public ZDOID GetZDOID() => Data?.m_uid ?? ZDOID.None;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();
    public Faction GetFaction() => m_faction;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => Data?.GetBool(ZDOVars.s_dead) ?? false;
    public bool IsTamed() => Data?.GetBool(ZDOVars.s_tamed) ?? false;
    public bool IsAttached() => m_attached;
    public virtual bool InAttack() => false;
    public virtual void OnTargeted(bool sensed, bool alerted) { }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public void SetTamed(bool tamed)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public int GetLevel() => Data?.GetInt(ZDOVars.s_level, 1) ?? 1;

    public void SetLevel(int level)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetMaxHealth(GetMaxHealthBase() * Math.Max(1, level));
    }

    public float GetMaxHealthBase() => m_health;
    public float GetMaxHealth() => Data?.GetFloat(ZDOVars.s_maxHealth, GetMaxHealthBase() * Math.Max(1, GetLevel())) ?? m_health;
    public float GetHealth() => Data?.GetFloat(ZDOVars.s_health, GetMaxHealth()) ?? m_health;

    public void SetMaxHealth(float health)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public void SetHealth(float health)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead()) SetHealth(Math.Min(GetMaxHealth(), GetHealth() + hp));
    }

    public virtual string GetHoverName()
    {
        var tame = GetComponent<Tameable>();
        return tame ? tame.GetHoverName() : Localization.instance.Localize(m_name);
    }

    public string GetHoverText()
    {
        var tame = GetComponent<Tameable>();
        return tame ? tame.GetHoverText() : "";
    }

    /// <summary>A hit lands on the owner, which applies it.</summary>
    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner()) { m_nview.InvokeRPC("RPC_Damage", hit); return; }
        if (IsDead()) return;
        m_lastHit = hit;
        AddStaggerDamage(hit.GetTotalDamage(), hit.m_dir, hit);
        // The total goes on unchanged here. The game's damage handling first applies the
        // character's resistances and armor.
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    /// <summary>Staggers once the damage taken since the last stagger reaches 40% of maximum health.</summary>
    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        // Only counts, resets and returns true here. The game's Character also makes the character
        // stagger once the threshold is reached.
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * 0.4f) return false;
        m_staggerDamage = 0f;
        return true;
    }

    /// <summary>
    /// The damage-text flag, the effects flag and the modifier are ignored here. In the game they
    /// drive the floating damage number and the hit effects.
    /// </summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        if (IsDead()) return;
        var health = GetHealth() - hit.GetTotalDamage();
        SetHealth(Math.Max(0f, health));
        if (health <= 0f) OnDeath();
    }

    /// <summary>
    /// Only marks the character dead and destroys it here. The game also plays death effects and
    /// spawns the character's drops.
    /// </summary>
    public void OnDeath()
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_nview.Destroy();
    }

    /// <summary>The owner's body is solid; other peers' copies are ghosts without collision.</summary>
    public void UpdateLayer()
    {
        var body = GetCollider();
        if (!body) return;
        var owner = m_nview.IsOwner();
        body.gameObject.layer = LayerMask.NameToLayer(owner ? "character" : "character_ghost");
        body.enabled = owner;
    }

    /// <summary>Moves along m_moveDir at walking or running speed, as changed by status effects.</summary>
    public void UpdateWalking(float dt)
    {
        var speed = m_run ? m_runSpeed : m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        var turnSpeed = m_turnSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref turnSpeed, m_moveDir);
        m_currentSpeed = m_moveDir == Vector3.zero ? 0f : speed;
        if (m_currentSpeed <= 0f) return;
        transform.forward = m_moveDir.normalized;
        // Moves the transform directly. The game's Character drives its rigidbody's velocity
        // instead, so collisions and slopes still apply.
        transform.position += m_moveDir.normalized * (m_currentSpeed * dt);
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public Attack m_currentAttack;
    private float m_attackTimer;
    protected Inventory m_inventory;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack != null && (m_attackTimer -= Time.fixedDeltaTime) <= 0f) m_currentAttack = null;
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public Inventory GetInventory() => m_inventory;
    public override bool InAttack() => m_currentAttack != null;

    /// <summary>Swings the current weapon: the attack pays its cost and hits the target in reach.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (InAttack() || weapon?.m_shared.m_attack == null || IsDead()) return false;
        var attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon, target)) return false;
        m_currentAttack = attack;
        m_attackTimer = attack.m_attackDuration;
        return true;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !inventory.RemoveItem(item, amount)) return false;
        var drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, Quaternion.identity);
        return drop;
    }
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public float m_eitr = 100f;
    public float m_maxEitr = 100f;
    public bool m_teleporting;
    public float m_lookYaw, m_lookPitch;
    private Skills m_skills;

    public override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        s_players.Add(this);
        // The owner keeps the player's health in the object data, where other peers read it.
        if (m_nview && m_nview.IsOwner()) SetHealth(GetHealth());
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;

    public void SetPlayerID(long playerID, string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName) : "";
    public override string GetHoverName() => GetPlayerName();
    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;

    public Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public float GetEitr() => m_eitr;
    public void UseEitr(float eitr) => m_eitr = Math.Max(0f, m_eitr - eitr);
    public void AddEitr(float eitr) => m_eitr = Math.Min(m_maxEitr, m_eitr + eitr);
    public void UseHealth(float hp) { if (hp > 0f) SetHealth(GetHealth() - hp); }
    public bool IsTeleporting() => m_teleporting;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool TakeInput() => !IsDead() && !m_teleporting;

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack)
    {
        m_moveDir = movedir;
        if (attack || attackHold) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw += mouseLook.x;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
    }
}

public sealed class CharacterAnimEvent : MonoBehaviour
{
    public Animator m_animator;
    public Character m_character;
    /// <summary>Seconds the animation stays frozen, as after a heavy hit.</summary>
    public float m_pauseTimer;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_animator = GetComponent<Animator>();
    }

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_animator || m_pauseTimer <= 0f) return;
        m_pauseTimer -= fixedDeltaTime;
        m_animator.speed = m_pauseTimer > 0f ? 0f : 1f;
    }
}

public sealed class SEMan
{
    public Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView view)
    {
        m_character = character;
        m_nview = view;
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        var baseSpeed = speed;
        foreach (var effect in m_statusEffects) effect.ModifySpeed(baseSpeed, ref speed);
    }

    /// <summary>Adds a copy of the effect, or restarts the copy that is already active.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel, short ignored)
    {
        // itemLevel and skillLevel are unused here. The game passes them to the new copy's
        // SetLevel.
        var active = m_statusEffects.FirstOrDefault(effect => effect.name == statusEffect.name);
        if (active) { if (resetTime) active.m_time = 0f; return active; }
        var copy = statusEffect.Clone();
        copy.m_character = m_character;
        m_statusEffects.Add(copy);
        return copy;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var effect = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return effect ? AddStatusEffect(effect, resetTime, itemLevel, skillLevel, 0) : null;
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(effect => effect.name.GetStableHashCode() == nameHash);

    public void Update(float dt)
    {
        foreach (var effect in m_statusEffects.ToArray())
        {
            effect.m_time += dt;
            if (effect.m_ttl > 0f && effect.m_time >= effect.m_ttl) m_statusEffects.Remove(effect);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;

    /// <summary>A copy under the same name, which HaveStatusEffect and AddStatusEffect look up.</summary>
    public StatusEffect Clone()
    {
        var copy = (StatusEffect)Instantiate(this);
        copy.name = name;
        return copy;
    }
    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
}

public sealed class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
}

public sealed class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Axes = 7, BloodMagic = 10, Pickaxes = 12, Ride = 110 }

    public sealed class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out var skill)) m_skillData[type] = skill = new Skill();
        return skill;
    }

    public float GetSkillLevel(SkillType type) => m_skillData.TryGetValue(type, out var skill) ? skill.m_level : 0f;
    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / 100f;

    /// <summary>Experience piles up; each level takes as many points as the level it reaches, up to 100.</summary>
    public void RaiseSkill(SkillType skillType, float factor)
    {
        if (skillType == SkillType.None || !(factor > 0f)) return;
        var skill = GetSkill(skillType);
        skill.m_accumulator += factor;
        // Here each level costs one point more than the last, so level 0 to 1 costs 1 and 1 to 2
        // costs 2. The game's Skills uses a steeper curve and also scales the raise by the skill's
        // own step.
        while (skill.m_level < 100f && skill.m_accumulator >= skill.m_level + 1f)
        {
            skill.m_accumulator -= skill.m_level + 1f;
            skill.m_level = Math.Min(100f, skill.m_level + 1f);
        }
    }
}

public sealed class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>Damage to characters: every type but chopping and mining.</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public short m_toolTier;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return instance ? instance.GetComponent<Character>() : null;
    }
}

public sealed class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackRange = 2f;
    public float m_attackDuration = 1f;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Pays the Eitr and health cost, then hits the target if it is within reach.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        var healthCost = m_attackHealth + character.GetMaxHealth() * m_attackHealthPercentage / 100f;
        if (character is Player player)
        {
            if (player.GetEitr() < m_attackEitr || healthCost > 0f && player.GetHealth() <= healthCost) return false;
            player.UseEitr(m_attackEitr);
            player.UseHealth(healthCost);
        }
        // The hit lands at once on the given target. In the game an attack plays an animation and
        // finds what it strikes through its hit events.
        if (!target || target.IsDead() || Vector3.Distance(target.transform.position, character.transform.position) > m_attackRange) return true;
        var hit = new HitData { m_damage = weapon.m_shared.m_damages, m_point = target.transform.position };
        hit.m_dir = (target.transform.position - character.transform.position).normalized;
        hit.SetAttacker(character);
        ModifyDamage(hit, 1f);
        target.Damage(hit);
        return true;
    }

    /// <summary>Scales the hit by the damage factor and by the attacker's level.</summary>
    public void ModifyDamage(HitData hitData, float damageFactor)
    {
        var factor = damageFactor * GetLevelDamageFactor();
        ref var damage = ref hitData.m_damage;
        damage.m_damage *= factor; damage.m_blunt *= factor; damage.m_slash *= factor; damage.m_pierce *= factor;
        damage.m_chop *= factor; damage.m_pickaxe *= factor; damage.m_fire *= factor; damage.m_frost *= factor;
        damage.m_lightning *= factor; damage.m_poison *= factor; damage.m_spirit *= factor;
    }

    /// <summary>Each star above level 1 adds half the base damage.</summary>
    public float GetLevelDamageFactor() => 1f + Math.Max(0, m_character.GetLevel() - 1) * 0.5f;
}
