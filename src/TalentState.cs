/*
 * Holds eight talent ranks, each 0 to 5, arranged in a prerequisite tree, with spendable points
 * derived from the highest woodcutting level ever observed. Decode checks saved text strictly and
 * turns anything malformed or inconsistent into a read-only state that refuses every change. The
 * static helpers turn a rank, clamped to 0..5, into the multipliers and chances used by the
 * patches.
 */
using System;
using System.Globalization;

namespace SkillTalentTrees
{
    public sealed class TalentState
    {
        public const int Count = 8;
        /// <summary>
        /// A talent unlocks once any one of its parents reaches rank 5; talent 0 has none and is
        /// always open.
        /// </summary>
        public static readonly int[][] Parents =
        {
            new int[0], new[] { 0 }, new[] { 0 }, new[] { 1 },
            new[] { 1, 2 }, new[] { 2 }, new[] { 3, 4 }, new[] { 4, 5 }
        };

        public readonly int[] Ranks = new int[Count];
        public int HighestLevel;
        public bool ReadOnly;

        /// <summary>
        /// One point per 5 levels plus 5 at level 100: level 37 earns 7, level 100 earns 25,
        /// against 40 possible ranks.
        /// </summary>
        public int Earned { get { return HighestLevel / 5 + (HighestLevel >= 100 ? 5 : 0); } }
        public int Spent { get { int n = 0; foreach (int r in Ranks) n += r; return n; } }
        public int Available { get { return Earned - Spent; } }

        public void Observe(float level)
        {
            if (ReadOnly || float.IsNaN(level) || float.IsInfinity(level)) return;
            // The level is truncated, clamped to 0..100 and never lowered.
            HighestLevel = Math.Max(HighestLevel, Math.Max(0, Math.Min(100, (int)level)));
        }

        public bool Buy(int index)
        {
            if (ReadOnly || index < 0 || index >= Count || Available <= 0 || Ranks[index] >= 5 || !Unlocked(index)) return false;
            ++Ranks[index];
            return true;
        }

        public void Reset() { if (!ReadOnly) Array.Clear(Ranks, 0, Count); }

        public bool Unlocked(int index)
        {
            if (index < 0 || index >= Count) return false;
            if (index == 0) return true;
            foreach (int parent in Parents[index]) if (Ranks[parent] == 5) return true;
            return false;
        }

        public string Encode()
        {
            // Format is version, level, then eight ranks, for example "2;40;0;0;0;0;0;0;0;0", ten
            // fields in all.
            return "2;" + HighestLevel.ToString(CultureInfo.InvariantCulture) + ";" +
                string.Join(";", Array.ConvertAll(Ranks, (r) => { return r.ToString(CultureInfo.InvariantCulture); }));
        }

        public static TalentState Decode(string text)
        {
            var state = new TalentState();
            if (string.IsNullOrEmpty(text)) return state;
            var part = text.Split(';');
            int level;
            // Version 1 text has six fields: version, level and four ranks.
            bool legacy = part.Length == 6 && part[0] == "1";
            if ((!legacy && (part.Length != Count + 2 || part[0] != "2")) ||
                !int.TryParse(part[1], out level) || level < 0 || level > 100) return new TalentState { ReadOnly = true };
            state.HighestLevel = level;
            for (int i = 0, limit = legacy ? 4 : Count; i < limit; ++i)
            {
                int rank;
                if (!int.TryParse(part[i + 2], out rank) || rank < 0 || rank > 5) return new TalentState { ReadOnly = true };
                state.Ranks[i] = rank;
            }
            // More points spent than the stored level earns means the data is inconsistent, so it
            // becomes read-only.
            if (state.Spent > state.Earned) return new TalentState { ReadOnly = true };
            if (legacy)
            {
                // Legacy ranks 2 or 3 needed five points in ranks 0 and 1 together; when that
                // holds, all ranks are cleared and only the level is kept, refunding every point.
                if ((state.Ranks[2] > 0 || state.Ranks[3] > 0) && state.Ranks[0] + state.Ranks[1] < 5) return new TalentState { ReadOnly = true };
                state.Reset();
            }
            else
            {
                // Every spent talent must be reachable under the current Parents tree.
                for (int i = 0; i < Count; ++i)
                    if (state.Ranks[i] > 0 && !state.Unlocked(i)) return new TalentState { ReadOnly = true };
            }
            return state;
        }

        /// <summary>
        /// Rank 3 gives a 0.3 chance; ranks outside 0..5 are clamped first.
        /// </summary>
        public static float WoodChance(int rank) { return Math.Max(0, Math.Min(5, rank)) * 0.10f; }
        public static float StaminaMultiplier(int rank) { return 1f - Math.Max(0, Math.Min(5, rank)) * 0.08f; }
        public static float DurabilityMultiplier(int rank) { return 1f - Math.Max(0, Math.Min(5, rank)) * 0.10f; }
        public static float WeightMultiplier(int rank) { return 1f - Math.Max(0, Math.Min(5, rank)) * 0.10f; }
        public static float PorterMultiplier(int rank) { return 1f - Math.Max(0, Math.Min(5, rank)) * 0.08f; }
        public static float ExperienceMultiplier(int rank) { return 1f + Math.Max(0, Math.Min(5, rank)) * 0.20f; }
    }
}
