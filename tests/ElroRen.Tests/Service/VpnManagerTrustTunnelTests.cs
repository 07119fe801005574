/*
 * Runs VpnManager end to end through a TrustTunnelRig, which exposes the manager, a TCP endpoint
 * that can be stopped and restarted, the session store, the cores created so far, and a recorded
 * list of state events. Each test starts an action, awaits a state with WaitAsync, then compares
 * the sequence of states with StatesFrom. The value of rig.Count is taken before a later phase so
 * that waits and assertions see only the events that follow it. The store is checked for when a
 * payload is saved, kept or cleared.
 */
using ElroRen.Core.Models;
using ElroRen.Service;
using ElroRen.Service.Cores;

namespace ElroRen.Tests.Service;

/// <summary>
/// Подключение, отключение, переподключение после обрыва и восстановление сохранённой сессии
/// через VpnManager и настоящий TrustTunnelCore со стенд-ином trusttunnel_client против эндпоинта на 127.0.0.1.
/// </summary>
public class VpnManagerTrustTunnelTests
{
    [Fact]
    public async Task Connect_then_disconnect()
    {
        await using var rig = new TrustTunnelRig();
        var payload = rig.Payload(killSwitch: true);

        await rig.Manager.ConnectAsync(payload, default);
        await rig.WaitAsync(VpnState.Connected);

        Assert.Equal([VpnState.Connecting, VpnState.Connected], rig.StatesFrom(0));
        // These states were already reached, so WaitAsync must return the recorded events rather
        // than wait for new ones.
        var connecting = await rig.WaitAsync(VpnState.Connecting);
        var connected = await rig.WaitAsync(VpnState.Connected);
        Assert.Null(connecting.Saved);                 // сессия пишется только после рукопожатия
        Assert.Same(payload, connected.Saved);
        string toml = File.ReadAllText(rig.ConfigPath);
        Assert.Contains($"addresses = [\"127.0.0.1:{rig.Endpoint.Port}\"]", toml);
        Assert.Contains("killswitch_enabled = true", toml);
        Assert.Contains("excluded_routes = [\"10.0.0.0/8\", \"192.168.0.0/16\"]", toml);

        int from = rig.Count;
        await rig.Manager.DisconnectAsync(default);

        Assert.Equal([VpnState.Disconnecting, VpnState.Disconnected], rig.StatesFrom(from));
        // Disconnect removes the config file and clears the saved session, so nothing is left to
        // resume.
        Assert.False(File.Exists(rig.ConfigPath));
        Assert.Null(rig.Store.Load());
        await rig.Endpoint.FirstPeerClosedAsync();      // процесс стенд-ина завершён
    }

    [Fact]
    public async Task Unreachable_endpoint_ends_in_error_without_reconnect()
    {
        await using var rig = new TrustTunnelRig(listening: false);

        await rig.Manager.ConnectAsync(rig.Payload(), default);
        var error = await rig.WaitAsync(VpnState.Error);
        // Waits long enough for a reconnect to show up, so the state list and the single core
        // below show that none started.
        await Task.Delay(300);                          // реконнект начался бы сразу

        Assert.Equal(CoreErrors.StartFailed, error.Error);
        Assert.Equal([VpnState.Connecting, VpnState.Error], rig.StatesFrom(0));
        Assert.Single(rig.Cores);
        // Saves counts writes to the store; zero means the failed start never saved the payload.
        Assert.Equal(0, rig.Store.Saves);
    }

    [Fact]
    public async Task Broken_session_reconnects_and_gives_up_when_the_endpoint_stays_away()
    {
        // A short recovery timeout makes a numbered Reconnecting event arrive within the wait once
        // the endpoint is stopped.
        await using var rig = new TrustTunnelRig(recoveryTimeout: TimeSpan.FromMilliseconds(500));
        await rig.Manager.ConnectAsync(rig.Payload(), default);
        await rig.WaitAsync(VpnState.Connected);

        rig.Endpoint.Stop();
        // The filter skips Attempt 0 notices and waits for the first numbered retry.
        var retry = await rig.WaitAsync(VpnState.Reconnecting, also: p => p.Attempt > 0);
        Assert.Equal(1, retry.Attempt);
        Assert.Equal(CoreErrors.RecoveryFailed, retry.Error);

        rig.Endpoint.Listen();
        int back = rig.Count;
        await rig.WaitAsync(VpnState.Connected, back);
        // More than one core shows that the reconnect created a new core.
        Assert.True(rig.Cores.Count > 1);

        rig.Endpoint.Stop();
        // Starting the wait at the current count stops an earlier event from matching this final
        // Error.
        var final = await rig.WaitAsync(VpnState.Error, rig.Count);

        Assert.Equal(VpnManager.GiveUpText, final.Error);
        Assert.Null(rig.Store.Load());
    }

    [Fact]
    public async Task Saved_session_is_resumed_and_an_incomplete_one_is_cleared()
    {
        await using var rig = new TrustTunnelRig();
        // A payload with Tt set to null is incomplete: resuming it clears the store and emits no
        // state.
        rig.Store.Save(rig.Payload() with { Tt = null });
        rig.Manager.ResumeSavedSession();
        Assert.Null(rig.Store.Load());
        Assert.Equal(0, rig.Count);

        var saved = rig.Payload("de-2");
        rig.Store.Save(saved);
        rig.Manager.ResumeSavedSession();
        var first = await rig.WaitAsync(VpnState.Reconnecting);
        await rig.WaitAsync(VpnState.Connected);

        // A resumed session starts as Reconnecting with attempt 1 and ResumeText, not as
        // Connecting.
        Assert.Equal((1, VpnManager.ResumeText), (first.Attempt, first.Error));
        Assert.Equal("de-2", rig.Manager.CurrentServerSlug);
        // The store still returns the same instance, so resuming did not save a new payload.
        Assert.Same(saved, rig.Store.Load());
    }

    [Fact]
    public async Task Connected_after_the_recovery_notice_brings_back_connected_not_a_new_session()
    {
        await using var rig = new TrustTunnelRig();
        await rig.Manager.ConnectAsync(rig.Payload(killSwitch: true), default);
        await rig.WaitAsync(VpnState.Connected);
        int from = rig.Count;

        rig.Endpoint.Stop();
        var notice = await rig.WaitAsync(VpnState.Reconnecting, from);
        rig.Endpoint.Listen();
        await rig.WaitAsync(VpnState.Connected, from);

        // The core's own notice has attempt 0 and RecoveryText(true).
        Assert.Equal((0, TrustTunnelCore.RecoveryText(true)), (notice.Attempt, notice.Error));
        Assert.Equal([VpnState.Reconnecting, VpnState.Connected], rig.StatesFrom(from));
        // One core and one save mean the session recovered inside the same core, with no new
        // connect.
        Assert.Single(rig.Cores);
        Assert.Equal(1, rig.Store.Saves);
    }

    [Fact]
    public async Task Events_of_the_old_core_after_a_new_connect_are_ignored()
    {
        await using var rig = new TrustTunnelRig();
        var second = new TcpEndpoint();
        await rig.Manager.ConnectAsync(rig.Payload("a"), default);
        await rig.WaitAsync(VpnState.Connected);
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // the core event.
        var oldNotice = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribes to the first core directly, so the test knows it raised Reconnecting even
        // when the manager drops that event.
        rig.Cores[0].StateChanged += (state, _) => { if (state == VpnState.Reconnecting) oldNotice.TrySetResult(); };
        int from = rig.Count;

        // Новый Connect уже сменил эпоху, но ещё стоит в _sessions.Clear(), а старое ядро живо.
        using var release = new ManualResetEventSlim();
        // held completes once ConnectAsync reaches the store clear, and that clear then waits for
        // release.
        var held = rig.Store.HoldNextClear(release);
        // Runs on another thread because the held clear blocks its caller until release is set.
        var connectB = Task.Run(() => rig.Manager.ConnectAsync(rig.Payload("b", second.Port), default));
        await held.WaitAsync(TrustTunnelRig.Timeout);
        // Stopping the first endpoint makes the old core, which is still alive, announce recovery
        // inside this window.
        rig.Endpoint.Stop();
        await oldNotice.Task.WaitAsync(TrustTunnelRig.Timeout);   // старое ядро объявило восстановление
        release.Set();
        await connectB;
        await rig.WaitAsync(VpnState.Connected, from);
        second.Stop();

        // Only the new session's states appear after from; the old core's Reconnecting was
        // ignored.
        Assert.Equal([VpnState.Connecting, VpnState.Connected], rig.StatesFrom(from));
        Assert.Equal("b", rig.Manager.CurrentServerSlug);
    }
}
