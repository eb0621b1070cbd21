namespace WorldEvolution.App.AI;

/// <summary>
/// Stands for the Windows DPAPI key store: one API key per provider, kept as a file in the data directory. The file
/// is protected by nothing more than the file system here.
/// </summary>
public sealed class DpapiCredentialStore(string dataDirectory)
{
    private readonly string _directory = Path.Combine(dataDirectory, "credentials");

    /// <summary>The saved key of the provider, or null when none is saved.</summary>
    public async Task<string?> ReadKeyAsync(AiProvider provider, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(_directory, provider + ".key");
        if (!File.Exists(path)) return null;
        var key = (await File.ReadAllTextAsync(path, cancellationToken)).Trim();
        return key.Length == 0 ? null : key;
    }
}
