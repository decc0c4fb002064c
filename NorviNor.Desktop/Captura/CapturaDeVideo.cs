/*
 * Defines the contract that each capture engine implements: list cameras, start and stop a
 * preview, save a photo to a path, and start and stop a recording. The calls that change state
 * return an EstadoDaCaptura snapshot holding the camera id, the preview and recording flags, and a
 * message for the user.
 */
namespace NorviNor.Desktop.Captura;

public interface ICapturaDeVideo
{
    string Plataforma { get; }
    Task<IReadOnlyList<CameraDeVideo>> ListarCamerasAsync(CancellationToken cancellationToken = default);
    Task<EstadoDaCaptura> IniciarPreviaAsync(string cameraId, CancellationToken cancellationToken = default);
    Task<EstadoDaCaptura> PararPreviaAsync(CancellationToken cancellationToken = default);
    Task<string> CapturarFotoAsync(string caminhoDestino, CancellationToken cancellationToken = default);
    Task<EstadoDaCaptura> IniciarGravacaoAsync(string caminhoDestino, CancellationToken cancellationToken = default);
    Task<EstadoDaCaptura> PararGravacaoAsync(CancellationToken cancellationToken = default);
}

public sealed record CameraDeVideo(string Id, string Nome, string Tipo);

public sealed record EstadoDaCaptura(string Camera, bool Previa, bool Gravando, string Mensagem);
