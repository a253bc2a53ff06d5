/*
 * Tests the Client Edit sync against a local TestServer that plays both the Client Edit site and
 * its pack host, over a temporary game folder. The tests cover the site's choice being normalized
 * and written into BridaTec.ini, the fallback first to gold packs and then to classic when packs
 * are missing, the fall back to the saved ini after a rejected login, and the reading of legacy
 * ini settings.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace BridaTec.Launcher.Tests
{
    public class ClientEditTests
    {
        /// <summary>
        /// The theme carries a leading space and a capital, and lobbyframe a capital; the
        /// assertions expect blue and classic after the sync.
        /// </summary>
        private const string SiteAnswer =
            "{\"version\":1,\"groups\":{\"character\":\"new\",\"inventoryshop\":\"new\",\"popups\":\"new\",\"lobbyframe\":\"Classic\"},\"theme\":\" Blue\"}";

        /// <summary>
        /// Only one Authorization header value gets the site's answer, and any other gets 401,
        /// which the wrong-password test relies on. Packs are served only for packsTheme, so
        /// serving gold while the site asks for blue forces the gold fallback.
        /// </summary>
        private static TestServer Site(string packsTheme)
        {
            return new TestServer(request =>
            {
                string path = request.Url.AbsolutePath;
                if (path == "/api/account/client-edit")
                    return request.Headers["Authorization"] == "Basic YWxpY2U6c2VjcmV0" ? TestServer.Text(SiteAnswer) : TestServer.Text("", 401);
                // Every pack of one theme, listing one loose file and one blob.
                if (path.StartsWith("/packs/" + packsTheme + "/"))
                    return TestServer.Text("{\"looseFiles\":[\"" + (packsTheme == "gold" ? "" : packsTheme + "/") + "extra.png\"],\"blobs\":[\"ui.blob\"]}");
                return null;
            });
        }

        private static void LayOutThemeFiles(TempDir dir, string theme)
        {
            // Gold files sit directly under BridaTec-lobby-b/, while each other theme has its own
            // subfolder, matching the loose-file paths in the pack answer. The file ui.blob
            // matches the pack's blob.
            string folder = theme == "gold" ? "BridaTec-lobby-b/" : "BridaTec-lobby-b/" + theme + "/";
            foreach (string name in new[] { "shell-community.png", "BridaTec-esc-shield.png", "shell-ranked-board.png", "extra.png" })
                dir.File(folder + name, "png");
            dir.File("_resources/ui.blob", "blob");
        }

        [Fact]
        public async Task SiteChoiceWithItsThemePacksIsWrittenToTheIni()
        {
            using (var dir = new TempDir())
            using (var site = Site("blue"))
            {
                LayOutThemeFiles(dir, "blue");
                // The sync turns lobbyb=0 into lobbyb=1 and keeps unrelated keys such as windowed.
                dir.File("BridaTec.ini", "[console]\nlobbyb=0\nwindowed=1\n");
                var sync = new ClientEditSync(site.BaseUri, dir.Path, new Uri(site.BaseUri, "packs/"));
                ClientEditChoice choice = await sync.FetchChoiceAsync("alice", "secret");
                Assert.True(choice.FromSite);
                Assert.Equal("blue", choice.EffectiveDownloadTheme);

                ClientEditSyncResult result = await sync.ApplyChoiceAsync(choice);
                Assert.Equal("Client Edit synced (new/new/new/classic, blue)", result.Summary);
                Assert.True(File.Exists(dir.File("BridaTec-lobby-b/packs/blue/popups.pack")));
                string ini = File.ReadAllText(dir.File("BridaTec.ini"));
                Assert.Contains("lobbyb=1", ini);
                Assert.Contains("windowed=1", ini);
                Assert.Contains("[clientedit]", ini);
                // PeekLocalDownloadTheme reads the theme back from the ini just written; it is the
                // same call Program uses to choose which theme's files to fetch.
                Assert.Equal("blue", ClientEditSync.PeekLocalDownloadTheme(dir.Path));
                Assert.Contains("source=site", File.ReadAllText(dir.File(ClientEditSync.LogFileName)));

                // A [clientedit] that ends the file gets its missing keys before [console] is added.
                dir.File("BridaTec.ini", "[clientedit]\ntheme=blue\n");
                await sync.ApplyChoiceAsync(choice);
                Assert.Equal("classic", ClientEditSync.ReadIniClientEdit(dir.File("BridaTec.ini"))["lobbyframe"]);
            }
        }

        [Fact]
        public async Task MissingThemePacksFallBackToGoldThenClassicAndPinTheirTheme()
        {
            using (var dir = new TempDir())
            using (var site = Site("gold"))
            {
                LayOutThemeFiles(dir, "gold");
                var sync = new ClientEditSync(site.BaseUri, dir.Path, new Uri(site.BaseUri, "packs/"));
                // The site asks for blue but only gold packs exist, so the three New groups fall
                // back to gold; lobbyframe is classic and needs no pack.
                ClientEditSyncResult result = await sync.SyncAsync("alice", "secret");
                Assert.Equal(new[] { "character", "inventoryshop", "popups" }, result.GoldFallbacks);
                Assert.Equal("Client Edit synced (missing blue pack -> gold New: character, inventoryshop, popups)", result.Summary);
                var ini = ClientEditSync.ReadIniClientEdit(dir.File("BridaTec.ini"));
                // The ini still records the site's theme, blue, while popups_theme=gold pins the
                // fallback for that group.
                Assert.Equal("blue", ini["theme"]);
                Assert.Contains("popups_theme=gold", File.ReadAllText(dir.File("BridaTec.ini")));

                // A gold theme file is removed and the next sync has no packs address. The New
                // groups are then left without packs, drop to classic, and the pinned popups_theme
                // disappears.
                File.Delete(dir.File("BridaTec-lobby-b/shell-community.png"));
                result = await new ClientEditSync(site.BaseUri, dir.Path).SyncAsync("alice", "secret");
                Assert.Equal(new[] { "character", "inventoryshop", "popups" }, result.MissingPacks);
                Assert.Equal("classic", result.Popups);
                Assert.DoesNotContain("popups_theme", File.ReadAllText(dir.File("BridaTec.ini")));
            }
        }

        [Fact]
        public async Task WrongPasswordFallsBackToTheSavedIniWithoutRewritingIt()
        {
            using (var dir = new TempDir())
            using (var site = Site("blue"))
            {
                // The CRLF line endings make the byte-for-byte check below fail if the sync
                // rewrote the file in any way.
                const string saved = "[clientedit]\r\ncharacter=classic\r\ninventoryshop=classic\r\npopups=classic\r\nlobbyframe=classic\r\ntheme=red\r\n";
                dir.File("BridaTec.ini", saved);
                ClientEditSyncResult result = await new ClientEditSync(site.BaseUri, dir.Path).SyncAsync("alice", "wrong");
                Assert.False(result.FromSite);
                Assert.Equal("Offline fallback: using saved local Client Edit settings", result.Summary);
                Assert.Equal(saved, File.ReadAllText(dir.File("BridaTec.ini")));
                Assert.Contains("(HTTP 401)", File.ReadAllText(dir.File(ClientEditSync.LogFileName)));
                // A saved ini whose groups are all classic peeks as gold, even with theme=red.
                Assert.Equal("gold", ClientEditSync.PeekLocalDownloadTheme(dir.Path));
            }
        }

        [Fact]
        public void LegacyLobbyBOffMakesUnsetGroupsClassic()
        {
            using (var dir = new TempDir())
            {
                // Under the legacy lobbyb=0, groups that [clientedit] leaves unset read as
                // classic, a group that is set keeps its value, and the theme is lowercased.
                string ini = dir.File("BridaTec.ini", "[console]\nlobbyb=0\n[clientedit]\npopups=new\ntheme=ORANGE\n");
                var values = ClientEditSync.ReadIniClientEdit(ini);
                Assert.Equal("new", values["popups"]);
                Assert.Equal("classic", values["character"]);
                Assert.Equal("orange", values["theme"]);
                Assert.Equal("orange", ClientEditSync.PeekLocalDownloadTheme(dir.Path));
            }
        }
    }
}
