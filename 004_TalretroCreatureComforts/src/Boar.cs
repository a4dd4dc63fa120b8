/*
 * A tamed creature whose name matches the pig species setting gains a PigForager component from
 * the Tameable.Awake postfix below, and from then on checks every two seconds whether it may dig.
 * Only the owning client runs the check. The time of the last dig and a random fraction are stored
 * in the creature's ZDO, so the timer is shared by whoever owns the creature. When every condition
 * passes, the Dig coroutine holds the creature in place, plays its eating animation, spawns
 * effects partway through and finally drops an item. The static Active counter and Digging set let
 * the IdleMovement prefix stop a digging creature from wandering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CreatureComforts
{
    // a tame boar that now and then digs up an item from the ground
    internal class PigForager : MonoBehaviour
    {
        /// <summary>
        /// Counts digs in progress across all instances, so the IdleMovement prefix can skip the
        /// set lookup when no creature is digging.
        /// </summary>
        public static int Active;
        /// <summary>
        /// Holds the game-object instance IDs of the creatures that are digging right now; these
        /// are the IDs the IdleMovement prefix looks up.
        /// </summary>
        public static readonly HashSet<int> Digging = new HashSet<int>();

        /// <summary>
        /// ZDO keys: the network time in ticks of the last finished dig, and the random fraction
        /// that places the next interval between MinInterval and MaxInterval.
        /// </summary>
        private static readonly int KLast = "talretro_pig_last".GetStableHashCode();
        private static readonly int KFrac = "talretro_pig_frac".GetStableHashCode();
        /// <summary>
        /// Resolved on the first NaturalGround call; -1 means not yet resolved.
        /// </summary>
        private static int _mask = -1;
        private static int _terrain = -1;
        /// <summary>
        /// BaseAI's private animator field, read by reflection; Dig checks it for null before use.
        /// </summary>
        private static readonly FieldInfo _fAnim = AccessTools.Field(typeof(BaseAI), "m_animator");

        private Character _ch;
        private Tameable _tame;
        private BaseAI _ai;
        private ZNetView _nv;
        private bool _digging;
        private float _holdUntil;

        // the dirt effect and the dig sound, resolved once
        private static GameObject _dirt, _sound;
        /// <summary>
        /// Set once the net scene exists, so the prefab search runs at most once per session.
        /// </summary>
        private static bool _fxResolved;

        private void Start()
        {
            _ch = GetComponent<Character>();
            _tame = GetComponent<Tameable>();
            _ai = GetComponent<BaseAI>();
            _nv = GetComponent<ZNetView>();
            // Without all four components nothing here can work, so the behaviour removes itself;
            // later methods rely on these fields having been set.
            if (_ch == null || _tame == null || _ai == null || _nv == null) { Destroy(this); return; }
            // The random first delay spreads out the ticks of creatures that load together; after
            // that Tick runs every two seconds.
            InvokeRepeating("Tick", UnityEngine.Random.Range(1f, 4f), 2f);
        }

        private void OnDestroy()
        {
            if (_digging) { Active = Math.Max(0, Active - 1); Digging.Remove(gameObject.GetInstanceID()); }
        }

        // only the owner works the shared timer
        private void Tick()
        {
            try
            {
                // _holdUntil is a local back-off set when a check fails or a dig is aborted, and
                // it suppresses checks until then.
                if (_digging || !Plugin.PigEnabled.Value || Time.time < _holdUntil) return;
                // Only the owner reads and writes the shared timer, so two clients never dig for
                // the same creature.
                if (!_nv.IsValid() || !_nv.IsOwner() || !_ch.IsTamed()) return;

                ZDO z = _nv.GetZDO();
                long now = ZNet.instance.GetTime().Ticks;
                long last = z.GetLong(KLast, 0L);
                // The first tick after the timer is empty only seeds it, so a newly tamed creature
                // waits a full interval before its first dig.
                if (last == 0L) { z.Set(KLast, now); z.Set(KFrac, UnityEngine.Random.value); return; }

                // Elapsed time uses network time, so it also counts while the creature was
                // unloaded.
                double el = (now - last) / (double)TimeSpan.TicksPerSecond;
                // Level 1 is zero stars; level 3 is two.
                int stars = Math.Max(0, _ch.GetLevel() - 1);
                // Example: MinInterval 600, MaxInterval 1200 and fraction 0.5 give 900; with two
                // stars at StarCooldownPct 10 the factor is 0.8, giving 720. The factor never
                // drops below 0.1.
                float need = Mathf.Lerp(Plugin.MinInterval.Value, Plugin.MaxInterval.Value, z.GetFloat(KFrac, 0.5f))
                             * Mathf.Max(0.1f, 1f - stars * Plugin.StarCooldownPct.Value / 100f);

                // The multiplier is clamped to at least 1. With need 720 and a multiplier of 2,
                // nothing happens before 360 s; between 360 and 720 s only a creature on straw
                // digs; after 720 s any creature may dig.
                float fast = Math.Max(1f, Plugin.DigStrawMult.Value);
                if (el < need / fast) return;                      // the faster rate shortens the time between digs
                if (el < need && !Straw.At(this)) return;          // before the full interval, only a boar on straw digs
                if (Plugin.PigRequireFed.Value && _tame.IsHungry()) return;
                if (_ai.IsAlerted() || !_ch.IsOnGround() || _ch.InWater()) return;
                if (GetComponent<Growup>() != null && !Plugin.PigletsForage.Value) return;

                // bare terrain only, unless structures are allowed
                if (!NaturalGround()) { _holdUntil = Time.time + 20f; return; }

                // not while too many of its drops already lie around
                if (Plugin.MaxNearby.Value > 0 && Core.CountLoose(transform.position, Plugin.NearbyRadius.Value,
                        Plugin.DefaultDrop.Value, Plugin.RareDrop.Value) >= Plugin.MaxNearby.Value)
                { _holdUntil = Time.time + 30f; return; }

                // StartCoroutine runs Dig up to its first yield at once, so _digging is already
                // true before the next tick.
                StartCoroutine(Dig(stars));
            }
            catch (Exception e) { Plugin.Log.LogError("PigForager.Tick: " + e); _holdUntil = Time.time + 60f; }
        }

        /// <summary>
        /// Casts a ray from 0.6 above the creature 2.2 down, which reaches 1.6 below its feet. No
        /// hit counts as not natural ground.
        /// </summary>
        private bool NaturalGround()
        {
            if (_mask < 0)
            {
                _mask = LayerMask.GetMask("terrain", "piece", "piece_nonsolid", "static_solid", "Default");
                _terrain = LayerMask.NameToLayer("terrain");
            }
            RaycastHit hit;
            if (!Physics.Raycast(transform.position + Vector3.up * 0.6f, Vector3.down, out hit, 2.2f, _mask)) return false;
            return Plugin.PigOnStructures.Value || hit.collider.gameObject.layer == _terrain;
        }

        /// <summary>
        /// If DigSeconds is 3, the loop runs 12 steps of 0.25 s and the effects fire at t = 1.25,
        /// the first step at or past 1.2. A value of 0 or less skips the loop and rewards at once.
        /// The finally block clears the digging state on every path out of the loop.
        /// </summary>
        private IEnumerator Dig(int stars)
        {
            _digging = true; Active++;
            Digging.Add(gameObject.GetInstanceID());
            bool aborted = false;
            try
            {
                // park the boar and play its eating/digging animation
                Core.StopMoving.Invoke(_ai);
                ZSyncAnimation anim = _fAnim == null ? null : _fAnim.GetValue(_ai) as ZSyncAnimation;
                if (anim != null) anim.SetTrigger("consume");

                float total = Plugin.DigSeconds.Value, t = 0f;
                bool fx = false;
                while (t < total)
                {
                    yield return new WaitForSeconds(0.25f); t += 0.25f;
                    // An alerted creature gives up the dig, and no item is dropped.
                    if (_ai == null || _ai.IsAlerted()) { aborted = true; break; }
                    if (!fx && t >= total * 0.4f) { fx = true; Effects(); }
                }

                if (!aborted) Reward(stars);
            }
            finally
            {
                _digging = false; Active = Math.Max(0, Active - 1);
                Digging.Remove(gameObject.GetInstanceID());
                // The ZDO can be written only by the owner; ownership may have changed during the
                // dig.
                if (_nv != null && _nv.IsValid() && _nv.IsOwner())
                {
                    ZDO z = _nv.GetZDO();
                    // A successful dig restarts the timer and draws a new fraction, so the next
                    // interval differs from this one. An aborted dig leaves the timer alone and
                    // retries after 30 s.
                    if (!aborted) { z.Set(KLast, ZNet.instance.GetTime().Ticks); z.Set(KFrac, UnityEngine.Random.value); }
                    else _holdUntil = Time.time + 30f;
                }
            }
        }

        // a puff of dirt and a digging sound, taken from the game's own effects
        private void Effects()
        {
            // The effects spawn 0.8 in front of the creature, where the reward also lands.
            ResolveFx();
            Vector3 p = transform.position + transform.forward * 0.8f;
            if (Plugin.DirtFx.Value && _dirt != null) Instantiate(_dirt, p, Quaternion.identity);
            if (Plugin.DigSound.Value)
            {
                if (_sound != null) Instantiate(_sound, p, Quaternion.identity);
                else
                {
                    // fall back to the boar's own eating sound
                    Humanoid h = GetComponent<Humanoid>();
                    if (h != null && h.m_consumeItemEffects != null)
                        h.m_consumeItemEffects.Create(p, Quaternion.identity, null, 1f);
                }
            }
        }

        /// <summary>
        /// Waits for the net scene. After that the choices are kept for the session, and later
        /// changes to the prefab settings are not reread.
        /// </summary>
        private static void ResolveFx()
        {
            if (_fxResolved || ZNetScene.instance == null) return;
            _fxResolved = true;
            _dirt = Pick(Plugin.DirtFxPrefab.Value, "vfx_", new[] { "dirt", "mud", "ground" });
            _sound = Pick(Plugin.SoundPrefab.Value, "sfx_", new[] { "dirt", "mud", "pickable_pick" });
            Plugin.Log.LogInfo("PigHouse effects: dirt = " + (_dirt ? _dirt.name : "(none)") + ", sound = " + (_sound ? _sound.name : "(boar's own eating sound)"));
        }

        /// <summary>
        /// A configured name is looked up exactly. Otherwise this takes the shortest prefab name
        /// that starts with the prefix and contains any of the words, so an 8-letter match beats a
        /// 12-letter one. It returns null when nothing matches.
        /// </summary>
        private static GameObject Pick(string configured, string prefix, string[] words)
        {
            ZNetScene s = ZNetScene.instance;
            if (!string.IsNullOrEmpty(configured)) return s.GetPrefab(configured);
            GameObject best = null;
            foreach (GameObject p in s.m_prefabs)
            {
                if (p == null) continue;
                string n = p.name;
                if (!n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !Core.NameHas(n, words)) continue;
                if (best == null || n.Length < best.name.Length) best = p;   // prefer the shortest, the plain one
            }
            return best;
        }

        /// <summary>
        /// Chance values are percents. With RareBase 5 and RarePerStar 2.5, a two-star creature
        /// gets the rare drop when a roll below 10 comes up. A zero-star creature never gets the
        /// bonus second item.
        /// </summary>
        private void Reward(int stars)
        {
            ZNetScene s = ZNetScene.instance;
            if (s == null) return;
            float chance = Plugin.RareBase.Value + stars * Plugin.RarePerStar.Value;
            string prefab = UnityEngine.Random.value * 100f < chance ? Plugin.RareDrop.Value : Plugin.DefaultDrop.Value;
            int count = 1 + (UnityEngine.Random.value * 100f < stars * Plugin.BonusPerStar.Value ? 1 : 0);
            GameObject go = s.GetPrefab(prefab);
            if (go == null) { Plugin.Log.LogWarning("PigHouse: prefab '" + prefab + "' not found"); return; }
            for (int i = 0; i < count; i++)
            {
                // Each item spawns 0.9 ahead of the creature and 0.4 up, with up to 0.3 of random
                // sideways offset so two items do not overlap.
                Vector3 p = transform.position + transform.forward * 0.9f + Vector3.up * 0.4f
                            + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0f, UnityEngine.Random.Range(-0.3f, 0.3f));
                UnityEngine.Object.Instantiate(go, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }
            if (Plugin.LogDetails.Value)
                Plugin.Log.LogInfo("PigHouse: " + gameObject.name + " (" + stars + " star) dug up " + count + " x " + prefab);
        }
    }

    /// <summary>
    /// Runs for every Tameable, but adds the forager only once and only for names that match
    /// PigSpecies.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class PigAttach_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Tameable __instance)
        {
            try
            {
                if (__instance.GetComponent<PigForager>() == null && Core.Is(__instance, Plugin.PigSpecies))
                    __instance.gameObject.AddComponent<PigForager>();
            }
            catch (Exception e) { Plugin.Log.LogError("PigAttach: " + e); }
        }
    }

    // a boar that is busy digging does not wander off
    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    internal static class PigFreeze_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(BaseAI __instance)
        {
            // Returning false skips the original idle wandering, only for a creature in the
            // Digging set.
            return PigForager.Active == 0 || !PigForager.Digging.Contains(__instance.gameObject.GetInstanceID());
        }
    }
}
