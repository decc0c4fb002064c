/*
 * Immutable records with value equality that carry a media removal request, its preview and
 * result, and a whole-procedure deletion preview and result, with no behaviour of their own.
 */
using OblaVo.Core.Models;

namespace OblaVo.Core.Storage;

public sealed record ManualMediaRemovalRequest(
    long ProcedureId,
    UploadMediaKind MediaKind,
    long MediaRecordId,
    string LocalPath);

public sealed record ManualMediaRemovalPreview(bool Allowed, string Reason);

public sealed record ManualMediaRemovalResult(string RecoveryFilePath, string RecoveryManifestPath);

/// <summary>
/// Media holds one single-removal request per file, and AllowUnconfiguredCloudQueue defaults to
/// false when callers omit it.
/// </summary>
public sealed record LocalProcedureDeletionPreview(
    long ProcedureId,
    bool Allowed,
    string Reason,
    IReadOnlyList<ManualMediaRemovalRequest> Media,
    int LocalFiles,
    int MissingFiles,
    int UnconfirmedFiles,
    bool AllowUnconfiguredCloudQueue = false);

public sealed record LocalProcedureDeletionResult(int FilesDeleted, int AlreadyAbsent);
