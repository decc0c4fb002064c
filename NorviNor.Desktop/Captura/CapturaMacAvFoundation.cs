/*
 * Drives a separate native helper executable, starting it as a child process with a verb ("list",
 * "photo" or "record 5") and an optional output path, and reading its stdout and stderr back as
 * text. Cameras are taken from that text, while photos and videos are judged by the file the
 * helper leaves behind. The chosen camera and the preview and recording flags live only in this
 * object's fields. Stopping a preview or a recording just clears these flags and never calls the
 * helper.
 */
using System.Diagnostics;

namespace NorviNor.Desktop.Captura;

/// <summary>
/// Captura nativa do macOS via o auxiliar <c>oblavo-camera</c> (AVFoundation).
/// </summary>
public sealed class CapturaMacAvFoundation : ICapturaDeVideo
{
    /// <summary>
    /// Holds the id of the camera picked by the last successful IniciarPreviaAsync and is empty
    /// until then; the photo and record commands do not pass it to the helper.
    /// </summary>
    private string _camera = string.Empty;
    private bool _previa;
    /// <summary>
    /// True only while IniciarGravacaoAsync waits on the helper.
    /// </summary>
    private bool _gravando;

    public string Plataforma => "AVFoundation (macOS) via auxiliar nativo oblavo-camera";

    /// <summary>Caminho do binario do auxiliar: ao lado do app ou na pasta bin do usuario.</summary>
    public static string CaminhoDoAuxiliar
    {
        get
        {
            // The copy next to the app's base directory wins; the per-user path is returned even
            // if it is absent, because ExecutarAsync checks for it.
            var aoLado = Path.Combine(AppContext.BaseDirectory, "oblavo-camera");
            if (File.Exists(aoLado)) return aoLado;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "CodexMac", "bin", "oblavo-camera");
        }
    }

    public async Task<IReadOnlyList<CameraDeVideo>> ListarCamerasAsync(CancellationToken cancellationToken = default)
    {
        // If the helper is missing or cannot start, this returns a message line, and a line
        // without a tab adds no camera.
        var saida = await ExecutarAsync("list", null, cancellationToken).ConfigureAwait(false);
        var cameras = new List<CameraDeVideo>();
        foreach (var linha in saida.Split('\n'))
        {
            var texto = linha.Trim();
            // Each remaining line is read as a tab-separated id and name, so "abc\tCam" becomes
            // CameraDeVideo("abc", "Cam", "UVC"); lines with fewer than two fields are dropped and
            // extra fields are ignored.
            if (texto.Length == 0 || texto.StartsWith("total", StringComparison.Ordinal) ||
                texto.StartsWith("autorizacao", StringComparison.Ordinal)) continue;
            var campos = texto.Split('\t');
            if (campos.Length >= 2) cameras.Add(new CameraDeVideo(campos[0], campos[1], "UVC"));
        }
        return cameras;
    }

    public async Task<EstadoDaCaptura> IniciarPreviaAsync(string cameraId, CancellationToken cancellationToken = default)
    {
        var cameras = await ListarCamerasAsync(cancellationToken).ConfigureAwait(false);
        // An unknown id falls back to the first listed camera, so camera is null only when the
        // list is empty.
        var camera = cameras.FirstOrDefault(c => string.Equals(c.Id, cameraId, StringComparison.Ordinal))
            ?? cameras.FirstOrDefault();
        if (camera is null)
        {
            _previa = false;
            return new EstadoDaCaptura(string.Empty, false, false, cameras.Count == 0
                ? "Nenhuma camera encontrada nesta maquina (no Mac: confira o cabo/adaptador e a permissao de Camera)."
                : "Camera nao encontrada.");
        }
        _camera = camera.Id;
        _previa = true;
        return new EstadoDaCaptura(_camera, true, _gravando, $"Camera pronta: {camera.Nome}");
    }

    public Task<EstadoDaCaptura> PararPreviaAsync(CancellationToken cancellationToken = default)
    {
        _previa = false;
        return Task.FromResult(new EstadoDaCaptura(_camera, false, _gravando, "Pre-visualizacao parada."));
    }

    public async Task<string> CapturarFotoAsync(string caminhoDestino, CancellationToken cancellationToken = default)
    {
        // A bare file name gives an empty folder, which is skipped, so the file goes to the
        // current directory.
        var pasta = Path.GetDirectoryName(caminhoDestino);
        if (!string.IsNullOrWhiteSpace(pasta)) Directory.CreateDirectory(pasta);
        var saida = await ExecutarAsync("photo", caminhoDestino, cancellationToken).ConfigureAwait(false);
        // The helper's output only ends up in this error message.
        if (!File.Exists(caminhoDestino))
            throw new InvalidOperationException("A foto nao foi gerada pelo auxiliar de captura. Retorno: " + saida.Trim());
        return caminhoDestino;
    }

    public async Task<EstadoDaCaptura> IniciarGravacaoAsync(string caminhoDestino, CancellationToken cancellationToken = default)
    {
        // The finally below clears the flag even when the helper call throws or is cancelled.
        _gravando = true;
        // A file left at this path by an earlier run only counts if this run wrote it again.
        var anterior = File.Exists(caminhoDestino) ? File.GetLastWriteTimeUtc(caminhoDestino) : (DateTime?)null;
        string saida;
        try
        {
            saida = await ExecutarAsync("record 5", caminhoDestino, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gravando = false;
        }
        // Success is judged by the file's presence, not the helper's exit code.
        var ok = File.Exists(caminhoDestino) && File.GetLastWriteTimeUtc(caminhoDestino) != anterior;
        // The preview flag carries over. For example, a file that was absent before and exists now
        // counts as recorded, while one left with the same write time does not.
        return new EstadoDaCaptura(_camera, _previa, false,
            ok ? $"Video gravado em {caminhoDestino}" : ("A gravacao nao gerou arquivo. Retorno: " + saida.Trim()));
    }

    public Task<EstadoDaCaptura> PararGravacaoAsync(CancellationToken cancellationToken = default)
    {
        // The helper is not signalled, since IniciarGravacaoAsync already cleared the flag when it
        // returned.
        _gravando = false;
        return Task.FromResult(new EstadoDaCaptura(_camera, _previa, false, "Gravacao finalizada."));
    }

    private static async Task<string> ExecutarAsync(string argumentos, string? caminhoSaida, CancellationToken cancellationToken)
    {
        var caminho = CaminhoDoAuxiliar;
        // The problem is returned as text rather than thrown, so it reaches callers as if it were
        // helper output.
        if (!File.Exists(caminho)) return "auxiliar de captura ausente: " + caminho;
        var processo = new ProcessStartInfo
        {
            FileName = caminho,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // "record 5" becomes two arguments, but the output path is added as a single argument, so
        // any spaces in it survive.
        foreach (var argumento in argumentos.Split(' ', StringSplitOptions.RemoveEmptyEntries)) processo.ArgumentList.Add(argumento);
        if (caminhoSaida is not null) processo.ArgumentList.Add(caminhoSaida);
        using var execucao = Process.Start(processo);
        if (execucao is null) return "nao foi possivel executar o auxiliar de captura.";
        // A cancelled request also stops the helper, so it does not keep running and holding the
        // camera.
        using var cancelamento = cancellationToken.Register(() => execucao.Kill(entireProcessTree: true));
        // Standard output is read to the end before standard error is read.
        var texto = await execucao.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        var erro = await execucao.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        // The exit code is not examined.
        await execucao.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // Non-blank error text is appended straight after the output, with no separator.
        return texto + (string.IsNullOrWhiteSpace(erro) ? string.Empty : erro);
    }
}
