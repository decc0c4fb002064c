using OblaVo.Core.Models;

namespace OblaVo.Core.Uploads;

/// <summary>
/// Sends one prepared queue item to the remote store and returns the remote confirmation.
/// </summary>
public interface IUploadTransport
{
    bool IsConfigured { get; }

    ValueTask<UploadTransportHealth> CheckHealthAsync(CancellationToken cancellationToken = default);

    Task<UploadRemoteConfirmation> UploadAsync(
        UploadTransportRequest request,
        Stream content,
        CancellationToken cancellationToken = default);
}
