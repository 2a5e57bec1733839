/*
 * Tests Core against the real current-user cursor registry key and Core's backup file, so the
 * constructor and Dispose wipe both before and after every test. The restore tests set up registry
 * values, optionally run EnsureBackup or write a backup file by hand, call RestoreBackup, then
 * read the key back to check names, data, value kinds, the default value and the Schemes subkey.
 * The last two tests cover CanLoad's file check and Accent's colour parsing.
 */
using System;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CursorShop.Tests
{
    // One class, so the tests run one at a time: they share one registry and one CursorPacks folder.
    public sealed class CoreTests : IDisposable
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; Key appends a suffix such as "\Schemes" to reach the
        /// subkey.
        /// </summary>
        const string Cursors = @"Control Panel\Cursors";

        public CoreTests() { Reset(); }
        public void Dispose() { Reset(); }

        static void Reset()
        {
            // Passing false means an absent key raises no exception, so Reset also works on a
            // clean profile.
            Registry.CurrentUser.DeleteSubKeyTree(Cursors, false);
            if (File.Exists(Core.BackupFile)) File.Delete(Core.BackupFile);
        }

        /// <summary>
        /// CreateSubKey opens the key writable, creating it if needed; each caller disposes the
        /// handle.
        /// </summary>
        static RegistryKey Key(string sub = "") { return Registry.CurrentUser.CreateSubKey(Cursors + sub); }

        [Fact]
        public void RestoreWithBackupBringsBackValuesKindsAndDefaultAndDeletesScheme()
        {
            using (RegistryKey k = Key())
            {
                k.SetValue("Arrow", @"%HOME%\arrow.cur", RegistryValueKind.ExpandString);
                k.SetValue("Hand", "hand.cur", RegistryValueKind.String);
                k.SetValue("", "Before");
            }
            Core.EnsureBackup();
            string backup = File.ReadAllText(Core.BackupFile);
            using (RegistryKey k = Key())
            {
                k.SetValue("Arrow", "theme.cur", RegistryValueKind.String);
                k.SetValue("Hand", "theme.cur", RegistryValueKind.ExpandString);
                k.SetValue("", "Theme");
            }
            using (RegistryKey s = Key(@"\Schemes")) { s.SetValue("Theme", "a,b"); s.SetValue("Other", "c"); }
            // The second EnsureBackup runs after the values changed, yet the file must stay equal
            // to the first, so an existing backup is kept.
            Core.EnsureBackup();
            Assert.Equal(backup, File.ReadAllText(Core.BackupFile));

            // The scheme named here is deleted from Schemes while "Other" survives.
            Core.RestoreBackup("Theme");

            using (RegistryKey k = Key())
            {
                // Reading without expansion compares the stored %HOME% text rather than an
                // expanded path.
                Assert.Equal(@"%HOME%\arrow.cur", k.GetValue("Arrow", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                Assert.Equal(RegistryValueKind.ExpandString, k.GetValueKind("Arrow"));
                Assert.Equal("hand.cur", k.GetValue("Hand"));
                Assert.Equal(RegistryValueKind.String, k.GetValueKind("Hand"));
                Assert.Equal("Before", k.GetValue(""));
            }
            using (RegistryKey s = Key(@"\Schemes")) Assert.Equal(new[] { "Other" }, s.GetValueNames());
        }

        [Fact]
        public void RestoreWithoutBackupRemovesPointersAndSetsWindowsDefault()
        {
            using (RegistryKey k = Key())
            {
                foreach (string n in Core.Order) k.SetValue(n, "theme.cur");
                k.SetValue("precisionhair", "theme.cur");
                k.SetValue("Scheme Source", "1");
            }
            // No backup file exists here, since Reset deleted it, so the fallback path runs.
            Core.RestoreBackup("");
            using (RegistryKey k = Key())
            {
                foreach (string n in Core.Order) Assert.Null(k.GetValue(n));
                Assert.Null(k.GetValue("precisionhair"));
                Assert.Equal("1", k.GetValue("Scheme Source"));
                Assert.Equal("Windows 默认", k.GetValue(""));
            }
        }

        [Fact]
        public void RestoreFollowsTheBackupFileRules()
        {
            using (RegistryKey k = Key())
            {
                k.SetValue("Arrow", "theme.cur", RegistryValueKind.ExpandString);
                k.SetValue("Hand", "theme.cur");
            }
            using (RegistryKey s = Key(@"\Schemes")) { s.SetValue("Theme", "a,b"); s.SetValue("", "current"); }
            Directory.CreateDirectory(Core.RootDir);
            // Lines are name, tab, data, tab, kind. Per the asserts, the line without a tab and
            // the empty-name line change nothing, "(default)" sets the default value, empty data
            // deletes Hand, and Arrow with no kind is written as String.
            File.WriteAllText(Core.BackupFile, "no tab\n(default)\tBefore\tS\n\tempty name\tS\nHand\t\tS\nArrow\tarrow.cur\n");

            Core.RestoreBackup("");

            using (RegistryKey k = Key())
            {
                Assert.Equal("Before", k.GetValue(""));
                Assert.Null(k.GetValue("Hand"));
                Assert.Equal("arrow.cur", k.GetValue("Arrow"));
                Assert.Equal(RegistryValueKind.String, k.GetValueKind("Arrow"));
            }
            // With an empty scheme name, no Schemes entry is removed.
            using (RegistryKey s = Key(@"\Schemes")) { Assert.Equal("a,b", s.GetValue("Theme")); Assert.Equal("current", s.GetValue("")); }
        }

        [Fact]
        public void CanLoadTellsWhetherAFileStartsAsACursor()
        {
            string cur = Path.GetTempFileName(), text = Path.GetTempFileName();
            // These six bytes are a cursor header: reserved 0, type 2 (cursor), one image.
            File.WriteAllBytes(cur, new byte[] { 0, 0, 2, 0, 1, 0 });
            File.WriteAllText(text, "not a cursor");
            Assert.True(Core.CanLoad(cur));
            Assert.False(Core.CanLoad(text));
            // A missing file yields false rather than an exception.
            Assert.False(Core.CanLoad(Path.Combine(Core.RootDir, "missing.cur")));
            File.Delete(cur); File.Delete(text);
        }

        [Fact]
        public void AccentReadsHexAndFallsBackToNearBlack()
        {
            // Hex pairs 1A, 2B, 3C give 26, 43, 60.
            Assert.Equal(Color.FromArgb(26, 43, 60), Core.Accent("#1A2B3C"));
            Assert.Equal(Color.FromArgb(20, 20, 20), Core.Accent("not a colour"));
        }
    }
}
