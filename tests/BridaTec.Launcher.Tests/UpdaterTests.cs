/*
 * Tests the update client against a local file server. Entry builds manifest entries whose hash
 * and size match the given text. FileServer serves that text under /files/ and records every path
 * requested. The tests check manifest parsing, theme filtering, that only changed files are
 * downloaded, that kept files are left alone, how an empty game-folder path is treated, and that
 * damaged or escaping entries are refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BridaTec.Launcher.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// The size is the UTF-8 byte count. The hash is lowercase hex SHA-256 with no dashes, the
        /// same form the updater compares against.
        /// </summary>
        internal static ManifestFile Entry(string path, string content, string theme = "", bool keep = false)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            using (SHA256 sha = SHA256.Create())
                return new ManifestFile
                {
                    P = path, S = bytes.Length, K = keep, T = theme,
                    H = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant()
                };
        }

        private static TestServer FileServer(Dictionary<string, string> files, List<string> requested)
        {
            return new TestServer(request =>
            {
                // Strips the "/files/" prefix and undoes URL escaping, so nested paths such as a
                // theme folder match the dictionary keys.
                string path = Uri.UnescapeDataString(request.Url.AbsolutePath.Substring("/files/".Length));
                // The handler runs on the server's task while the test reads the list, so adds are
                // locked.
                lock (requested) requested.Add(path);
                return files.ContainsKey(path) ? TestServer.Text(files[path]) : null;
            });
        }

        [Fact]
        public void ManifestJsonOfTheUpdateServerParses()
        {
            Manifest manifest = Manifest.Parse(
                "{\"authServer\":\"127.0.0.1\",\"launcher\":{\"P\":\"BridaTec.Launcher.exe\",\"H\":\"ab\",\"S\":3}," +
                "\"files\":[{\"P\":\"BridaTec-lobby-b/blue/a.png\",\"H\":\"cd\",\"S\":12,\"K\":true,\"T\":\"blue\"}]}");
            Assert.Equal("127.0.0.1", manifest.AuthServer);
            Assert.Equal("BridaTec.Launcher.exe", manifest.Launcher.P);
            ManifestFile file = manifest.Files.Single();
            Assert.True(file.K);
            Assert.Equal(12, file.S);
            Assert.True(file.MatchesTheme("BLUE"));
            Assert.False(file.MatchesTheme("gold"));
            Assert.True(new ManifestFile { T = "" }.MatchesTheme("red"));
        }

        [Fact]
        public async Task SyncFetchesTheSelectedThemeAndOnlyWhatChanged()
        {
            var content = new Dictionary<string, string>
            {
                { "S4Client.exe", "client" }, { "BridaTec-lobby-b/blue/a.png", "blue" },
                { "BridaTec-lobby-b/red/a.png", "red" }, { "S4Client.option.s4", "defaults" },
            };
            var requested = new List<string>();
            using (var dir = new TempDir())
            using (var server = FileServer(content, requested))
            {
                var manifest = new Manifest
                {
                    Files = new List<ManifestFile>
                    {
                        Entry("S4Client.exe", "client"), Entry("BridaTec-lobby-b/blue/a.png", "blue", "blue"),
                        Entry("BridaTec-lobby-b/red/a.png", "red", "red"), Entry("S4Client.option.s4", "defaults", keep: true),
                    }
                };
                dir.File("S4Client.option.s4", "the player's own");
                var updater = new Updater(server.BaseUri, dir.Path);

                // Of four entries, the red-theme one is skipped, leaving three checked. The kept
                // options file already exists locally and is not fetched, so two are downloaded:
                // the client and the blue image.
                SyncSummary first = await updater.SyncAsync(manifest, "blue", null);
                Assert.Equal(3, first.CheckedFiles);
                Assert.Equal(1, first.SkippedOtherThemeFiles);
                Assert.Equal(2, first.DownloadedFiles);
                // Requests are sorted before comparison because download order is not fixed.
                Assert.Equal(new[] { "BridaTec-lobby-b/blue/a.png", "S4Client.exe" }, requested.OrderBy(p => p));
                // An entry marked keep leaves an existing local file untouched even when its hash
                // differs.
                Assert.Equal("the player's own", File.ReadAllText(dir.File("S4Client.option.s4")));
                Assert.False(File.Exists(dir.File("BridaTec-lobby-b/red/a.png")));

                // Every local hash now matches, so a second sync downloads nothing.
                Assert.Equal(0, (await updater.SyncAsync(manifest, "blue", null)).DownloadedFiles);
                File.WriteAllText(dir.File("S4Client.exe"), "CLIENT");
                // Changing the local client's content makes only that file mismatch, and the sync
                // restores the served content.
                Assert.Equal(1, (await updater.SyncAsync(manifest, "blue", null)).DownloadedFiles);
                Assert.Equal("client", File.ReadAllText(dir.File("S4Client.exe")));

                // An empty game folder is the current one.
                File.Delete(dir.File("S4Client.exe"));
                // An empty game folder path means the current directory, so the test switches into
                // the temp folder and restores the original in finally.
                string current = Environment.CurrentDirectory;
                Environment.CurrentDirectory = dir.Path;
                try
                {
                    Assert.Equal(1, (await new Updater(server.BaseUri, "").SyncAsync(manifest, "blue", null)).DownloadedFiles);
                }
                finally
                {
                    Environment.CurrentDirectory = current;
                }
                Assert.Equal("client", File.ReadAllText(dir.File("S4Client.exe")));
            }
        }

        [Fact]
        public async Task DamagedDownloadNeverReplacesTheFileAndEscapingPathsAreRefused()
        {
            var requested = new List<string>();
            using (var dir = new TempDir())
            using (var server = FileServer(new Dictionary<string, string> { { "data.bin", "tampered" } }, requested))
            {
                dir.File("data.bin", "old");
                var updater = new Updater(server.BaseUri, dir.Path);
                var damaged = new Manifest { Files = new List<ManifestFile> { Entry("data.bin", "expected") } };
                // The server sends "tampered", but the entry's hash is for "expected", so the sync
                // throws InvalidDataException.
                var error = await Assert.ThrowsAsync<InvalidDataException>(() => updater.SyncAsync(damaged, null));
                Assert.Contains("arrived damaged", error.Message);
                // The old file survives and no .part file remains, so the check happens before the
                // replacement.
                Assert.Equal("old", File.ReadAllText(dir.File("data.bin")));
                Assert.False(File.Exists(dir.File("data.bin.part")));

                var escaping = new Manifest { Files = new List<ManifestFile> { Entry("../outside.bin", "x") } };
                // A path that climbs out of the game folder is refused with the same exception
                // type.
                await Assert.ThrowsAsync<InvalidDataException>(() => updater.SyncAsync(escaping, null));
            }
        }
    }
}
