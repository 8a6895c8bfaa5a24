/*
 * Checks AppConfig in four ways. Saving to config.xml in PrintHistoryStore.DefaultFolder and
 * loading it back keeps printer, margin, alert and account settings. A broken or missing file
 * loads the defaults. NormalizeRoot trims paths without making them absolute. Archive and backup
 * roots fall back to folders under the listening folder.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Printer.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The config.xml path that Save and Load use; the defaults test writes and deletes this
        /// file itself.
        /// </summary>
        static string ConfigFile { get { return Path.Combine(PrintHistoryStore.DefaultFolder, "config.xml"); } }

        [Fact]
        public void SaveAndLoadKeepPrintersMarginsAlertsAndAccount()
        {
            // Evaluated only so that TestEnv.Root is set up before the config folder is used.
            TestEnv.Root.ToString();
            var cfg = new AppConfig
            {
                ListeningFolder = "/tmp/orders",
                Printers = new List<PrinterConfig> { new PrinterConfig { Name = "Photo-A", Alias = "一号机", SupportedSize = "5寸", Enabled = false } },
                Margins = new MarginSettings { LeftMm = 1.5, GapMm = 4 },
                Alerts = new AlertSettings { VoiceEnabled = false, PopupEnabled = true },
                Account = new AccountInfo { Phone = "13800000000", NickName = "店长", LoggedIn = true, Remember = true },
            };
            AppConfig.Save(cfg);
            AppConfig back = AppConfig.Load();

            Assert.Equal("/tmp/orders", back.ListeningFolder);
            Assert.Equal("一号机", Assert.Single(back.Printers).Alias);
            Assert.False(back.Printers[0].Enabled);
            Assert.Equal(1.5, back.Margins.LeftMm);
            Assert.Equal(4, back.Margins.GapMm);
            Assert.False(back.Alerts.VoiceEnabled);
            Assert.Equal("店长", back.Account.NickName);
            Assert.True(back.Account.Remember);
        }

        [Fact]
        public void MissingOrBrokenFileLoadsDefaults()
        {
            TestEnv.Root.ToString();
            Directory.CreateDirectory(PrintHistoryStore.DefaultFolder);
            // Unclosed XML makes Load meet a parse error, which must give the same defaults as a
            // missing file.
            File.WriteAllText(ConfigFile, "<config><Printers>");
            AppConfig broken = AppConfig.Load();
            File.Delete(ConfigFile);
            AppConfig missing = AppConfig.Load();

            foreach (var cfg in new[] { broken, missing })
            {
                Assert.Null(cfg.ListeningFolder);
                Assert.Empty(cfg.Printers);
                // By default, history is kept for 730 days.
                Assert.Equal(730, cfg.HistoryKeepDays);
                Assert.True(cfg.Alerts.VoiceEnabled && cfg.Alerts.PopupEnabled);
            }
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData("   ", null)]
        [InlineData("  /data/orders/ ", "/data/orders")]
        [InlineData(@"D:\", @"D:\")]
        [InlineData("orders", "orders")]
        public void NormalizeRootTrimsAndNeverMakesAbsolute(string input, string expected)
        {
            // The second call feeds the expected value back in, so NormalizeRoot must leave its
            // own output unchanged: '/data/orders' stays as it is, whitespace gives null, 'orders'
            // stays relative and 'D:\' keeps its backslash.
            Assert.Equal(expected, AppConfig.NormalizeRoot(input));
            Assert.Equal(expected, AppConfig.NormalizeRoot(expected));
        }

        [Fact]
        public void ArchiveAndBackupRootsFallBackUnderTheListeningFolder()
        {
            var cfg = new AppConfig();
            // With no listening folder set, both roots are null.
            Assert.Null(cfg.ResolveArchiveRoot());
            Assert.Null(cfg.ResolveOriginalBackupRoot());

            cfg.ListeningFolder = "/data/orders/";
            // The trailing slash is dropped before the folder name is appended, so '/data/orders/'
            // gives /data/orders/Archive.
            Assert.Equal(Path.Combine("/data/orders", "Archive"), cfg.ResolveArchiveRoot());
            Assert.Equal(Path.Combine("/data/orders", "_原图备份"), cfg.ResolveOriginalBackupRoot());

            cfg.ArchiveFolder = " /arch ";
            cfg.OriginalBackupFolder = "/bak";
            // Explicit folders win over the fallback and are trimmed: ' /arch ' becomes /arch.
            Assert.Equal("/arch", cfg.ResolveArchiveRoot());
            Assert.Equal("/bak", cfg.ResolveOriginalBackupRoot());
        }
    }
}
