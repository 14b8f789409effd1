/*
 * Applies the local player's woodcutting talent ranks to game calculations through Harmony
 * patches: skill experience, axe stamina cost, axe durability loss and the carried weight of wood.
 * Talent state for each Player sits in a weak table, decoded on first use from the player's custom
 * data and written back every half second, before each save and on death. Practice mode swaps in a
 * throwaway state with level 100 that Persist never writes. Rank lookups return 0 for any other
 * character and for read-only state, so unreadable saves grant nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace SkillTalentTrees
{
    [BepInPlugin(Id, "SkillTalentTrees", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [BepInIncompatibility("brothers.woodcuttingtalents")]
    [BepInIncompatibility("brothers.miningtalents")]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "brothers.skilltalenttrees", Version = "0.3.0";
        /// <summary>
        /// SaveKey is the only key written; LegacySaveKey is read only when SaveKey is absent.
        /// </summary>
        const string SaveKey = Id + ".woodcutting.v1", LegacySaveKey = "brothers.woodcuttingtalents.v1";
        internal static Plugin Instance;
        Harmony harmony;
        Player activePlayer;
        float nextObserve;
        internal bool Practice;
        internal TalentState PracticeState;
        /// <summary>
        /// A thread-local stack of in-progress axe swings, linked through Previous, so a nested
        /// attack restores the outer swing when it ends; Wood reads the Token of the top entry.
        /// </summary>
        [ThreadStatic]
        internal static Swing CurrentSwing;
        internal sealed class Swing { internal Swing Previous; internal string Token; internal ItemDrop.ItemData Weapon; internal float Durability; internal int Rank; }

        void Awake()
        {
            Instance = this;
            harmony = new Harmony(Id);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("SkillTalentTrees " + Version + " loaded (Woodcutting). Open Skills, then the arrow beside Woodcutting.");
        }

        void Update()
        {
            Player player = Player.m_localPlayer;
            // A new or missing local player ends practice, so a practice state never carries over
            // to another character.
            if (player != activePlayer)
            {
                activePlayer = player;
                Practice = false;
                PracticeState = null;
                TalentUI.Hide();
            }
            if (!player) return;
            // Unscaled time keeps the half-second persist and refresh cadence running while the
            // game's time scale is changed.
            if (Time.unscaledTime >= nextObserve) { Persist(player); TalentUI.Refresh(); nextObserve = Time.unscaledTime + 0.5f; }
            if (player.IsDead()) TalentUI.Hide();
            TalentUI.KeepOnScreen();
        }

        void OnGUI()
        {
            if (Practice && Player.m_localPlayer) GUI.Box(new Rect(12f, 12f, 255f, 26f), "WOODCUTTING PRACTICE ACTIVE");
        }

        void OnDestroy()
        {
            TalentUI.Destroy();
            if (harmony != null) harmony.UnpatchSelf();
            Instance = null;
        }

        internal static TalentState State(Player p)
        {
            // The factory runs once per Player until LoadPatch removes the entry; if neither key
            // exists, saved stays null and Decode gives an empty state.
            return states.GetValue(p, (player) =>
            {
                string saved;
                if (!player.m_customData.TryGetValue(SaveKey, out saved)) player.m_customData.TryGetValue(LegacySaveKey, out saved);
                var state = TalentState.Decode(saved);
                state.Observe(player.GetSkillLevel(Skills.SkillType.WoodCutting));
                if (state.ReadOnly) Instance.Logger.LogWarning("Unknown woodcutting save data preserved without changes.");
                return state;
            });
        }

        static readonly ConditionalWeakTable<Player, TalentState> states = new ConditionalWeakTable<Player, TalentState>();

        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        static class ExperiencePatch
        {
            /// <summary>
            /// Only woodcutting gains of the local player's Skills are scaled; rank 5 in talent 5
            /// doubles the gain (1 + 5 × 0.20).
            /// </summary>
            static void Prefix(Skills __instance, Skills.SkillType __0, ref float __1)
            {
                Player p = Player.m_localPlayer;
                if (p && p.GetSkills() == __instance && __0 == Skills.SkillType.WoodCutting)
                    __1 *= TalentState.ExperienceMultiplier(Plugin.Rank(p, 5));
            }
        }
        [HarmonyPatch(typeof(Player), "Load")] static class LoadPatch
        {
            /// <summary>
            /// Dropping the cached state after Load makes the next State call decode the freshly
            /// loaded custom data.
            /// </summary>
            static void Postfix(Player __instance) { Plugin.states.Remove(__instance); }
        }
        [HarmonyPatch(typeof(Player), "Save")] static class SavePatch
        {
            static void Prefix(Player __instance) { Plugin.Persist(__instance); }
        }
        [HarmonyPatch(typeof(Skills), "OnDeath")] static class DeathPatch
        {
            static void Prefix(Skills __instance) { Player p = Player.m_localPlayer; if (p && p.GetSkills() == __instance) Plugin.Persist(p); }
        }
        [HarmonyPatch(typeof(Attack), "GetAttackStamina")] static class StaminaPatch
        {
            static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, ref float __result)
            {
                if (___m_character == Player.m_localPlayer && IsAxe(___m_weapon))
                    __result *= TalentState.StaminaMultiplier(Rank(Player.m_localPlayer, 0));
            }
        }
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")] static class SwingPatch
        {
            static void Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out Swing __state)
            {
                __state = null;
                if (___m_character != Player.m_localPlayer || !IsAxe(___m_weapon)) return;
                // Durability is captured before the attack so the finalizer can measure what the
                // swing consumed; the rank is fixed at swing start.
                __state = new Swing { Previous = CurrentSwing, Token = Guid.NewGuid().ToString("N"), Weapon = ___m_weapon, Durability = ___m_weapon.m_durability, Rank = Rank(Player.m_localPlayer, 1) };
                CurrentSwing = __state;
            }
            /// <summary>
            /// The finalizer runs even if the attack throws, so the swing stack is always popped.
            /// Example: durability 100 falls to 98, spent 2; rank 5 gives multiplier 0.5, so 1 is
            /// refunded and durability ends at 99.
            /// </summary>
            static void Finalizer(Swing __state)
            {
                if (__state == null) return;
                float spent = Mathf.Max(0f, __state.Durability - __state.Weapon.m_durability);
                __state.Weapon.m_durability += spent * (1f - TalentState.DurabilityMultiplier(__state.Rank));
                CurrentSwing = __state.Previous;
            }
        }
        [HarmonyPatch(typeof(Inventory), "GetTotalWeight")] static class WeightPatch
        {
            static void Postfix(Inventory __instance, ref float __result)
            {
                Player p = Player.m_localPlayer;
                if (!p || p.GetInventory() != __instance) return;
                // Both wood multipliers stack: haul 5 (0.5) times porter 5 (0.6) leaves 0.3, so a
                // wood stack weighing 10 has 7 removed from the total.
                int haul = Rank(p, 3), porter = Rank(p, 6);
                if (haul == 0 && porter == 0) return;
                float removed = 0f;
                foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                    if (item.m_dropPrefab && Wood.IsWood(item.m_dropPrefab.name))
                        removed += item.GetWeight(-1) * (1f - TalentState.WeightMultiplier(haul) * TalentState.PorterMultiplier(porter));
                __result = Mathf.Max(0f, __result - removed);
            }
        }

        internal static int Rank(Player p, int index)
        {
            if (!p || p != Player.m_localPlayer) return 0;
            TalentState state = ActiveState();
            // Read-only state yields 0 so unrecognised save data grants no bonuses.
            return state.ReadOnly ? 0 : state.Ranks[index];
        }
        internal static TalentState ActiveState() { return Instance.Practice ? Instance.PracticeState : State(Player.m_localPlayer); }
        /// <summary>
        /// Always works on the real state, never the practice one; read-only data is left in custom
        /// data exactly as it was found.
        /// </summary>
        internal static void Persist(Player p) { TalentState state = State(p); state.Observe(p.GetSkillLevel(Skills.SkillType.WoodCutting)); if (!state.ReadOnly) p.m_customData[SaveKey] = state.Encode(); }
        /// <summary>
        /// Practice level 100 gives 25 points to spend (100 / 5 + 5).
        /// </summary>
        internal static void TogglePractice() { Instance.Practice = !Instance.Practice; Instance.PracticeState = Instance.Practice ? new TalentState { HighestLevel = 100 } : null; }
        internal static bool IsAxe(ItemDrop.ItemData item) { return item != null && item.m_shared.m_skillType == Skills.SkillType.Axes; }
    }
}
