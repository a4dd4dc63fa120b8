/*
 * Keeps every player's glow looks in step across clients by polling every 0.3 s. The owner of the
 * player's network object turns the glow settings of its right, left and two hidden (back) items
 * into strings and writes each to its own ZDO key, but only when the value has changed. Every
 * client then reads those four keys and applies them to the item instances that VisEquipment
 * shows. A slot is skipped while its stamp of instance, item, quality, value and config flags is
 * unchanged. A postfix on VisEquipment.Start attaches the component to player equipment only.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.FoAP
{
    // Shares each player's glow settings for the items in their hands and on their back.
    //
    // The owner of a player object publishes the settings of its equipped and hidden items in
    // the network state (ZDO), and every client applies what it reads there to the item
    // instances shown by that player's VisEquipment.
    internal class GlowSync : MonoBehaviour
    {
        /// <summary>
        /// ZDO string keys, one per slot: the owner writes them and every client reads them.
        /// </summary>
        private const string KeyR = "foap_glowR";
        private const string KeyL = "foap_glowL";

        /// <summary>
        /// Private VisEquipment and Humanoid members reached by reflection. Tick checks NviewF,
        /// GetR and GetL for null before using them.
        /// </summary>
        private static readonly FieldInfo RInst = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly FieldInfo LInst = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private static readonly FieldInfo RHash = AccessTools.Field(typeof(VisEquipment), "m_currentRightItemHash");
        private static readonly FieldInfo LHash = AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemHash");
        private static readonly FieldInfo RQ = AccessTools.Field(typeof(VisEquipment), "m_currentRightItemQuality");
        private static readonly FieldInfo LQ = AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemQuality");
        private static readonly FieldInfo RBInst = AccessTools.Field(typeof(VisEquipment), "m_rightBackItemInstance");
        private static readonly FieldInfo LBInst = AccessTools.Field(typeof(VisEquipment), "m_leftBackItemInstance");
        private static readonly FieldInfo RBHash = AccessTools.Field(typeof(VisEquipment), "m_currentRightBackItemHash");
        private static readonly FieldInfo LBHash = AccessTools.Field(typeof(VisEquipment), "m_currentLeftBackItemHash");
        private static readonly FieldInfo RBQ = AccessTools.Field(typeof(VisEquipment), "m_currentRightBackItemQuality");
        private static readonly FieldInfo LBQ = AccessTools.Field(typeof(VisEquipment), "m_currentLeftBackItemQuality");
        private static readonly FieldInfo NviewF = AccessTools.Field(typeof(VisEquipment), "m_nview");
        private static readonly FieldInfo HidR = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
        private static readonly FieldInfo HidL = AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");
        private static readonly MethodInfo GetR = AccessTools.Method(typeof(Humanoid), "GetRightItem");
        private static readonly MethodInfo GetL = AccessTools.Method(typeof(Humanoid), "GetLeftItem");
        private const string KeyRB = "foap_glowRB";
        private const string KeyLB = "foap_glowLB";
        private VisEquipment vis;
        private Player player;
        /// <summary>
        /// Time before which Update does nothing: 0.3 s after a normal tick, 5 s after a failed
        /// one.
        /// </summary>
        private float next;
        /// <summary>
        /// Last applied stamp per slot. An empty stamp never matches a built one, so the next tick
        /// applies that slot again.
        /// </summary>
        private string appliedR = "";
        private string appliedL = "";
        private string appliedRB = "";
        private string appliedLB = "";

        private void Awake()
        {
            vis = GetComponent<VisEquipment>();
            player = GetComponentInParent<Player>();
        }

        private void Update()
        {
            // Unscaled time keeps the polling going while the game's time scale is changed or
            // zero.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.3f;
            try { Tick(); }
            catch (Exception e) { next = Time.unscaledTime + 5f; if (Cfg.LogDetails.Value) Plugin.Log.LogWarning("glow sync: " + e.Message); }
        }

        private void Tick()
        {
            if (!Cfg.Enabled.Value || vis == null || NviewF == null) return;
            ZNetView nview = NviewF.GetValue(vis) as ZNetView;
            if (nview == null || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;

            if (player == null) player = GetComponentInParent<Player>();
            // Only the owner publishes. Comparing with the stored string first means an unchanged
            // slot causes no ZDO write.
            if (nview.IsOwner() && player != null && GetR != null && GetL != null)
            {
                string sr = GlowStore.ForSync(GetR.Invoke(player, null) as ItemDrop.ItemData);
                string sl = GlowStore.ForSync(GetL.Invoke(player, null) as ItemDrop.ItemData);
                if (zdo.GetString(KeyR, "") != sr) zdo.Set(KeyR, sr);
                if (zdo.GetString(KeyL, "") != sl) zdo.Set(KeyL, sl);
                // The back slots show the hidden (sheathed) items.
                string srb = HidR != null ? GlowStore.ForSync(HidR.GetValue(player) as ItemDrop.ItemData) : "";
                string slb = HidL != null ? GlowStore.ForSync(HidL.GetValue(player) as ItemDrop.ItemData) : "";
                if (zdo.GetString(KeyRB, "") != srb) zdo.Set(KeyRB, srb);
                if (zdo.GetString(KeyLB, "") != slb) zdo.Set(KeyLB, slb);
            }

            // The hand slots pass their hand so a fist effect can be added and follow it. The back
            // slots pass null, and Apply adds a fist effect only when a hand is given.
            ApplySlot(zdo, KeyR, RInst, RHash, RQ, vis.m_rightHand, ref appliedR);
            ApplySlot(zdo, KeyL, LInst, LHash, LQ, vis.m_leftHand, ref appliedL);
            ApplySlot(zdo, KeyRB, RBInst, RBHash, RBQ, null, ref appliedRB);
            ApplySlot(zdo, KeyLB, LBInst, LBHash, LBQ, null, ref appliedLB);

        }

        private void ApplySlot(ZDO zdo, string key, FieldInfo instF, FieldInfo hashF, FieldInfo qF, Transform hand, ref string applied)
        {
            GameObject inst = instF.GetValue(vis) as GameObject;
            // With no instance shown, the stamp is cleared so a later instance in this slot is
            // applied afresh.
            if (inst == null) { applied = ""; return; }

            int hash = (int)hashF.GetValue(vis);
            int quality = (int)qF.GetValue(vis);
            string val = zdo.GetString(key, "");
            // For example, instance 1234, item hash 55, quality 3, an empty value and flags on and
            // off give "1234:55:3::TrueFalse". Any change to one of these parts, including a
            // config toggle, causes a re-apply.
            string stamp = inst.GetInstanceID() + ":" + hash + ":" + quality + ":" + val + ":" + Cfg.CustomizeEnabled.Value + Cfg.FistGlow.Value;
            if (stamp == applied) return;
            applied = stamp;

            // Standard settings are used when customizing is off, the value is empty or it fails
            // to parse. Parsed strength is held to 0–10.
            GlowSettings s = GlowSettings.Standard;
            if (Cfg.CustomizeEnabled.Value && !string.IsNullOrEmpty(val) && GlowSettings.TryParse(val, out s))
                s.Strength = Mathf.Clamp(s.Strength, 0f, 10f);
            else
                s = GlowSettings.Standard;

            // True means scalers were there and have been set. False covers a slot with nothing to
            // glow and a fist effect that has only just been added.
            if (GlowApply.Apply(inst, hash, quality, s, hand)) return;

            // A fist effect that was just added is not set up yet; clear the stamp so the next
            // tick applies the settings to it.
            if (stamp != null && inst.GetComponentInChildren<GlowBase>(true) == null && inst.transform.Find("FoapFistGlow") != null) applied = "";
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "Start")]
    internal static class GlowSyncAttach
    {
        private static void Postfix(VisEquipment __instance)
        {
            // Attach only to player equipment, and never twice to the same object.
            if (__instance == null || !__instance.m_isPlayer || __instance.GetComponent<GlowSync>() != null) return;
            __instance.gameObject.AddComponent<GlowSync>();
        }
    }

    // A fresh object database means a fresh world; the stored glow state is reset with it.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class GlowResetPatch
    {
        private static void Postfix() { GlowStore.Reset(); }
    }
}
