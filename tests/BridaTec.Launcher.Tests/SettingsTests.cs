/*
 * Checks how the launcher reads its settings. Command-line options pick the server addresses and
 * the run mode, saved login and region files are read from the game folder, and server status
 * replies are judged against the server's clock.
 */
using System;
using System.IO;
using Xunit;

namespace BridaTec.Launcher.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void OptionsPointEachServerAndChooseTheMode()
        {
            // Giving only an update URL turns on test mode and the full sync, but keeps the live
            // update on. A trailing slash is added to the URI.
            var update = ClientEditOptions.Parse(new[] { "--update-url", "http://127.0.0.1:8123", "--sync-only" });
            Assert.Equal(new Uri("http://127.0.0.1:8123/"), update.UpdateServerUri);
            Assert.True(update.IsTestMode);
            Assert.False(update.SkipLiveUpdate);
            Assert.True(update.FullSyncOnly);

            // URLs are trimmed of surrounding spaces and given a trailing slash. Pointing Client
            // Edit at a server turns the live update off.
            var preview = ClientEditOptions.Parse(new[] { "--client-edit-url", " http://127.0.0.1:8124/site ", "--client-edit-packs-url", "http://127.0.0.1:8125/packs" });
            Assert.Equal(new Uri("http://127.0.0.1:8124/site/"), preview.SiteBaseUri);
            Assert.Equal(new Uri("http://127.0.0.1:8125/packs/"), preview.PacksBaseUri);
            Assert.True(preview.SkipLiveUpdate);

            // An explicit --skip-update keeps the live update off even when an update URL is also
            // given. The two Client Edit switches set Enabled and SyncOnly independently.
            var kept = ClientEditOptions.Parse(new[] { "--skip-update", "--update-url", "http://127.0.0.1:8123/", "--no-client-edit", "--client-edit-sync-only" });
            Assert.True(kept.SkipLiveUpdate);
            Assert.False(kept.Enabled);
            Assert.True(kept.SyncOnly);
            // A trailing --update-url with no value leaves the URI null.
            Assert.Null(ClientEditOptions.Parse(new[] { "--update-url" }).UpdateServerUri);
        }

        [Fact]
        public void ADamagedSavedLoginReadsAsNothingSaved()
        {
            using (var dir = new TempDir())
            {
                // The file holds plain text rather than the protected form, so loading it must
                // fall back to empty strings instead of throwing.
                dir.File("launcher.login", "not protected");
                var login = new SavedLogin(dir.Path);
                login.Load();
                Assert.Equal("", login.Username);
                Assert.Equal("", login.Password);
            }
        }

        [Fact]
        public void RegionIsSavedInTheGameFolderAndAnUnknownOneReadsAsAuto()
        {
            using (var dir = new TempDir())
            {
                new RegionSetting(dir.Path).Save(PlayRegion.Europe);
                var region = new RegionSetting(dir.Path);
                region.Load();
                Assert.Equal(PlayRegion.Europe, region.Current);
                // The stored value "7" matches no region, so Load falls back to Auto.
                dir.File("launcher.region", "7");
                region.Load();
                Assert.Equal(PlayRegion.Auto, region.Current);
                Assert.Equal("LatAm", RegionSetting.ShortName(PlayRegion.LatinAmerica));
            }
        }

        [Fact]
        public void ServerStatusOlderThanAFewMinutesByTheServersClockIsUnknown()
        {
            var serverNow = new DateTimeOffset(2026, 12, 13, 18, 0, 0, TimeSpan.Zero);
            // Ages are measured against the serverNow passed in, not the local clock. A
            // two-minute-old "up" and a one-minute-old "Down" both count, so state matching
            // ignores case.
            Assert.Equal(ServerState.Up, ServerStatus.Parse("{\"state\":\"up\",\"updatedAt\":\"2026-12-13T17:58:00Z\"}", serverNow).State);
            Assert.Equal(ServerState.Down, ServerStatus.Parse("{\"state\":\"Down\",\"updatedAt\":\"2026-12-13T17:59:00Z\"}", serverNow).State);
            // A report ten minutes old reads as Unknown. So does an unrecognized state name or a
            // report with no updatedAt.
            Assert.Equal(ServerState.Unknown, ServerStatus.Parse("{\"state\":\"up\",\"updatedAt\":\"2026-12-13T17:50:00Z\"}", serverNow).State);
            Assert.Equal(ServerState.Unknown, ServerStatus.Parse("{\"state\":\"maintenance\",\"updatedAt\":\"2026-12-13T17:59:00Z\"}", serverNow).State);
            Assert.Equal(ServerState.Unknown, ServerStatus.Parse("{\"state\":\"up\"}", serverNow).State);
            // An empty JSON object still counts as a reply, so Reachable is true even though
            // nothing is known about the state.
            Assert.True(ServerStatus.Parse("{}", serverNow).Reachable);
        }
    }
}
