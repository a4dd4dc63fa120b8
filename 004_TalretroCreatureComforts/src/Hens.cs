/*
 * Drives egg-laying creatures and warmth-loving creatures. Steering periodically chooses whether
 * to walk a creature toward straw or a heat source, either shortly before its egg is due or, for
 * tamed warm species, whenever it is cold. HoldForStraw delays a due birth while a spot is still
 * being sought, up to a maximum wait. MaxCreatures and CountOffspring keep infertile eggs from
 * counting toward the breeding cap. OnLaid marks each new egg infertile, straw or warm. ApplyRate
 * scales pregnancy duration and required love points from each layer's remembered original values.
 * The per-instance dictionaries are bounded by clearing them past 4096 entries, and ResetSteer
 * empties the steering and waiting state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CreatureComforts
{
  internal static class Hens
  {
    public const string EggPrefab = "ChickenEgg";
    public const string KeyInfertile = "henhouse.infertile";
    public const string KeyStraw = "henhouse.straw";
    public const string KeyWarm = "creaturecomforts.warm";

    /// <summary>
    /// Next is when Refresh runs again, and Steer/Target hold its decision. NextWarmSearch,
    /// HaveWarmTarget and WarmTarget throttle the heat-source search separately.
    /// </summary>
    private sealed class SteerState
    {
      public Procreation Proc;
      public Character Ch;
      public bool IsLayer;
      public bool IsWarm;
      public float Next;
      public bool Steer;
      public Vector3 Target;
      public float NextWarmSearch;
      public bool HaveWarmTarget;
      public Vector3 WarmTarget;
    }

    /// <summary>
    /// These reflection handles are resolved once, when the type initializes.
    /// </summary>
    private static readonly FieldInfo _fInst =
      AccessTools.Field(typeof(ItemDrop), "s_instances");
    private static readonly FieldInfo _fMy =
      AccessTools.Field(typeof(Procreation), "m_myPrefab");
    private static readonly FieldInfo _fEgg =
      AccessTools.Field(typeof(EggGrow), "m_item");
    private static readonly MethodInfo _mSave =
      AccessTools.Method(typeof(ItemDrop), "Save");
    private static readonly MethodInfo _mPreg =
      AccessTools.Method(typeof(Procreation), "IsPregnant");
    private static readonly FieldInfo _fNview =
      AccessTools.Field(typeof(Procreation), "m_nview");
    private static readonly Dictionary<int, SteerState> _steer =
      new Dictionary<int, SteerState>();
    /// <summary>
    /// This stores the time a due birth was first held, keyed by Procreation instance id.
    /// </summary>
    private static readonly Dictionary<int, float> _waitStart =
      new Dictionary<int, float>();
    /// <summary>
    /// This keeps the original pregnancy duration and love points per layer, so repeated ApplyRate
    /// calls scale from the unscaled values instead of compounding.
    /// </summary>
    private static readonly Dictionary<int, KeyValuePair<float, int>> _base =
      new Dictionary<int, KeyValuePair<float, int>>();
    private static readonly HashSet<string> _seen = new HashSet<string>();

    public static List<ItemDrop> Instances()
    {
      return _fInst == null ? null : (List<ItemDrop>)_fInst.GetValue(null);
    }

    public static GameObject MyPrefab(Procreation p)
    {
      return (GameObject)_fMy.GetValue(p);
    }

    public static ItemDrop EggItem(EggGrow g)
    {
      return (ItemDrop)_fEgg.GetValue(g);
    }

    public static void SaveDrop(ItemDrop d)
    {
      _mSave.Invoke(d, null);
    }

    public static bool IsEgg(ItemDrop d)
    {
      return d != null && d.GetComponent<EggGrow>() != null;
    }

    private static bool NamedLike(ItemDrop d, string eggName)
    {
      // A null egg name matches every drop; otherwise an ordinal prefix test accepts clone names
      // such as "ChickenEgg(Clone)".
      return eggName == null ||
        d.gameObject.name.StartsWith(eggName, StringComparison.Ordinal);
    }

    public static bool Has(ItemDrop d, string key)
    {
      return d != null && d.m_itemData != null &&
        d.m_itemData.m_customData != null &&
        d.m_itemData.m_customData.ContainsKey(key);
    }

    public static bool Has(ItemDrop.ItemData it, string key)
    {
      return it != null && it.m_customData != null &&
        it.m_customData.ContainsKey(key);
    }

    public static int InfertileNearby(Vector3 pos, float range, string eggName)
    {
      int count = 0;
      List<ItemDrop> all = Instances();
      if (all == null) return 0;
      float r2 = range * range;
      for (int i = 0; i < all.Count; i++)
      {
        ItemDrop d = all[i];
        if (d == null) continue;
        if ((d.transform.position - pos).sqrMagnitude > r2) continue;
        // Cheap distance and data checks come before the component lookup in IsEgg.
        if (!Has(d, KeyInfertile) || !NamedLike(d, eggName) || !IsEgg(d))
          continue;
        count++;
      }
      return count;
    }

    public static int FertileEggsNearby(Vector3 pos, float range,
      ItemDrop except, string eggName)
    {
      int count = 0;
      List<ItemDrop> all = Instances();
      if (all == null) return 0;
      float r2 = range * range;
      for (int i = 0; i < all.Count; i++)
      {
        ItemDrop d = all[i];
        // The except drop is the freshly laid egg, so it does not count itself.
        if (d == null || d == except) continue;
        if ((d.transform.position - pos).sqrMagnitude > r2) continue;
        if (!NamedLike(d, eggName) || !IsEgg(d) || Has(d, KeyInfertile))
          continue;
        count++;
      }
      return count;
    }

    /// <summary>
    /// The pregnancy start is stored as DateTime ticks. The remaining time is duration minus
    /// elapsed server time: 60 s duration after 45 s elapsed gives 15. The value goes negative once
    /// the birth is overdue, and it is null when the creature is not pregnant or its view is
    /// invalid.
    /// </summary>
    public static double? SecondsToDue(Procreation p)
    {
      if (!(bool)_mPreg.Invoke(p, null)) return null;
      ZNetView nview = (ZNetView)_fNview.GetValue(p);
      if (nview == null || !nview.IsValid()) return null;
      long ticks = nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
      double elapsed =
        (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds;
      return p.m_pregnancyDuration - elapsed;
    }

    public static void ResetSteer()
    {
      _steer.Clear();
      _waitStart.Clear();
    }

    private static SteerState StateOf(BaseAI ai)
    {
      int id = ai.GetInstanceID();
      SteerState s;
      if (_steer.TryGetValue(id, out s)) return s;
      if (_steer.Count > 4096) _steer.Clear();
      s = new SteerState();
      s.Proc = ai.GetComponent<Procreation>();
      s.Ch = ai.GetComponent<Character>();
      // The layer and warm-species flags are computed once per instance and then cached.
      s.IsLayer = s.Proc != null && Core.IsLayer(s.Proc);
      s.IsWarm = Core.Is(ai, Plugin.WarmSpecies);
      s.Next = 0f;
      _steer[id] = s;
      return s;
    }

    private static bool WarmNow(Component c, SteerState s)
    {
      return s.IsWarm && Heat.At(c);
    }

    private static bool WarmSpot(SteerState s, Vector3 from, float radius,
      float now, out Vector3 target)
    {
      if (now >= s.NextWarmSearch)
      {
        // Between searches the previous result is returned, so a moving creature keeps heading for
        // the last-found spot.
        s.NextWarmSearch = now + Math.Max(1f, Plugin.HeatCheckInterval.Value);
        s.HaveWarmTarget = Heat.Nearest(from, radius, out s.WarmTarget);
      }
      target = s.WarmTarget;
      return s.HaveWarmTarget;
    }

    private static void Refresh(BaseAI ai, SteerState s, float now)
    {
      // Decisions are refreshed every 1.00 to 1.35 seconds, staggered by the low bits of the id.
      s.Next = now + 1f + (ai.GetInstanceID() & 7) * 0.05f;
      s.Steer = false;
      Vector3 target;
      if (s.IsLayer && Plugin.HenSeek.Value)
      {
        double? due = SecondsToDue(s.Proc);
        if (due.HasValue && due.Value <= Plugin.HenSeekLead.Value)
        {
          // A layer already on straw or in warmth stops steering and stays put. Straw is preferred
          // over heat.
          if (Straw.At(s.Proc) || WarmNow(s.Proc, s)) return;
          if (Straw.Nearest(s.Proc.transform.position,
            Plugin.HenSeekRadius.Value, out target))
          {
            s.Steer = true;
            s.Target = target;
            return;
          }
          if (s.IsWarm && Plugin.WarmEnabled.Value &&
            WarmSpot(s, s.Proc.transform.position,
              Plugin.HenSeekRadius.Value, now, out target))
          {
            s.Steer = true;
            s.Target = target;
          }
          // Near its due time a layer never falls through to the general warmth-seeking branch.
          return;
        }
      }
      // Outside the laying window, only tamed warm-species creatures that are currently cold are
      // sent toward a heat source.
      if (s.IsWarm && Plugin.WarmEnabled.Value && Plugin.PreferWarmth.Value &&
        s.Ch != null && s.Ch.IsTamed() && !Heat.At(ai) &&
        WarmSpot(s, ai.transform.position, Plugin.WarmthSearchRadius.Value,
          now, out target))
      {
        s.Steer = true;
        s.Target = target;
      }
    }

    // Returns false when the AI was steered and its own update should be skipped.
    public static bool SteerToStraw(BaseAI ai, float dt)
    {
      try
      {
        if (!Plugin.HenEnabled.Value) return true;
        SteerState s = StateOf(ai);
        if (!s.IsLayer && !s.IsWarm) return true;
        float now = Time.time;
        if (now >= s.Next) Refresh(ai, s, now);
        if (!s.Steer) return true;
        // The fourth argument is 1.5 for creatures that only seek warmth and 0.3 for layers.
        Core.MoveTo.Invoke(ai, dt, s.Target,
          s.IsWarm && !s.IsLayer ? 1.5f : 0.3f, false);
        return false;
      }
      catch (Exception x)
      {
        Plugin.Log.LogError("SteerToStraw: " + x);
        return true;
      }
    }

    public static bool HoldForStraw(Procreation p, bool due)
    {
      try
      {
        // Anything but a due layer with seeking enabled passes the incoming due flag through
        // unchanged.
        if (!due || !Plugin.HenEnabled.Value || !Plugin.HenSeek.Value ||
          !Core.IsLayer(p)) return due;
        int id = p.GetInstanceID();
        Vector3 spot;
        bool warmKind = Plugin.WarmEnabled.Value &&
          Core.Is(p, Plugin.WarmSpecies);
        bool settled = Straw.At(p) || warmKind && Heat.At(p);
        // Heat sources are searched only when no straw lies within range, and only for warm
        // species.
        bool seeking = !settled &&
          (Straw.Nearest(p.transform.position, Plugin.HenSeekRadius.Value,
            out spot) ||
           warmKind && Heat.Nearest(p.transform.position,
            Plugin.HenSeekRadius.Value, out spot));
        if (!seeking)
        {
          _waitStart.Remove(id);
          return due;
        }
        float now = Time.time;
        float start;
        if (!_waitStart.TryGetValue(id, out start))
        {
          start = now;
          _waitStart[id] = now;
        }
        // The hold lasts at most HenSeekMaxWait from the first held check. With a wait of 30, a
        // birth first held at t=100 is released once t reaches 130, and the timer is cleared for
        // the next egg.
        if (now - start >= Plugin.HenSeekMaxWait.Value)
        {
          _waitStart.Remove(id);
          return due;
        }
        return false;
      }
      catch (Exception x)
      {
        Plugin.Log.LogError("HoldForStraw: " + x);
        return due;
      }
    }

    public static int MaxCreatures(Procreation p)
    {
      int max = p.m_maxCreatures;
      try
      {
        if (!Plugin.HenEnabled.Value || Plugin.HenInfertileCap.Value <= 0 ||
          !Core.IsLayer(p)) return max;
        float cap = Plugin.HenInfertileCap.Value *
          (Straw.At(p) ? Plugin.HenCapMult.Value : 1f);
        int infertile = InfertileNearby(p.transform.position,
          p.m_totalCheckRange, Core.EggName(p));
        // While fewer infertile eggs than the rounded cap lie nearby, int.MaxValue lifts the
        // creature limit. For example, a cap of 4 times a straw multiplier of 1.5 allows up to 6
        // infertile eggs before the normal maximum applies again.
        return infertile < Mathf.RoundToInt(cap) ? int.MaxValue : max;
      }
      catch (Exception x)
      {
        Plugin.Log.LogError("MaxCreatures: " + x);
        return max;
      }
    }

    public static int CountOffspring(GameObject prefab, Vector3 center,
      float range, bool eventOnly, bool procOnly)
    {
      int count = SpawnSystem.GetNrOfInstances(prefab, center, range,
        eventOnly, procOnly);
      try
      {
        if (Plugin.HenEnabled.Value && prefab != null &&
          prefab.GetComponent<EggGrow>() != null)
          count = Math.Max(0, count - InfertileNearby(center, range,
            Utils.GetPrefabName(prefab)));
      }
      catch (Exception x)
      {
        Plugin.Log.LogError("CountOffspring: " + x);
      }
      return count;
    }

    public static GameObject OnLaid(GameObject egg, Procreation p)
    {
      try
      {
        if (!Plugin.HenEnabled.Value || egg == null || !Core.IsLayer(p))
          return egg;
        ItemDrop drop = egg.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null) return egg;
        Vector3 pos = p.transform.position;
        int layers = SpawnSystem.GetNrOfInstances(MyPrefab(p), pos,
          p.m_totalCheckRange, false, false);
        int fertile = FertileEggsNearby(pos, p.m_totalCheckRange, drop,
          Core.EggName(p));
        // An egg is infertile once layers plus other fertile eggs reach the cap. With a cap of 5,
        // three layers and two fertile eggs give 5, so the egg is infertile.
        bool infertile = layers + fertile >= p.m_maxCreatures;
        bool straw = Straw.At(p);
        bool warm = Plugin.WarmEnabled.Value &&
          Core.Is(p, Plugin.WarmSpecies) && Heat.AtNow(p);
        if (drop.m_itemData.m_customData == null)
          drop.m_itemData.m_customData = new Dictionary<string, string>();
        if (infertile) drop.m_itemData.m_customData[KeyInfertile] = "1";
        if (straw) drop.m_itemData.m_customData[KeyStraw] = "1";
        if (warm) drop.m_itemData.m_customData[KeyWarm] = "1";
        // The drop is saved only when a mark was written.
        if (infertile || straw || warm) SaveDrop(drop);
        if (Plugin.LogDetails.Value)
          Plugin.Log.LogInfo("Egg laid (" + Core.EggName(p) + "): " +
            (infertile ? "INFERTILE" : "fertile") +
            (straw ? ", on straw" : "") + (warm ? ", warm" : "") +
            " (layers " + layers + " + fertile eggs " + fertile +
            " vs cap " + p.m_maxCreatures + ")");
      }
      catch (Exception x)
      {
        Plugin.Log.LogError("OnLaid: " + x);
      }
      // The same egg object is always returned, marked or not, even after an exception.
      return egg;
    }

    public static void ApplyRate(Procreation p)
    {
      try
      {
        if (!Core.IsLayer(p)) return;
        int id = p.GetInstanceID();
        KeyValuePair<float, int> orig;
        if (!_base.TryGetValue(id, out orig))
        {
          if (_base.Count > 4096) _base.Clear();
          orig = new KeyValuePair<float, int>(p.m_pregnancyDuration,
            p.m_requiredLovePoints);
          _base[id] = orig;
        }
        if (Plugin.LogDetails.Value &&
          _seen.Add(Utils.GetPrefabName(p.gameObject)))
          Plugin.Log.LogInfo("Egg layer settings (" +
            Utils.GetPrefabName(p.gameObject) + "): maxCreatures " +
            p.m_maxCreatures + ", totalCheckRange " + p.m_totalCheckRange +
            ", partnerCheckRange " + p.m_partnerCheckRange +
            ", pregnancyChance " + p.m_pregnancyChance +
            ", pregnancyDuration " + p.m_pregnancyDuration +
            ", requiredLovePoints " + p.m_requiredLovePoints +
            ", updateInterval " + p.m_updateInterval);
        // Each multiplier is at least 1, so these settings can only speed laying up.
        float strawMult = Plugin.HenEnabled.Value && Straw.At(p)
          ? Math.Max(1f, Plugin.HenRateMult.Value) : 1f;
        float fireMult = Plugin.HenEnabled.Value && Plugin.WarmEnabled.Value &&
          Core.Is(p, Plugin.WarmSpecies) && Heat.At(p)
          ? Math.Max(1f, Plugin.FireRateMult.Value) : 1f;
        float mult = Core.Combine(strawMult, fireMult);
        // For example, an original duration of 100 s with a combined multiplier of 2 becomes 50 s,
        // and 4 love points become 2. The Max keeps at least one love point.
        p.m_pregnancyDuration = orig.Key / mult;
        p.m_requiredLovePoints =
          Math.Max(1, Mathf.RoundToInt(orig.Value / mult));
      }
      catch (Exception x)
      {
        Plugin.Log.LogError("ApplyRate: " + x);
      }
    }
  }
}
