// Stand-in for the game's creature AI, taming, summoning and breeding: movement toward a point,
// following, targeting and attacking by faction, eating, taming progress, commands, summons and
// their limits, pregnancy, eggs and growing up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_character;
    public Tameable m_tamable;
    public float m_regenTimer;
    public float m_viewRange = 30f;
    public float m_hearRange = 30f;
    public bool m_alerted;
    /// <summary>Where MoveTo last sent the creature, and whether it is moving or fleeing now.</summary>
    public Vector3 m_destination;
    public bool m_moving;
    public bool m_fleeing;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tamable = GetComponent<Tameable>();
    }

    public void FixedUpdate()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_character && !m_character.IsDead())
            UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return false;
        UpdateRegeneration(dt);
        return true;
    }

    /// <summary>Tamed creatures at rest heal a tenth of their health every ten seconds.</summary>
    public void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer < 10f) return;
        m_regenTimer = 0f;
        if (m_character.IsTamed() && !IsAlerted()) m_character.Heal(m_character.GetMaxHealth() * 0.1f, false);
    }

    /// <summary>
    /// Sets a straight-line direction and ignores obstacles. The game's BaseAI.MoveTo first finds a
    /// path with its pathfinding and then walks along that path.
    /// </summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        m_destination = point;
        var offset = point - transform.position;
        offset.y = 0f;
        if (offset.magnitude <= Math.Max(dist, 0.1f)) { StopMoving(); return true; }
        m_moving = true;
        m_character.m_moveDir = offset.normalized;
        m_character.m_run = run;
        return false;
    }

    public bool Flee(float dt, Vector3 from)
    {
        var away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f) away = -transform.forward;
        MoveTo(dt, transform.position + away.normalized * 10f, 0f, true);
        m_fleeing = true;
        return true;
    }

    public void StopMoving()
    {
        m_moving = m_fleeing = false;
        m_character.m_moveDir = Vector3.zero;
    }

    /// <summary>Keeps within 3 m of the target, running when more than 10 m behind.</summary>
    public void Follow(GameObject go, float dt)
    {
        var offset = go.transform.position - transform.position;
        offset.y = 0f;
        var distance = offset.magnitude;
        if (distance < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, distance > 10f);
    }

    /// <summary>Tamed creatures and summons side with players; passive animals are nobody's enemy.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        var first = Side(a);
        var second = Side(b);
        return first != second && first != Character.Faction.AnimalsVeg && second != Character.Faction.AnimalsVeg;
    }

    private static Character.Faction Side(Character character) =>
        character.IsTamed() || character.GetFaction() == Character.Faction.PlayerSpawned ? Character.Faction.Players : character.GetFaction();

    public bool IsAlerted() => m_alerted;
    public virtual void SetAlerted(bool alert) => m_alerted = alert;

    public void SetPatrolPoint()
    {
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_patrol, true);
        zdo.Set(ZDOVars.s_patrolPoint, transform.position);
    }
}

public class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private Vector3 m_lastKnownTargetPos;
    private bool m_beenAtLastPos;
    private float m_timeSinceSensedTargetCreature;
    private GameObject m_follow;
    public List<ItemDrop> m_consumeItems;
    public float m_consumeSearchRange = 5f;
    public bool m_sleeping;
    public Action<ItemDrop> m_onConsumedItem;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        var humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out var canHear, out var canSee);
        if (m_targetCreature && (canHear || canSee))
        {
            var range = humanoid ? humanoid.GetCurrentWeapon()?.m_shared.m_attack?.m_attackRange ?? 2f : 2f;
            if (Vector3.Distance(m_targetCreature.transform.position, transform.position) > range)
                MoveTo(dt, m_targetCreature.transform.position, range * 0.8f, true);
            else
            {
                StopMoving();
                DoAttack(m_targetCreature, false);
            }
            return true;
        }
        if (UpdateConsumeItem(humanoid, dt)) return true;
        if (m_follow)
        {
            Follow(m_follow, dt);
            return true;
        }
        StopMoving();
        return true;
    }

    /// <summary>Keeps a living enemy as target, else picks the nearest enemy it can sense.</summary>
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        m_timeSinceSensedTargetCreature += dt;
        if (m_targetCreature && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
        if (!m_targetCreature)
            m_targetCreature = Character.GetAllCharacters()
                .Where(c => c && !c.IsDead() && IsEnemy(m_character, c) && (CanSeeTarget(c) || CanHearTarget(c)))
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        if (!m_targetCreature)
        {
            if (IsAlerted()) SetAlerted(false);
            return;
        }
        canHearTarget = CanHearTarget(m_targetCreature);
        canSeeTarget = CanSeeTarget(m_targetCreature);
        if (!canHearTarget && !canSeeTarget) return;
        m_timeSinceSensedTargetCreature = 0f;
        m_lastKnownTargetPos = m_targetCreature.transform.position;
        m_beenAtLastPos = false;
        SetAlerted(true);
    }

    public bool CanHearTarget(Character target) => target && Vector3.Distance(target.transform.position, transform.position) <= m_hearRange;
    /// <summary>
    /// Seeing is decided by distance alone here. The game's CanSeeTarget also needs the target
    /// inside the view angle with a clear line of sight.
    /// </summary>
    public bool CanSeeTarget(Character target) => target && Vector3.Distance(target.transform.position, transform.position) <= m_viewRange;
    public Character GetTargetCreature() => m_targetCreature;
    public bool IsSleeping() => m_sleeping;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public void ResetPatrolPoint() => m_nview.GetZDO().Set(ZDOVars.s_patrol, false);

    public bool DoAttack(Character target, bool isFriend) => m_character is Humanoid humanoid && humanoid.StartAttack(target, false);

    /// <summary>A hungry creature walks to the nearest food on its list and eats one.</summary>
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0 || m_tamable && !m_tamable.IsHungry()) return false;
        ItemDrop food = null;
        var best = m_consumeSearchRange;
        foreach (var item in ItemDrop.s_instances)
        {
            if (!item) continue;
            var distance = Vector3.Distance(item.transform.position, transform.position);
            if (distance <= best && m_consumeItems.Any(c => c && c.m_itemData.m_shared.m_name == item.m_itemData.m_shared.m_name))
            {
                food = item;
                best = distance;
            }
        }
        if (!food) return false;
        if (best > 1.5f)
        {
            MoveTo(dt, food.transform.position, 1f, false);
            return true;
        }
        StopMoving();
        if (food.RemoveOne()) m_onConsumedItem?.Invoke(food);
        return true;
    }
}

public sealed class StaticTarget : MonoBehaviour { }

public sealed class Tameable : MonoBehaviour, Interactable
{
    public ZNetView m_nview;
    public MonsterAI m_monsterAI;
    public Character m_character;
    public float m_unsummonTime;
    public bool m_startsTamed;
    public bool m_commandable = true;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public ItemDrop m_saddleItem;
    /// <summary>The player riding this creature, if any.</summary>
    public Player m_rider;
    private float m_lastPetTime = -10f;
    private float m_tamingTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<ZDOID, bool>("RPC_Command", RPC_Command);
        m_nview.Register<string, string>("RPC_SetName", RPC_SetName);
        m_nview.Register("RPC_UnSummon", RPC_UnSummon);
        if (m_monsterAI) m_monsterAI.m_onConsumedItem = OnConsumedItem;
        if (m_startsTamed && m_nview.IsOwner()) m_character.SetTamed(true);
    }

    private void FixedUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateSavedFollowTarget();
        if (!this) return;
        UpdateSummon();
        if (!this || m_character.IsTamed() || (m_tamingTimer += Time.fixedDeltaTime) < 3f) return;
        m_tamingTimer = 0f;
        // Taming progresses while the creature is fed.
        if (IsHungry()) return;
        DecreaseRemainingTime(3f);
        if (GetRemainingTime() <= 0f) Tame();
    }

    private static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L;
    private float GetRemainingTime() => m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);

    public void DecreaseRemainingTime(float time) =>
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Math.Max(0f, GetRemainingTime() - time));

    public bool IsHungry()
    {
        var last = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding);
        return last == 0L || (Now - last) / (double)TimeSpan.TicksPerSecond > m_fedDuration;
    }

    public void OnConsumedItem(ItemDrop item) => m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, Now);

    public void Tame()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        if (m_monsterAI) m_monsterAI.SetAlerted(false);
    }

    public string GetHoverName()
    {
        var name = m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName) : "";
        return string.IsNullOrEmpty(name) ? Localization.instance.Localize(m_character.m_name) : name;
    }

    public string GetHoverText()
    {
        if (!m_nview.IsValid()) return "";
        var text = GetHoverName();
        if (!m_character.IsTamed())
        {
            var progress = (int)((1f - Mathf.Clamp(GetRemainingTime() / m_tamingTime, 0f, 1f)) * 100f);
            return text + (progress > 0 ? " ( Wild, taming " + progress + "% )" : " ( Wild )");
        }
        text += " ( Tame, " + (IsHungry() ? "Hungry" : "Happy") + " )";
        var action = !m_commandable ? "Pet" : m_monsterAI && m_monsterAI.GetFollowTarget() ? "Stay" : "Follow";
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
    }

    /// <summary>Using a tamed creature commands it when it is commandable, and pets it otherwise.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!m_nview.IsValid() || hold || !m_character.IsTamed()) return false;
        // The alternate use only reports success here. In the game it opens a text box for
        // renaming the tame.
        if (alt) return true;
        if (Time.time - m_lastPetTime <= 1f) return false;
        m_lastPetTime = Time.time;
        if (m_commandable) Command(user);
        else user.Message(MessageHud.MessageType.Center, GetHoverName() + " loves you");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void Command(Humanoid user, bool message = true)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Command", user.GetZDOID(), message);
    }

    /// <summary>Toggles following the commanding player, and keeps the follow name in the object data.</summary>
    public void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetZDOID() == characterID);
        if (!player || !m_nview.IsOwner() || !m_monsterAI) return;
        var zdo = m_nview.GetZDO();
        if (m_monsterAI.GetFollowTarget() == player.gameObject)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            zdo.Set(ZDOVars.s_follow, "");
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " stays");
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(player.gameObject);
            zdo.Set(ZDOVars.s_follow, player.GetPlayerName());
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " follows");
        }
    }

    public void RPC_SetName(long sender, string name, string authorId)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tamedName, name);
    }

    /// <summary>Unsummons the oldest summons of this kind that follow the same player, down to the limit.</summary>
    public void UnsummonMaxInstances(int maxInstances)
    {
        var follow = m_monsterAI ? m_monsterAI.GetFollowTarget() : null;
        var owner = follow ? follow.GetComponent<Player>() : null;
        if (!m_nview.IsValid() || !owner) return;
        var summons = new List<Tameable>();
        foreach (var character in Character.GetAllCharacters())
        {
            var tame = character ? character.GetComponent<Tameable>() : null;
            if (tame && character.m_name == m_character.m_name && tame.m_nview.IsValid() &&
                tame.m_nview.GetZDO().GetString(ZDOVars.s_follow) == owner.GetPlayerName())
                summons.Add(tame);
        }
        summons.Sort((a, b) => a.m_nview.GetZDO().m_uid.ID.CompareTo(b.m_nview.GetZDO().m_uid.ID));
        for (var i = 0; i < summons.Count - maxInstances; i++) summons[i].UnSummon();
    }

    public void UnSummon()
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon");
    }

    private void RPC_UnSummon(long sender)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.Destroy();
    }

    /// <summary>Commands the saved follow player again; a summon whose player stays away unsummons.</summary>
    public void UpdateSavedFollowTarget()
    {
        if (m_monsterAI.GetFollowTarget() != null || !m_nview.IsOwner()) return;
        var name = m_nview.GetZDO().GetString(ZDOVars.s_follow);
        if (string.IsNullOrEmpty(name)) return;
        foreach (var player in Player.GetAllPlayers())
            if (player && player.GetPlayerName() == name)
            {
                Command(player, false);
                m_unsummonTime = 0f;
                return;
            }
        if (m_unsummonOnOwnerLogoutSeconds <= 0f) return;
        m_unsummonTime += Time.fixedDeltaTime;
        if (m_unsummonTime > m_unsummonOnOwnerLogoutSeconds) UnSummon();
    }

    /// <summary>A summon too far from the player it follows unsummons.</summary>
    public void UpdateSummon()
    {
        if (!m_nview.IsOwner() || m_unsummonDistance <= 0f || !m_monsterAI) return;
        var target = m_monsterAI.GetFollowTarget();
        if (target && Vector3.Distance(target.transform.position, transform.position) > m_unsummonDistance) UnSummon();
    }

    public bool HaveRider() => m_rider;

    public bool DropSaddle(Vector3 userPoint)
    {
        var zdo = m_nview.GetZDO();
        if (!zdo.GetBool(ZDOVars.s_haveSaddle)) return false;
        zdo.Set(ZDOVars.s_haveSaddle, false);
        if (m_saddleItem) Instantiate(m_saddleItem.gameObject, userPoint + Vector3.up, Quaternion.identity);
        return true;
    }
}

public sealed class SpawnAbility : MonoBehaviour
{
    public sealed class LevelUpSettings
    {
        public Skills.SkillType m_skill;
        public int m_skillLevel;
        public int m_maxSpawns;
    }

    public GameObject[] m_spawnPrefab;
    public bool m_commandOnSpawn;
    public bool m_spawnOnAwake;
    public bool m_setMaxInstancesFromWeaponLevel;
    public int m_maxSpawned;
    public List<LevelUpSettings> m_levelUpSettings;
    public float m_spawnRadius = 3f;
    private Character m_owner;
    private ItemDrop.ItemData m_weapon;

    private void Awake()
    {
        if (m_spawnOnAwake) StartCoroutine(Spawn());
    }

    /// <summary>Called by the casting attack: the caster and the staff, then the spawn runs.</summary>
    public void Setup(Character owner, ItemDrop.ItemData weapon)
    {
        m_owner = owner;
        m_weapon = weapon;
        StartCoroutine(Spawn());
    }

    /// <summary>Spawns one creature a frame; with a limit, the caster's oldest summons beyond it go.</summary>
    public IEnumerator Spawn()
    {
        var maxInstances = m_setMaxInstancesFromWeaponLevel && m_weapon != null ? m_weapon.m_quality : m_maxSpawned;
        foreach (var prefab in m_spawnPrefab)
        {
            yield return null;
            var offset = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
            var spawned = Instantiate(prefab, transform.position + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
            var tame = spawned.GetComponent<Tameable>();
            if (!tame) continue;
            if (maxInstances > 0) tame.m_nview.GetZDO().Set(ZDOVars.s_maxInstances, maxInstances);
            if (m_commandOnSpawn && m_owner is Humanoid owner) tame.Command(owner, false);
            if (maxInstances > 0) tame.UnsummonMaxInstances(maxInstances);
        }
        if (!m_spawnOnAwake) Destroy(gameObject);
    }
}

public sealed class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public GameObject m_offspring;
    public GameObject m_seperatePartner;
    private GameObject m_myPrefab;
    private ZNetView m_nview;
    private Character m_character;
    private Tameable m_tameable;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        m_myPrefab = ZNetScene.instance && m_nview.IsValid() ? ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetPrefab()) : null;
    }

    private void Update()
    {
        if ((m_timer += Time.deltaTime) < m_updateInterval) return;
        m_timer = 0f;
        Procreate();
    }

    private static long Now => ZNet.instance.GetTime().Ticks;
    private bool IsPregnant() => m_nview.GetZDO().GetLong(ZDOVars.s_pregnant) != 0L;
    public bool ReadyForProcreation() => m_character.IsTamed() && !IsPregnant() && !m_tameable.IsHungry();
    public void MakePregnant() => m_nview.GetZDO().Set(ZDOVars.s_pregnant, Now);

    /// <summary>Gives birth when the pregnancy is due; else a fed tame with a partner nearby may become pregnant.</summary>
    public void Procreate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed()) return;
        var zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            if ((Now - zdo.GetLong(ZDOVars.s_pregnant)) / (double)TimeSpan.TicksPerSecond < m_pregnancyDuration) return;
            zdo.Set(ZDOVars.s_pregnant, 0L);
            var child = Instantiate(m_offspring, transform.position - transform.forward * 1.5f, Quaternion.identity);
            var offspring = child.GetComponent<Character>();
            if (offspring) offspring.SetTamed(true);
            return;
        }
        // Here one chance roll is enough once a partner is in range, and no crowd limit applies.
        // The game's Procreation also needs love points built up over several updates, and it
        // stops breeding when too many of the kind are nearby.
        if (!ReadyForProcreation()) return;
        var partner = m_seperatePartner ? m_seperatePartner : m_myPrefab;
        if (!partner) return;
        var partnerHash = partner.name.GetStableHashCode();
        var found = Character.GetAllCharacters().Any(c => c && c != m_character && c.m_nview.IsValid() &&
            c.m_nview.GetZDO().GetPrefab() == partnerHash &&
            Vector3.Distance(c.transform.position, transform.position) <= m_partnerCheckRange);
        if (found && UnityEngine.Random.value <= m_pregnancyChance) MakePregnant();
    }
}

public sealed class EggGrow : MonoBehaviour
{
    private static readonly int s_growStart = "GrowStart".GetStableHashCode();
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed = true;
    public float m_updateInterval = 5f;
    private ZNetView m_nview;
    private ItemDrop m_item;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
    }

    private void Update()
    {
        if ((m_timer += Time.deltaTime) < m_updateInterval) return;
        m_timer = 0f;
        GrowUpdate();
    }

    /// <summary>A single egg on the ground hatches once it has lain for the growing time.</summary>
    public void GrowUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        var now = (float)ZNet.instance.GetTimeSeconds();
        // Only the stack size is checked here. The game's EggGrow can also require a nearby fire
        // and a roof before the egg grows.
        if (m_item.m_itemData.m_stack > 1) { zdo.Set(s_growStart, 0f); return; }
        var start = zdo.GetFloat(s_growStart);
        if (start <= 0f) { zdo.Set(s_growStart, now); return; }
        if (now - start < m_growTime) return;
        var grown = Instantiate(m_grownPrefab, transform.position, Quaternion.identity);
        var character = grown.GetComponent<Character>();
        if (character)
        {
            character.SetTamed(m_tamed);
            character.SetLevel(Math.Max(1, m_item.m_itemData.m_quality));
        }
        m_nview.Destroy();
    }
}

public sealed class EggHatch : MonoBehaviour
{
    public float m_triggerDistance = 5f;
    public GameObject m_spawnPrefab;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Hatches when a player comes near.</summary>
    private void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner() && Player.GetAllPlayers().Any(p => p &&
                Vector3.Distance(p.transform.position, transform.position) <= m_triggerDistance))
            Hatch();
    }

    public void Hatch()
    {
        var spawned = Instantiate(m_spawnPrefab, transform.position, Quaternion.identity);
        m_nview.Destroy();
    }
}

public sealed class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    private ZNetView m_nview;
    private Character m_character;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        if (m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    private void Update()
    {
        if ((m_timer += Time.deltaTime) < 5f) return;
        m_timer = 0f;
        GrowUpdate();
    }

    /// <summary>Replaces the young creature with the grown one once the growing time has passed.</summary>
    public void GrowUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        var born = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime);
        if ((ZNet.instance.GetTime() - new DateTime(born)).TotalSeconds < m_growTime) return;
        var grown = Instantiate(m_grownPrefab, transform.position, Quaternion.identity);
        var character = grown.GetComponent<Character>();
        if (character)
        {
            character.SetTamed(m_character.IsTamed());
            character.SetLevel(m_character.GetLevel());
        }
        m_nview.Destroy();
    }
}
