/*
 * Runs the pre-launch sequence through caller-supplied delegates: log in, run sync and warm-up,
 * log in again, then launch with the second ticket. The Result records how far the sequence got.
 * WarmSummary and WarmRegionSample hold warm-cache counters, and the sample derives throughput and
 * per-file time from its fields.
 */
using System;
using System.Threading.Tasks;

namespace BridaTec.Launcher
{
    /// <summary>
    /// Pre-launch ticket refresh (login → sync/warm → login → launch) and warm-cache telemetry helpers.
    /// </summary>
    internal static class TicketRefreshFlow
    {
        public sealed class TicketAnswer
        {
            public bool Ok { get; set; }
            public string Ticket { get; set; }
            public string Error { get; set; }
        }

        public sealed class Result
        {
            public bool Succeeded { get; set; }
            public string Error { get; set; }
            public string TicketUsed { get; set; }
            public int LoginCalls { get; set; }
            public bool RanSyncAndWarm { get; set; }
        }

        /// <summary>
        /// A failed first login returns before sync runs. The first answer's ticket is never used.
        /// The second answer must be Ok and carry a non-empty ticket. LoginCalls is raised before
        /// each call, so it reads 1 after a first failure and 2 afterwards. Exceptions from the
        /// delegates are not caught here.
        /// </summary>
        public static async Task<Result> RunAsync(
            Func<Task<TicketAnswer>> loginAsync,
            Func<Task> syncAndWarmAsync,
            Func<string, Task> launchAsync)
        {
            Result result = new Result();
            result.LoginCalls++;
            TicketAnswer first = await loginAsync();
            if (first == null || !first.Ok)
            {
                // When the answer is null or has no Error text, a generic message is used.
                result.Error = first?.Error ?? "Could not sign in.";
                return result;
            }

            // The flag is set before the await, so it is already true if syncAndWarmAsync throws.
            result.RanSyncAndWarm = true;
            await syncAndWarmAsync();

            result.LoginCalls++;
            TicketAnswer second = await loginAsync();
            if (second == null || !second.Ok || string.IsNullOrEmpty(second.Ticket))
            {
                result.Error = second?.Error ?? "Could not refresh sign-in ticket.";
                return result;
            }

            result.TicketUsed = second.Ticket;
            await launchAsync(second.Ticket);
            // Succeeded becomes true only after launchAsync completes without throwing.
            result.Succeeded = true;
            return result;
        }
    }

    internal sealed class WarmSummary
    {
        public int TotalFiles { get; set; }
        public int WarmedFiles { get; set; }
        public int BackgroundFiles { get; set; }
        public int ForegroundFiles { get; set; }
        public long BytesRead { get; set; }
        public double ForegroundMs { get; set; }
        public double TotalElapsedMs { get; set; }
        public int WorkersUsed { get; set; }
        public bool? HasSeekPenalty { get; set; }
        public bool WarmCacheShortCircuit { get; set; }
        public bool DownshiftedForSlowDisk { get; set; }
        public bool BackgroundAlreadyDone { get; set; }
    }

    internal struct WarmRegionSample
    {
        public int Files;
        public long Bytes;
        public double ElapsedSeconds;
        public double MiBPerSecond
        {
            get
            {
                // The negated comparison also catches NaN, returning 0. For example, 10 MiB over 2
                // seconds gives 5.
                if (!(ElapsedSeconds > 0)) return 0;
                double mib = Bytes / (1024.0 * 1024.0);
                return mib / ElapsedSeconds;
            }
        }
        public double MsPerFile
        {
            get
            {
                // Zero files gives double.MaxValue, so an empty sample reads as the slowest
                // possible. 0.5 seconds over 25 files gives 20 ms.
                if (Files <= 0) return double.MaxValue;
                return ElapsedSeconds * 1000.0 / Files;
            }
        }
    }
}
