/*
 * Builds and warms a list of game files so the OS page cache already holds them when the client
 * starts. Files gathers paths in priority order: a fixed set first, then the texture cache folder,
 * then entries from a versioned list file, each confined to the game folder and de-duplicated.
 * Pure policy helpers pick the worker count from the drive's seek penalty, decide when to fall
 * back to one reader, and judge from timed probe slices whether the cache is already warm. The
 * Windows helpers query the volume's seek penalty and switch the calling thread into background
 * I/O mode, which must be ended on that same thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BridaTec.Launcher
{
    // The startup page cache is disposable and lossless.
    // Two deliberately boring implementation choices matter here:
    //
    // * With no seek penalty (SSD / NVMe), several workers can saturate the drive. On a plain
    //   HDD concurrent reads only make the readahead pattern random again.
    // * Every worker enters Windows background I/O mode. Explicit prefetches otherwise queue at
    //   normal priority and can compete directly with the client's synchronous game reads.
    internal static class StartupWarmer
    {
        /// <summary>
        /// Also listed in SkippedRootNames, so the list file is never warmed as one of its own
        /// entries.
        /// </summary>
        public const string ListFile = "BridaTec-startup-reads.txt";
        public const string ClientExeName = "S4Client.exe";
        /// <summary>
        /// ListedFiles compares the first line to this exactly, case and whitespace included, so a
        /// list with any other header is ignored as a whole.
        /// </summary>
        private const string ListHeader = "# BridaTec start-up reads 1";
        private const string TextureCacheFolder = "BridaTec-texcache";
        internal const long MaxBytes = 1610612736;
        internal const int BufferSize = 2 * 1024 * 1024;
        internal const int MinFilesForWarmProbe = 96;
        internal const int ProbeFilesPerRegion = 12;
        internal const double WarmProbeMinMiBPerSec = 500.0;
        internal const double WarmProbeMaxMsPerFile = 0.4;
        internal const long WarmProbeMinBytes = 512L * 1024;
        internal const double SlowDiskDownshiftMiBPerSec = 25.0;
        internal const double SlowDiskDownshiftMaxFilesPerSec = 100.0;
        internal const double SlowDiskMinCheckSeconds = 0.75;
        internal const int SlowDiskMinCheckFiles = 64;
        internal static readonly TimeSpan MaxTime = TimeSpan.FromSeconds(25);
        internal const int MinVisualFillMs = 320;
        internal const int VisualFillSteps = 12;
        internal const int ProgressThrottleMs = 33;
        /// <summary>
        /// These bypass ShouldSkipRelativePath but still go through Inside and the existence check
        /// in Files.
        /// </summary>
        private static readonly string[] AlwaysRead = { ClientExeName, "dinput8.dll", "resource.s4hd" };
        /// <summary>
        /// Matched against Path.GetExtension, which includes the leading dot, so entries must keep
        /// it.
        /// </summary>
        private static readonly string[] SkippedExtensions = { ".log", ".tmp", ".part", ".state" };
        private static readonly string[] SkippedRootNames = { "BridaTec.ini", ListFile };
        private const uint FileShareRead = 0x00000001;
        private const uint FileShareWrite = 0x00000002;
        private const uint OpenExisting = 3;
        private const uint IoctlStorageQueryProperty = 0x002d1400;
        /// <summary>
        /// Windows THREAD_MODE_BACKGROUND_BEGIN and _END, passed to SetThreadPriority in place of a
        /// normal priority level.
        /// </summary>
        private const int ThreadModeBackgroundBegin = 0x00010000;
        private const int ThreadModeBackgroundEnd = 0x00020000;
        /// <summary>
        /// INVALID_HANDLE_VALUE, which CreateFileW returns on failure.
        /// </summary>
        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFileW(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            IntPtr hDevice,
            uint dwIoControlCode,
            ref StoragePropertyQuery lpInBuffer,
            int nInBufferSize,
            ref DeviceSeekPenaltyDescriptor lpOutBuffer,
            int nOutBufferSize,
            out uint lpBytesReturned,
            IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetThreadPriority(IntPtr hThread, int nPriority);

        public static Task<WarmSummary> WarmAsync(
            string gameDir,
            IProgress<double> progress,
            CancellationToken cancellationToken = default)
        {
            // Only the byte cap and minimum visual fill time are passed; the session's
            // CompleteForStartAsync does the reading and produces the summary.
            var session = new StartupWarmSession(
                null,
                null,
                null,
                MaxBytes,
                MinVisualFillMs,
                null);
            return session.CompleteForStartAsync(gameDir, progress, cancellationToken);
        }

        internal static bool ShouldSkipRelativePath(string relative)
        {
            // Blank input and paths ending in a separator (empty file name) count as skipped.
            if (string.IsNullOrWhiteSpace(relative))
                return true;
            var name = Path.GetFileName(relative);
            if (string.IsNullOrEmpty(name))
                return true;
            // Only the file name is tested, so a skipped name is dropped in any subfolder, not
            // just the root.
            foreach (var skipped in SkippedRootNames)
            {
                if (name.Equals(skipped, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            var extension = Path.GetExtension(name);
            foreach (var suffix in SkippedExtensions)
            {
                if (extension.Equals(suffix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static List<string> Files(string gameDir)
        {
            var root = Path.GetFullPath(gameDir);
            var files = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Dedupe uses the resolved full path, case-insensitively, so "a.pak" and
            // "sub\..\A.PAK" collapse to one entry, and the first occurrence keeps its position.
            void Add(string relative, bool allowAlways)
            {
                if (!allowAlways && ShouldSkipRelativePath(relative)) return;
                var path = Inside(root, relative);
                // The path is added to seen before the existence check, so a missing file is also
                // never retried later in the same call.
                if (path == null || !seen.Add(path) || !File.Exists(path)) return;
                files.Add(path);
            }

            foreach (var relative in AlwaysRead) Add(relative, true);
            var textureCacheDir = Path.Combine(root, TextureCacheFolder);
            if (Directory.Exists(textureCacheDir))
            {
                // Top-level files only, sorted case-insensitively so the order is stable across
                // runs.
                foreach (var cacheFile in Directory.GetFiles(textureCacheDir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    Add(Path.Combine(TextureCacheFolder, Path.GetFileName(cacheFile)), false);
            }
            foreach (var relative in ListedFiles(root)) Add(relative, false);
            return files;
        }

        private static IEnumerable<string> ListedFiles(string root)
        {
            var listFile = Path.Combine(root, ListFile);
            if (!File.Exists(listFile)) return Enumerable.Empty<string>();
            // The whole file is read at call time even though the result is returned as a filtered
            // sequence.
            var lines = File.ReadAllLines(listFile);
            if (lines.Length == 0 || lines[0] != ListHeader) return Enumerable.Empty<string>();
            // Only empty lines are dropped here; whitespace-only lines are rejected later by
            // Inside.
            return lines.Skip(1).Where(line => line.Length > 0);
        }

        // Resolve and confine one list entry. Relative only; no traversal outside GameDir.
        internal static string Inside(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative)) return null;
            if (Path.IsPathRooted(relative)) return null;
            if (relative.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return null;
            var normalized = relative.Replace('\\', Path.DirectorySeparatorChar)
                                     .Replace('/', Path.DirectorySeparatorChar);
            // root must already be a full path (Files passes one); a relative root would never
            // match the GetFullPath result below.
            var full = Path.GetFullPath(Path.Combine(root, normalized));
            // The trailing separator stops a sibling like "C:\GameOld\x" from passing as inside
            // "C:\Game". Example: root "C:\Game", relative "..\x.dll" resolves to "C:\x.dll",
            // which lacks "C:\Game\" and gives null; "." resolves to the root itself and is also
            // rejected.
            var rootDir = root.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? root
                : root + Path.DirectorySeparatorChar;
            return full.StartsWith(rootDir, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        // Pure policy. Unknown storage stays on the old-safe
        // single-reader path. SSD/NVMe is bounded; background startup uses fewer workers.
        internal static int ChooseWorkerCount(bool? hasSeekPenalty, int processorCount, bool background)
        {
            // Both null (unknown) and true (seek penalty) give a single worker.
            if (hasSeekPenalty != false) return 1;
            int cpus = Math.Max(1, processorCount);
            // Example: 16 CPUs gives 4 in background (16/4 = 4) and 6 in foreground (16/2 = 8,
            // capped at 6); 2 CPUs gives 2 and 4 via the lower bounds.
            return background
                ? Math.Min(4, Math.Max(2, cpus / 4))
                : Math.Min(6, Math.Max(4, cpus / 2));
        }

        // A tiny sequential sample can be misleadingly warm. Only downshift an otherwise
        // concurrent run after enough work and a clearly cold rate in both dimensions.
        internal static bool ShouldDownshiftToSequential(long bytesRead, int filesRead, double elapsedSeconds)
        {
            if (filesRead < SlowDiskMinCheckFiles || elapsedSeconds < SlowDiskMinCheckSeconds) return false;
            var miBPerSec = (bytesRead / (1024.0 * 1024.0)) / elapsedSeconds;
            var filesPerSec = filesRead / elapsedSeconds;
            // Both rates must be low. Example: 64 files and 10 MiB in 1 s gives 10 MiB/s and 64
            // files/s, so it downshifts; 100 files in the same time fails the files test and does
            // not.
            return miBPerSec < SlowDiskDownshiftMiBPerSec && filesPerSec < SlowDiskDownshiftMaxFilesPerSec;
        }

        // Warm-cache hit policy: normalize by bytes so huge FMVs don't dominate the thresholds.
        // Every region (early/mid/late) must be fast, otherwise we keep prefetching.
        internal static bool IsWarmCacheHit(WarmRegionSample early, WarmRegionSample mid, WarmRegionSample late)
        {
            var totalBytes = early.Bytes + mid.Bytes + late.Bytes;
            // Below 512 KiB in total the sample is treated as not warm regardless of timing.
            if (totalBytes < WarmProbeMinBytes) return false;
            return IsRegionWarm(early) && IsRegionWarm(mid) && IsRegionWarm(late);
        }

        private static bool IsRegionWarm(WarmRegionSample s)
        {
            if (s.Files <= 0 || s.Bytes <= 0 || s.ElapsedSeconds <= 0.0) return false;
            var miB = s.Bytes / (1024.0 * 1024.0);
            // Allow a small per-file scheduling allowance, then require a high byte rate.
            var timeBudget = s.Files * (WarmProbeMaxMsPerFile / 1000.0) + miB / WarmProbeMinMiBPerSec;
            return s.ElapsedSeconds <= timeBudget;
        }

        // Spread probes across the head, middle, and tail of the manifest.
        internal static (int Skip, int Count)[] WarmProbeSlices(int totalFiles)
        {
            // Under 96 files no slices are returned, so there is nothing to probe.
            if (totalFiles < MinFilesForWarmProbe) return Array.Empty<(int, int)>();
            var each = ProbeFilesPerRegion;
            // Slices never overlap: mid is at least each, and late is at least mid + each.
            // Example: 100 files give (0,12), (44,12), (88,12); 96 files give (0,12), (42,12),
            // (84,12).
            var mid = Math.Max(each, totalFiles / 2 - each / 2);
            var late = Math.Max(mid + each, totalFiles - each);
            return new[]
            {
                (0, each),
                (mid, each),
                (late, Math.Min(each, totalFiles - late)),
            };
        }

        internal static double[] BuildVisualFillCurve(double startFraction, int steps = VisualFillSteps)
        {
            // The start is clamped to [0, 0.95] so the curve always has room to rise, and at least
            // two steps are produced.
            var from = Math.Max(0.0, Math.Min(0.95, startFraction));
            var count = Math.Max(2, steps);
            var curve = new double[count];
            for (int i = 0; i < count; i++)
            {
                var u = (i + 1) / (double)count;
                // Cubic ease-out: fast early steps that slow near the end. The first value already
                // sits above the start; with start 0.5 and 12 steps it is about 0.615.
                var eased = 1.0 - Math.Pow(1.0 - u, 3.0);
                // The last step is forced to exactly 1.0 so floating-point rounding cannot leave
                // the bar short.
                curve[i] = i == count - 1 ? 1.0 : from + (1.0 - from) * eased;
            }
            return curve;
        }

        // Sequential full read of one file; returns bytes read. Does NOT bound time; the
        // caller owns any deadline and cancellation. Holds no shared state, so it is safe
        // for concurrent workers.
        internal static long ReadFileSequential(string path, byte[] buffer)
        {
            try
            {
                // The caller's buffer length also sets the stream's internal buffer size, so a
                // null or empty buffer throws here and ends up returning 0.
                using (var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    buffer.Length,
                    FileOptions.SequentialScan))
                {
                    long total = 0;
                    int read;
                    // Bytes are read and discarded; only the page-cache effect and the count
                    // matter.
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        total += read;
                    return total;
                }
            }
            catch (Exception)
            {
                // Locked or vanished; continue.
                return 0;
            }
        }

        // Returns null when Windows cannot answer. Read-only IOCTL; no write access requested.
        internal static bool? DetectHasSeekPenalty(string gameDir)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
            IntPtr handle = InvalidHandleValue;
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(gameDir));
                // Only drive-letter paths can be mapped to a volume; UNC and other roots return
                // null.
                if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':') return null;
                var letter = char.ToUpperInvariant(root[0]);
                var volume = string.Format(@"\\.\{0}:", letter);
                // Zero desired access opens the volume for device queries only, with no read or
                // write rights.
                handle = CreateFileW(
                    volume,
                    0,
                    FileShareRead | FileShareWrite,
                    IntPtr.Zero,
                    OpenExisting,
                    0,
                    IntPtr.Zero);
                // Both zero and INVALID_HANDLE_VALUE are treated as failure, matching the guard in
                // finally.
                if (handle == InvalidHandleValue || handle == IntPtr.Zero) return null;

                var query = new StoragePropertyQuery
                {
                    PropertyId = 7, // StorageDeviceSeekPenaltyProperty
                    QueryType = 0,  // PropertyStandardQuery
                    AdditionalParameters = 0,
                };
                var desc = new DeviceSeekPenaltyDescriptor();
                uint returned;
                var ok = DeviceIoControl(
                    handle,
                    IoctlStorageQueryProperty,
                    ref query,
                    Marshal.SizeOf(typeof(StoragePropertyQuery)),
                    ref desc,
                    Marshal.SizeOf(typeof(DeviceSeekPenaltyDescriptor)),
                    out returned,
                    IntPtr.Zero);
                // A failed IOCTL yields null, which ChooseWorkerCount treats like a seek-penalty
                // drive.
                return ok ? desc.IncursSeekPenalty : (bool?)null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (handle != IntPtr.Zero && handle != InvalidHandleValue)
                    CloseHandle(handle);
            }
        }

        // Low-IO for the whole warm thread, including when it falls back to sequential.
        // Returns true only when Windows accepted the mode; call TryEndLowIoPriority once.
        internal static bool TryBeginLowIoPriority()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            try
            {
                // GetCurrentThread is a pseudo-handle, so this affects only the calling thread.
                return SetThreadPriority(GetCurrentThread(), ThreadModeBackgroundBegin);
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void TryEndLowIoPriority(bool entered)
        {
            // Skipped when Begin was not accepted, so the end call never runs unpaired.
            if (!entered || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            try
            {
                // Ends background mode for whichever thread calls this, which is why it must be
                // the thread that began it.
                SetThreadPriority(GetCurrentThread(), ThreadModeBackgroundEnd);
            }
            catch (Exception)
            {
                // Ignore failure.
            }
        }

        /// <summary>
        /// Mirrors the native DEVICE_SEEK_PENALTY_DESCRIPTOR; field order and sizes must match for
        /// DeviceIoControl to fill it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceSeekPenaltyDescriptor
        {
            public uint Version;
            public uint Size;
            /// <summary>
            /// Marshalled as one byte to match the native BOOLEAN rather than a four-byte BOOL.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool IncursSeekPenalty;
        }

        /// <summary>
        /// Mirrors the native STORAGE_PROPERTY_QUERY; its size from Marshal.SizeOf, padding
        /// included, is passed as the input length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct StoragePropertyQuery
        {
            public uint PropertyId;
            public uint QueryType;
            public byte AdditionalParameters;
        }
    }
}
