namespace MavicDrone.FX
{
    /// <summary>Per-flight counters: drops, explosions, hits on NPCs, and targets destroyed.</summary>
    internal static class Stats
    {
        public static int Drops, Explosions, NpcHits, TargetsDestroyed;

        /// <summary>
        /// Call at the start of each flight; Summary reports whatever the counters hold.
        /// </summary>
        public static void Reset() { TargetsDestroyed = NpcHits = Explosions = Drops = 0; }

        public static string Summary =>
            $"Drops {Drops}, blasts {Explosions}, NPC hits {NpcHits}, targets destroyed {TargetsDestroyed}";
    }
}
