/*
 * Wraps the FFmpeg program for video work. LocalizarFfmpeg finds the binary and caches its path,
 * and each operation reuses that path. AnalisarAsync runs FFmpeg on a file and reads the duration
 * and frame size out of the printed text. The cut, resize, frame and join methods each build an
 * argument list and pass it to the private ExecutarAsync. That method creates the output folder,
 * runs the command, and reports success only when a non-empty output file exists. ListarVideos
 * works on the file system alone, and the two records carry the results back to callers.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Editor de video honesto para macOS.
///
/// Esta classe so oferece operacoes que o FFmpeg realmente faz e mostra a
/// situacao em portugues quando o programa nao esta no computador.
/// </summary>
public sealed class EditorMacService
{
    /// <summary>
    /// Captures hours, minutes and seconds with an optional fraction, so "Duration: 01:02:03.50"
    /// yields 1, 2 and "03.50".
    /// </summary>
    private static readonly Regex DuracaoRegex = new(@"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)", RegexOptions.Compiled);
    /// <summary>
    /// The lazy skip stays on the "Video:" line and stops at the first ", WxH" with 2 to 5 digits
    /// on each side. For example, "..., yuv420p, 1920x1080" gives 1920 and 1080.
    /// </summary>
    private static readonly Regex VideoRegex = new(@"Video:[^\r\n]*?,\s*(\d{2,5})x(\d{2,5})", RegexOptions.Compiled);

    /// <summary>
    /// Caminho do FFmpeg ja encontrado.  A busca olha a pasta do executavel,
    /// o home do usuario (~/CodexMac/bin) e os caminhos tipicos do Homebrew.
    /// Nao instala nada.
    /// </summary>
    private string? _ffmpeg;

    public string? LocalizarFfmpeg()
    {
        // A cached path is reused only while the file still exists. A null result is also stored,
        // and the next call simply searches again.
        if (!string.IsNullOrEmpty(_ffmpeg) && File.Exists(_ffmpeg)) return _ffmpeg;

        static string Pessoal()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "CodexMac", "bin", "ffmpeg");

        // The order sets priority: the app folder first, then ~/CodexMac/bin, then the Homebrew
        // and system paths. The first existing file wins.
        var candidatos = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "ffmpeg"),
            Pessoal(),
            "/usr/local/bin/ffmpeg",
            "/opt/homebrew/bin/ffmpeg",
            "/usr/bin/ffmpeg"
        };

        string? achado = candidatos.FirstOrDefault(File.Exists);
        // The Windows ffmpeg.exe next to the app is tried only when none of the extensionless
        // candidates exists.
        if (achado is null && OperatingSystem.IsWindows())
        {
            string exe = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
            achado = File.Exists(exe) ? exe : null;
        }

        _ffmpeg = achado;
        return achado;
    }

    public async Task<string> VersaoAsync(CancellationToken cancellationToken = default)
    {
        string? ffmpeg = LocalizarFfmpeg();
        if (ffmpeg is null)
            return "FFmpeg nao encontrado neste computador (procurei no aplicativo, em ~/CodexMac/bin e em /usr/local/bin).";

        ResultadoDeComando resultado = await MacSistema
            .ExecutarAsync(ffmpeg, ["-version"], cancellationToken)
            .ConfigureAwait(false);
        // Only the first line containing "ffmpeg version" is kept. Without one, the message
        // reports just the path.
        string? versao = resultado.Tudo.Split('\n')
                                  .FirstOrDefault(linha => linha.Contains("ffmpeg version", StringComparison.OrdinalIgnoreCase));
        return versao is null ? "FFmpeg presente em " + ffmpeg : versao.Trim() + " | " + ffmpeg;
    }

    public async Task<VideoInfo?> AnalisarAsync(string arquivo, CancellationToken cancellationToken = default)
    {
        string? ffmpeg = LocalizarFfmpeg();
        // Returns null before running anything when FFmpeg or the input file is missing.
        if (ffmpeg is null || !File.Exists(arquivo)) return null;

        // The exit status is ignored here, and only the printed text is parsed.
        ResultadoDeComando resultado = await MacSistema
            .ExecutarAsync(ffmpeg, ["-hide_banner", "-i", arquivo], cancellationToken)
            .ConfigureAwait(false);
        string saida = resultado.Tudo;
        // When a pattern does not match, the value stays zero, so a VideoInfo with zeros is still
        // returned.
        TimeSpan duracao = TimeSpan.Zero;
        Match duracaoMatch = DuracaoRegex.Match(saida);
        if (duracaoMatch.Success)
        {
            // Hours and minutes go into the TimeSpan constructor. Seconds are added separately
            // because they can carry a fraction, as in "03.50", which int.Parse cannot read.
            duracao = new TimeSpan(0, int.Parse(duracaoMatch.Groups[1].Value, CultureInfo.InvariantCulture),
                int.Parse(duracaoMatch.Groups[2].Value, CultureInfo.InvariantCulture), 0)
                + TimeSpan.FromSeconds(double.Parse(duracaoMatch.Groups[3].Value, CultureInfo.InvariantCulture));
        }

        int largura = 0;
        int altura = 0;
        Match videoMatch = VideoRegex.Match(saida);
        if (videoMatch.Success)
        {
            largura = int.Parse(videoMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            altura = int.Parse(videoMatch.Groups[2].Value, CultureInfo.InvariantCulture);
        }

        return new VideoInfo(arquivo, duracao, largura, altura);
    }

    /// <summary>Lista os videos de uma pasta, dos mais recentes para os mais antigos.</summary>
    public static IReadOnlyList<string> ListarVideos(string pasta, int limite = 200)
    {
        if (!Directory.Exists(pasta)) return Array.Empty<string>();
        // The extension is lowercased before the check, so ".MOV" also matches.
        string[] extensoes = [".mp4", ".mov", ".m4v", ".avi", ".mkv", ".webm"];
        try
        {
            // Searches all subfolders and sorts by last write time, newest first. The limit
            // applies after sorting, so every file is enumerated first. An IO or access error
            // anywhere gives an empty list rather than a partial one.
            return Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories)
                            .Where(caminho => extensoes.Contains(Path.GetExtension(caminho).ToLowerInvariant()))
                            .OrderByDescending(File.GetLastWriteTimeUtc)
                            .Take(limite)
                            .ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    public Task<ResultadoDoEditor> CortarAsync(string entrada, double inicioSegundos, double duracaoSegundos,
        string saida, CancellationToken cancellationToken = default)
    {
        // "0.###" with the invariant culture always writes a dot decimal: 12.34567 becomes
        // "12.346".
        var argumentos = new List<string>
        {
            "-hide_banner", "-y",
            "-ss", inicioSegundos.ToString("0.###", CultureInfo.InvariantCulture),
            "-i", entrada,
            "-t", duracaoSegundos.ToString("0.###", CultureInfo.InvariantCulture),
            "-c:v", "libx264", "-preset", "veryfast", "-crf", "20",
            "-c:a", "aac", "-movflags", "+faststart",
            saida
        };
        return ExecutarAsync(argumentos, saida, "corte do video", cancellationToken);
    }

    public Task<ResultadoDoEditor> RedimensionarAsync(string entrada, int altura, string saida,
        CancellationToken cancellationToken = default)
    {
        // scale=-2 keeps the aspect ratio with an even width. The height has a floor of 120, so
        // 100 becomes 120, and audio is copied unchanged.
        var argumentos = new List<string>
        {
            "-hide_banner", "-y", "-i", entrada,
            "-vf", "scale=-2:" + Math.Max(120, altura).ToString(CultureInfo.InvariantCulture),
            "-c:v", "libx264", "-preset", "veryfast", "-crf", "22",
            "-c:a", "copy", saida
        };
        return ExecutarAsync(argumentos, saida, "redimensionamento", cancellationToken);
    }

    public Task<ResultadoDoEditor> ExtrairQuadroAsync(string entrada, double segundo, string saida,
        CancellationToken cancellationToken = default)
    {
        // -frames:v 1 stops FFmpeg after writing a single frame taken at the given second.
        var argumentos = new List<string>
        {
            "-hide_banner", "-y",
            "-ss", segundo.ToString("0.###", CultureInfo.InvariantCulture),
            "-i", entrada, "-frames:v", "1", "-q:v", "2", saida
        };
        return ExecutarAsync(argumentos, saida, "extracao de quadro", cancellationToken);
    }

    /// <summary>Junta varios videos, na ordem da lista, com o demuxer concat do FFmpeg.</summary>
    public async Task<ResultadoDoEditor> JuntarAsync(IReadOnlyList<string> entradas, string saida,
        CancellationToken cancellationToken = default)
    {
        // Fails before any temporary file is created.
        if (entradas is null || entradas.Count == 0)
            return ResultadoDoEditor.Falha("Escolha pelo menos um video para juntar.");
        if (LocalizarFfmpeg() is null)
            return ResultadoDoEditor.Falha("FFmpeg nao encontrado neste computador.");

        // A new GUID per call gives each join its own list file.
        string lista = Path.Combine(Path.GetTempPath(), "oblavo-editor-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".txt");
        var corpo = new StringBuilder();
        // Each line reads file '...'. A single quote is escaped by closing the quote, adding \'
        // and reopening, so a'b.mp4 becomes 'a'\''b.mp4'.
        foreach (string video in entradas)
            corpo.Append("file '").Append(video.Replace("'", "'\\''", StringComparison.Ordinal)).Append('\'').Append('\n');
        await File.WriteAllTextAsync(lista, corpo.ToString(), cancellationToken).ConfigureAwait(false);
        try
        {
            var argumentos = new List<string>
            {
                "-hide_banner", "-y", "-f", "concat", "-safe", "0", "-i", lista,
                "-c:v", "libx264", "-preset", "veryfast", "-crf", "21",
                "-c:a", "aac", "-movflags", "+faststart", saida
            };
            return await ExecutarAsync(argumentos, saida, "juncao de videos", cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The list file is removed even when FFmpeg fails or cancellation throws.
            if (File.Exists(lista)) File.Delete(lista);
        }
    }

    private async Task<ResultadoDoEditor> ExecutarAsync(List<string> argumentos, string saida, string operacao, CancellationToken cancellationToken)
    {
        string? ffmpeg = LocalizarFfmpeg();
        if (ffmpeg is null) return ResultadoDoEditor.Falha("FFmpeg nao encontrado neste computador.");

        // A bare file name has no folder part, so no directory is created for it.
        string? pasta = Path.GetDirectoryName(saida);
        if (!string.IsNullOrWhiteSpace(pasta)) Directory.CreateDirectory(pasta);

        ResultadoDeComando resultado = await MacSistema.ExecutarAsync(ffmpeg, argumentos, cancellationToken).ConfigureAwait(false);
        // Success needs both a good exit and a non-empty output file. An exit reported as good
        // that leaves an empty file still counts as a failure.
        if (resultado.Ok && File.Exists(saida) && new FileInfo(saida).Length > 0)
        {
            double kb = new FileInfo(saida).Length / 1024.0;
            return new ResultadoDoEditor(true, operacao + " concluida: " + Path.GetFileName(saida)
                + " (" + kb.ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " KB)", saida);
        }

        // The failure message carries the exit code and the last three non-empty output lines,
        // trimmed and joined by " | ".
        IEnumerable<string> ultimas = resultado.Tudo.Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(3).Select(linha => linha.Trim());
        return ResultadoDoEditor.Falha(operacao + " falhou (codigo " + resultado.Codigo + "). " + string.Join(" | ", ultimas));
    }
}

public sealed record VideoInfo(string Arquivo, TimeSpan Duracao, int Largura, int Altura)
{
    public string Nome => Path.GetFileName(Arquivo);
    /// <summary>
    /// Gives one display line, such as "clip.mp4  00:01:05  1280x720".
    /// </summary>
    public string Linha => Nome + "  " + Duracao.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
                                + "  " + Largura + "x" + Altura;
}

public sealed record ResultadoDoEditor(bool Ok, string Mensagem, string Arquivo)
{
    /// <summary>
    /// A failure always carries an empty file path, so callers should read only Mensagem.
    /// </summary>
    public static ResultadoDoEditor Falha(string mensagem) => new(false, mensagem, string.Empty);
}
