using System;

namespace ValhallaRealms
{
    public static class RealmEventSync
    {
        // Tick deadlines are converted to seconds.
        public static double Remaining(long now, long end) { return end > now ? TimeSpan.FromTicks(end - now).TotalSeconds : 0d; }
        /// <summary>
        /// Elapsed time stops growing at end and is 0 until now passes start.
        /// </summary>
        public static double Elapsed(long now, long start, long end) { return now > start ? TimeSpan.FromTicks(Math.Min(now, end) - start).TotalSeconds : 0d; }
        /// <summary>
        /// A negative origin means it is unset and gives the full 180 s; otherwise the result never
        /// goes below 0.
        /// </summary>
        public static double Preparation(double now, double origin) { return origin < 0d ? RealmSchedule.Prepare : Math.Max(0d, origin - now); }

        // A recruit counts only for its own owner while allied, not crew, alive and within its lease.
        public static bool CountsRecruit(long owner, long player, bool allied, bool crew, bool dead, float health, double now, double lease)
        {
            // Player 0 never counts. A lease of 0 or less never expires.
            return owner == player && player != 0L && allied && !crew && !dead && health > 0f && (lease <= 0d || now < lease);
        }

        // A recruit assigned before the latest death no longer counts.
        public static bool RecruitEpochValid(long assigned, long latestDeath) { return latestDeath <= 0L || assigned >= latestDeath; }
    }
}
