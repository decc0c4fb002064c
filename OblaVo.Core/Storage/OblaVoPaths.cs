/*
 * Picks a writable data root, lays out fixed subfolders beneath it, and keeps media paths confined
 * to the media folder. ResolveDefault tries candidates in order through CreateAndInitialize, which
 * normalizes the path, creates every subfolder and writes a probe file. A candidate that fails
 * with an access or IO error is skipped. Errors from the environment override and from the final
 * temp-folder fallback reach the caller. Paths built from procedure ids or relative strings pass
 * through EnsureWithin, which normalizes them and rejects anything outside the media folder.
 */
using System.Globalization;

namespace OblaVo.Core.Storage;

/// <summary>
/// Resolves OblaVo's mutable data directories.
/// <para>
/// Resolution order:
/// <list type="number">
/// <item><c>OBLAVO_DATA_ROOT</c> override for deployments that intentionally choose a location.</item>
/// <item>A <c>dados</c> directory beside the application for an installed copy.</item>
/// <item><c>%ProgramData%\OblaVo</c> for discoverable, shared medical data.</item>
/// <item><c>%LocalAppData%\OblaVo</c> when ProgramData is not writable.</item>
/// <item>A <c>OblaVo</c> directory under the temporary folder as a last resort.</item>
/// </list>
/// </para>
/// </summary>
public sealed class OblaVoPaths
{
    public const string DataRootEnvironmentVariable = "OBLAVO_DATA_ROOT";
    private const string InstalledDataDirectoryName = "dados";

    private OblaVoPaths(string rootDirectory, bool isFallback)
    {
        // The root is stored normalized so that every derived property and every EnsureWithin
        // comparison starts from the same absolute form with no trailing separator.
        RootDirectory = NormalizeAbsolutePath(rootDirectory);
        IsFallback = isFallback;
    }

    public string RootDirectory { get; }
    /// <summary>
    /// ResolveDefault sets this to true for local-profile and temp roots, while FromRoot takes it
    /// from its caller.
    /// </summary>
    public bool IsFallback { get; }
    public string DatabaseDirectory => Path.Combine(RootDirectory, "Database");
    public string DatabasePath => Path.Combine(DatabaseDirectory, "oblavo.db");
    public string MediaDirectory => Path.Combine(RootDirectory, "Media");
    public string BackupDirectory => Path.Combine(RootDirectory, "Backups");
    public string ReportDirectory => Path.Combine(RootDirectory, "Reports");
    public string LogDirectory => Path.Combine(RootDirectory, "Logs");
    public string TempDirectory => Path.Combine(RootDirectory, "Temp");
    public string SettingsPath => Path.Combine(RootDirectory, "settings.json");

    public static OblaVoPaths ResolveDefault()
    {
        string? configuredRoot = Environment.GetEnvironmentVariable(DataRootEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(configuredRoot))
        {
            string normalizedConfiguredRoot = NormalizeAbsolutePath(configuredRoot);
            // The override is not wrapped in a try, so a misconfigured or unwritable override
            // fails startup instead of silently falling through to the next candidate.
            EnsureWritableDirectory(normalizedConfiguredRoot);
            return CreateAndInitialize(normalizedConfiguredRoot, isFallback: false);
        }

        // TryInitialize sets a non-null result whenever it returns true, which makes the
        // null-forgiving operator sound.
        if (TryInitialize(Path.Combine(AppContext.BaseDirectory, InstalledDataDirectoryName), out OblaVoPaths? installed))
            return installed!;

        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrWhiteSpace(programData) &&
            TryInitialize(Path.Combine(programData, "OblaVo"), out OblaVoPaths? shared))
        {
            return shared!;
        }

        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(localAppData) &&
            TryInitialize(Path.Combine(localAppData, "OblaVo"), out OblaVoPaths? localProfile))
        {
            // TryInitialize always builds with isFallback false, so the local-profile result is
            // rebuilt with the flag set, and EnsureCreated repeats the directory creation and the
            // probe.
            return new OblaVoPaths(localProfile!.RootDirectory, isFallback: true).EnsureCreated();
        }

        // As the last resort this has no catch, so an unusable temp folder throws to the caller.
        return CreateAndInitialize(Path.Combine(Path.GetTempPath(), "OblaVo"), isFallback: true);
    }

    public static OblaVoPaths FromRoot(string rootDirectory, bool isFallback = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        return CreateAndInitialize(rootDirectory, isFallback);
    }

    public OblaVoPaths EnsureCreated()
    {
        EnsureWritableDirectory(RootDirectory);
        Directory.CreateDirectory(DatabaseDirectory);
        Directory.CreateDirectory(MediaDirectory);
        Directory.CreateDirectory(BackupDirectory);
        Directory.CreateDirectory(ReportDirectory);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(TempDirectory);
        return this;
    }

    public string GetProcedureDirectory(long procedureId)
    {
        if (procedureId <= 0)
            throw new ArgumentOutOfRangeException(nameof(procedureId));

        string candidate = Path.Combine(MediaDirectory, procedureId.ToString(CultureInfo.InvariantCulture));
        // For example, id 42 yields Media\42 under the root, and an id of 0 or below throws before
        // any path is built.
        return EnsureWithin(MediaDirectory, candidate);
    }

    public string ResolveMediaPath(string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        // Rooted input is rejected because Path.Combine would discard MediaDirectory and return
        // the input unchanged.
        if (Path.IsPathRooted(relativePath))
            throw new ArgumentException("O caminho de mídia deve ser relativo.", nameof(relativePath));

        string candidate = Path.Combine(MediaDirectory, relativePath);
        // Relative input such as "..\Logs\a.txt" passes the rooted check, but after normalization
        // it becomes root\Logs\a.txt, which lacks the Media prefix, so EnsureWithin throws.
        return EnsureWithin(MediaDirectory, candidate);
    }

    public static string EnsureWithin(string rootDirectory, string candidatePath)
    {
        string root = NormalizeAbsolutePath(rootDirectory);
        string candidate = NormalizeAbsolutePath(candidatePath);
        // The separator is appended so that root C:\Data\Media does not accept C:\Data\MediaX\f,
        // and the equality test lets the root itself pass; both checks ignore case.
        string prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        if (!candidate.Equals(root, StringComparison.OrdinalIgnoreCase) &&
            !candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("O caminho resolvido está fora da área de dados do OblaVo.");
        }

        return candidate;
    }

    private static OblaVoPaths CreateAndInitialize(string rootDirectory, bool isFallback)
        => new OblaVoPaths(rootDirectory, isFallback).EnsureCreated();

    private static bool TryInitialize(string rootDirectory, out OblaVoPaths? paths)
    {
        try
        {
            paths = CreateAndInitialize(rootDirectory, isFallback: false);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            paths = null;
            return false;
        }
    }

    private static void EnsureWritableDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        // A random name avoids clashing with existing files or concurrent probes, and CreateNew
        // fails rather than overwrite.
        string probe = Path.Combine(directory, $".oblavo-write-{Guid.NewGuid():N}.tmp");
        try
        {
            using FileStream stream = new(
                probe,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1,
                options: FileOptions.WriteThrough);
            stream.WriteByte(0);
            // Writing through and flushing to disk makes a read-only volume or a denied write fail
            // here rather than later.
            stream.Flush(flushToDisk: true);
        }
        finally
        {
            // The finally block removes the probe even when the write failed, and a failing delete
            // would itself throw.
            if (File.Exists(probe))
                File.Delete(probe);
        }
    }

    private static string NormalizeAbsolutePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The path is trimmed, %VAR% references are expanded, it is made absolute against the
        // current directory, and the trailing separator is dropped, so " C:\Data\ " becomes
        // C:\Data.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim())));
    }
}
