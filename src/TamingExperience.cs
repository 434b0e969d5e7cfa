/*
 * Tracks players' taming skill and awards standalone taming XP for feeding, taming progress,
 * completed tames and breeding. Register either binds an external Balrond taming API by reflection
 * or registers its own Jotunn skill, then patches item drops and the Tameable time decrease. Each
 * drop stamps the world item with the local player's ID. A feeding that changes the creature's
 * last-feeding time records that player as its feeder. Later progress and completion pay XP to
 * that feeder, but only on the client whose local player has that ID. Tick publishes each player's
 * level and provider every two seconds, and on the host builds a revision-numbered table that
 * WriteSamples and ReadSamples copy to clients.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
namespace DraleVia;

internal static class TamingExperience {
  /// <summary>
  /// Hashed data keys: level and provider live on player data, the dropper on dropped items, and
  /// feeder and feeding time on creatures.
  /// </summary>
  private static readonly int LevelKey = "DraleVia.TamingLevel".GetStableHashCode();
  private static readonly int ProviderKey = "DraleVia.TamingProvider".GetStableHashCode();
  private static readonly int DropperKey = "DraleVia.TamingFoodDropper".GetStableHashCode();
  private static readonly int FeederKey = "DraleVia.TamingFeeder".GetStableHashCode();
  private static readonly int FeedingTimeKey =
      "DraleVia.TamingFeedingEvidence".GetStableHashCode();
  /// <summary>
  /// Bound in Register only when the external API passes its signature checks, otherwise null.
  /// </summary>
  private static Func<bool>? balrondEnabled;
  private static Func<Player, float>? balrondLevel;
  private static bool balrondPresent;
  /// <summary>
  /// Skill type returned by Jotunn; 0 means the standalone skill was not registered, and EarnsXp
  /// then stays false.
  /// </summary>
  private static Skills.SkillType standalone;
  private static float nextSample;
  private static int sampleRevision;
  private static int remoteRevision;
  /// <summary>
  /// The new sample set is built in sampleBuffer and swapped with samples, so neither dictionary is
  /// reallocated.
  /// </summary>
  private static Dictionary<long, SkillSample> samples = [];
  private static Dictionary<long, SkillSample> sampleBuffer = [];
  /// <summary>
  /// Set only during a Humanoid.DropItem call, so the nested ItemDrop.DropItem postfix knows which
  /// player dropped the item.
  /// </summary>
  [ThreadStatic] private static Player? dropper;
  /// <summary>
  /// Dropper of the item just eaten, so FoodDropper can still answer after RemoveOne; EndMeal or
  /// Reset clears it.
  /// </summary>
  [ThreadStatic] private static (ItemDrop Item, long Dropper) eatenFood;
  internal const int BalrondProvider = 1;
  internal const int DordetorProvider = 2;

  internal readonly struct SkillSample {
    internal readonly int Provider;
    internal readonly float Taming, Leadership;

    internal SkillSample(int provider, float taming, float leadership) {
      Provider = provider;
      Taming = taming;
      Leadership = leadership;
    }
  }

  /// <summary>
  /// Balrond when its API reports enabled. Otherwise the standalone skill if it is registered and
  /// either Balrond is absent or its API bound with the fallback option on. Otherwise 0, meaning no
  /// provider.
  /// </summary>
  internal static int Provider =>
      balrondEnabled?.Invoke() == true ? BalrondProvider :
      standalone != 0 && (!balrondPresent ||
          balrondEnabled != null && TamedProgression.Config.FallbackWhenDisabled.Value)
          ? DordetorProvider
          : 0;

  internal static void Register(Harmony harmony) {
    var drop =
        AccessTools.DeclaredMethod(typeof(Humanoid), nameof(Humanoid.DropItem),
            [typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int)]);
    var world =
        AccessTools.DeclaredMethod(typeof(ItemDrop), nameof(ItemDrop.DropItem),
            [typeof(ItemDrop.ItemData), typeof(int), typeof(Vector3), typeof(Quaternion)]);
    // The two hooks only work as a pair: the prefix marks the dropper and the world-drop postfix
    // stamps it.
    if (drop != null && world != null) {
      // The finalizer restores the outer dropper even when DropItem throws, so attribution never
      // leaks past the call.
      harmony.Patch(drop, Patch(nameof(DropPrefix)), null, null,
          Patch(nameof(DropFinalizer)));
      harmony.Patch(world, null, Patch(nameof(DropPostfix)));
    } else {
      Plugin.Log.LogWarning("Player food attribution hooks were unavailable.");
    }
    if (Chainloader.PluginInfos.TryGetValue(
            Leadership.BalrondGuid,
            out var balrond)) {
      balrondPresent = true;
      var api = balrond.Instance?.GetType().Assembly.GetType(
          "BalrondExtraSkills.TamingIntegrationApi");
      var enabled = api == null ? null :
          AccessTools.Method(api, "IsEnabled", Type.EmptyTypes);
      var level = api == null ? null :
          AccessTools.Method(api, "GetLevel", [typeof(Player)]);
      // The SkillId constant and both return types are checked before delegates are bound to these
      // methods.
      if (api?.GetField("SkillId")?.GetRawConstantValue() is int id && id == 15008 &&
          enabled?.ReturnType == typeof(bool) && level?.ReturnType == typeof(float)) {
        balrondEnabled =
            (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), enabled);
        balrondLevel =
            (Func<Player, float>)Delegate.CreateDelegate(typeof(Func<Player, float>),
                level);
      } else {
        Plugin.Log.LogWarning("Tamed progression: Balrond Taming API is unavailable. Taming skill bonuses are disabled.");
      }
    }
    // Stops when Balrond handles taming, or when it is installed but its API did not bind or
    // fallback is off.
    if (balrondEnabled?.Invoke() == true ||
        balrondPresent &&
            (balrondEnabled == null || !TamedProgression.Config.FallbackWhenDisabled.Value)) {
      return;
    }
    if (!TamedProgression.Config.Standalone.Value ||
        !Chainloader.PluginInfos.ContainsKey("com.jotunn.jotunn")) {
      return;
    }
    try {
      RegisterStandalone();
    } catch (Exception e) {
      Plugin.Log.LogWarning($"Standalone Taming unavailable: {e.Message}");
    }
    if (standalone == 0) {
      return;
    }
    var progress =
        AccessTools.DeclaredMethod(typeof(Tameable), "DecreaseRemainingTime", [typeof(float)]);
    if (progress != null) {
      harmony.Patch(progress, Patch(nameof(ProgressPrefix)), Patch(nameof(ProgressPostfix)));
    } else {
      Plugin.Log.LogWarning("Standalone Taming progress hook was unavailable.");
    }
  }

  /// <summary>
  /// NoInlining keeps Jotunn types out of Register's body, so Register can run without Jotunn; the
  /// plugin check above guards this call.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private static void RegisterStandalone() {
    standalone = SkillManager.Instance.AddSkill(new SkillConfig {
      Identifier = "dordetor_natural_taming",
      Name = "Taming",
      Description = "Build a bond with wild creatures through food, taming and breeding.",
      IncreaseStep = 1,
      Icon = PawIcon(),
    });
  }

  /// <summary>
  /// Draws a 24x24 paw, one large pad oval centred at (12,8) and four toe ovals above it, on
  /// otherwise transparent pixels.
  /// </summary>
  private static Sprite PawIcon() {
    var texture = new Texture2D(24, 24, TextureFormat.RGBA32, false);
    var pixels = new Color32[24 * 24];
    var color = new Color32(225, 186, 124, 255);
    for (var y = 0; y < 24; y++) {
      for (var x = 0; x < 24; x++) {
        if (Oval(x, y, 12, 8, 6, 5) || Oval(x, y, 5, 14, 2, 3) ||
            Oval(x, y, 9, 18, 2, 3) || Oval(x, y, 14, 18, 2, 3) ||
            Oval(x, y, 19, 14, 2, 3)) {
          pixels[y * 24 + x] = color;
        }
      }
    }
    texture.SetPixels32(pixels);
    // Passing true frees the CPU-side pixel copy after the upload.
    texture.Apply(false, true);
    return Sprite.Create(texture, new Rect(0, 0, 24, 24), new Vector2(0.5f, 0.5f));
  }

  /// <summary>
  /// Point-in-ellipse test. For example (12,13) against centre (12,8) with radii (6,5) gives dx=0
  /// and dy=1, a sum of 1, so the point is inside.
  /// </summary>
  private static bool Oval(float x, float y, float centerX, float centerY,
      float radiusX, float radiusY) {
    var dx = (x - centerX) / radiusX;
    var dy = (y - centerY) / radiusY;
    return dx * dx + dy * dy <= 1;
  }

  private static HarmonyMethod Patch(string name) =>
      new(typeof(TamingExperience), name);
  private static bool EarnsXp => Plugin.Active && TamedProgression.Enabled &&
      TamedProgression.Provider == DordetorProvider && standalone != 0;
  /// <summary>
  /// Non-finite levels become 0 and all others are capped to [-100, 500]; every value from the
  /// network passes through this.
  /// </summary>
  private static float ClampLevel(float level) =>
      TamedStatRules.Finite(level) ? Mathf.Clamp(level, -100, 500) : 0;

  internal static void Tick() {
    if (!TamedProgression.Enabled || Time.realtimeSinceStartup < nextSample) {
      return;
    }
    // Throttles sampling to once every two seconds of real time.
    nextSample = Time.realtimeSinceStartup + 2;
    var player = Player.m_localPlayer;
    var data = GameAccess.Data(player);
    if (data != null) {
      var provider = Provider;
      var localLevel = provider switch {
        DordetorProvider => Leadership.RawLevel(player.GetSkills(), standalone),
        BalrondProvider => balrondLevel!(player),
        _ => 0f,
      };
      localLevel = ClampLevel(localLevel);
      // Writes only on change, so an unchanged level causes no new data write each sample.
      if (data.GetFloat(LevelKey) != localLevel) {
        data.Set(LevelKey, localLevel);
      }
      if (data.GetInt(ProviderKey) != provider) {
        data.Set(ProviderKey, provider, false);
      }
    }
    // Only the host builds the shared sample table.
    if (!CompanionNetwork.IsHost || ZDOMan.instance == null) {
      return;
    }
    sampleBuffer.Clear();
    // The local player is added first from its fresh data, and the ContainsKey check below then
    // skips the same ID from the player list.
    if (data != null) {
      sampleBuffer[player.GetPlayerID()] =
          new SkillSample(data.GetInt(ProviderKey), data.GetFloat(LevelKey), Leadership.Level(player));
    }
    foreach (var user in ZNet.instance.GetPlayerList()) {
      var userData = ZDOMan.instance.GetZDO(user.m_characterID);
      var id = GameAccess.PlayerId(userData);
      if (id != 0 && !sampleBuffer.ContainsKey(id)) {
        var provider = userData.GetInt(ProviderKey);
        // Entries whose provider falls outside 0..2 are dropped.
        if (provider is >= 0 and <= DordetorProvider) {
          sampleBuffer[id] = new SkillSample(provider, ClampLevel(userData.GetFloat(LevelKey)),
              ClampLevel(Leadership.Level(userData)));
        }
      }
    }
    // The revision is bumped only on a real change, so clients that already hold it receive just
    // the revision number.
    var changed = sampleBuffer.Count != samples.Count;
    if (!changed) {
      foreach (var pair in sampleBuffer) {
        if (!samples.TryGetValue(pair.Key, out var old) ||
            old.Provider != pair.Value.Provider || old.Taming != pair.Value.Taming ||
            old.Leadership != pair.Value.Leadership) {
          changed = true;
          break;
        }
      }
    }
    if (!changed) {
      return;
    }
    (samples, sampleBuffer) = (sampleBuffer, samples);
    sampleRevision++;
  }

  internal static bool TrySkills(long owner, out SkillSample skills) =>
      samples.TryGetValue(owner, out skills);

  internal static int Revision => remoteRevision;

  /// <summary>
  /// Always writes the revision. The full table follows only when the caller's known revision
  /// differs, in the same field order that ReadSamples reads.
  /// </summary>
  internal static void WriteSamples(ZPackage packet, int known) {
    packet.Write(sampleRevision);
    if (sampleRevision == known) {
      return;
    }
    packet.Write(samples.Count);
    foreach (var pair in samples) {
      packet.Write(pair.Key);
      packet.Write(pair.Value.Provider);
      packet.Write(pair.Value.Taming);
      packet.Write(pair.Value.Leadership);
    }
  }

  internal static void ReadSamples(ZPackage packet) {
    var revision = packet.ReadInt();
    // Matches WriteSamples, which stops after the revision when the known revision equals it.
    if (revision == remoteRevision) {
      return;
    }
    var count = packet.ReadInt();
    // The bound stops a corrupt count from driving the loop. A duplicate ID makes Add throw before
    // the swap, leaving the old samples in place.
    if (count is < 0 or > 512) {
      throw new FormatException("Invalid progression skill sample count.");
    }
    sampleBuffer.Clear();
    for (var i = 0; i < count; i++) {
      sampleBuffer.Add(packet.ReadLong(),
          new SkillSample(packet.ReadInt(), ClampLevel(packet.ReadSingle()),
              ClampLevel(packet.ReadSingle())));
    }
    (samples, sampleBuffer) = (sampleBuffer, samples);
    remoteRevision = revision;
  }

  internal static void Reset() {
    samples.Clear();
    sampleBuffer.Clear();
    sampleRevision = remoteRevision = 0;
    nextSample = 0;
    eatenFood = default;
  }

  /// <summary>
  /// __state saves the outer dropper so that DropFinalizer can restore it.
  /// </summary>
  private static void DropPrefix(Humanoid __instance, out Player? __state) {
    __state = dropper;
    // Attribution applies only to the local player, and only when XP or loyalty rules can use it.
    if (Plugin.Active && __instance is Player player && player &&
        player == Player.m_localPlayer &&
        (EarnsXp || CompanionNetwork.LoyaltyRules?.Enabled == true)) {
      dropper = player;
    } else {
      dropper = null;
    }
  }
  private static void DropFinalizer(Player? __state) => dropper = __state;
  private static void DropPostfix(ItemDrop __result) {
    if (dropper == null || !__result) {
      return;
    }
    var view = GameAccess.View(__result);
    // Only the owner of the item's data writes the dropper.
    if (view && view.IsValid() && view.IsOwner()) {
      view.GetZDO().Set(DropperKey, dropper.GetPlayerID());
    }
  }

  internal static bool EatOne(ItemDrop item) {
    // The dropper is read before RemoveOne, and the pair is kept only when an item was actually
    // removed and its dropper is known.
    var dropperId = Plugin.Active ? FoodDropperFromWorld(item) : 0;
    var removed = item.RemoveOne();
    eatenFood = removed && dropperId != 0 ? (item, dropperId) : default;
    return removed;
  }
  private static long FoodDropperFromWorld(ItemDrop item) =>
      GameAccess.Data(item)?.GetLong(DropperKey) ?? 0;
  /// <summary>
  /// The remembered pair wins for the same item, and any other item falls back to its world data.
  /// </summary>
  internal static long FoodDropper(ItemDrop item) =>
      ReferenceEquals(eatenFood.Item, item) ? eatenFood.Dropper : FoodDropperFromWorld(item);
  internal static void EndMeal() => eatenFood = default;

  /// <summary>
  /// When stacks merge, the destination keeps its dropper only if the source has the same one.
  /// Mixed stacks drop to 0, and the source is destroyed afterwards.
  /// </summary>
  internal static void FinishGroundStack(ZNetView source, ItemDrop destination) {
    if (Plugin.Active) {
      var data = GameAccess.Data(destination);
      var dropperId = data?.GetLong(DropperKey) ?? 0;
      if (dropperId != 0 && dropperId != source.GetZDO()?.GetLong(DropperKey)) {
        data!.Set(DropperKey, 0L);
      }
    }
    source.Destroy();
  }

  /// <summary>
  /// Snapshot taken before a feed; default (0,0) makes AfterFeed award nothing.
  /// </summary>
  internal static (long Feeder, long LastFeeding) BeforeFeed(Tameable tame, ItemDrop? item) {
    if (!EarnsXp || item is null || !tame.IsHungry()) {
      return default;
    }
    var view = GameAccess.View(tame);
    if (!view || !view.IsValid() || !view.IsOwner()) {
      return default;
    }
    var data = view.GetZDO();
    // Summons, summoned creatures, creatures that start tamed and those with no taming time earn
    // no XP.
    if (GameAccess.IsSummon(tame, data) || GameAccess.SummonerId(data) != 0 ||
        tame.m_startsTamed || !(tame.m_tamingTime > 0)) {
      return default;
    }
    return (FoodDropper(item), data.GetLong(ZDOVars.s_tameLastFeeding));
  }

  internal static void AfterFeed(Tameable tame, (long Feeder, long LastFeeding) state) {
    if (!EarnsXp) {
      return;
    }
    var view = GameAccess.View(tame);
    if (!view || !view.IsValid() || !view.IsOwner()) {
      return;
    }
    var data = view.GetZDO();
    var lastFeeding = data.GetLong(ZDOVars.s_tameLastFeeding);
    // Skips when the last-feeding time did not change, meaning no feed happened, or when
    // BeforeFeed bailed out with (0,0).
    if (lastFeeding == state.LastFeeding ||
        state.LastFeeding == 0 && state.Feeder == 0) {
      return;
    }
    data.Set(FeederKey, state.Feeder);
    data.Set(FeedingTimeKey, lastFeeding);
    Award(state.Feeder, tame.transform.position, TamedProgression.Rules.FeedingXp);
  }

  /// <summary>
  /// The stored feeder counts only while its recorded time equals the creature's current last
  /// feeding. Any later feeding not recorded here makes it return 0.
  /// </summary>
  internal static long Feeder(ZDO data) =>
      data.GetLong(FeedingTimeKey) == data.GetLong(ZDOVars.s_tameLastFeeding)
          ? data.GetLong(FeederKey) : 0;

  /// <summary>
  /// __state is the time left before the decrease, or -1 to skip the postfix.
  /// </summary>
  private static void ProgressPrefix(Tameable __instance, out float __state) {
    __state = -1;
    if (!EarnsXp) {
      return;
    }
    var view = GameAccess.View(__instance);
    if (!view || !view.IsValid() || !view.IsOwner()) {
      return;
    }
    var data = view.GetZDO();
    if (Feeder(data) != 0 && !GameAccess.Tamed(data) &&
        !GameAccess.IsSummon(__instance, data)) {
      __state = data.GetFloat(ZDOVars.s_tameTimeLeft,
          __instance.m_tamingTime);
    }
  }

  private static void ProgressPostfix(Tameable __instance, float __state) {
    if (__state <= 0 || !EarnsXp) {
      return;
    }
    var data = GameAccess.Data(__instance);
    // Awards progress XP only when the time left actually went down.
    if (data != null && data.GetFloat(ZDOVars.s_tameTimeLeft, __state) < __state) {
      Award(Feeder(data), __instance.transform.position,
          TamedProgression.Rules.ProgressXp);
    }
  }

  internal static void Complete(ZDO data, Vector3 position) {
    if (EarnsXp) {
      Award(Feeder(data), position, TamedProgression.Rules.CompletionXp);
    }
  }
  internal static void Breed(long actor, Vector3 position) {
    if (EarnsXp) {
      Award(actor, position, TamedProgression.Rules.BreedingXp);
    }
  }

  /// <summary>
  /// Pays only the local player whose ID equals actor, who is alive and within 64 m, checked as
  /// sqrMagnitude against 4096. At 70 m, 4900 exceeds 4096, so no XP is given.
  /// </summary>
  private static void Award(long actor, Vector3 position, float weight) {
    var player = Player.m_localPlayer;
    if (actor == 0 || !player || player.GetPlayerID() != actor || player.IsDead() ||
        (player.transform.position - position).sqrMagnitude > 64 * 64) {
      return;
    }
    var xp = weight * TamedProgression.Rules.XpMultiplier;
    if (xp > 0) {
      player.RaiseSkill(standalone, xp);
    }
  }
}
