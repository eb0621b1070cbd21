/*
 * Derives a named-pipe name for a player install by hashing the player executable's directory, and
 * lets a command-line option supply that name instead. Validation requires the fixed prefix
 * followed by exactly 32 lowercase hex characters, the shape ForPlayer produces, so an override
 * must look the same. The wallpaper data directory and the session-local mutex name are built only
 * from names that pass this check.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace WorldEvolution.Shared;

static class DesktopHostEndpoint
{
    internal const string PipePrefix = "WorldEvolutionDesktopHost.v2.";
    internal const int ProtocolVersion = 2;
    const int HashCharacters = 32;

    internal static string ForPlayer(string playerExecutable)
    {
        string? directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(playerExecutable));
        if (directory is null) throw new ArgumentException("A player executable path is required.", nameof(playerExecutable));
        // Unifying slashes, trailing separators and letter case makes paths that differ only in
        // these hash to the same pipe name.
        string normalized = directory.Replace('/', '\\').TrimEnd('\\').ToUpperInvariant();
        using SHA256 sha256 = SHA256.Create();
        byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(normalized));
        StringBuilder builder = new StringBuilder(HashCharacters);
        // Only the first 16 hash bytes are used, each written as two lowercase hex digits, which
        // gives the 32 characters IsValid requires.
        for (int index = 0; index < 16; index++) builder.Append(hash[index].ToString("x2"));
        return PipePrefix + builder;
    }

    internal static string Resolve(string playerExecutable, string[] arguments, string overrideOption)
    {
        // The scan stops before the last argument, so an option with no value after it is ignored.
        // An override whose value fails IsValid is skipped, and the derived name is used.
        for (int index = 0; index + 1 < arguments.Length; index += 1)
        {
            if (string.Equals(arguments[index], overrideOption, StringComparison.OrdinalIgnoreCase) && IsValid(arguments[index + 1]))
                return arguments[index + 1];
        }
        return ForPlayer(playerExecutable);
    }

    internal static string ResolvePipeName(string playerExecutable, string[] arguments) =>
        Resolve(playerExecutable, arguments, "--wallpaper-pipe");

    internal static string GetWallpaperDirectory(string dataRoot, string pipeName)
    {
        if (!IsValid(pipeName)) throw new ArgumentException("Invalid desktop host endpoint.", nameof(pipeName));
        return System.IO.Path.Combine(dataRoot, "wallpaper-sessions", pipeName);
    }

    internal static bool IsValid(string pipeName)
    {
        if (pipeName is null || !pipeName.StartsWith(PipePrefix, StringComparison.Ordinal) || pipeName.Length != PipePrefix.Length + HashCharacters) return false;
        for (int index = PipePrefix.Length; index < pipeName.Length; index += 1)
        {
            char value = pipeName[index];
            // Uppercase hex digits fail here, although hex parsing elsewhere would usually accept
            // them.
            if ((value is < '0' or > '9') && (value is < 'a' or > 'f')) return false;
        }
        return true;
    }

    internal static string MutexName(string pipeName)
    {
        if (!IsValid(pipeName)) throw new ArgumentException("Invalid desktop host endpoint.", nameof(pipeName));
        // The Local\ prefix puts the mutex in the current session's namespace.
        return @"Local\" + pipeName;
    }
}
