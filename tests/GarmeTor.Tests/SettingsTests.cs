/*
 * Covers reading settings per subkey from the 32-bit LocalMachine registry view, including
 * fallbacks when a subkey lacks a value. WithValue swaps one registry value only while a callback
 * runs and puts the old value back afterward. The other tests therefore see the shared settings
 * unchanged. It also checks entries written through the library's EventLog wrapper and the elapsed
 * seconds measured by its Timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace GarmeTor.Tests
{
    /// <summary>
    /// The settings come from the copy of settings/ that the test command points MONO_REGISTRY_PATH at.
    /// </summary>
    [Collection("registry")]
    public class DockInfoTests
    {
        /// <summary>
        /// The empty subkey is the root settings key that other subkeys fall back to.
        /// </summary>
        static void WithRootValue(string name, object value, Action action)
        {
            WithValue("", name, value, action);
        }

        /// <summary>
        /// Opens the subkey writable and sets the value, or deletes it for null, then runs the
        /// action. In finally it restores the old value even if the action throws; a value that was
        /// missing (GetValue gave null) is deleted again.
        /// </summary>
        static void WithValue(string subkey, string name, object value, Action action)
        {
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = localMachine.OpenSubKey(DockInfo.GetLocalMachineRegistryPath(subkey), true))
            {
                object old = key.GetValue(name);
                if (value == null) key.DeleteValue(name, false); else key.SetValue(name, value);
                try { action(); }
                finally { if (old == null) key.DeleteValue(name, false); else key.SetValue(name, old); }
            }
        }

        [Fact]
        public void ReadsTheSettingsOfEachSubkey()
        {
            // The database name is PracData plus "_" and the subkey; GetSubkey reverses this
            // without regard to case and returns the subkey upper-cased, while the bare name or
            // any other name gives "".
            Assert.Equal("PracData", DockInfo.GetDatabase(""));
            Assert.Equal("PracData_office2", DockInfo.GetDatabase("office2"));
            Assert.Equal("OFFICE2", DockInfo.GetSubkey("pracdata_office2"));
            Assert.Equal("", DockInfo.GetSubkey("PracData"));
            Assert.Equal("", DockInfo.GetSubkey("Other"));

            Assert.Equal("127.0.0.1", DockInfo.GetNxServerIP(""));
            Assert.Equal("127.0.0.1", DockInfo.GetNxLicenseServerIP(""));
            // SQL server names carry their port after a comma, in the "host,port" form.
            Assert.Equal("127.0.0.1,14330", DockInfo.GetSqlServerNameOrIP(""));
            Assert.Equal("127.0.0.1,14330", DockInfo.GetSqlServerNameForLicenseOrDefault(""));
            Assert.False(DockInfo.UseSqlIntegratedSecurity(""));
            Assert.Equal("https://127.0.0.1:11995", DockInfo.GetAPIAddress(""));
            Assert.Equal(new Uri("http://127.0.0.1:11996"), DockInfo.GetAnchorAddress(""));
            Assert.Equal("127.0.0.1", DockInfo.GetLicenseActivationServerAddress(""));
            Assert.Equal("/tmp/garmetor/shared", DockInfo.GetSharedPath(""));
            Assert.Equal("/tmp/garmetor/install", DockInfo.GetInstallPath());
            Assert.Equal("/tmp/garmetor/next", DockInfo.GetNextPath());
            Assert.Equal("/tmp/garmetor/download", DockInfo.GetDownloadPathOrDefault());
            Assert.Equal(Path.Combine("/tmp/garmetor/install", "NxCD_Backup"), DockInfo.GetDownloadBackupPathOrDefault());
            // An unknown subkey yields an empty string instead of throwing.
            Assert.Equal("", DockInfo.GetLocalMachineRegistryValue("nosuchkey", "NxServerIP"));
        }

        [Fact]
        public void FallsBackWhereASettingIsMissing()
        {
            // office2 names no licence server, API, anchor or activation address, and connects by name
            Assert.Equal("127.0.0.1", DockInfo.GetNxLicenseServerIP("office2"));
            // Where office2 has no value, the root's value is used, but the activation address
            // falls back to a default of its own instead of the root's.
            Assert.Equal("https://127.0.0.1:11995", DockInfo.GetAPIAddress("office2"));
            Assert.Equal(new Uri("http://127.0.0.1:11996"), DockInfo.GetAnchorAddress("office2"));
            Assert.Equal("activation.licensing.example", DockInfo.GetLicenseActivationServerAddress("office2"));
            // For office2 the connection and licence server names differ, so each is read from its
            // own setting.
            Assert.Equal("localhost,14330", DockInfo.GetSqlServerNameOrIP("office2"));
            Assert.Equal("OFFICE2SQL", DockInfo.GetSqlServerNameForLicenseOrDefault("office2"));
            Assert.True(DockInfo.UseSqlIntegratedSecurity("office2"));

            WithRootValue("NxLicenseServerIP", "10.1.1.1", () => Assert.Equal("10.1.1.1", DockInfo.GetNxLicenseServerIP("")));
            // A value of one space counts as false.
            WithRootValue("UseSqlIntegratedSecurity", " ", () => Assert.False(DockInfo.UseSqlIntegratedSecurity("")));
            // With the root InstallPath gone, the backup path cannot be derived and throws, and
            // the default subkey is no longer valid, so validity depends on an install path.
            WithRootValue("InstallPath", null, () =>
            {
                Assert.Equal("Could not find Install path!", Assert.Throws<Exception>(() => DockInfo.GetDownloadBackupPathOrDefault()).Message);
                Assert.False(DockInfo.IsValidSubKey(""));
            });
        }

        [Fact]
        public void ListsSubkeysAndInstallPaths()
        {
            // The root is listed as "{Default}" here but as "" by GetAllValidSubKeys; "setup" is
            // not a valid subkey.
            Assert.Equal(new[] { "{Default}", "office2" }, DockInfo.GetSubKeys());
            Assert.True(DockInfo.IsValidSubKey("office2"));
            Assert.False(DockInfo.IsValidSubKey("setup"));
            Assert.Equal(new[] { "", "office2" }, DockInfo.GetAllValidSubKeys());

            // Paths are compared upper-cased, as on Windows; on a case-sensitive disk only an
            // upper-case path is found again, so this one is made at the root.
            string install = "/GARMETORTEST" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            Directory.CreateDirectory(install + "/SUB");
            try
            {
                // The office2 path ends in "/SUB/../", so it only equals the root path once
                // normalised; the result must collapse both into one entry.
                WithRootValue("InstallPath", install, () => WithValue("office2", "InstallPath", install + "/SUB/../", () =>
                    Assert.Equal(new[] { install }, DockInfo.GetAllUniqueValidInstallPaths())));
                // With the values restored, no configured install path is found on disk, so the
                // list is empty.
                Assert.Empty(DockInfo.GetAllUniqueValidInstallPaths());
            }
            finally
            {
                Directory.Delete(install, true);
            }
        }
    }

    public class EventLogTests
    {
        [Fact]
        public void WritesEntriesOfEachType()
        {
            // A fresh source name means entries from earlier runs are never read back.
            string source = "GarmeTorTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            if (!System.Diagnostics.EventLog.SourceExists(source))
                System.Diagnostics.EventLog.CreateEventSource(source, "Application");
            var log = new GarmeTor.Diagnostics.EventLog(source);

            GarmeTor.Diagnostics.EventLog.CreateEvent(source, EventLogEntryType.Information, "static {0}", 1);
            log.ErrorEvent("error");
            log.WarningEvent("warning {0}", 2);
            log.InformationEvent("information");
            log.SuccessEvent("success {0}", 3);
            log.FailureEvent("failure");

            var entries = new System.Diagnostics.EventLog("Application").Entries.Cast<EventLogEntry>()
                .Where(e => e.Source == source).Select(e => e.EntryType + ":" + e.Message).ToArray();
            // Entries come back in writing order; SuccessEvent and FailureEvent write audit entry
            // types.
            Assert.Equal(new[] { "Information:static 1", "Error:error", "Warning:warning 2", "Information:information",
                "SuccessAudit:success 3", "FailureAudit:failure" }, entries);

            // With arguments the message goes through string.Format, so a bad index throws;
            // without arguments "{literal}" is written unformatted.
            Assert.Throws<FormatException>(() => log.ErrorEvent("bad {1}", "only one"));
            log.ErrorEvent("{literal}");
            // A failure in the static CreateEvent, here with an empty source, is not thrown to the
            // caller.
            GarmeTor.Diagnostics.EventLog.CreateEvent("", EventLogEntryType.Error, "swallowed");
            Assert.Throws<ArgumentNullException>(() => new GarmeTor.Diagnostics.EventLog(null));
        }
    }

    public class TimerTests
    {
        [Fact]
        public void MeasuresElapsedSeconds()
        {
            var timer = new GarmeTor.Performance.Timer();
            // Time is 0 before Start and is read as seconds after End; the 0.29 to 2.0 range
            // allows for clock resolution and slow machines.
            Assert.Equal(0, timer.Time);
            timer.Start();
            Thread.Sleep(300);
            timer.End();
            Assert.InRange(timer.Time, 0.29, 2.0);
        }
    }
}
