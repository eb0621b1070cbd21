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
}
