using System.Diagnostics;
using Avalonia.Threading;
using OsintBrowserManager.App.Models;

namespace OsintBrowserManager.App.Services;

/// <summary>
/// Watches one launched browser: while its process runs, the VPN state is asked for every few
/// seconds and compared with the last one seen. The timer runs on the UI thread, so the callbacks
/// may touch controls directly.
/// </summary>
public class NetworkStateWatcher
{
    private readonly OsintCliService _cli;
    private readonly int _processId;
    private readonly Action<string, bool> _onChanged;
    private readonly Action _onProtectionRestored;
    private readonly Action _onBrowserClosed;
    private readonly DispatcherTimer _timer;
    private VpnState _last;
    private bool _protectionLost;
    private bool _polling;

    public NetworkStateWatcher(OsintCliService cli, VpnState initial, int processId,
        Action<string, bool> onChanged, Action onProtectionRestored, Action onBrowserClosed,
        TimeSpan? pollInterval = null)
    {
        _cli = cli;
        _last = initial;
        _processId = processId;
        _onChanged = onChanged;
        _onProtectionRestored = onProtectionRestored;
        _onBrowserClosed = onBrowserClosed;
        _timer = new DispatcherTimer { Interval = pollInterval ?? TimeSpan.FromSeconds(3) };
        _timer.Tick += async (_, _) => await PollAsync();
    }

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();

    private async Task PollAsync()
    {
        // A poll can outlast the interval (one CLI run each), so overlapping ticks are skipped.
        if (_polling) return;
        _polling = true;
        try
        {
            if (!IsBrowserRunning())
            {
                Stop();
                _onBrowserClosed();
                return;
            }

            var (_, now, _, _) = await _cli.GetStatusAsync();
            // Stop() may have been called while the CLI ran; a stopped watcher reports nothing.
            if (!_timer.IsEnabled) return;
            var before = _last;
            _last = now;

            if (before.Connected && !now.Connected)
            {
                _protectionLost = true;
                _onChanged($"VPN protection lost: {now.Assessment} (was: {before.Assessment}). Traffic from the browser may now leave unprotected.", true);
            }
            else if (_protectionLost && now.Connected)
            {
                _protectionLost = false;
                _onProtectionRestored();
            }
            else if (before.Connected != now.Connected || before.Interface != now.Interface || before.Assessment != now.Assessment)
            {
                _onChanged($"VPN state changed: {now.Assessment} (was: {before.Assessment}).", false);
            }
        }
        catch (Exception)
        {
            // A failed poll says nothing about the network; the next tick tries again.
        }
        finally
        {
            _polling = false;
        }
    }

    private bool IsBrowserRunning()
    {
        try
        {
            using var process = Process.GetProcessById(_processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
