/*
 * Tests the start-up warm-up: building the ordered list of files to read, a session that reads
 * each listed file once and reports progress, and the pure policy helpers for worker count, probe
 * slices, switching to sequential reads and cache-hit detection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BridaTec.Launcher.Tests
{
    public class WarmupTests
    {
        [Fact]
        public async Task BackgroundWarmUpIsFinishedBeforeStartReadingEachFileOnce()
        {
            using (var dir = new TempDir())
            {
                dir.File("S4Client.exe", "exe");
                for (int i = 0; i < 40; i++) dir.File("BridaTec-texcache/t" + i.ToString("00") + ".bin", "tex");
                dir.File("data/a.bin", "a");
                dir.File("BridaTec.ini", "ini");
                // The list names a missing file and a path outside the directory; the test expects
                // 42 entries, with the executable first and data/a.bin last.
                dir.File(StartupWarmer.ListFile, "# BridaTec start-up reads 1\ndata/a.bin\nBridaTec.ini\ndata/x.log\n../outside.bin\nS4Client.exe\n");
                List<string> files = StartupWarmer.Files(dir.Path);
                Assert.Equal(42, files.Count);
                Assert.Equal(Path.Combine(dir.Path, "S4Client.exe"), files[0]);
                Assert.Equal(Path.Combine(dir.Path, "data", "a.bin"), files.Last());

                var reads = new List<string>();
                // The fake reader records paths under a lock because reads may run on several
                // workers at once.
                var session = new StartupWarmSession((path, buffer) => { lock (reads) reads.Add(path); return 3; }, _ => false, processorCount: 2);
                session.BeginBackground(dir.Path);
                var progress = new List<double>();
                WarmSummary summary = await session.CompleteForStartAsync(dir.Path, new Progress<double>(p => { lock (progress) progress.Add(p); }));
                Assert.Equal(42, summary.WarmedFiles);
                // Comparing sorted sequences proves every file was read exactly once, whatever the
                // order.
                Assert.Equal(files.OrderBy(f => f), reads.OrderBy(f => f));
                // Progress<T> posts its callbacks asynchronously, so the final report can arrive
                // after the await returns.
                await Task.Delay(100);
                lock (progress) Assert.Equal(1.0, progress.Last());
            }
        }

        [Fact]
        public void WorkerAndProbePolicies()
        {
            Assert.Equal(1, StartupWarmer.ChooseWorkerCount(null, 16, false));
            Assert.Equal(4, StartupWarmer.ChooseWorkerCount(false, 16, true));
            Assert.Equal(6, StartupWarmer.ChooseWorkerCount(false, 16, false));
            Assert.Empty(StartupWarmer.WarmProbeSlices(95));
            // For 100 files the three 12-file slices start at 0, the middle (44 = (100 - 12) / 2)
            // and the end (88 = 100 - 12).
            Assert.Equal(new[] { (0, 12), (44, 12), (88, 12) }, StartupWarmer.WarmProbeSlices(100));
            // 20L << 20 is 20 MiB.
            Assert.True(StartupWarmer.ShouldDownshiftToSequential(20L << 20, 64, 1.0));
            Assert.False(StartupWarmer.ShouldDownshiftToSequential(20L << 20, 64, 0.5));
            var fast = new WarmRegionSample { Files = 12, Bytes = 1 << 20, ElapsedSeconds = 0.001 };
            Assert.True(StartupWarmer.IsWarmCacheHit(fast, fast, fast));
            // One slow region among three prevents a hit.
            Assert.False(StartupWarmer.IsWarmCacheHit(fast, fast, new WarmRegionSample { Files = 12, Bytes = 1 << 20, ElapsedSeconds = 1 }));
            var small = new WarmRegionSample { Files = 1, Bytes = 1000, ElapsedSeconds = 0.0001 };
            // A single file of 1000 bytes is not a hit even though it reads quickly.
            Assert.False(StartupWarmer.IsWarmCacheHit(small, small, small));
        }
    }
}
