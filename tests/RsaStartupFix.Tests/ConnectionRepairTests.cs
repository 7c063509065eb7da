/*
 * Integration tests that drive ConnectionRepair through a real MainForm. Each test instance sets
 * ConnectionRepair's static seams by reflection: a fresh temp folder, short timings, a probe that
 * returns a flag the test flips, and a restart that is only counted. Each window runs on its own
 * STA thread and is read through Invoke. A node stub print server is started on the port of the
 * configured ServerUrl with the shop codes it accepts, and its output lines are collected for the
 * checks. Dispose closes every opened window and stops the server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace RsaStartupFix {
    public class ConnectionRepairTests : IDisposable {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// The static initializer runs before any constructor swaps the seam, so this keeps the
        /// real probe for a test that needs it back.
        /// </summary>
        private static readonly object RealProbe = typeof(ConnectionRepair).GetField("probe", Flags).GetValue(null);
        /// <summary>
        /// A unique folder for each test instance keeps one test's logs and restart markers out of
        /// another's.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "rsa-tests-" + Guid.NewGuid().ToString("N"));
        private readonly List<Form> windows = new List<Form>();
        private readonly ConcurrentQueue<string> output = new ConcurrentQueue<string>();
        private Process server;
        /// <summary>
        /// The flag is volatile because the probe delegate may read it off the test thread while
        /// the test writes it.
        /// </summary>
        private volatile bool online = true;
        /// <summary>
        /// The restart seam increments this with Interlocked, and WaitFor reads it from the test
        /// thread.
        /// </summary>
        private int restarts;
        public ConnectionRepairTests() {
            Seam("logDirectory", Path.Combine(temp, "Logs"));
            Seam("restartStorageRoot", Path.Combine(temp, "ServerRestart"));
            Seam("probeIntervalMs", 300);
            Seam("serverRestartDelayMs", 4000);
            Seam("connectionTimeoutMs", 5000);
            Seam("registrationTimeoutMs", 5000);
            Seam("probe", (Func<CancellationToken, Task<bool>>)delegate { return Task.FromResult(online); });
            // The real restart would start the test host again, so the call is only counted.
            Seam("restartApplication", (Action<Form>)delegate { Interlocked.Increment(ref restarts); });
        }
        public void Dispose() {
            foreach (Form form in windows) Close(form);
            StopServer();
        }
        private static void Seam(string name, object value) { typeof(ConnectionRepair).GetField(name, Flags).SetValue(null, value); }
        /// <summary>
        /// The field is read on the form's own UI thread, where that thread's writes to it are
        /// made.
        /// </summary>
        private static object Field(Form form, string name) { return form.Invoke((Func<object>)delegate { return form.GetType().GetField(name, Flags).GetValue(form); }); }
        private static void WaitFor(Func<bool> condition, int timeoutMs) {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is polled every 50 ms, and the test fails once it is still false after
            // timeoutMs.
            while (!condition()) { Assert.True(watch.ElapsedMilliseconds < timeoutMs, "Timed out."); Thread.Sleep(50); }
        }
        private static void Until(Form form, string label, string text) { WaitFor(delegate { return ((Control)Field(form, label)).Text == text; }, 20000); }
        private MainForm Open(string shopCode) {
            // The window runs as Program runs it, on an STA thread of its own with a message loop.
            MainForm form = null;
            // Shown fires after Load, so by the time Open returns, ConnectionRepair.Connect has
            // already been called.
            ManualResetEventSlim shown = new ManualResetEventSlim();
            Thread thread = new Thread(delegate() {
                form = new MainForm();
                ((Control)form.GetType().GetField("TextBox_ShopCode", Flags).GetValue(form)).Text = shopCode;
                form.Shown += delegate { shown.Set(); };
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(shown.Wait(20000));
            windows.Add(form);
            return form;
        }
        /// <summary>
        /// Invoking on a window that is already gone throws; these exceptions are ignored so that
        /// Dispose can still close every window.
        /// </summary>
        private static void Close(Form form) { try { form.Invoke((Action)form.Close); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { } }
        /// <summary>
        /// Restart markers are *.pending files under restartStorageRoot; until that folder exists,
        /// the result is empty.
        /// </summary>
        private string[] Markers() { string dir = Path.Combine(temp, "ServerRestart"); return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pending") : new string[0]; }
        private void StartServer(params string[] shops) {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            int port = new Uri(ConfigurationManager.AppSettings["ServerUrl"]).Port;
            ProcessStartInfo info = new ProcessStartInfo("node", "server.js " + port + " " + string.Join(" ", shops)) { WorkingDirectory = Path.Combine(root, "stubs", "print-server"), UseShellExecute = false, RedirectStandardOutput = true };
            // The count is taken before the start, so the wait below ends on the first line
            // printed by this server and not on an earlier one.
            int printed = output.Count;
            server = Process.Start(info);
            server.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) output.Enqueue(e.Data); };
            server.BeginOutputReadLine();
            WaitFor(delegate { return output.Count > printed; }, 20000);
        }
        /// <summary>
        /// WaitForExit after Kill makes sure the process is gone before the test continues or
        /// starts another server.
        /// </summary>
        private void StopServer() { if (server != null && !server.HasExited) { server.Kill(); server.WaitForExit(); } server = null; }
        /// <summary>
        /// This looks for an exact line, such as "register SHOP1 200", among all the lines
        /// collected so far.
        /// </summary>
        private bool Printed(string line) { return Array.IndexOf(output.ToArray(), line) >= 0; }

        [Fact]
        public void StartWithoutShopCodeAsksForOneAndLogs() {
            // The real ping goes to 127.0.0.1, the ProbeAddress of the test config.
            Seam("probe", RealProbe);
            MainForm form = Open("");
            Until(form, "lbl_Status", "Chưa nhập mã shop");
            Until(form, "lbl_Network", "Mạng: Có kết nối");
            // Only the first startup-*.log file in the Logs folder is read.
            Assert.Contains("Recovery: independent network monitor", File.ReadAllText(Directory.GetFiles(Path.Combine(temp, "Logs"), "startup-*.log")[0]));
        }

        [Fact]
        public void KnownShopConnectsAndRegisters() {
            StartServer("SHOP1");
            MainForm form = Open("SHOP1");
            Until(form, "lbl_Status", "Đã kết nối");
            Assert.True(Printed("register SHOP1 200"));
        }

        [Fact]
        public void UnknownShopIsRejectedAndRestarts() {
            StartServer("SHOP1");
            MainForm form = Open("OTHER");
            WaitFor(delegate { return restarts == 1; }, 20000);
            Until(form, "lbl_Status", "Mất kết nối máy chủ in");
            // The rejection leaves exactly one pending marker behind.
            Assert.Single(Markers());
            Assert.True(Printed("register OTHER 404"));
        }

        [Fact]
        public void ServerLossRestartsAtOnceAndRecoveryWaitsForTheDeadline() {
            StartServer("SHOP1");
            MainForm form = Open("SHOP1");
            Until(form, "lbl_Status", "Đã kết nối");
            StopServer();
            WaitFor(delegate { return restarts == 1; }, 20000);
            string marker = Assert.Single(Markers());
            Close(form);
            // A start that finds the marker is a recovery session: without a server it restarts
            // only at the session's deadline, serverRestartDelayMs after it began.
            Stopwatch watch = Stopwatch.StartNew();
            MainForm recovering = Open("SHOP1");
            WaitFor(delegate { return restarts == 2; }, 20000);
            // The 4000 matches serverRestartDelayMs from the constructor. The watch starts before
            // Open, so its reading is never less than the time since the session began.
            Assert.True(watch.ElapsedMilliseconds >= 4000, "Restarted before the session's deadline.");
            Close(recovering);
            StartServer("SHOP1");
            MainForm recovered = Open("SHOP1");
            Until(recovered, "lbl_Status", "Đã kết nối");
            // Reaching the server ends the recovery session, which removes its marker without a
            // third restart.
            Assert.False(File.Exists(marker));
            Assert.Equal(2, restarts);
        }

        [Fact]
        public void OfflineDropsTheSocketAndCountsDownThenReconnects() {
            StartServer("SHOP1");
            MainForm form = Open("SHOP1");
            Until(form, "lbl_Status", "Đã kết nối");
            // With the probe returning false, the form must report the loss without any server
            // change.
            online = false;
            Until(form, "lbl_Status", "Mất kết nối");
            Assert.Null(Field(form, "socket"));
            // The countdown shows a whole number of seconds, at least 1.
            WaitFor(delegate { return Regex.IsMatch(((Control)Field(form, "lbl_Network")).Text, "^Mạng: Mất kết nối · Kiểm tra sau [1-9][0-9]* giây$"); }, 20000);
            online = true;
            Until(form, "lbl_Status", "Đã kết nối");
            // The network loss was handled by dropping the socket and reconnecting, never by
            // restarting.
            Assert.Equal(0, restarts);
        }

        [Fact]
        public void SavedShopCodeReplacesTheSocketAndRegistersTheNewCode() {
            StartServer("SHOP1", "SHOP2");
            MainForm form = Open("SHOP1");
            Until(form, "lbl_Status", "Đã kết nối");
            object old = Field(form, "socket");
            // The text is set and the button clicked on the UI thread, as a user would do it; the
            // click saves the code and then calls Restart.
            form.Invoke((Action)delegate { ((Control)Field(form, "TextBox_ShopCode")).Text = "SHOP2"; ((Button)Field(form, "btn_Save")).PerformClick(); });
            WaitFor(delegate { return Printed("register SHOP2 200") && ConnectionRepair.GetConnectionStatus(form) == "Đã kết nối"; }, 20000);
            Assert.NotSame(old, Field(form, "socket"));
            // OpenExeConfiguration reads the file again, so this checks what was written rather
            // than the values ConfigurationManager.AppSettings has cached.
            Assert.Equal("SHOP2", ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["ShopCode"].Value);
        }

        [Fact]
        public void AcknowledgeIgnoresReplacedSocketsAndOlderConfigurations() {
            StartServer("SHOP1");
            MainForm form = Open("SHOP1");
            Until(form, "lbl_Status", "Đã kết nối");
            object socket = Field(form, "socket");
            // An answer attributed to any object other than the form's current socket is refused.
            Assert.False(ConnectionRepair.Acknowledge(form, new object(), 200));
            Assert.True(ConnectionRepair.Acknowledge(form, socket, 200));
            // Restart and the answer run in one UI call, so the worker cannot drop the socket between them.
            Assert.False((bool)form.Invoke((Func<bool>)delegate { ConnectionRepair.Restart(form); return ConnectionRepair.Acknowledge(form, socket, 200); }));
        }
    }
}
