/*
 * Adds bonus drops to tree and log hits from the local player's axe swings. Send replaces the
 * local Damage call with an RPC carrying the swing token, three talent ranks and the serialized
 * hit. The object's owner checks it, runs the game's own RPC_Damage, and only when health fell and
 * the hit could destroy the object does it roll for extra Wood, Resin or a weighted pick from the
 * object's wood drop table, once per swing token per player. The drop table is gathered by walking
 * from a tree to its log and sub-logs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SkillTalentTrees
{
    static class Wood
    {
        const string Rpc = "BrothersWoodcutting_Hit_v2";
        /// <summary>
        /// Ordinal matching against prefab names, so case and spelling must be exact.
        /// </summary>
        static readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal) { "Wood", "RoundLog", "FineWood", "YggdrasilWood", "Blackwood" };

        internal static bool IsWood(string name) { return Names.Contains(name); }

        /// <summary>
        /// Recurses from tree to log to sub-log; the visited set and a depth limit of 8 stop
        /// cycles, and weights for the same prefab are summed across levels.
        /// </summary>
        static void Add(GameObject prefab, Dictionary<GameObject, float> result, HashSet<GameObject> visited, int depth)
        {
            if (!prefab || depth > 8 || !visited.Add(prefab)) return;
            var tree = prefab.GetComponent<TreeBase>();
            var log = prefab.GetComponent<TreeLog>();
            DropTable table = tree ? tree.m_dropWhenDestroyed : log ? log.m_dropWhenDestroyed : null;
            if (table != null)
                foreach (DropTable.DropData drop in table.m_drops)
                    if (drop.m_item && IsWood(drop.m_item.name) && drop.m_weight > 0f)
                    {
                        float old;
                        result.TryGetValue(drop.m_item, out old);
                        result[drop.m_item] = old + drop.m_weight;
                    }
            if (tree) Add(tree.m_logPrefab, result, visited, depth + 1);
            if (log) Add(log.m_subLogPrefab, result, visited, depth + 1);
        }

        static Dictionary<GameObject, float> Drops(Component target)
        {
            var result = new Dictionary<GameObject, float>();
            Add(target.gameObject, result, new HashSet<GameObject>(), 0);
            return result;
        }

        static void Register(Component target)
        {
            var view = target.GetComponent<ZNetView>();
            // Awake patches on both TreeBase and TreeLog call this, so every valid object can
            // receive the RPC.
            if (view && view.IsValid()) view.Register<ZPackage>(Rpc, (sender, package) => Receive(target, view, sender, package));
        }

        static bool Send(Component target, HitData hit)
        {
            // Returning true lets the original Damage run; false skips it because the owner
            // applies the damage through the RPC instead.
            if (Plugin.CurrentSwing == null || hit == null || hit.GetAttacker() != Player.m_localPlayer || hit.m_damage.m_chop <= 0f) return true;
            int lucky = Plugin.Rank(Player.m_localPlayer, 2), resin = Plugin.Rank(Player.m_localPlayer, 7), kindling = Plugin.Rank(Player.m_localPlayer, 4);
            if (lucky == 0 && resin == 0 && kindling == 0) return true;
            var view = target.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return true;
            var package = new ZPackage();
            package.Write(Plugin.CurrentSwing.Token);
            package.Write(lucky);
            package.Write(resin);
            package.Write(kindling);
            // Fields are written in the order Receive reads them.
            hit.Serialize(ref package);
            view.InvokeRPC(Rpc, package);
            return false;
        }

        static void Receive(Component target, ZNetView view, long sender, ZPackage package)
        {
            if (!target || !view || !view.IsValid() || !view.IsOwner()) return;
            string token = package.ReadString();
            int lucky = package.ReadInt(), resin = package.ReadInt(), kindling = package.ReadInt();
            var hit = new HitData();
            hit.Deserialize(ref package);
            Player player = hit.GetAttacker() as Player;
            // A Guid in "N" format is always 32 characters; ranks outside 0..5 or a hit without
            // chop damage are dropped.
            if (!player || token.Length != 32 || lucky < 0 || lucky > 5 || resin < 0 || resin > 5 || kindling < 0 || kindling > 5 || hit.m_damage.m_chop <= 0f) return;
            var owner = player.GetComponent<ZNetView>();
            // The sender must own the attacker's ZDO, tying the ranks to the player who sent them.
            if (!owner || !owner.IsValid() || owner.GetZDO().GetOwner() != sender) return;
            var tree = target as TreeBase;
            var log = target as TreeLog;
            ZDO zdo = view.GetZDO();
            float maxHealth = tree ? tree.m_health : log.m_health;
            float before = zdo.GetFloat(ZDOVars.s_health, maxHealth);
            var drops = Drops(target);
            HitData effective = hit.Clone();
            HitData.DamageModifier modifier;
            effective.ApplyResistance(tree ? tree.m_damageModifiers : log.m_damages, out modifier);
            bool destroys = before > 0f && drops.Count > 0 && effective.GetTotalDamage() > 0f &&
                effective.CheckToolTier(tree ? tree.m_minToolTier : log.m_minToolTier, true);
            // The last swing token is stored per player on the object, so further hits from one
            // swing grant no second bonus.
            string stamp = "brothers.wt.last." + player.GetPlayerID();
            bool alreadyDamaged = zdo.GetString(stamp, "") == token;
            if (destroys && !alreadyDamaged) zdo.Set(stamp, token);
            Vector3 location = hit.m_point - hit.m_dir.normalized * 0.6f + Vector3.up * 0.4f;
            bool cheated = player.GetInventory().CheatedDamagingItemEquipped();
            // The private RPC_Damage is called by reflection with the original, unresisted hit.
            var damage = AccessTools.Method(tree ? typeof(TreeBase) : typeof(TreeLog), "RPC_Damage");
            damage.Invoke(target, new object[] { sender, hit });
            // If the damage removed the object, after counts as 0 so the bonus still rolls.
            float after = !target || !view || !view.IsValid() ? 0f : zdo.GetFloat(ZDOVars.s_health, maxHealth);
            if (!destroys || alreadyDamaged || after >= before) return;
            // Kindling rank 3 gives a 60% chance of one Wood; resin rank 2 gives 20% for one
            // Resin.
            if (kindling > 0 && UnityEngine.Random.value < kindling * 0.2f) Spawn(ObjectDB.instance.GetItemPrefab("Wood"), location, cheated);
            if (resin > 0 && UnityEngine.Random.value < resin * 0.1f) Spawn(ObjectDB.instance.GetItemPrefab("Resin"), location + Vector3.right * 0.2f, cheated);
            if (UnityEngine.Random.value >= TalentState.WoodChance(lucky)) return;
            float total = 0f;
            foreach (float weight in drops.Values) total += weight;
            // Weighted pick: weights Wood 2 and RoundLog 1 give total 3; a roll of 2.5 leaves 0.5
            // after Wood and -0.5 after RoundLog, so RoundLog is chosen if Wood is enumerated
            // first.
            float roll = UnityEngine.Random.value * total;
            GameObject selected = null;
            foreach (var item in drops) { selected = item.Key; roll -= item.Value; if (roll <= 0f) break; }
            Spawn(selected, location, cheated);
        }

        static void Spawn(GameObject prefab, Vector3 location, bool cheated)
        {
            if (!prefab) return;
            GameObject obj = UnityEngine.Object.Instantiate(prefab, location, Quaternion.identity);
            var drop = obj.GetComponent<ItemDrop>();
            // Bonus drops always spawn as a single item.
            if (drop) drop.m_itemData.m_stack = 1;
            ItemDrop.OnCreateNew(obj, cheated);
        }

        [HarmonyPatch(typeof(TreeBase), "Awake")] static class TreeRegister { static void Postfix(TreeBase __instance) { Wood.Register(__instance); } }
        [HarmonyPatch(typeof(TreeLog), "Awake")] static class LogRegister { static void Postfix(TreeLog __instance) { Wood.Register(__instance); } }
        /// <summary>
        /// The prefix result decides whether the game's own Damage runs.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), "Damage")] static class TreeHit { static bool Prefix(TreeBase __instance, HitData hit) { return Wood.Send(__instance, hit); } }
        [HarmonyPatch(typeof(TreeLog), "Damage")] static class LogHit { static bool Prefix(TreeLog __instance, HitData hit) { return Wood.Send(__instance, hit); } }
    }
}
