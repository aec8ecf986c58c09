/*
 * Collects change reasons from several producers into one unbounded channel: a kernel ETW session
 * reporting process starts, plus one background thread for each of the HKLM and HKCU Run keys.
 * RunAsync consumes the channel, waits five seconds after a reason arrives, discards whatever else
 * queued up, and calls onChange once. Cancelling the token stops the ETW session, ends the
 * registry waits and breaks the loop.
 */
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Extensions.Logging;
using CyveRel.Core;

namespace CyveRel.Windows;

[SupportedOSPlatform("windows")]
public sealed class EtwRealtimeMonitor : IChangeMonitor
{
    private readonly ILogger<EtwRealtimeMonitor> _log;

    public EtwRealtimeMonitor(ILogger<EtwRealtimeMonitor> log) => _log = log;

    public async Task RunAsync(Func<string, CancellationToken, Task> onChange, CancellationToken ct)
    {
        var ch = Channel.CreateUnbounded<string>();
        // A null result only changes the log text; the registry watchers start either way.
        var etwThread = TryStartEtw(ch.Writer, ct);
        StartRegistryWatch(HKLM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKLM\\Run", ch.Writer, ct);
        StartRegistryWatch(HKCU, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKCU\\Run", ch.Writer, ct);
        _log.LogInformation("Реал-тайм монитор запущен (ETW: {Etw}, реестр: вкл)",
            etwThread == null ? "нет прав" : "вкл");

        while (!ct.IsCancellationRequested)
        {
            string reason;
            try { reason = await ch.Reader.ReadAsync(ct); }
            catch (OperationCanceledException) { break; }

            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } // debounce-пачка
            catch (OperationCanceledException) { break; }
            // Only the first reason of a burst is passed on: three process starts within five
            // seconds give one onChange call naming the first process.
            while (ch.Reader.TryRead(out _)) { /* сливаем очередь */ }

            // Other failures are logged and the loop goes back to waiting, so one failed rescan
            // does not stop monitoring.
            try { await onChange(reason, ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.LogError(ex, "Перескан по событию упал"); }
        }
    }

    private Thread? TryStartEtw(ChannelWriter<string> w, CancellationToken ct)
    {
        try
        {
            // The process id in the session name gives each running instance its own session name.
            var session = new TraceEventSession($"CyveRelKernel_{Environment.ProcessId}",
                TraceEventSessionOptions.Create);
            // Stopping the session on cancellation is also what lets Source.Process on the thread
            // below return.
            ct.Register(() => { try { session.Stop(); session.Dispose(); } catch { } });

            session.EnableKernelProvider(KernelTraceEventParser.Keywords.Process);
            session.Source.Kernel.ProcessStart += d => w.TryWrite("process:" + d.ImageFileName);

            // Source.Process blocks while it dispatches events, so it runs on a background thread
            // that won't keep the process alive.
            var th = new Thread(() => { try { session.Source.Process(); } catch { } })
            { IsBackground = true, Name = "CyveRel-ETW" };
            th.Start();
            return th;
        }
        catch (Exception ex)
        {
            _log.LogWarning("ETW недоступен (нужны права администратора): {Msg}", ex.Message);
            return null;
        }
    }

    /// <summary>Реестр через async-вотчер (не блокирует поток на RegNotifyChangeKeyValue).</summary>
    private void StartRegistryWatch(IntPtr root, string sub, string label,
        ChannelWriter<string> w, CancellationToken ct)
    {
        var th = new Thread(() =>
        {
            // If the key cannot be opened the thread simply exits and that key stays unwatched.
            if (RegOpenKeyEx(root, sub, 0, KEY_NOTIFY, out var key) != 0) return;
            using var ev = new ManualResetEvent(false);
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Resetting first keeps a signal left over from the previous round from
                    // counting as a new change.
                    ev.Reset();
                    // In asynchronous mode the call returns at once and signals ev on the next
                    // change to the key or its subkeys; each registration reports once, so it is
                    // renewed every pass.
                    if (RegNotifyChangeKeyValue(key, true, FILTER, ev.SafeWaitHandle.DangerousGetHandle(), true) != 0)
                        return;
                    // Index 1 is the cancellation handle, so cancelling ends the thread and the
                    // finally block closes the key.
                    if (WaitHandle.WaitAny(new WaitHandle[] { ev, ct.WaitHandle }) == 1) return;
                    w.TryWrite("registry:" + label);
                }
            }
            finally { RegCloseKey(key); }
        }) { IsBackground = true, Name = "CyveRel-Reg-" + label };
        th.Start();
    }

    private const int KEY_NOTIFY = 0x0010;
    private const int FILTER = 0x01 | 0x04; // значения + запись
    private static readonly IntPtr HKLM = unchecked((nint)0x80000002u);
    private static readonly IntPtr HKCU = unchecked((nint)0x80000001u);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int RegOpenKeyEx(IntPtr hKey, string sub, int options, int sam, out IntPtr result);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSub, int filter, IntPtr evtHandle, bool async);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegCloseKey(IntPtr hKey);
}
