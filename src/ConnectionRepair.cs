/*
 * Keeps a WinForms form's socket connection and shop registration alive. For each form, a monitor
 * task pings a probe address on a fixed interval and bumps a network generation each time the
 * result flips between online and offline. A worker task loops meanwhile: it reads form fields by
 * reflection, drops and rebuilds the socket whenever the network or configuration generation
 * changes, and waits for a status-200 acknowledgement. Both tasks share one State kept in a
 * ConditionalWeakTable, wake each other through a one-slot semaphore, and stop through one
 * cancellation source that fires when the form closes or is disposed. A server loss while the
 * network stays online writes a marker file and restarts the application, and a marker found at
 * startup makes the run a timed recovery session.
 */
using System;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RsaStartupFix {
    public static class ConnectionRepair {
        /// <summary>
        /// All in milliseconds: the monitor probes every 30 s, ReconnectAsync allows 30 s for
        /// ConnectAsync, then 20 s more for the registration acknowledgement.
        /// </summary>
        private static int probeIntervalMs = 30000, connectionTimeoutMs = 30000, registrationTimeoutMs = 20000;
        /// <summary>
        /// The probe is a field rather than a direct call, so assigning it changes how connectivity
        /// is tested. ProbeAsync still caps whatever it returns at ProbeTimeoutMs.
        /// </summary>
        private static Func<CancellationToken, Task<bool>> probe = PingInternetAsync;
        /// <summary>
        /// Null makes Log write under LocalApplicationData.
        /// </summary>
        private static string logDirectory = null;
        private static readonly object LogLock = new object();
        /// <summary>
        /// Length of a recovery session. InitializeRestartSession sets the deadline to now plus
        /// this value, and RunAsync pushes it forward again when the network flips.
        /// </summary>
        private static int serverRestartDelayMs = 30000;
        /// <summary>
        /// Null makes MarkerPath use a folder under LocalApplicationData.
        /// </summary>
        private static string restartStorageRoot = null;
        /// <summary>
        /// Invoked on the UI thread by WaitForServerRestartAsync. Because it is a field, assigning
        /// it changes what a restart does.
        /// </summary>
        private static Action<Form> restartApplication = delegate(Form ignored) { Application.Restart(); };
        /// <summary>
        /// Covers private and public members, so reflection finds the form's private socket, text
        /// box, label and ConfigSocket.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// The literal applies only when the setting is absent. A value that is not an IP address
        /// makes IPAddress.Parse throw, which MonitorAsync logs and counts as offline.
        /// </summary>
        private static readonly string ProbeAddress = System.Configuration.ConfigurationManager.AppSettings["ProbeAddress"] ?? "8.8.8.8";
        private const int ProbeTimeoutMs = 3000;
        /// <summary>
        /// Copied under Guard so Known, Online and Generation always come from the same monitor
        /// update.
        /// </summary>
        private struct NetworkObservation {
            public bool Known;
            public bool Online;
            public int Generation;
        }
        /// <summary>
        /// Per-form shared state. NetworkGeneration counts online/offline flips and
        /// ConfigurationGeneration counts Restart calls. SocketConfigurationGeneration records
        /// which configuration built the current socket. The Restart* fields capture both
        /// generations when a server failure is recorded, so a restart is skipped if either has
        /// moved since.
        /// </summary>
        private sealed class State {
            public Task Worker;
            public Task Monitor;
            public volatile bool NetworkKnown;
            public volatile bool NetworkOnline;
            public int NetworkGeneration;
            /// <summary>
            /// Written and read through Interlocked so GetNetworkStatus on the UI thread never
            /// reads a torn 64-bit value.
            /// </summary>
            public long NextProbeUtcTicks;
            public volatile bool Busy;
            public volatile bool Closing;
            public bool Started;
            public volatile bool Registered;
            public bool ServerError;
            public bool ServerStopped;
            public long RestartAtUtcTicks;
            public int RestartNetworkGeneration;
            public int RestartConfigurationGeneration;
            public string RestartMarkerPath;
            public bool RecoveryStartup;
            public long RecoveryDeadlineUtcTicks;
            public volatile bool HasShop;
            public int ConfigurationGeneration;
            public int SocketConfigurationGeneration;
            public volatile bool RegistrationRejected;
            public object Socket;
            public readonly object Guard = new object();
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            /// <summary>
            /// A maximum count of 1 collapses any number of Signal calls into one pending wake for
            /// the worker.
            /// </summary>
            public readonly SemaphoreSlim Wake = new SemaphoreSlim(0, 1);
            /// <summary>
            /// True means a connect attempt is owed. False with an unhealthy socket means an
            /// established connection was lost, which RunAsync treats as a server failure rather
            /// than a first attempt.
            /// </summary>
            public bool Pending = true;
        }
        /// <summary>
        /// Entries live only as long as their Form. GetValue creates the State on first use for
        /// each form.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, State> States = new ConditionalWeakTable<Form, State>();
        private static State Get(Form form) { return States.GetValue(form, delegate(Form ignored) { return new State(); }); }
        private static NetworkObservation ObserveNetwork(State state) {
            lock (state.Guard) {
                return new NetworkObservation { Known = state.NetworkKnown, Online = state.NetworkOnline, Generation = state.NetworkGeneration };
            }
        }
        /// <summary>
        /// Appends one timestamped line to a per-day file under LogLock. I/O, access and security
        /// exceptions are swallowed, so a logging failure does not interrupt recovery.
        /// </summary>
        public static void Log(string message) {
            try {
                lock (LogLock) {
                    string dir = logDirectory ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ToolPrintRsa", "Logs");
                    System.IO.Directory.CreateDirectory(dir);
                    string path = System.IO.Path.Combine(dir, "startup-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    System.IO.File.AppendAllText(path, DateTime.Now.ToString("O") + " " + message + Environment.NewLine);
                }
            } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
        }
        /// <summary>
        /// Does nothing once Closing is set. A full semaphore means a wake is already pending, so
        /// that exception is ignored.
        /// </summary>
        private static void Signal(State state) { if (!state.Closing) { try { state.Wake.Release(); } catch (SemaphoreFullException) { } } }
        /// <summary>
        /// Runs at most once per form. A second call returns when a worker exists, and a closing
        /// form never gets new tasks, so the close handlers are attached only once.
        /// </summary>
        public static void Initialize(Form form) {
            State state = Get(form);
            lock (state.Guard) {
                if (state.Worker != null || state.Closing) return;
                form.FormClosed += delegate { Stop(state); };
                form.Disposed += delegate { Stop(state); };
                // Both loops run on the thread pool. Every touch of form controls goes through
                // UIAsync.
                state.Worker = Task.Run(delegate { return RunAsync(form, state); });
                state.Monitor = Task.Run(delegate { return MonitorAsync(state); });
                Log("Recovery: independent network monitor; immediate restart on server loss, then 30-second recovery sessions without attempt limit.");
            }
        }
        /// <summary>
        /// Called from either close event. Cancelling ends every wait in both loops, and setting
        /// Closing makes later Signal calls no-ops.
        /// </summary>
        private static void Stop(State state) { lock (state.Guard) { state.Closing = true; if (!state.Cancellation.IsCancellationRequested) state.Cancellation.Cancel(); } }
        public static void Connect(Form form) { Initialize(form); Signal(Get(form)); }
        /// <summary>
        /// Bumping ConfigurationGeneration makes RunAsync drop the current socket on its next pass,
        /// and any reconnect in flight fails at its next EnsureNetwork check. Clearing the flags
        /// makes the next pass connect instead of waiting for a server restart.
        /// </summary>
        public static void Restart(Form form) {
            State state = Get(form);
            Interlocked.Increment(ref state.ConfigurationGeneration);
            state.Registered = false;
            state.Pending = true;
            state.ServerError = false;
            state.ServerStopped = false;
            Initialize(form); Signal(state);
        }
        public static void CheckUpdates(Form form) { }
        /// <summary>
        /// Treats the socket currently held in state as acknowledged with status 200.
        /// </summary>
        public static void Registered(Form form) { State state = Get(form); Acknowledge(form, state.Socket, 200); }
        /// <summary>
        /// Accepts an acknowledgement only for the current socket, built under the current
        /// configuration, while it is connected and the network is known to be online; otherwise it
        /// returns false and changes nothing. A non-200 status sets RegistrationRejected, which
        /// ends the registration wait in ReconnectAsync early.
        /// </summary>
        public static bool Acknowledge(Form form, object socket, int status) {
            State state = Get(form);
            NetworkObservation network = ObserveNetwork(state);
            if (state.Closing || socket == null || !ReferenceEquals(state.Socket, socket) || !network.Known || !network.Online || !Connected(socket) || state.SocketConfigurationGeneration != Volatile.Read(ref state.ConfigurationGeneration)) return false;
            if (status != 200) {
                state.RegistrationRejected = true;
                state.Registered = false;
                Signal(state);
                return false;
            }
            state.Registered = true;
            // Deleting the marker ends any recovery session, so a later server loss schedules its
            // restart immediately instead of at the recovery deadline.
            ClearRestartMarker(state);
            Log("Server acknowledged shop registration (status 200).");
            Signal(state);
            return true;
        }
        /// <summary>
        /// Reads the socket's Connected property by reflection. Any failure, including a missing
        /// property, counts as disconnected.
        /// </summary>
        private static bool Connected(object socket) { if (socket == null) return false; try { return (bool)socket.GetType().GetProperty("Connected").GetValue(socket, null); } catch (Exception) { return false; } }
        /// <summary>
        /// A missing field makes GetField return null, and the call then throws.
        /// </summary>
        private static object Field(Form form, string name) { return form.GetType().GetField(name, Flags).GetValue(form); }
        /// <summary>
        /// Runs action on the form's UI thread and returns its result. It runs inline when already
        /// on that thread; otherwise it queues the action with BeginInvoke and awaits a
        /// TaskCompletionSource. A cancelled token, a disposed form or a failed BeginInvoke all end
        /// as cancellation, which the loops treat as stopping.
        /// </summary>
        private static async Task<T> UIAsync<T>(Form form, Func<T> action, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            if (form.IsDisposed || form.Disposing) throw new OperationCanceledException(token);
            if (!form.InvokeRequired) return action();
            TaskCompletionSource<T> completion = new TaskCompletionSource<T>();
            // The registration ends the wait even if the queued delegate never runs, and it is
            // removed once the await finishes.
            using (token.Register(delegate { completion.TrySetCanceled(); })) {
                try { form.BeginInvoke((Action)delegate { if (token.IsCancellationRequested || form.IsDisposed || form.Disposing) completion.TrySetCanceled(); else { try { completion.TrySetResult(action()); } catch (Exception ex) { completion.TrySetException(ex); } } }); }
                catch (InvalidOperationException) { completion.TrySetCanceled(); }
                return await completion.Task.ConfigureAwait(false);
            }
        }
        private static Task UIAsync(Form form, Action action, CancellationToken token) { return UIAsync<bool>(form, delegate { action(); return true; }, token); }
        /// <summary>
        /// Must run on the UI thread. It does nothing if lbl_Status is not a Control.
        /// </summary>
        private static void Status(Form form, string text) { Control c = Field(form, "lbl_Status") as Control; if (c != null) c.Text = text; }
        /// <summary>
        /// Returns true only when a reply with status Success arrives within ProbeTimeoutMs. A
        /// timeout returns false, unless the token was cancelled, in which case it throws.
        /// </summary>
        private static async Task<bool> PingInternetAsync(CancellationToken token) {
            try { using (Ping ping = new Ping()) { Task<PingReply> operation = ping.SendPingAsync(System.Net.IPAddress.Parse(ProbeAddress), ProbeTimeoutMs); Task finished = await Task.WhenAny(operation, Task.Delay(ProbeTimeoutMs, token)).ConfigureAwait(false); if (!ReferenceEquals(finished, operation)) { ObserveFault(operation); token.ThrowIfCancellationRequested(); return false; } PingReply reply = await operation.ConfigureAwait(false); return reply.Status == IPStatus.Success; } }
            catch (PingException) { return false; } catch (System.Net.Sockets.SocketException) { return false; }
        }
        /// <summary>
        /// Reads the Exception of a faulted, abandoned task so its failure counts as observed.
        /// </summary>
        private static void ObserveFault(Task task) { task.ContinueWith(delegate(Task completed) { AggregateException suppressed = completed.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }
        /// <summary>
        /// Applies its own ProbeTimeoutMs cap around whatever probe delegate is installed.
        /// </summary>
        private static async Task<bool> ProbeAsync(CancellationToken token) {
            Task<bool> operation = probe(token);
            Task finished = await Task.WhenAny(operation, Task.Delay(ProbeTimeoutMs, token)).ConfigureAwait(false);
            if (!ReferenceEquals(finished, operation)) { ObserveFault(operation); token.ThrowIfCancellationRequested(); return false; }
            return await operation.ConfigureAwait(false);
        }
        /// <summary>
        /// On the UI thread, clears the state's socket and Registered flag and nulls the form's
        /// socket field, returning the field's previous value. The old object is disposed
        /// afterwards off the UI thread, and disposal errors are only logged.
        /// </summary>
        private static async Task DropSocketAsync(Form form, State state, CancellationToken token) {
            object old = await UIAsync(form, delegate { object current = Field(form, "socket"); state.Socket = null; state.Registered = false; form.GetType().GetField("socket", Flags).SetValue(form, null); return current; }, token).ConfigureAwait(false);
            try { if (old is IDisposable) ((IDisposable)old).Dispose(); } catch (Exception ex) { Log("Socket cleanup: " + ex.Message); }
        }
        private static void SetOption(object options, string name, object value) { if (options == null) return; PropertyInfo p = options.GetType().GetProperty(name); if (p != null && p.CanWrite) p.SetValue(options, value, null); }
        /// <summary>
        /// Checked between every reconnect step. It throws IOException when a recovery session has
        /// expired without registration, when the network is offline, or when either generation has
        /// moved. RunAsync catches that and routes it to FailedAsync.
        /// </summary>
        private static void EnsureNetwork(State state, int generation, int configuration, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            if (state.RecoveryStartup && !state.Registered && DateTime.UtcNow.Ticks >= state.RecoveryDeadlineUtcTicks) throw new System.IO.IOException("30-second recovery session expired.");
            NetworkObservation network = ObserveNetwork(state);
            if (!network.Online || network.Generation != generation || Volatile.Read(ref state.ConfigurationGeneration) != configuration) throw new System.IO.IOException("Network state changed during reconnect.");
        }
        /// <summary>
        /// Drops the old socket, then on the UI thread has ConfigSocket build a new one and
        /// captures it. Built-in reconnection is turned off so recovery stays in this loop, and a
        /// disconnect handler is attached. ConnectAsync is then polled for up to
        /// connectionTimeoutMs, followed by a wait of up to registrationTimeoutMs for Acknowledge.
        /// It returns true only if the socket is registered, connected and still current.
        /// </summary>
        private static async Task<bool> ReconnectAsync(Form form, State state, int generation, int configuration, CancellationToken token) {
            EnsureNetwork(state, generation, configuration, token);
            await DropSocketAsync(form, state, token).ConfigureAwait(false);
            object socket = await UIAsync(form, delegate {
                EnsureNetwork(state, generation, configuration, token);
                // Runs before ConfigSocket so the marker path matches the shop code in use. It
                // returns at once when that path is unchanged.
                InitializeRestartSession(form, state);
                form.GetType().GetMethod("ConfigSocket", Flags).Invoke(form, null);
                // The recorded configuration lets Acknowledge reject registrations for sockets
                // built under an older configuration. The rejection flag resets for the new
                // attempt.
                object current = Field(form, "socket"); state.Socket = current; state.SocketConfigurationGeneration = configuration; state.RegistrationRejected = false;
                object options = current.GetType().GetProperty("Options").GetValue(current, null);
                // SetOption skips null options and properties that are missing or read-only.
                SetOption(options, "Reconnection", false); SetOption(options, "ConnectionTimeout", TimeSpan.FromMilliseconds(connectionTimeoutMs));
                EventInfo disconnected = current.GetType().GetEvent("OnDisconnected");
                // Acts only while this socket is still state.Socket, so disconnect events from
                // replaced sockets are ignored.
                if (disconnected != null) { EventHandler<string> handler = delegate(object sender, string reason) { if (!state.Closing && ReferenceEquals(state.Socket, current)) { state.Registered = false; Log("Socket disconnected: " + reason); Signal(state); } }; disconnected.AddEventHandler(current, handler); }
                Status(form, "Đang kết nối lại…"); return current;
            }, token).ConfigureAwait(false);
            Log("New socket created; shop registration and print handlers reattached.");
            EnsureNetwork(state, generation, configuration, token);
            // Found by reflection as the parameterless ConnectAsync. Its fault is observed because
            // the task may be abandoned on timeout.
            Task connect = (Task)socket.GetType().GetMethod("ConnectAsync", Type.EmptyTypes).Invoke(socket, null);
            ObserveFault(connect);
            DateTime connectDeadline = DateTime.UtcNow.AddMilliseconds(connectionTimeoutMs);
            // Waking every 50 ms instead of awaiting once lets a network or configuration change
            // abort the connect within about 50 ms.
            while (!connect.IsCompleted && DateTime.UtcNow < connectDeadline) { EnsureNetwork(state, generation, configuration, token); await Task.WhenAny(connect, Task.Delay(50, token)).ConfigureAwait(false); }
            EnsureNetwork(state, generation, configuration, token);
            if (!connect.IsCompleted) throw new TimeoutException("Socket connect exceeded 30 seconds.");
            await connect.ConfigureAwait(false);
            DateTime registerDeadline = DateTime.UtcNow.AddMilliseconds(registrationTimeoutMs);
            // Ends on acknowledgement, rejection, socket disconnect or deadline. After a rejection
            // Registered stays false, so the method returns false.
            while (!state.Registered && !state.RegistrationRejected && Connected(socket) && DateTime.UtcNow < registerDeadline) { EnsureNetwork(state, generation, configuration, token); await Task.Delay(50, token).ConfigureAwait(false); }
            EnsureNetwork(state, generation, configuration, token);
            return state.Registered && Connected(socket) && ReferenceEquals(state.Socket, socket);
        }
        /// <summary>
        /// A RestartAtUtcTicks of zero means no restart is scheduled.
        /// </summary>
        private static void ClearServerError(State state) { state.ServerError = false; state.ServerStopped = false; state.RestartAtUtcTicks = 0L; }
        /// <summary>
        /// Drops the socket, then classifies the failure. If the network became unknown or offline,
        /// or either generation moved since the attempt began, it is a network loss and nothing is
        /// scheduled. Otherwise it is a server failure, and a restart is scheduled now, or at the
        /// recovery deadline when in a recovery session.
        /// </summary>
        private static async Task FailedAsync(Form form, State state, string reason, int generation, int configuration, CancellationToken token) {
            await DropSocketAsync(form, state, token).ConfigureAwait(false);
            await UIAsync(form, delegate {
                state.Pending = true; state.Busy = false;
                NetworkObservation network = ObserveNetwork(state);
                if (!network.Known || !network.Online || network.Generation != generation || Volatile.Read(ref state.ConfigurationGeneration) != configuration) { ClearServerError(state); Status(form, "Mất kết nối"); }
                else {
                    state.ServerError = true; state.ServerStopped = true;
                    state.RestartNetworkGeneration = generation; state.RestartConfigurationGeneration = configuration;
                    // Example: a session starting at T has deadline T+30 s, so a failure at T+5 s
                    // schedules the restart for T+30 s. Outside a session the restart is due at
                    // once.
                    state.RestartAtUtcTicks = state.RecoveryStartup ? state.RecoveryDeadlineUtcTicks : DateTime.UtcNow.Ticks;
                    Status(form, "Mất kết nối máy chủ in");
                }
            }, token).ConfigureAwait(false);
            Log(reason + "; continuous application recovery enabled.");
        }
        /// <summary>
        /// Checked in priority order: missing shop code, unknown network, offline, server failure,
        /// healthy, then connecting. Healthy also requires the socket to be built under the current
        /// configuration.
        /// </summary>
        public static string GetConnectionStatus(Form form) { State state=Get(form); if(state.Started&&!state.HasShop)return "Chưa nhập mã shop"; NetworkObservation network=ObserveNetwork(state); if(!network.Known)return "Đang kiểm tra kết nối…"; if(!network.Online)return "Mất kết nối"; if(state.ServerStopped||state.ServerError)return "Mất kết nối máy chủ in"; if(state.Registered&&Connected(state.Socket)&&state.SocketConfigurationGeneration==Volatile.Read(ref state.ConfigurationGeneration))return "Đã kết nối"; return "Đang kết nối…"; }
        /// <summary>
        /// When offline, shows the seconds until the next probe rounded up: 12.2 s left shows 13.
        /// With no time left or no probe scheduled, it shows the checking text.
        /// </summary>
        public static string GetNetworkStatus(Form form) {
            State state = Get(form);
            NetworkObservation network = ObserveNetwork(state);
            if (!network.Known) return "Mạng: Đang kiểm tra…";
            if (network.Online) return "Mạng: Có kết nối";
            long next = Interlocked.Read(ref state.NextProbeUtcTicks);
            double seconds = next > 0L ? Math.Max(0d, Math.Ceiling((new DateTime(next, DateTimeKind.Utc) - DateTime.UtcNow).TotalSeconds)) : 0d;
            return seconds > 0d ? "Mạng: Mất kết nối · Kiểm tra sau " + seconds.ToString("0") + " giây" : "Mạng: Đang kiểm tra…";
        }
        /// <summary>
        /// Sets the next probe time before probing, so the interval counts from probe start: a
        /// probe taking 3 s leaves about a 27 s sleep. The generation increases only on the first
        /// result or a change, but the worker is signalled every cycle.
        /// </summary>
        private static async Task MonitorAsync(State state) {
            CancellationToken token = state.Cancellation.Token;
            try {
                while (!token.IsCancellationRequested) {
                    DateTime nextProbe = DateTime.UtcNow.AddMilliseconds(probeIntervalMs);
                    Interlocked.Exchange(ref state.NextProbeUtcTicks, nextProbe.Ticks);
                    bool online = false;
                    try { online = await ProbeAsync(token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Log("Network probe failed: " + ex.GetBaseException().Message); }
                    token.ThrowIfCancellationRequested();
                    bool changed;
                    lock (state.Guard) {
                        changed = !state.NetworkKnown || state.NetworkOnline != online;
                        state.NetworkOnline = online;
                        if (changed) state.NetworkGeneration++;
                        state.NetworkKnown = true;
                    }
                    if (changed) Log(online ? "Network monitor: online." : "Network monitor: offline.");
                    Signal(state);
                    // At least 1 ms, even when the probe overran the interval.
                    int delay = (int)Math.Max(1d, Math.Ceiling((nextProbe - DateTime.UtcNow).TotalMilliseconds));
                    await Task.Delay(delay, token).ConfigureAwait(false);
                }
            } catch (OperationCanceledException) { } catch (Exception ex) { Log("Network monitor stopped: " + ex); }
            finally { Log("Network monitor stopped."); }
        }
        /// <summary>
        /// Each pass re-reads the shop code, handles an offline network, resets on a generation
        /// change, then waits for a server restart, idles while healthy, or reconnects. The finally
        /// block marks the state closing and cancels the shared token, so both loops end and
        /// Initialize never restarts them for this form.
        /// </summary>
        private static async Task RunAsync(Form form, State state) {
            CancellationToken token = state.Cancellation.Token;
            try {
                // -1 matches no real generation, so the first online pass always counts as
                // changed.
                int generation = -1, configuration = -1;
                await UIAsync(form, delegate { state.Started = true; }, token).ConfigureAwait(false);
                while (!token.IsCancellationRequested) {
                    // When a shop code is present, it sets up the restart session for that code's
                    // marker path.
                    bool hasShop = await UIAsync(form, delegate { state.HasShop = !string.IsNullOrWhiteSpace(((Control)Field(form, "TextBox_ShopCode")).Text); if (state.HasShop) InitializeRestartSession(form, state); return state.HasShop; }, token).ConfigureAwait(false);
                    // Without a shop code, it waits for a Signal, which the monitor sends every
                    // cycle, so the code is rechecked at least once per probe interval.
                    if (!hasShop) { await state.Wake.WaitAsync(token).ConfigureAwait(false); continue; }
                    NetworkObservation network = ObserveNetwork(state);
                    if (!network.Known || !network.Online) {
                        // An offline network drops the socket and clears any server error, so
                        // going offline never leads to an application restart.
                        if (state.Socket != null || state.Registered) await DropSocketAsync(form, state, token).ConfigureAwait(false);
                        await UIAsync(form, delegate { state.Pending = true; state.Busy = false; ClearServerError(state); Status(form, "Mất kết nối"); }, token).ConfigureAwait(false);
                        await state.Wake.WaitAsync(token).ConfigureAwait(false);
                        continue;
                    }
                    int networkGeneration = network.Generation, configurationGeneration = Volatile.Read(ref state.ConfigurationGeneration);
                    if (networkGeneration != generation || configurationGeneration != configuration) {
                        // A network flip during a recovery session gives a fresh 30 s deadline
                        // from now. The first pass (generation -1) does not extend it.
                        if (generation != -1 && networkGeneration != generation && state.RecoveryStartup) state.RecoveryDeadlineUtcTicks = DateTime.UtcNow.AddMilliseconds(serverRestartDelayMs).Ticks;
                        await DropSocketAsync(form, state, token).ConfigureAwait(false);
                        await UIAsync(form, delegate { ClearServerError(state); state.Pending = true; }, token).ConfigureAwait(false);
                        generation = networkGeneration; configuration = configurationGeneration;
                    }
                    // WaitForServerRestartAsync returns within 250 ms or on a wake, so this pass
                    // repeats until the restart fires or a change clears ServerStopped.
                    if (state.ServerStopped) { await WaitForServerRestartAsync(form, state, token).ConfigureAwait(false); continue; }
                    bool healthy = state.Registered && Connected(state.Socket);
                    // An unhealthy socket with Pending false means an established connection was
                    // lost while online, which is treated as a server failure.
                    if (!healthy && !state.Pending) { await FailedAsync(form, state, "Socket disconnected while network is online", networkGeneration, configurationGeneration, token).ConfigureAwait(false); continue; }
                    // Healthy: sleep until a disconnect, acknowledgement or monitor Signal.
                    if (healthy) { await state.Wake.WaitAsync(token).ConfigureAwait(false); continue; }
                    Exception failure = null;
                    try {
                        if (!(state.Registered && Connected(state.Socket))) {
                            // Pending is cleared before the attempt, so a loss after success is
                            // later classed as a failure.
                            await UIAsync(form, delegate { state.Busy = true; state.Pending = false; }, token).ConfigureAwait(false);
                            if (!await ReconnectAsync(form, state, networkGeneration, configurationGeneration, token).ConfigureAwait(false)) { await FailedAsync(form, state, "Shop registration not acknowledged", networkGeneration, configurationGeneration, token).ConfigureAwait(false); continue; }
                            Log("Socket and shop registration restored.");
                        }
                        await UIAsync(form, delegate { ClearServerError(state); state.Pending = false; state.Busy = false; Status(form, "Đã kết nối"); }, token).ConfigureAwait(false);
                    } catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { failure = ex; }
                    if (failure != null) await FailedAsync(form, state, "Connection failed: " + failure.GetBaseException().Message, networkGeneration, configurationGeneration, token).ConfigureAwait(false);
                }
            } catch (OperationCanceledException) { } catch (Exception ex) { Log("Recovery worker stopped: " + ex); }
            finally {
                // Setting Closing makes Signal a no-op, and cancelling also stops the monitor.
                state.Closing = true; state.Busy = false; state.Registered = false;
                if (!state.Cancellation.IsCancellationRequested) state.Cancellation.Cancel();
                object socket = state.Socket; state.Socket = null;
                try { if (socket is IDisposable) ((IDisposable)socket).Dispose(); } catch (Exception) { }
                Log("Recovery worker stopped; no further checks or reconnects.");
            }
        }
        /// <summary>
        /// Hashes the upper-cased executable path plus the trimmed shop code with SHA-256, giving
        /// one marker file, named by 64 hex characters, per executable and shop pair.
        /// </summary>
        private static string MarkerPath(Form form) {
            string key = Application.ExecutablePath.ToUpperInvariant() + "|" + ((Control)Field(form, "TextBox_ShopCode")).Text.Trim();
            string hash;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
                hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key))).Replace("-", "");
            }
            return System.IO.Path.Combine(restartStorageRoot ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ToolPrintRsa", "ServerRestart"), hash + ".pending");
        }
        /// <summary>
        /// Runs once per marker path. Recovery mode starts only if the marker already exists at
        /// that moment, and the session deadline is now plus serverRestartDelayMs.
        /// </summary>
        private static void InitializeRestartSession(Form form, State state) {
            string path = MarkerPath(form);
            if (state.RestartMarkerPath == path) return;
            state.RestartMarkerPath = path;
            state.RecoveryStartup = System.IO.File.Exists(path);
            state.RecoveryDeadlineUtcTicks = DateTime.UtcNow.AddMilliseconds(serverRestartDelayMs).Ticks;
        }
        /// <summary>
        /// Writes a temporary file, then replaces or moves it into place, so the marker appears
        /// whole. A false result blocks the restart.
        /// </summary>
        private static bool MarkRestart(State state) {
            try {
                string path = state.RestartMarkerPath;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                System.IO.File.WriteAllText(temp, "pending");
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null); else System.IO.File.Move(temp, path);
                return true;
            } catch (Exception ex) {
                Log("Cannot persist recovery marker; restart blocked to avoid rapid restart loop: " + ex.GetBaseException().Message);
                return false;
            }
        }
        /// <summary>
        /// The in-memory recovery flag is cleared even if deleting the file fails.
        /// </summary>
        private static void ClearRestartMarker(State state) {
            state.RecoveryStartup = false;
            try {
                if (state.RestartMarkerPath != null && System.IO.File.Exists(state.RestartMarkerPath)) System.IO.File.Delete(state.RestartMarkerPath);
            } catch (Exception ex) {
                Log("Cannot clear recovery marker: " + ex.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Zero means nothing is scheduled, so it just waits for a wake. Otherwise it sleeps in
        /// slices of at most 250 ms, woken early by Signal, so RunAsync can react to changes. Once
        /// due, it rechecks on the UI thread that the failure still holds under the same
        /// generations before restarting.
        /// </summary>
        private static async Task WaitForServerRestartAsync(Form form, State state, CancellationToken token) {
            long restartAt = state.RestartAtUtcTicks;
            if (restartAt == 0L) { await state.Wake.WaitAsync(token).ConfigureAwait(false); return; }
            // Example: a restart due in 1.7 s gives a 250 ms wait, and one already past gives 0.
            int wait = (int)Math.Max(0d, Math.Min(250d, (new DateTime(restartAt, DateTimeKind.Utc) - DateTime.UtcNow).TotalMilliseconds));
            if (wait > 0) { await state.Wake.WaitAsync(wait, token).ConfigureAwait(false); return; }
            await UIAsync(form, delegate {
                NetworkObservation network = ObserveNetwork(state);
                if (state.Closing || !state.ServerStopped || !network.Known || !network.Online || network.Generation != state.RestartNetworkGeneration || Volatile.Read(ref state.ConfigurationGeneration) != state.RestartConfigurationGeneration) return;
                // Cleared first, so the restart fires at most once per scheduled failure.
                state.RestartAtUtcTicks = 0L;
                // If the marker cannot be written, RestartAtUtcTicks is already zero, so later
                // passes just wait for a wake until a new failure schedules another restart.
                if (!MarkRestart(state)) return;
                try {
                    Log("Restarting application; recovery repeats without attempt limit.");
                    restartApplication(form);
                    // Stops both loops for this form once the restart has been requested.
                    Stop(state);
                } catch (Exception ex) {
                    Log("Application restart failed: " + ex.GetBaseException().Message);
                }
            }, token).ConfigureAwait(false);
        }
    }
}
