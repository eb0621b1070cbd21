extern alias unity;
using System.Diagnostics;
using UnityEngine;
using Game = unity::WorldEvolution.Unity;
using Xunit;

namespace WorldEvolution.Tests.Unity;

/// <summary>The game's end of the desktop host pipe against the host stand-in.</summary>
public class DesktopHostTests
{
    static Process StartHost(string pipe) => Process.Start(new ProcessStartInfo("dotnet",
        [Path.Combine(AppContext.BaseDirectory, "DesktopHost.dll"), "--wallpaper-pipe", pipe])
    { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;

    [Fact]
    public void StatusMessageReadsIntoHostStatus()
    {
        using var host = StartHost(Game.DesktopHostClient.ResolvePipeName());
        using var client = new Game.DesktopHostClient(false);
        try
        {
            client.Start();
            string json = null;
            Assert.True(SpinWait.SpinUntil(() => client.TryRead(out json), 20000));

            var status = JsonUtility.FromJson<Game.HostStatus>(json);

            Assert.False(status.visible);
            Assert.True(status.monitors[0].primary);
            client.SendCommand("exitHost");
            Assert.True(host.WaitForExit(10000));
        }
        finally { if (!host.HasExited) host.Kill(); }
    }

    [Fact]
    public void SecondHostIsRefused()
    {
        // A pipe of its own, so that the players of other tests do not reach these hosts.
        var pipe = "WorldEvolutionDesktopHost.v2." + Guid.NewGuid().ToString("N");
        using var host = StartHost(pipe);
        try
        {
            Assert.StartsWith("桌面宿主已启动", host.StandardOutput.ReadLine());
            using var second = StartHost(pipe);
            Assert.True(second.WaitForExit(20000));
            Assert.Equal(1, second.ExitCode);
        }
        finally { host.Kill(); }
    }
}
