/*
 * Immutable settings records grouped under one root, ApplicationSettings, which creates each
 * section with new() so that a root built without initializers holds no null section and every
 * value starts at its declared default. Properties are init-only, so a changed setting is produced
 * as a copy, for example with a with expression. Records compare by value, so two roots whose
 * sections hold equal values are equal.
 */
namespace OblaVo.Core.Settings;

public sealed record ApplicationSettings
{
    public int Version { get; init; } = 1;
    public CaptureSettings Capture { get; init; } = new();
    public RecordingSettings Recording { get; init; } = new();
    public StorageSettings Storage { get; init; } = new();
    public CloudSettings Cloud { get; init; } = new();
    public UserInterfaceSettings UserInterface { get; init; } = new();
}

public sealed record CaptureSettings
{
    public string? VideoDeviceName { get; init; }
    public string? VideoDeviceAlternativeName { get; init; }
    public string? AudioDeviceName { get; init; }
    /// <summary>
    /// Width and Height have no initializer and so default to 0.
    /// </summary>
    public int Width { get; init; }
    public int Height { get; init; }
    public int FramesPerSecond { get; init; } = 24;
    public int PreviewFramesPerSecond { get; init; } = 24;
    public string? PreferredPixelFormat { get; init; } = "mjpeg";
    public bool IncludeAudio { get; init; }
}

public sealed record RecordingSettings
{
    public string Container { get; init; } = "mp4";
    public string VideoCodec { get; init; } = "libx264";
    public string VideoPreset { get; init; } = "veryfast";
    /// <summary>
    /// Default 20 for the x264 constant rate factor, where a lower number means higher quality and
    /// larger files.
    /// </summary>
    public int ConstantRateFactor { get; init; } = 20;
    public int SegmentMinutes { get; init; } = 15;
    public bool GenerateThumbnails { get; init; } = true;
}

public sealed record StorageSettings
{
    public string? MediaRootOverride { get; init; }
    public bool KeepDatabaseBackups { get; init; } = true;
    public int DatabaseBackupRetentionDays { get; init; } = 90;
}

public sealed record CloudSettings
{
    public bool AutomaticUploadEnabled { get; init; }
    public bool AutomaticDeletionEnabled { get; init; }
    public bool OverwriteOldVideosWhenFull { get; init; }
    public int DeleteAfterSuccessfulUploadHours { get; init; } = 24;
    public Uri? ApiEndpoint { get; init; }
}

public sealed record UserInterfaceSettings
{
    public string Language { get; init; } = "pt-BR";
    public string Theme { get; init; } = "System";
    public bool AlwaysOnTopDuringCapture { get; init; }
}
