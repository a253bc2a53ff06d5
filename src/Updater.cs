using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BridaTec.Launcher
{
    /// <summary>
    /// Downloads whatever the manifest says the player's folder lacks. Updating and repairing
    /// are the same operation: the cache remembers files that were already verified, so a repair
    /// only ever rehashes, and an update only ever moves bytes that actually changed.
    /// </summary>
    internal sealed class Updater
    {
        private const int ParallelDownloads = 6;
        private const string CacheFileName = "launcher.cache";

        // Every name this launcher has stored beside the game, so an update really is an
        // update and two executables never sit side by side.
        private static readonly string[] LegacyFiles =
        {
            "BridaTec.exe", "BridaTec.exe.old", "S4Re.exe", "S4Re.exe.manifest",
            "S4Client.exe.ovr",
            "BridaTec.ico", "BridaTec-start-background.png", "BridaTec-start-logo.png",
            "BridaTec-lobby-shield.png",
            "BridaTec-ranked-navicon.png", "BridaTec-ranked-background.png",
            "BridaTec-ranked-band.png", "BridaTec-ranked-logo.png", "BridaTec-ranked-back.png",
            "BridaTec-ranked-leaderboard.png", "BridaTec-ranked-window.png",
            "BridaTec-ranked-info.png", "BridaTec-ranked-history.png",
            "BridaTec-ranked-wordmark.png", "BridaTec-ranked-emblems.png",
            "BridaTec-ranked-levels.png", "BridaTec-ranked-level.png",
        };

        private readonly Uri _baseUri;
        private readonly string _gameDir;
        private readonly HttpClient _http;

        public Updater(Uri baseUri, string gameDir)
        {
            _http = new HttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.GZip })
            {
                // A timed-out request surfaces as TaskCanceledException, which DownloadAsync
                // retries.
                Timeout = TimeSpan.FromMinutes(10),
            };
            _baseUri = baseUri;
            _gameDir = gameDir;
        }

        public async Task<Manifest> FetchManifestAsync()
        {
            // A timestamp keeps every cache in between from serving yesterday's copy.
            string json = await _http.GetStringAsync(new Uri(_baseUri, "manifest.json?t=" + DateTime.UtcNow.Ticks));
            return Manifest.Parse(json);
        }

        /// <summary>
        /// Brings this executable up to the build the manifest names, and reports whether
        /// the running copy was replaced and must be restarted.
        ///
        /// The executable always travels under the name the manifest gives it: a copy running
        /// under any other name verifies or downloads the published file and starts that one.
        /// Once the published file is the one running, the names older builds left behind
        /// are deleted, so a second executable never accumulates.
        /// </summary>
        public async Task<bool> UpdateSelfAsync(ManifestFile launcher, string relaunchArgs = null)
        {
            string self = System.Reflection.Assembly.GetEntryAssembly().Location;
            // The .old a previous build left behind cannot be removed while it still ran,
            // so clear it as soon as it is no longer the one running.
            DeleteQuietly(self + ".old");

            if (launcher == null)
                return false;

            string published = FullPath(launcher);
            if (string.Equals(self, published, StringComparison.OrdinalIgnoreCase))
            {
                foreach (string old in LegacyFiles)
                    DeleteQuietly(Path.Combine(_gameDir, old));

                // A matching hash means the running build is current and no restart is needed.
                if (HashCache.Sha256(self).Equals(launcher.H, StringComparison.OrdinalIgnoreCase))
                    return false;

                // The new build is downloaded and verified before anything is renamed, so a failed
                // download leaves the running copy untouched. The rename to .old needs that name
                // free, which the delete at the top provides; File.Move throws if it is still
                // taken.
                string fresh = self + ".new";
                await DownloadAsync(launcher, fresh);
                // The loader maps this process's own file, so Windows only lets it be
                // renamed, never overwritten. It is handed over to the new build instead
                // of lingering until someone removes it by hand.
                File.Move(self, self + ".old");
                File.Move(fresh, self);
                StartRelaunch(self, relaunchArgs);
                return true;
            }

            // Running under any other name always ends in a relaunch, so the caller must exit
            // whenever this returns true.
            return await MoveToPublishedNameAsync(launcher, published, relaunchArgs);
        }

        private async Task<bool> MoveToPublishedNameAsync(ManifestFile launcher, string published, string relaunchArgs)
        {
            if (!File.Exists(published) ||
                !HashCache.Sha256(published).Equals(launcher.H, StringComparison.OrdinalIgnoreCase))
            {
                await DownloadAsync(launcher, published);
            }
            StartRelaunch(published, relaunchArgs);
            return true;
        }

        private static void StartRelaunch(string exePath, string args)
        {
            // The arguments are handed on, so the relaunched copy continues with what
            // this one was started for.
            if (string.IsNullOrEmpty(args))
                Process.Start(exePath);
            else
                Process.Start(exePath, args);
        }

        public Task<SyncSummary> SyncAsync(Manifest manifest, IProgress<SyncProgress> progress)
            => SyncAsync(manifest, "gold", progress);

        public async Task<SyncSummary> SyncAsync(
            Manifest manifest, string selectedTheme, IProgress<SyncProgress> progress)
        {
            var cache = new HashCache(Path.Combine(_gameDir, CacheFileName));
            // A manifest without files syncs nothing and returns a summary of zeros.
            var files = manifest.Files ?? new List<ManifestFile>();
            var eligible = new List<ManifestFile>(files.Count);
            int skippedOtherTheme = 0;
            for (int i = 0; i < files.Count; i++)
            {
                if (files[i].MatchesTheme(selectedTheme))
                    eligible.Add(files[i]);
                else
                    skippedOtherTheme++;
            }

            // Hashing is the slow part of a repair, so the work list is assembled off the
            // calling thread.
            List<ManifestFile> stale = await Task.Run(() =>
            {
                var work = new List<ManifestFile>();
                for (int i = 0; i < eligible.Count; i++)
                {
                    if (NeedsDownload(eligible[i], cache))
                        work.Add(eligible[i]);
                    // Reports every hundredth file plus the last, so 250 files report 1, 101, 201
                    // and 250.
                    if (i % 100 == 0 || i == eligible.Count - 1)
                        progress?.Report(SyncProgress.Checking(i + 1, eligible.Count));
                }
                return work;
            });
            // Saving here keeps the hashes just computed even if a download below fails.
            cache.Save();

            // Progress counts the manifest sizes of whole files, so the bar moves only as each
            // file completes.
            long totalBytes = stale.Sum(f => f.S);
            long doneBytes = 0;
            int doneFiles = 0;
            // ToList starts every task at once; the semaphore lets only six be inside
            // DownloadAsync at a time.
            using (var slots = new SemaphoreSlim(ParallelDownloads))
            {
                await Task.WhenAll(stale.Select(async file =>
                {
                    await slots.WaitAsync();
                    try
                    {
                        string target = FullPath(file);
                        await DownloadAsync(file, target);
                        // Recorded after DownloadAsync checked the hash, so the cache entry
                        // matches the bytes now on disk.
                        cache.Remember(file.P, target, file.H);
                        // Up to six downloads finish concurrently, hence Interlocked; Increment
                        // returns the new count, so reports run from 1 to stale.Count.
                        long done = Interlocked.Add(ref doneBytes, file.S);
                        progress?.Report(SyncProgress.Downloading(Interlocked.Increment(ref doneFiles), stale.Count, done, totalBytes));
                    }
                    finally
                    {
                        slots.Release();
                    }
                }).ToList());
            }
            cache.Save();

            // DownloadedBytes is the manifest's size total, not the bytes received over the wire.
            return new SyncSummary(eligible.Count, skippedOtherTheme, stale.Count, totalBytes);
        }

        private bool NeedsDownload(ManifestFile file, HashCache cache)
        {
            string target = FullPath(file);
            if (!File.Exists(target)) return true;
            // Files marked to be kept are only fetched when they are missing.
            if (file.K) return false;
            // A size mismatch settles the question without hashing.
            if (new FileInfo(target).Length != file.S) return true;
            return !cache.HashOf(file.P, target).Equals(file.H, StringComparison.OrdinalIgnoreCase);
        }

        // The bytes land in a .part file and are hashed before they replace the target,
        // so a damaged transfer never takes the place of a good file.
        private async Task DownloadAsync(ManifestFile file, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string partial = target + ".part";

            // Four attempts at most: the filter lets attempts 1 to 3 retry after 350, 700 and 1050
            // ms, and the fourth failure reaches the caller.
            int attempt = 1;
            while (true)
            {
                try
                {
                    // ResponseHeadersRead streams the body straight to disk instead of buffering
                    // whole files in memory.
                    using (HttpResponseMessage response = await _http.GetAsync(FileUri(file), HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();

                        using (Stream source = await response.Content.ReadAsStreamAsync())
                        using (var sink = File.Create(partial))
                        {
                            await source.CopyToAsync(sink);
                        }
                    }

                    // Hashing happens after both streams are disposed, so every byte has reached
                    // the disk.
                    if (!HashCache.Sha256(partial).Equals(file.H, StringComparison.OrdinalIgnoreCase))
                    {
                        DeleteQuietly(partial);
                        // InvalidDataException is not among the retried types, so a hash mismatch
                        // reaches the caller on the first attempt.
                        throw new InvalidDataException(file.P + " arrived damaged, please try again.");
                    }

                    // File.Move does not overwrite on .NET Framework, so the old target goes
                    // first; if it is locked, the move throws IOException and the attempt is
                    // retried.
                    DeleteQuietly(target);
                    File.Move(partial, target);
                    return;
                }
                catch (Exception ex) when (attempt < 4 &&
                    (ex is HttpRequestException || ex is IOException ||
                     ex is InvalidOperationException || ex is TaskCanceledException))
                {
                    DeleteQuietly(partial);
                    await Task.Delay(attempt * 350);
                }
                attempt++;
            }
        }

        private Uri FileUri(ManifestFile file)
        {
            // Escaping each segment keeps leading plus signs from turning into spaces.
            string path = string.Join("/", file.P.Split('/').Select(Uri.EscapeDataString));
            // Relative resolution keeps the base's last segment only when the base URI ends with a
            // slash.
            return new Uri(_baseUri, "files/" + path);
        }

        private string FullPath(ManifestFile file)
        {
            // An empty game folder resolves against the current directory.
            string path = Path.Combine(_gameDir, file.P.Replace('/', Path.DirectorySeparatorChar));
            string root = Path.GetFullPath(string.IsNullOrEmpty(_gameDir) ? "." : _gameDir);
            // The trailing separator keeps a sibling such as C:\GameX from passing as inside
            // C:\Game.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(file.P + " lies outside the game folder.");
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// Only I/O and access errors are passed over; other exceptions still propagate.
        /// </summary>
        private static void DeleteQuietly(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    internal readonly struct SyncSummary
    {
        public readonly int CheckedFiles;
        public readonly int SkippedOtherThemeFiles;
        public readonly int DownloadedFiles;
        public readonly long DownloadedBytes;

        public SyncSummary(int checkedFiles, int skippedOtherThemeFiles, int downloadedFiles, long downloadedBytes)
        {
            CheckedFiles = checkedFiles;
            SkippedOtherThemeFiles = skippedOtherThemeFiles;
            DownloadedFiles = downloadedFiles;
            DownloadedBytes = downloadedBytes;
        }
    }

    /// <summary>
    /// One report type for both phases, so hashing and downloading share a progress bar
    /// instead of the percentage restarting and going backwards when the transfer begins.
    /// </summary>
    internal readonly struct SyncProgress
    {
        public readonly bool IsDownloading;
        public readonly int Done;
        public readonly int Total;
        public readonly long DoneBytes;
        public readonly long TotalBytes;

        private SyncProgress(bool isDownloading, int done, int total, long doneBytes, long totalBytes)
        {
            IsDownloading = isDownloading;
            Done = done;
            Total = total;
            DoneBytes = doneBytes;
            TotalBytes = totalBytes;
        }

        public static SyncProgress Checking(int done, int total)
            => new SyncProgress(false, done, total, 0, 0);

        public static SyncProgress Downloading(int done, int total, long doneBytes, long totalBytes)
            => new SyncProgress(true, done, total, doneBytes, totalBytes);
    }

    internal enum ServerState { Unknown, Up, Down }

    internal enum PlayRegion { Auto, Europe, LatinAmerica }
}
