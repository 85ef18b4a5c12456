/*
 * Downloads a certificate from a configured address and adds it to the local machine's trusted
 * root store. It also lists or removes root certificates whose issuer name contains a fixed
 * organization marker. Operations holds one store object, and each method opens that store and
 * closes it around its own work. Progress goes out through two callbacks: log receives status
 * text, and finish receives whether a new certificate was added. DownloadAndInstall and
 * CloseAllBrowsers run on new threads, so these callbacks fire off the caller's thread.
 * Certificate wraps each listed store entry with a display name taken from the quoted CN in its
 * subject.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace CertInstaller
{
    // ReSharper disable SuggestBaseTypeForParameter


    public class Certificate
    {
        public X509Certificate2 Cert { get; set; }
        public bool IsCurrent { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Captures the text between double quotes after CN=, so a subject whose CN is unquoted
        /// does not match. The greedy .+ runs to the last quote in the subject: CN="A", O="B"
        /// yields A", O="B.
        /// </summary>
        Regex regex = new Regex("CN=[\"](.+)[\"]", RegexOptions.Compiled);

        public Certificate(X509Certificate2 ct)
        {
            Cert = ct;
            Name = GetName(ct.Subject);
        }
        /// <summary>
        /// Falls back to a Hebrew placeholder name when the subject has no quoted CN.
        /// </summary>
        private string GetName(string Subject)
        {
            var m = regex.Match(Subject);
            if (!m.Success)
                return "ללא שם";
            return m.Groups[1].Value;
        }
    }
    class Operations
    {
        /// <summary>
        /// Read once per instance from the user-scoped setting CertUrl.
        /// </summary>
        private string certUrl = Properties.Settings.Default.CertUrl;
        private readonly X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        /// <summary>
        /// Each read starts a new lazy GetCert sequence. The store is opened only when enumeration
        /// begins and closed only when enumeration runs to the end.
        /// </summary>
        public IEnumerable<Certificate> Certificates => GetCert();
        /// <summary>
        /// Multicast delegates: the constructor sets the first handler, and the Log and Finish
        /// events add more to the same fields.
        /// </summary>
        private Action<string> log;
        private Action<bool> finish;
        public Operations(Action<string> log, Action<bool> finish)
        {
            this.log = log;
            this.finish = finish;
        }

        /// <summary>
        /// Returns at once and runs the work on a new thread. Any exception from the download,
        /// parsing or store access is reported as one generic Hebrew message, followed by
        /// finish(false).
        /// </summary>
        public void DownloadAndInstall()
        {
            new Thread(() =>
            {
                try
                {
                    DownloadAndInstallimp();
                }
                catch (Exception)
                {
                    log("התרחשה שגיאה.");
                    finish(false);
                    return;
                }
            }).Start();
        }

        /// <summary>
        /// Downloads first, then looks for a matching thumbprint in the root store, then adds.
        /// finish(true) is sent only when a new certificate was added; one that is already
        /// installed ends with finish(false).
        /// </summary>
        private void DownloadAndInstallimp()
        {
            log("מוריד תעודה...  ");
            var cert = DownloadCert();
            log("התעודה הורדה בהצלחה.");
            log("בודק תעודות מותקנות...  ");
            if (IsExistCert(cert))
            {
                log("התעודה כבר מותקנת.\n");
                finish(false);
                return;
            }
            log("מתקין תעודה...  ");
            Install(cert);
            log("התעודה הותקנה בהצלחה.");
            finish(true);
        }

        /// <summary>
        /// Runs on the caller's thread and opens the local machine root store for writing.
        /// </summary>
        public void Uninstall(X509Certificate2 cert)
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(cert);
            store.Close();
        }

        private void Install(X509Certificate2 cert)
        {
            // A fixed two-second pause. The download and the lookup each start with the same
            // pause, so a full install takes at least six seconds.
            Thread.Sleep(2000);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();
        }

        private X509Certificate2 DownloadCert()
        {
            Thread.Sleep(2000);
            using (var webClient = new WebClient())
            {
                // A blocking download whose raw bytes are parsed as a certificate. A failure in
                // either step throws up to the handler in DownloadAndInstall.
                var data = webClient.DownloadData(certUrl);
                return new X509Certificate2(data);
            }
        }

        /// <summary>
        /// Compares thumbprints only and stops at the first match.
        /// </summary>
        private bool IsExistCert(X509Certificate2 cert)
        {
            Thread.Sleep(2000);
            bool isexists = false;
            store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 x in store.Certificates)
            {
                if (x.Thumbprint == cert.Thumbprint)
                {
                    isexists = true;
                    break;
                }
            }
            store.Close();
            return isexists;
        }

        private IEnumerable<Certificate> GetCert()
        {
            store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 x in store.Certificates)
            {
                // Keeps only certificates whose issuer distinguished name contains the
                // organization marker. Entries with an empty issuer name are skipped.
                if (!string.IsNullOrEmpty(x.IssuerName.Name) && x.IssuerName.Name.Contains("O=NetFree"))
                    yield return new Certificate(x);
            }
            store.Close();

        }

        /// <summary>
        /// On a new thread, asks every process named chrome to close its main window and waits 1.5
        /// s. It then kills any still running, waits again, and relaunches each distinct executable
        /// path it recorded.
        /// </summary>
        internal void CloseAllBrowsers()
        {
            new Thread(() =>
            {
                try
                {

                    var browsers = new[] { "chrome" };
                    var procs = Process.GetProcesses().Where(x => browsers.Contains(x.ProcessName)).ToArray();
                    // Paths are read before anything is closed, so the relaunch list is complete.
                    // Distinct turns the many processes of one install into a single relaunch.
                    var startInfo = procs.Select(x => x.MainModule.FileName).Distinct().Select(x => new ProcessStartInfo(x)).ToArray();
                    foreach (var proc in procs)
                    {
                        if (!proc.HasExited)
                        {
                            proc.CloseMainWindow();
                            proc.Close();
                        }
                    }
                    Thread.Sleep(1500);
                    // Queried again so that only processes still present after the close request
                    // are killed.
                    procs = Process.GetProcesses().Where(x => browsers.Contains(x.ProcessName)).ToArray();
                    foreach (var proc in procs)
                    {
                        if (!proc.HasExited)
                        {
                            proc.Kill();
                        }
                    }
                    Thread.Sleep(1500);
                    foreach (var info in startInfo.Where(x => x.FileName != ""))
                    {
                        Process.Start(info);
                    }
                }
                catch (Exception)
                {


                }
                // Reached whether or not the steps above threw. Passing false keeps the
                // browser-restart control hidden in the window's handler.
                finish(false);
            }).Start();
        }

        /// <summary>
        /// Custom accessors add to and remove from the same delegate field the constructor filled,
        /// so subscribers receive every message the constructor's callback gets.
        /// </summary>
        public event Action<string> Log
        {
            add
            {
                log += value;
            }
            remove
            {
                log -= value;
            }
        }

        public event Action<bool> Finish
        {
            add
            {
                finish += value;
            }
            remove
            {
                finish -= value;
            }
        }
    }
    // ReSharper restore SuggestBaseTypeForParameter
}
