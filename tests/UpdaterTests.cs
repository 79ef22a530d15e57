/*
 * Tests the updater against a stub feed folder: the command-line check must verify the signature
 * and report newer versions, a broken or missing signature must be refused, a download with the
 * wrong hash must not be saved, and saved updates must be what the loaders return. CopyFeed gives
 * a test a writable copy of the feed to tamper with, leaving the shared stub untouched. WithFeed
 * points Updater's static DataRoot and SourceOverride at a feed and data folder for in-process
 * calls, then restores them.
 */
using System;
using System.IO;
using RobRunTurkce;
using Xunit;

namespace RobRunCN.Tests
{
    public class UpdaterTests
    {
        static readonly string Feed = Path.Combine(TestGame.Repo, "stubs", "update");

        [Fact]
        public void CheckPrintsVerifiedVersions()
        {
            using (var t = new TestGame(copyGame: false))
            {
                var (code, output) = t.Run("--guncelleme-denetle", "--guncelleme-kaynagi", Feed);
                Assert.Equal(0, code);
                Assert.Contains("签名验证通过。", output);
                Assert.Contains("程序 : 本机 " + Program.Version + "，最新 9.0.0  (有新版本)", output);
                Assert.Matches(@"翻译 : 本机 \S+，最新 9\.0  \(有新翻译\)", output);
                Assert.Matches(@"攻略 : 本机 \S+，最新 9\.0  \(有新攻略\)", output);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FeedWithBadOrMissingSignatureIsRefused(bool changeByte)
        {
            using (var t = new TestGame(copyGame: false))
            {
                string copy = CopyFeed(t.Root);
                string feed = Path.Combine(copy, "guncelleme.json");
                // True alters one byte of the signed feed and false deletes its signature file;
                // both must end in the same refusal.
                if (changeByte)
                {
                    byte[] b = File.ReadAllBytes(feed);
                    // Replacing the first '9' byte with '8' changes the content after signing, so
                    // verification must fail.
                    b[Array.IndexOf(b, (byte)'9')] = (byte)'8';
                    File.WriteAllBytes(feed, b);
                }
                else File.Delete(feed + ".sig");
                var (code, output) = t.Run("--guncelleme-denetle", "--guncelleme-kaynagi", copy);
                Assert.Equal(1, code);
                Assert.Contains("错误: ", output);
                Assert.Contains("签名", output);
                Assert.DoesNotContain("签名验证通过", output);
                // No "最新" line means no version comparison was printed once the signature failed.
                Assert.DoesNotContain("最新", output);
            }
        }

        [Fact]
        public void DownloadWithWrongHashIsNotSaved()
        {
            using (var t = new TestGame(copyGame: false))
            {
                string copy = CopyFeed(t.Root), data = Path.Combine(t.Root, "data");
                WithFeed(copy, data, () =>
                {
                    UpdateInfo info = Updater.Check(5000);
                    // Appending a space after Check has read the feed makes the downloaded file no
                    // longer match the checked hash.
                    File.AppendAllText(Path.Combine(copy, "ceviri.json"), " ");
                    Assert.Throws<InvalidDataException>(() => Updater.UpdateTranslation(info, 5000));
                    // The failed download must leave no ceviri.json behind in the data folder.
                    Assert.False(File.Exists(Path.Combine(data, "ceviri.json")));
                });
            }
        }

        [Theory]
        [InlineData("1.2", "1.2.0.0")]
        [InlineData(" 2 ", "2.0.0.0")]
        [InlineData(null, "0.0.0.0")]
        [InlineData("1.x", "0.0.0.0")]
        public void ParseVersionReadsShortMissingAndBadText(string text, string expected)
        {
            Assert.Equal(Version.Parse(expected), Updater.ParseVersion(text));
        }

        [Fact]
        public void UpdatedFilesAreWhatLoadActiveReturns()
        {
            using (var t = new TestGame(copyGame: false))
                WithFeed(Feed, Path.Combine(t.Root, "data"), () =>
                {
                    UpdateInfo info = Updater.Check(5000);
                    Assert.True(info.TrNewer(Translations.LoadActive()));
                    Assert.Equal("9.0", Updater.UpdateTranslation(info, 5000).Version);
                    Assert.Equal("9.0", Translations.LoadActive().Version);
                    Assert.True(info.WikiNewer(Wiki.LoadActive()));
                    Updater.UpdateWiki(info, 5000);
                    Assert.Equal("9.0", Wiki.LoadActive().Version);
                    // Once the update is saved, the same info no longer reports a newer wiki.
                    Assert.False(info.WikiNewer(Wiki.LoadActive()));
                });
        }

        static string CopyFeed(string root)
        {
            string copy = Path.Combine(root, "feed");
            Directory.CreateDirectory(copy);
            foreach (string f in Directory.GetFiles(Feed)) File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
            return copy;
        }

        static void WithFeed(string feed, string dataRoot, Action body)
        {
            // The old values are saved first so the finally block can restore them even when an
            // assertion inside body throws.
            string oldRoot = Updater.DataRoot, oldSource = Updater.SourceOverride;
            Updater.DataRoot = dataRoot;
            Updater.SourceOverride = feed;
            try { body(); }
            finally
            {
                Updater.DataRoot = oldRoot;
                Updater.SourceOverride = oldSource;
            }
        }
    }
}
