/*
 * Tests Operations against the machine's LocalMachine Root store, with a loopback CertServer
 * standing in for the download source. xUnit builds a new instance for each test, so each test
 * gets its own server on a fresh port, and Dispose removes the served certificate from the store
 * afterwards. Operations reports progress through the log callback and its outcome through the
 * finish callback, which feeds a queue that WaitForFinish drains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace CertInstaller.Tests
{
    // One class: the tests share the machine's LocalMachine Root store and the CertUrl setting.
    public class OperationsTests : IDisposable
    {
        private readonly CertServer server = new CertServer();
        /// <summary>
        /// Read from the same ca.crt file the server sends, so a thumbprint match shows that the
        /// installed certificate is the downloaded one.
        /// </summary>
        private readonly X509Certificate2 served = new X509Certificate2(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ca.crt")));
        private readonly List<string> log = new List<string>();
        private readonly BlockingCollection<bool> finished = new BlockingCollection<bool>();

        private Operations NewOperations(string certUrl)
        {
            // The global CertUrl setting is assigned before the Operations object is built, so
            // each test's URL is in place whenever Operations reads it.
            Properties.Settings.Default.CertUrl = certUrl;
            // The lock guards the list against messages arriving from another thread while a test
            // is running.
            return new Operations(message => { lock (log) log.Add(message); }, finished.Add);
        }

        private bool WaitForFinish()
        {
            // Takes one finish result per operation run, waiting up to 60 seconds, so two runs in
            // one test need two calls.
            Assert.True(finished.TryTake(out var hasInstalled, TimeSpan.FromSeconds(60)), "finish was not called");
            return hasInstalled;
        }

        private static void WithStore(Action<X509Store> action)
        {
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try { action(store); } finally { store.Close(); }
        }

        public void Dispose()
        {
            WithStore(store =>
            {
                // Matching by thumbprint removes only the served certificate, including any copy a
                // failed test left behind.
                foreach (var cert in store.Certificates.Find(X509FindType.FindByThumbprint, served.Thumbprint, false))
                    store.Remove(cert);
            });
            server.Dispose();
        }

        [Fact]
        public void DownloadAndInstall_InstallsTheServedCertificate_ThenSaysItIsAlreadyThere()
        {
            var operations = NewOperations(server.CertUrl);
            operations.DownloadAndInstall();
            Assert.True(WaitForFinish());
            // Matched exactly, so the text of the last message must not change.
            Assert.Equal("התעודה הותקנה בהצלחה.", log.Last());
            Assert.Contains("התעודה הורדה בהצלחה.", log);
            var listed = Assert.Single(operations.Certificates);
            Assert.Equal(served.Thumbprint, listed.Cert.Thumbprint);
            Assert.Equal("Stand-in CA, loopback", listed.Name);

            // Cleared so that Last checks only the second run's messages.
            log.Clear();
            operations.DownloadAndInstall();
            Assert.False(WaitForFinish());
            // The expected text includes a trailing newline, unlike the other messages.
            Assert.Equal("התעודה כבר מותקנת.\n", log.Last());
        }

        [Fact]
        public void Uninstall_RemovesTheListedCertificate()
        {
            // Put in the store directly, so this test does not depend on downloading.
            WithStore(store => store.Add(served));
            var operations = NewOperations(server.CertUrl);
            operations.Uninstall(Assert.Single(operations.Certificates).Cert);
            Assert.Empty(operations.Certificates);
        }

        [Fact]
        public void DownloadAndInstall_WhenTheDownloadFails_SaysSoAndInstallsNothing()
        {
            // The server answers 404 to any path but /ca.crt, so this download fails.
            var operations = NewOperations(server.Prefix + "missing.crt");
            operations.DownloadAndInstall();
            Assert.False(WaitForFinish());
            Assert.Equal("התרחשה שגיאה.", log.Last());
            Assert.Empty(operations.Certificates);
        }

        [Fact]
        public void Certificate_WithoutQuotedCommonName_IsNamedNoName()
        {
            // Depends on this file being present on the test machine.
            var machineCa = "/usr/share/ca-certificates/mozilla/ISRG_Root_X1.crt";
            Assert.Equal("ללא שם", new Certificate(new X509Certificate2(machineCa)).Name);
        }
    }

    public class BrowserTests
    {
        [Fact]
        public void CloseAllBrowsers_StopsChrome_AndFinishes()
        {
            // Any chrome process already running would make the test's outcome ambiguous, so none
            // may exist.
            Assert.Empty(Process.GetProcessesByName("chrome"));
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var chrome = Path.Combine(folder, "chrome");
            // The copied binary takes the name chrome, so it is found under that process name
            // while it only sleeps.
            File.Copy("/bin/sleep", chrome);
            var started = Process.Start(new ProcessStartInfo(chrome, "600") { UseShellExecute = false });
            try
            {
                var finished = new BlockingCollection<bool>();
                new Operations(message => { }, finished.Add).CloseAllBrowsers();
                Assert.True(finished.TryTake(out var hasInstalled, TimeSpan.FromSeconds(60)), "finish was not called");
                Assert.False(hasInstalled);
                Assert.True(started.WaitForExit(5000), "chrome was not stopped");
            }
            finally
            {
                // Stops the fake process if CloseAllBrowsers did not, so the folder can be
                // deleted.
                if (!started.HasExited)
                    started.Kill();
                Directory.Delete(folder, true);
            }
        }
    }
}
