using System.Text;

namespace WorldEvolution.Bridge;

/// <summary>
/// Starts the simulation service: <c>WorldEvolution [--data-dir DIR]</c>. The data directory holds the world
/// save and the history journal; without the option it is the game's own folder under LocalApplicationData.
/// </summary>
internal static class Program
{
    static async Task Main(string[] args)
    {
        var option = Array.IndexOf(args, "--data-dir");
        var dataDirectory = option >= 0 && option + 1 < args.Length ? args[option + 1]
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorldEvolutionSimulatorUnity");
        using var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
        await using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        await new SimulationBridge(dataDirectory, output).RunAsync(input);
    }
}
