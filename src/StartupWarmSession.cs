/*
 * Reads a game directory's files ahead of start, in two phases that share one plan and one cursor.
 * BeginBackground starts an optional background pass. CompleteForStartAsync pauses it, then
 * finishes the remaining files in the foreground while reporting progress. The plan (file list,
 * seek-penalty flag, start time) is reused for ten minutes for the same directory, and workers
 * claim files through the shared _nextIndex, so a later pass resumes where an earlier one stopped.
 * State is guarded by _gate and by Interlocked counters, and a generation number lets a reset
 * invalidate any pass still running. A three-slice probe can skip the full read when files already
 * read fast.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace BridaTec.Launcher
{
    /// <summary>
    /// Mutable fields are changed under _gate, except the counters that workers advance with
    /// Interlocked and read with Volatile; at most one background task is tracked at a time.
    /// </summary>
    internal sealed class StartupWarmSession
    {
        private readonly object _gate = new object();
        /// <summary>
        /// Takes a path and a buffer and returns a byte count; the probe ignores results of zero or
        /// less, while RunWorkers adds every result to _bytesRead.
        /// </summary>
        private readonly Func<string, byte[], long> _reader;
        /// <summary>
        /// A null result means unknown; the value is passed on to StartupWarmer.ChooseWorkerCount.
        /// </summary>
        private readonly Func<string, bool?> _seekPenaltyDetector;
        private readonly TimeSpan _maxTime;
        /// <summary>
        /// Byte budget for the whole session; workers stop once _bytesRead reaches it.
        /// </summary>
        private readonly long _maxBytes;
        /// <summary>
        /// The foreground keeps the progress bar moving for at least this long; the constructor
        /// clamps it to zero or more.
        /// </summary>
        private readonly int _minVisualFillMs;
        private readonly int _processorCount;

        /// <summary>
        /// Incremented by every reset; each pass captures it and drops its results once it differs,
        /// so stale work never writes into fresh state.
        /// </summary>
        private int _generation;
        private string _gameDir;
        private List<string> _files;
        private bool? _hasSeekPenalty;
        /// <summary>
        /// Shared cursor of the next file to read; Interlocked.Increment gives each index to one
        /// worker, and it can overshoot files.Count, which is why readers clamp it with Math.Min.
        /// </summary>
        private int _nextIndex;
        private int _backgroundWarmedFiles;
        private long _bytesRead;
        private bool _completed;
        /// <summary>
        /// Set when the probe judged the files warm and the full pass was skipped.
        /// </summary>
        private bool _warmShortCircuited;
        /// <summary>
        /// Stamped when a plan is applied; a plan older than ten minutes is rebuilt.
        /// </summary>
        private DateTime _startedUtc;
        private CancellationTokenSource _bgCts;
        private Task _bgTask;

        public StartupWarmSession(
            Func<string, byte[], long> reader = null,
            Func<string, bool?> seekPenaltyDetector = null,
            TimeSpan? maxTime = null,
            long maxBytes = StartupWarmer.MaxBytes,
            int minVisualFillMs = StartupWarmer.MinVisualFillMs,
            int? processorCount = null)
        {
            _reader = reader ?? StartupWarmer.ReadFileSequential;
            _seekPenaltyDetector = seekPenaltyDetector ?? StartupWarmer.DetectHasSeekPenalty;
            _maxTime = maxTime ?? StartupWarmer.MaxTime;
            _maxBytes = maxBytes;
            _minVisualFillMs = Math.Max(0, minVisualFillMs);
            _processorCount = processorCount ?? Environment.ProcessorCount;
        }

        /// <summary>
        /// No-op while a background task is still running, or when a completed run for the same
        /// directory (case-insensitive) is under ten minutes old; passing ct to Task.Run keeps a
        /// task cancelled before it starts from running at all.
        /// </summary>
        public void BeginBackground(string gameDir)
        {
            int gen;
            CancellationToken ct;
            lock (_gate)
            {
                if (_bgTask != null && !_bgTask.IsCompleted) return;
                if (_completed
                    && string.Equals(_gameDir, gameDir, StringComparison.OrdinalIgnoreCase)
                    && DateTime.UtcNow - _startedUtc < TimeSpan.FromMinutes(10))
                    return;
                // Captured under the lock, so a reset after this point makes RunBackground return
                // at its first check.
                gen = _generation;
                _bgCts = new CancellationTokenSource();
                ct = _bgCts.Token;
                _bgTask = Task.Run(() => RunBackground(gameDir, gen, ct), ct);
            }
        }

        /// <summary>
        /// Bumps the generation and drops the plan, then cancels outside the lock without waiting;
        /// running workers see the new generation and exit at their next check.
        /// </summary>
        public void CancelAndReset()
        {
            CancellationTokenSource cts;
            lock (_gate)
            {
                _generation++;
                cts = _bgCts;
                _bgCts = null;
                _bgTask = null;
                ResetLocked();
            }
            CancelQuietly(cts);
        }

        /// <summary>
        /// Same reset, but it then waits up to two seconds for the background task to end.
        /// </summary>
        public async Task CancelAndResetAsync()
        {
            CancellationTokenSource cts;
            Task bg;
            lock (_gate)
            {
                _generation++;
                cts = _bgCts;
                bg = _bgTask;
                _bgCts = null;
                _bgTask = null;
                ResetLocked();
            }
            await StopTaskQuietlyAsync(cts, bg).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike a reset, the generation, plan, cursor and byte count are kept, so a later pass
        /// resumes from _nextIndex.
        /// </summary>
        public async Task PauseBackgroundAsync()
        {
            CancellationTokenSource cts;
            Task bg;
            lock (_gate)
            {
                cts = _bgCts;
                bg = _bgTask;
                _bgCts = null;
                _bgTask = null;
            }
            await StopTaskQuietlyAsync(cts, bg).ConfigureAwait(false);
        }

        public void PauseBackground()
        {
            // Blocks the caller for up to about two seconds while the background task stops.
            PauseBackgroundAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// fgClock covers the whole call, including the pause and plan building; the call ends in
        /// one of four ways: empty list, nothing left, probe hit, or a foreground worker pass.
        /// </summary>
        public async Task<WarmSummary> CompleteForStartAsync(string gameDir, IProgress<double> progress, CancellationToken cancellationToken = default)
        {
            var fgClock = Stopwatch.StartNew();
            await PauseBackgroundAsync().ConfigureAwait(false);

            int gen;
            bool needsPlan;
            lock (_gate)
            {
                gen = _generation;
                // A rebuild is needed when there is no plan, the directory differs, or the plan is
                // ten minutes old; the reset sets the cursor back to 0.
                needsPlan = _files == null
                    || !string.Equals(_gameDir, gameDir, StringComparison.OrdinalIgnoreCase)
                    || DateTime.UtcNow - _startedUtc >= TimeSpan.FromMinutes(10);
                if (needsPlan)
                    ResetLocked();
            }

            if (needsPlan)
            {
                // The token only keeps the task from starting; BuildPlan itself does not observe
                // it.
                var plan = await Task.Run(() => BuildPlan(gameDir), cancellationToken).ConfigureAwait(false);
                lock (_gate)
                {
                    // Applied only when no reset happened meanwhile and no other pass installed a
                    // plan first; after a reset _files stays null, so the empty-list path below
                    // follows.
                    if (_generation == gen && _files == null)
                        ApplyPlanLocked(gameDir, plan.files, plan.hasSeekPenalty);
                }
            }

            List<string> files;
            bool? hasSeekPenalty;
            bool alreadyDone;
            bool wasShortCircuited;
            int cachedNext;
            int backgroundWarmed;
            lock (_gate)
            {
                files = _files ?? new List<string>();
                hasSeekPenalty = _hasSeekPenalty;
                alreadyDone = _completed;
                wasShortCircuited = _warmShortCircuited;
                // Clamped because the cursor can overshoot the list.
                cachedNext = Math.Min(_nextIndex, files.Count);
                backgroundWarmed = _backgroundWarmedFiles;
            }

            var summary = new WarmSummary
            {
                TotalFiles = files.Count,
                BackgroundFiles = backgroundWarmed,
                HasSeekPenalty = hasSeekPenalty,
                BackgroundAlreadyDone = alreadyDone,
                WarmCacheShortCircuit = wasShortCircuited
            };

            if (files.Count == 0)
            {
                await AnimateVisualFillAsync(0, _minVisualFillMs, progress, cancellationToken).ConfigureAwait(false);
                summary.ForegroundMs = fgClock.Elapsed.TotalMilliseconds;
                summary.TotalElapsedMs = summary.ForegroundMs;
                return summary;
            }

            // Nothing left: an earlier pass completed, the cursor reached the end, or the budget
            // is spent; the bar still fills over the full minimum time.
            if (alreadyDone || cachedNext >= files.Count || Volatile.Read(ref _bytesRead) >= _maxBytes)
            {
                await AnimateVisualFillAsync(0, _minVisualFillMs, progress, cancellationToken).ConfigureAwait(false);
                summary.WarmedFiles = cachedNext;
                summary.BytesRead = Volatile.Read(ref _bytesRead);
                summary.ForegroundMs = fgClock.Elapsed.TotalMilliseconds;
                summary.TotalElapsedMs = summary.ForegroundMs;
                return summary;
            }

            // Probed only when nothing has been read yet; a hit marks the whole list done without
            // reading the rest.
            if (cachedNext == 0 && TryProbeWarmCache(files, cancellationToken, out var probeBytes))
            {
                lock (_gate)
                {
                    // A reset during the probe keeps its fresh state.
                    if (_generation == gen)
                    {
                        // Probe reads count against the byte budget like worker reads.
                        Interlocked.Add(ref _bytesRead, probeBytes);
                        _nextIndex = files.Count;
                        _completed = true;
                        _warmShortCircuited = true;
                    }
                }
                summary.WarmCacheShortCircuit = true;
                summary.WarmedFiles = files.Count;
                summary.BytesRead = Volatile.Read(ref _bytesRead);
                await AnimateVisualFillAsync(0, _minVisualFillMs, progress, cancellationToken).ConfigureAwait(false);
                summary.ForegroundMs = fgClock.Elapsed.TotalMilliseconds;
                summary.TotalElapsedMs = summary.ForegroundMs;
                return summary;
            }

            // On resume the bar starts at the share already done, capped at 0.85; 30 of 100 files
            // gives 0.3, and 95 of 100 gives 0.85.
            double visualBase = cachedNext > 0 ? Math.Min(0.85, (double)cachedNext / files.Count) : 0;
            progress?.Report(visualBase);

            var workers = StartupWarmer.ChooseWorkerCount(hasSeekPenalty, _processorCount, background: false);
            summary.WorkersUsed = workers;

            // RunWorkers blocks on Task.WaitAll, so it runs on the pool to keep the caller's
            // thread free.
            var fg = await Task.Run(() => RunWorkers(files, workers, background: false, gen, visualBase, progress, cancellationToken), cancellationToken).ConfigureAwait(false);

            var snapNext = Math.Min(Volatile.Read(ref _nextIndex), files.Count);
            lock (_gate)
            {
                // Completion is recorded only if no reset happened and the caller did not cancel;
                // a pass stopped by _maxTime leaves _completed false, so a later call carries on.
                if (_generation == gen && !cancellationToken.IsCancellationRequested)
                {
                    if (snapNext >= files.Count || Volatile.Read(ref _bytesRead) >= _maxBytes)
                        _completed = true;
                }
            }

            summary.DownshiftedForSlowDisk = fg.downshifted;
            // Counts only the cursor advance in this call; Math.Max guards against a reset having
            // moved the cursor back to 0.
            summary.ForegroundFiles = Math.Max(0, snapNext - cachedNext);
            summary.WarmedFiles = snapNext;
            summary.BytesRead = Volatile.Read(ref _bytesRead);

            // With a 600 ms minimum and 450 ms already spent, this leaves 150 ms of animation; 40
            // ms or less just jumps the bar to 1.0.
            var remainMs = _minVisualFillMs - (int)fgClock.Elapsed.TotalMilliseconds;
            if (remainMs > 40)
            {
                // Starts from the highest fraction shown so far, capped at 0.95 so the animation
                // always has room to move.
                var to = Math.Min(0.95, Math.Max(visualBase, fg.lastFrac));
                await AnimateVisualFillAsync(to, remainMs, progress, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                progress?.Report(1.0);
            }

            summary.ForegroundMs = fgClock.Elapsed.TotalMilliseconds;
            summary.TotalElapsedMs = summary.ForegroundMs;
            return summary;
        }

        /// <summary>
        /// A failing file listing becomes an empty list, which means nothing to warm; exceptions
        /// from the seek-penalty detector are not caught here.
        /// </summary>
        private (List<string> files, bool? hasSeekPenalty) BuildPlan(string gameDir)
        {
            List<string> files;
            try { files = StartupWarmer.Files(gameDir); }
            catch (Exception) { files = new List<string>(); }
            return (files, _seekPenaltyDetector(gameDir));
        }

        /// <summary>
        /// The caller must hold _gate; the stamp starts the ten-minute reuse window.
        /// </summary>
        private void ApplyPlanLocked(string gameDir, List<string> files, bool? hasSeekPenalty)
        {
            _gameDir = gameDir;
            _startedUtc = DateTime.UtcNow;
            _files = files;
            _hasSeekPenalty = hasSeekPenalty;
        }

        /// <summary>
        /// The caller must hold _gate; _gameDir, _startedUtc and _hasSeekPenalty stay, but a null
        /// _files makes the next plan check rebuild.
        /// </summary>
        private void ResetLocked()
        {
            _files = null;
            _nextIndex = 0;
            _backgroundWarmedFiles = 0;
            _bytesRead = 0;
            _completed = false;
            _warmShortCircuited = false;
        }

        /// <summary>
        /// Follows the foreground flow (plan, probe, workers) and rechecks the generation and token
        /// under the lock after each blocking step; all exceptions are swallowed, so the task never
        /// faults.
        /// </summary>
        private void RunBackground(string gameDir, int gen, CancellationToken ct)
        {
            try
            {
                List<string> files;
                bool? hasSeek;
                bool need;
                lock (_gate)
                {
                    if (_generation != gen || ct.IsCancellationRequested) return;
                    need = _files == null || !string.Equals(_gameDir, gameDir, StringComparison.OrdinalIgnoreCase)
                        || DateTime.UtcNow - _startedUtc >= TimeSpan.FromMinutes(10);
                    if (need) ResetLocked();
                    files = _files;
                    hasSeek = _hasSeekPenalty;
                }
                if (need)
                {
                    var plan = BuildPlan(gameDir);
                    lock (_gate)
                    {
                        if (_generation != gen || ct.IsCancellationRequested) return;
                        // If a foreground call installed a plan first, this run adopts that plan
                        // instead of its own.
                        if (_files == null) ApplyPlanLocked(gameDir, plan.files, plan.hasSeekPenalty);
                        files = _files;
                        hasSeek = _hasSeekPenalty;
                    }
                }
                if (files == null || files.Count == 0)
                {
                    // An empty list counts as done, so BeginBackground skips this directory for
                    // ten minutes.
                    lock (_gate) { if (_generation == gen && !ct.IsCancellationRequested) _completed = true; }
                    return;
                }

                if (Volatile.Read(ref _nextIndex) == 0
                    && TryProbeWarmCache(files, ct, out var probeBytes))
                {
                    lock (_gate)
                    {
                        if (_generation != gen || ct.IsCancellationRequested) return;
                        Interlocked.Add(ref _bytesRead, probeBytes);
                        _nextIndex = files.Count;
                        _completed = true;
                        _warmShortCircuited = true;
                    }
                    return;
                }

                var workers = StartupWarmer.ChooseWorkerCount(hasSeek, _processorCount, background: true);
                // Runs without progress reporting, starting from the current cursor.
                RunWorkers(files, workers, background: true, gen, visualBase: 0, progress: null, ct);
                // A pause cancels the token, so completion is not recorded here and the next pass
                // resumes from the cursor.
                if (!ct.IsCancellationRequested)
                {
                    lock (_gate)
                    {
                        if (_generation == gen && (Volatile.Read(ref _nextIndex) >= files.Count || Volatile.Read(ref _bytesRead) >= _maxBytes))
                            _completed = true;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads the three slices from StartupWarmer.WarmProbeSlices, times each one, and lets
        /// IsWarmCacheHit decide. Any other slice count, or a cancellation, returns false. The
        /// probe does not move _nextIndex, so after a miss the worker pass reads these files again
        /// from index 0. Callers use bytesProbed only when the result is true.
        /// </summary>
        private bool TryProbeWarmCache(List<string> files, CancellationToken ct, out long bytesProbed)
        {
            bytesProbed = 0;
            var slices = StartupWarmer.WarmProbeSlices(files.Count);
            if (slices.Length != 3) return false;

            var buffer = new byte[StartupWarmer.BufferSize];
            var samples = new WarmRegionSample[3];

            for (int s = 0; s < 3; s++)
            {
                if (ct.IsCancellationRequested) return false;
                var (start, count) = slices[s];
                var sw = Stopwatch.StartNew();
                long regionBytes = 0;
                int regionFiles = 0;
                // Stops at the end of the list when a slice runs past it.
                for (int i = 0; i < count && start + i < files.Count; i++)
                {
                    if (ct.IsCancellationRequested) return false;
                    var read = _reader(files[start + i], buffer);
                    // A read of zero or less adds neither bytes nor a file to the sample.
                    if (read > 0)
                    {
                        regionBytes += read;
                        regionFiles++;
                    }
                }
                sw.Stop();
                bytesProbed += regionBytes;
                samples[s] = new WarmRegionSample
                {
                    Files = regionFiles,
                    Bytes = regionBytes,
                    ElapsedSeconds = sw.Elapsed.TotalSeconds
                };
            }

            return StartupWarmer.IsWarmCacheHit(samples[0], samples[1], samples[2]);
        }

        /// <summary>
        /// Each worker loops until the list ends, the budget is spent, _maxTime passes (measured
        /// from the start of this pass), the token is cancelled or the generation changes. Returns
        /// whether the pass fell back to one worker and the last progress fraction shown.
        /// </summary>
        private (bool downshifted, double lastFrac) RunWorkers(
            List<string> files,
            int workerCount,
            bool background,
            int gen,
            double visualBase,
            IProgress<double> progress,
            CancellationToken ct)
        {
            var clock = Stopwatch.StartNew();
            var startIdx = Volatile.Read(ref _nextIndex);
            // Math.Max(1, …) avoids a division by zero when the cursor is already at the end.
            var remainingTotal = Math.Max(1, files.Count - startIdx);
            long passBytes = 0;
            int passFiles = 0;
            int downshifted = 0;
            // Set 1000 ms before the clock started, so an early first report is not held back by a
            // zero baseline.
            long lastReportMs = -1000;
            double lastReportedFrac = visualBase;

            void ReportProgress(int doneIndex)
            {
                if (progress == null) return;
                var elapsed = clock.ElapsedMilliseconds;
                var prev = Interlocked.Read(ref lastReportMs);
                if (elapsed - prev < StartupWarmer.ProgressThrottleMs) return;
                // The compare-exchange lets one worker report per throttle window; the others
                // skip.
                if (Interlocked.CompareExchange(ref lastReportMs, elapsed, prev) != prev) return;
                var progressed = (double)Math.Max(0, doneIndex - startIdx) / remainingTotal;
                // Maps progress onto the span above visualBase, capped at 0.95; with a base of 0.3
                // and 35 of 70 remaining files done, 0.3 + 0.7 × 0.5 = 0.65.
                var fraction = Math.Min(0.95, visualBase + (1.0 - visualBase) * Math.Min(1.0, progressed));
                // Values not above the last report are skipped, so the bar does not step backward.
                if (fraction > lastReportedFrac)
                {
                    lastReportedFrac = fraction;
                    progress.Report(fraction);
                }
            }

            void WorkerLoop(int workerId)
            {
                // Only background workers ask for lower I/O priority; the finally block ends it
                // using the flag returned here.
                var lowIo = background && StartupWarmer.TryBeginLowIoPriority();
                try
                {
                    var buffer = new byte[StartupWarmer.BufferSize];
                    while (!ct.IsCancellationRequested && clock.Elapsed < _maxTime)
                    {
                        if (Volatile.Read(ref _generation) != gen) return;
                        if (Volatile.Read(ref _bytesRead) >= _maxBytes) return;
                        // After a downshift only worker 0 continues, so the pass becomes
                        // sequential.
                        if (workerId > 0 && Volatile.Read(ref downshifted) != 0) return;

                        // Claims the next index; an overshoot past the end is set back to
                        // files.Count just below.
                        var index = Interlocked.Increment(ref _nextIndex) - 1;
                        if (index >= files.Count)
                        {
                            Interlocked.Exchange(ref _nextIndex, files.Count);
                            return;
                        }

                        var read = _reader(files[index], buffer);
                        // If a reset happened during the read, its bytes are dropped.
                        if (Volatile.Read(ref _generation) != gen) return;
                        var total = Interlocked.Add(ref _bytesRead, read);
                        var pass = Interlocked.Add(ref passBytes, read);
                        var filesSoFar = Interlocked.Increment(ref passFiles);
                        if (background) Interlocked.Increment(ref _backgroundWarmedFiles);

                        if (workerCount > 1 && Volatile.Read(ref downshifted) == 0)
                        {
                            // Checked only while several workers run and none has downshifted yet,
                            // using this pass's bytes, files and seconds.
                            if (StartupWarmer.ShouldDownshiftToSequential(pass, filesSoFar, clock.Elapsed.TotalSeconds))
                                Interlocked.Exchange(ref downshifted, 1);
                        }

                        ReportProgress(index + 1);
                        // The worker whose read crosses the budget stops here; the others stop at
                        // their next check, so the total can exceed _maxBytes by up to one read
                        // per worker.
                        if (total >= _maxBytes) return;
                    }
                }
                finally
                {
                    StartupWarmer.TryEndLowIoPriority(lowIo);
                }
            }

            // A single worker runs on the current thread.
            if (workerCount <= 1)
                WorkerLoop(0);
            else
            {
                var tasks = new Task[workerCount];
                for (int w = 0; w < workerCount; w++)
                {
                    var wid = w;
                    tasks[w] = Task.Run(() => WorkerLoop(wid));
                }
                Task.WaitAll(tasks);
            }

            return (Volatile.Read(ref downshifted) != 0, lastReportedFrac);
        }

        /// <summary>
        /// Eases from the start value (clamped to 0–0.95) to 1.0 with a cubic ease-out in steps of
        /// about 30 ms. At half the duration, linear 0.5 gives ease 0.875, so a start of 0.2 shows
        /// 0.2 + 0.8 × 0.875 = 0.9. With no progress or a duration of zero or less, it only reports
        /// 1.0. A cancelled Task.Delay throws to the caller.
        /// </summary>
        private static async Task AnimateVisualFillAsync(double startFraction, int durationMs, IProgress<double> progress, CancellationToken ct)
        {
            if (progress == null || durationMs <= 0)
            {
                progress?.Report(1.0);
                return;
            }

            var clampedStart = Math.Max(0, Math.Min(0.95, startFraction));
            var sw = Stopwatch.StartNew();
            var last = clampedStart;
            while (!ct.IsCancellationRequested)
            {
                var linear = Math.Min(1.0, sw.Elapsed.TotalMilliseconds / durationMs);
                var ease = 1 - Math.Pow(1 - linear, 3);
                var value = linear >= 1 ? 1.0 : clampedStart + (1.0 - clampedStart) * ease;
                // The small threshold skips repeat reports of the same value.
                if (value > last + 0.000001)
                {
                    last = value;
                    progress.Report(value);
                }
                if (linear >= 1) break;
                var remain = durationMs - (int)sw.Elapsed.TotalMilliseconds;
                // Takes one last short wait, then leaves the loop; the final 1.0 is reported after
                // it.
                if (remain <= 16)
                {
                    await Task.Delay(Math.Max(1, remain), ct).ConfigureAwait(false);
                    break;
                }
                await Task.Delay(Math.Min(30, remain), ct).ConfigureAwait(false);
            }
            progress.Report(1.0);
        }

        /// <summary>
        /// Cancels, then disposes, swallowing any exception from either step; it does not wait for
        /// the task.
        /// </summary>
        private static void CancelQuietly(CancellationTokenSource cts)
        {
            if (cts == null) return;
            try { cts.Cancel(); } catch { }
            try { cts.Dispose(); } catch { }
        }

        /// <summary>
        /// Waits at most two seconds; Task.WhenAny does not throw for a faulted task, so a slow or
        /// failing task cannot fail the caller or hold it longer.
        /// </summary>
        private static async Task StopTaskQuietlyAsync(CancellationTokenSource cts, Task bg)
        {
            if (cts != null)
            {
                try { cts.Cancel(); } catch { }
            }
            if (bg != null)
            {
                try
                {
                    await Task.WhenAny(bg, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
                }
                catch { }
            }
            try { cts?.Dispose(); } catch { }
        }
    }
}
