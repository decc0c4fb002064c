using NorviNor.Desktop.Plataforma;

namespace NorviNor.Desktop.Captura;

/// <summary>
/// Captura fora do macOS: uma camera simulada cujo quadro e o padrao de teste do FFmpeg. A foto e
/// a gravacao de 5 segundos sao arquivos reais feitos pelo mesmo FFmpeg que o editor encontra;
/// sem FFmpeg, cada chamada diz isso em vez de fingir.
/// </summary>
public sealed class CapturaSimulada : ICapturaDeVideo
{
    private static readonly CameraDeVideo Camera = new("simulada", "Camera simulada (padrao de teste do FFmpeg)", "Simulada");
    private readonly EditorMacService _editor = new();
    private bool _previa;
    private bool _gravando;

    public string Plataforma => "Captura simulada com FFmpeg (fora do macOS)";

    public Task<IReadOnlyList<CameraDeVideo>> ListarCamerasAsync(CancellationToken cancellationToken = default)
    {
        LocalizarFfmpeg();
        return Task.FromResult<IReadOnlyList<CameraDeVideo>>([Camera]);
    }

    public Task<EstadoDaCaptura> IniciarPreviaAsync(string cameraId, CancellationToken cancellationToken = default)
    {
        LocalizarFfmpeg();
        _previa = true;
        return Task.FromResult(new EstadoDaCaptura(Camera.Id, true, _gravando, "Camera pronta: " + Camera.Nome + "."));
    }

    public Task<EstadoDaCaptura> PararPreviaAsync(CancellationToken cancellationToken = default)
    {
        _previa = false;
        return Task.FromResult(new EstadoDaCaptura(Camera.Id, false, _gravando, "Pre-visualizacao parada."));
    }

    public async Task<string> CapturarFotoAsync(string caminhoDestino, CancellationToken cancellationToken = default)
    {
        var saida = await GerarAsync(caminhoDestino, ["-frames:v", "1"], cancellationToken).ConfigureAwait(false);
        if (!File.Exists(caminhoDestino))
            throw new InvalidOperationException("A foto nao foi gerada pelo FFmpeg. Retorno: " + saida.Trim());
        return caminhoDestino;
    }

    public async Task<EstadoDaCaptura> IniciarGravacaoAsync(string caminhoDestino, CancellationToken cancellationToken = default)
    {
        _gravando = true;
        try
        {
            var saida = await GerarAsync(caminhoDestino, ["-t", "5", "-c:v", "libx264", "-pix_fmt", "yuv420p"], cancellationToken)
                .ConfigureAwait(false);
            var ok = File.Exists(caminhoDestino);
            return new EstadoDaCaptura(Camera.Id, _previa, false,
                ok ? $"Video gravado em {caminhoDestino}" : "A gravacao nao gerou arquivo. Retorno: " + saida.Trim());
        }
        finally
        {
            _gravando = false;
        }
    }

    public Task<EstadoDaCaptura> PararGravacaoAsync(CancellationToken cancellationToken = default)
    {
        _gravando = false;
        return Task.FromResult(new EstadoDaCaptura(Camera.Id, _previa, false, "Gravacao finalizada."));
    }

    private string LocalizarFfmpeg() => _editor.LocalizarFfmpeg()
        ?? throw new InvalidOperationException(
            "FFmpeg nao encontrado: a captura simulada precisa dele (instale o pacote ffmpeg ou coloque-o ao lado do aplicativo).");

    private async Task<string> GerarAsync(string caminhoDestino, IReadOnlyList<string> saida, CancellationToken cancellationToken)
    {
        var ffmpeg = LocalizarFfmpeg();
        var pasta = Path.GetDirectoryName(caminhoDestino);
        if (!string.IsNullOrWhiteSpace(pasta)) Directory.CreateDirectory(pasta);
        List<string> argumentos = ["-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=30"];
        argumentos.AddRange(saida);
        argumentos.Add(caminhoDestino);
        ResultadoDeComando resultado = await MacSistema.ExecutarAsync(ffmpeg, argumentos, cancellationToken).ConfigureAwait(false);
        return resultado.Tudo;
    }
}
