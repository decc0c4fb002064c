using System.Globalization;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Ditado por voz 100% local, inspirado no painel de ditado do OblaVo Desktop:
/// grava o microfone e transcreve no proprio Mac com o whisper.cpp (sem internet).
/// As ferramentas vem empacotadas no app (pasta "whisper") ou numa pasta do usuario.
/// </summary>
public sealed class DitadoMacService
{
    private readonly EditorMacService _editor = new();

    /// <summary>
    /// Returns the bundled "whisper" folder when it exists, otherwise the user folder, and an empty
    /// string when neither exists; callers treat empty as "no whisper".
    /// </summary>
    public static string PastaDoWhisper()
    {
        var aoLado = Path.Combine(AppContext.BaseDirectory, "whisper");
        if (Directory.Exists(aoLado)) return aoLado;
        // Sem a pasta ao lado do aplicativo, usa a pasta pessoal do usuario.
        string pessoal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "CodexMac", "bin", "whisper");
        return Directory.Exists(pessoal) ? pessoal : string.Empty;
    }

    public static string? LocalizarBinario()
    {
        string pasta = PastaDoWhisper();
        if (string.IsNullOrEmpty(pasta)) return null;
        // "main" e o nome com que o binario e compilado em alguns projetos.
        foreach (var nome in new[] { "whisper-cli", "main" })
        {
            string caminho = Path.Combine(pasta, nome);
            if (File.Exists(caminho)) return caminho;
        }

        return null;
    }

    public static string? LocalizarModelo()
    {
        string pasta = PastaDoWhisper();
        if (string.IsNullOrEmpty(pasta)) return null;
        string modelos = Path.Combine(pasta, "models");
        if (Directory.Exists(modelos))
        {
            // Ordinal sort makes the choice repeatable: with several models the name that sorts
            // first is always used, regardless of enumeration order.
            var candidatos = Directory.EnumerateFiles(modelos, "*.bin")
                                      .OrderBy(n => n, StringComparer.Ordinal)
                                      .ToList();
            var modelo = candidatos.FirstOrDefault();
            if (modelo != null) return modelo;
        }

        return null;
    }

    /// <summary>Resumo do estado do ditado para a interface.</summary>
    public string Situacao()
    {
        string? binario = LocalizarBinario();
        string? modelo = LocalizarModelo();
        if (binario == null || modelo == null)
        {
            return "Ditado indisponivel: falta o whisper ("
                   + (binario ?? "binario ausente") + " / " + (modelo ?? "modelo ausente") + ").";
        }

        // Size is shown in whole megabytes; a 147,951,465-byte file gives 141.1 MB, printed as
        // "141".
        double mb = new FileInfo(modelo).Length / 1024.0 / 1024.0;
        return "Ditado pronto: " + Path.GetFileName(binario)
               + " com o modelo " + Path.GetFileName(modelo) + " (" + mb.ToString("0", CultureInfo.GetCultureInfo("pt-BR")) + " MB).";
    }

    /// <summary>
    /// Grava o microfone padrao em wav usando o FFmpeg (AVFoundation ":0" = microfone padrao).
    /// Bate no limite de segundos e encerra, para nunca travar a aplicacao.
    /// </summary>
    public async Task<(bool Ok, string Mensagem, string Caminho)> GravarAsync(
        int segundos, string caminhoDestino, string dispositivo = ":0", CancellationToken cancellationToken = default)
    {
        // Microfone pelo FFmpeg, em 16 kHz mono pelo AVFoundation.
        string? ffmpeg = _editor.LocalizarFfmpeg();
        if (ffmpeg == null) return (false, "Nao encontrei o FFmpeg neste computador.", string.Empty);
        // The recording length is held to 1..600 seconds; 0 becomes 1 and 900 becomes 600.
        string duracao = Math.Clamp(segundos, 1, 600).ToString(CultureInfo.InvariantCulture);
        Directory.CreateDirectory(Path.GetDirectoryName(caminhoDestino)!);
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The deadline uses the unclamped value plus 15 s of slack for device start-up, so 30 s
        // gives a 45 s limit.
        prazo.CancelAfter(TimeSpan.FromSeconds(segundos + 15));
        ResultadoDeComando resultado;
        try
        {
            resultado = await MacSistema.ExecutarAsync(ffmpeg,
                ["-hide_banner", "-y", "-f", "avfoundation", "-i", dispositivo,
                 "-t", duracao, "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", caminhoDestino],
                prazo.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Reached on the deadline and also when the caller's token is cancelled, since both
            // share this linked source.
            return (false, "A gravacao do microfone nao comecou em " + (segundos + 15) + " segundos: confira se existe microfone e se o aplicativo tem permissao de Microfone.", string.Empty);
        }

        // A file under 1000 bytes is treated as failed, because a wav holding little more than its
        // header carries no usable audio.
        if (!resultado.Ok || !File.Exists(caminhoDestino)
            || new FileInfo(caminhoDestino).Length < 1000)
        {
            // Only the last non-empty output line is shown, as that is usually where FFmpeg
            // reports the reason it stopped.
            string ultima = resultado.Tudo.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
            return (false, "Nao consegui gravar o audio do microfone (" + ultima.Trim() + "). Confira se existe microfone e se o aplicativo tem permissao de Microfone.", string.Empty);
        }

        return (true, "Audio gravado (" + duracao + " s).", caminhoDestino);
    }

    /// <summary>Transcreve um arquivo de audio com o whisper.cpp local.</summary>
    public async Task<(bool Ok, string Mensagem, string Texto)> TranscreverAsync(
        string caminhoAudio, string idioma = "pt", CancellationToken cancellationToken = default)
    {
        string? binario = LocalizarBinario();
        string? modelo = LocalizarModelo();
        if (binario == null || modelo == null || !File.Exists(caminhoAudio))
        {
            return (false, "O ditado nao esta disponivel neste computador.", string.Empty);
        }

        // -otxt grava transcricao limpa ao lado da base; -nt/-np reduz o ruido nos logs.
        string baseSaida = Path.Combine(Path.GetTempPath(), "oblavo-ditado-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
        // Sem o caminho das bibliotecas o binario nao acha os plugins de CPU/Metal.
        string pastaBin = PastaDoWhisper();
        // This changes the environment of the whole process, not just this child, and the value is
        // empty when no whisper folder was found.
        Environment.SetEnvironmentVariable("DYLD_LIBRARY_PATH", pastaBin);
        var resultado = await MacSistema.ExecutarAsync(binario,
            ["-m", modelo, "-f", caminhoAudio, "-l", idioma, "-otxt", "-of", baseSaida, "-np", "-nt"],
            cancellationToken).ConfigureAwait(false);

        string arquivoTexto = baseSaida + ".txt";
        // Success is judged by the .txt existing, not by the exit code.
        if (!File.Exists(arquivoTexto))
        {
            // Picks the first line mentioning "whisper" or "error" to give the user a hint; empty
            // when none matches.
            string ultima = resultado.Tudo.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                     .FirstOrDefault(linha => linha.Contains("whisper", StringComparison.OrdinalIgnoreCase)
                                                              || linha.Contains("error", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
            return (false, "A transcricao nao gerou texto (" + ultima.Trim() + ").", string.Empty);
        }

        string texto = (await File.ReadAllTextAsync(arquivoTexto, cancellationToken).ConfigureAwait(false)).Trim();
        // Only the transcript is removed; the recorded wav stays where it was written.
        File.Delete(arquivoTexto);
        // Word count splits on any white space, so words on separate lines are counted apart.
        return (true, "Texto reconhecido com " + texto.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length + " palavra(s).", texto);
    }

    /// <summary>Grava os segundos indicados e ja devolve o texto reconhecido.</summary>
    public async Task<(bool Ok, string Mensagem, string Texto)> DitarAsync(
        int segundos, string idioma = "pt", string pasta = "", CancellationToken cancellationToken = default)
    {
        // The name has one-second resolution, so two dictations in the same second into the same
        // folder overwrite one another, since recording runs with -y.
        string destino = Path.Combine(string.IsNullOrWhiteSpace(pasta) ? Path.GetTempPath() : pasta,
                                      "ditado-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".wav");
        var (gravou, mensagem, caminho) = await GravarAsync(segundos, destino, ":0", cancellationToken).ConfigureAwait(false);
        if (!gravou) return (false, mensagem, string.Empty);

        var (ok, transcricaoMensagem, texto) = await TranscreverAsync(caminho, idioma, cancellationToken).ConfigureAwait(false);
        // On success both messages are joined; on failure only the transcription message is
        // returned.
        return ok ? (true, mensagem + " " + transcricaoMensagem, texto) : (false, transcricaoMensagem, string.Empty);
    }
}
