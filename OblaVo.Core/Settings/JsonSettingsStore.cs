/*
 * Loads and saves the application settings as one JSON file whose path comes from OblaVoPaths. A
 * single-permit SemaphoreSlim makes LoadAsync and SaveAsync on one instance run one at a time.
 * Loading returns defaults when the file is absent and wraps malformed JSON. Saving validates
 * first, writes a temporary file beside the target, flushes it to disk and moves it over the real
 * file, so a failed write leaves the existing file in place.
 */
using System.Text.Json;
using OblaVo.Core.Storage;

namespace OblaVo.Core.Settings;

public sealed class JsonSettingsStore {
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General) {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Guards only this instance, so two stores on the same path or another process are not held
    /// back by it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonSettingsStore(OblaVoPaths paths) {
        ArgumentNullException.ThrowIfNull(paths);
        SettingsPath = paths.SettingsPath;
    }

    public string SettingsPath { get; }

    public async Task<ApplicationSettings> LoadAsync(CancellationToken cancellationToken = default) {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // A missing file yields new ApplicationSettings() without running Validate, and the
            // finally still releases the gate.
            if (!File.Exists(SettingsPath)) {
                return new ApplicationSettings();
            }

            await using var stream = new FileStream(
                SettingsPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // A file holding only the JSON literal null deserializes to null and is turned into
            // InvalidDataException here.
            var settings = await JsonSerializer.DeserializeAsync<ApplicationSettings>(stream, SerializerOptions, cancellationToken)
                .ConfigureAwait(false) ?? throw new InvalidDataException("O arquivo de configurações está vazio.");
            Validate(settings);
            return settings;
        }
        catch (JsonException exception) {
            throw new InvalidDataException("O arquivo de configurações do OblaVo contém JSON inválido.", exception);
        }
        finally {
            _gate.Release();
        }
    }

    public async Task SaveAsync(ApplicationSettings settings, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(settings);
        Validate(settings);
        var directory = Path.GetDirectoryName(SettingsPath)
            ?? throw new InvalidOperationException("O caminho das configurações não possui diretório.");
        Directory.CreateDirectory(directory);
        // The gate is taken only here, right before the try that releases it, so a directory that
        // cannot be created never leaves the permit held.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        // The temp file sits in the same folder so the final move stays on one volume, and the
        // Guid together with FileMode.CreateNew keeps two writers from sharing a temp file.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(SettingsPath)}.{Guid.NewGuid():N}.tmp");
        try {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous)) {
                await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Flush(true) asks the OS to push its own buffers to the device, beyond the .NET
                // buffer that FlushAsync empties.
                stream.Flush(true);
            }

            File.Move(temporaryPath, SettingsPath, overwrite: true);
        }
        finally {
            // After a successful move the temp path no longer exists, so this only removes
            // leftovers from a failed or cancelled write.
            if (File.Exists(temporaryPath)) {
                File.Delete(temporaryPath);
            }

            _gate.Release();
        }
    }

    private static void Validate(ApplicationSettings settings) {
        if (settings.Version != 1) {
            throw new InvalidDataException($"Versão de configurações não suportada: {settings.Version}.");
        }

        // A 0 by 0 pair is accepted as is, and otherwise both bounds apply: 1920x1080 passes,
        // while 0x1080 fails because a width of 0 is below 160.
        if (!(settings.Capture.Width == 0 && settings.Capture.Height == 0) &&
            (settings.Capture.Width is < 160 or > 16384 ||
             settings.Capture.Height is < 120 or > 8640)) {
            throw new InvalidDataException("A resolução de captura é inválida.");
        }

        if (settings.Capture.FramesPerSecond is < 1 or > 240) {
            throw new InvalidDataException("A taxa de quadros é inválida.");
        }

        if (settings.Recording.ConstantRateFactor is < 0 or > 51) {
            throw new InvalidDataException("O CRF deve estar entre 0 e 51.");
        }

        if (settings.Recording.SegmentMinutes is < 1 or > 720) {
            throw new InvalidDataException("A duração dos segmentos deve estar entre 1 e 720 minutos.");
        }

        if (settings.Storage.DatabaseBackupRetentionDays is < 1 or > 3650) {
            throw new InvalidDataException("A retenção dos backups deve estar entre 1 e 3650 dias.");
        }

        if (settings.Cloud.DeleteAfterSuccessfulUploadHours is < 1 or > 87600) {
            throw new InvalidDataException("A retenção após upload deve estar entre 1 e 87600 horas.");
        }

        if (settings.Cloud.AutomaticDeletionEnabled && !settings.Cloud.AutomaticUploadEnabled) {
            throw new InvalidDataException("A exclusão automática exige upload automático habilitado.");
        }

        // A null endpoint passes, and only a set endpoint whose Scheme is not exactly https is
        // rejected.
        if (settings.Cloud.ApiEndpoint is { Scheme: not "https" }) {
            throw new InvalidDataException("O endpoint da nuvem deve usar HTTPS.");
        }

        // Environment variables are expanded only for this check, and the stored string keeps its
        // placeholders.
        if (!string.IsNullOrWhiteSpace(settings.Storage.MediaRootOverride) &&
            !Path.IsPathFullyQualified(Environment.ExpandEnvironmentVariables(settings.Storage.MediaRootOverride))) {
            throw new InvalidDataException("A pasta de mídia personalizada deve ser um caminho absoluto.");
        }
    }
}
