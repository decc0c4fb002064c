using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using OblaVo.Core.Storage;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Inicia o motor real do WhatsApp como processo separado e mede a conexão na porta local.
/// A interface nunca abre um Chromium próprio; toda automação fica no helper oblavo-whatsapp-engine.
/// </summary>
public sealed class MotorDoWhatsApp : IAsyncDisposable
{
    private readonly string _pastaDoMotor;
    private readonly string _pastaDaSessao;
    private readonly string _arquivoDeInformacao;
    private readonly string _arquivoDeLog;
    private Process? _processo;
    private ClienteDoMotorWhatsApp? _cliente;

    public MotorDoWhatsApp(OblaVoPaths caminhos)
    {
        ArgumentNullException.ThrowIfNull(caminhos);
        // Everything the helper owns lives under RootDirectory/whatsapp: session data, the
        // handshake file and the log.
        _pastaDoMotor = Path.Combine(caminhos.RootDirectory, "whatsapp");
        _pastaDaSessao = Path.Combine(_pastaDoMotor, "sessao");
        _arquivoDeInformacao = Path.Combine(_pastaDoMotor, "motor.json");
        _arquivoDeLog = Path.Combine(_pastaDoMotor, "Logs", "whatsapp-engine.log");
    }

    public string PastaDoMotor => _pastaDoMotor;
    /// <summary>
    /// A process that was started and has since exited counts as not running, so the next
    /// IniciarAsync starts a new one. One still waiting for its handshake has no client yet and
    /// does not count either, so the refresh leaves it to the IniciarAsync that started it.
    /// </summary>
    public bool Rodando => _cliente is not null && _processo is { HasExited: false };

    /// <summary>Procura o helper ao lado do app e, na fase de testes, na pasta nativa do usuário.</summary>
    public static string? LocalizarMotor()
    {
        var aoLadoDoApp = Path.Combine(AppContext.BaseDirectory, "oblavo-whatsapp-engine");
        if (File.Exists(aoLadoDoApp)) return aoLadoDoApp;

        var emDesenvolvimento = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "CodexMac", "bin", "oblavo-whatsapp-engine");
        return File.Exists(emDesenvolvimento) ? emDesenvolvimento : null;
    }

    /// <summary>
    /// Sobe o motor se ele não estiver no ar e espera o arquivo de handshake com a porta local.
    /// Chamadas repetidas reaproveitam o mesmo processo e a mesma sessão.
    /// </summary>
    public async Task<ClienteDoMotorWhatsApp> IniciarAsync(CancellationToken cancellationToken = default)
    {
        // A cached client is reused only while its process is alive; a dead helper falls through
        // and a fresh one is started.
        if (_cliente is { } jaIniciado && Rodando)
        {
            return jaIniciado;
        }

        var caminho = LocalizarMotor()
            ?? throw new ErroDoMotorWhatsApp("motor_ausente", "O motor do WhatsApp nao esta instalado neste computador.");

        Directory.CreateDirectory(_pastaDoMotor);
        Directory.CreateDirectory(_pastaDaSessao);
        // The log folder must exist before launch because its path is passed to the helper as
        // --log-file.
        Directory.CreateDirectory(Path.GetDirectoryName(_arquivoDeLog)!);

        // A helper left running by a start that timed out or was cancelled is stopped first, so
        // only one runs and its handshake below is the new one's.
        await DisposeAsync().ConfigureAwait(false);

        // Um handshake antigo aponta para uma porta que já foi fechada e só atrasaria o polling.
        if (File.Exists(_arquivoDeInformacao))
        {
            File.Delete(_arquivoDeInformacao);
        }

        var inicio = new ProcessStartInfo
        {
            FileName = caminho,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each path as its own argument, so spaces in the profile folder need
        // no quoting. Port 0 lets the helper choose a free port and report it in the info file.
        foreach (var argumento in new[]
                 {
                     "--data-dir", _pastaDaSessao,
                     "--port", "0",
                     "--info-file", _arquivoDeInformacao,
                     "--log-file", _arquivoDeLog,
                     "--watch-stdin"
                 })
        {
            inicio.ArgumentList.Add(argumento);
        }

        // Standard input is redirected and --watch-stdin is passed, so closing stdin in
        // DisposeAsync is the shutdown signal.
        _processo = Process.Start(inicio)
            ?? throw new ErroDoMotorWhatsApp("motor_indisponivel", "Nao foi possivel iniciar o motor do WhatsApp.");

        // Polls every 250 ms for up to 40 s, about 160 attempts, and fails early if the helper
        // exits.
        var limite = DateTime.UtcNow.AddSeconds(40);
        while (DateTime.UtcNow < limite)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (_processo.HasExited)
            {
                throw new ErroDoMotorWhatsApp(
                    "motor_encerrou",
                    "O motor do WhatsApp encerrou ao iniciar. Log: " + _arquivoDeLog);
            }

            if (File.Exists(_arquivoDeInformacao))
            {
                try
                {
                    // FileShare.ReadWrite lets the file be opened while the helper may still hold
                    // it open for writing.
                    await using var fluxo = new FileStream(
                        _arquivoDeInformacao,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite);
                    using var informacao = await JsonDocument.ParseAsync(fluxo, cancellationToken: cancellationToken)
                        .ConfigureAwait(false);

                    var raiz = informacao.RootElement;
                    var porta = raiz.TryGetProperty("port", out var valorDaPorta) ? valorDaPorta.GetInt32() : 0;
                    var token = raiz.TryGetProperty("token", out var valorDoToken) ? valorDoToken.GetString() : null;

                    // A file with no port, port 0 or a blank token is treated as not ready yet and
                    // polling continues.
                    if (porta > 0 && !string.IsNullOrWhiteSpace(token))
                    {
                        // Any older client is disposed before being replaced, so only one client
                        // exists per engine.
                        _cliente?.Dispose();
                        _cliente = new ClienteDoMotorWhatsApp(
                            new Uri("http://127.0.0.1:" + porta.ToString(CultureInfo.InvariantCulture)),
                            token);
                        return _cliente;
                    }
                }
                catch (IOException) { /* o helper pode estar terminando de gravar o handshake */ }
                catch (JsonException) { /* idem */ }
            }

            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }

        throw new ErroDoMotorWhatsApp(
            "motor_tempo",
            "O motor do WhatsApp demorou para iniciar. Log: " + _arquivoDeLog);
    }

    /// <summary>
    /// Envia um texto livre gravando-o num arquivo de saída do motor.
    /// O helper entrega documentos; para texto puro grava um .txt na pasta de saída da sessão.
    /// </summary>
    public async Task<string> EnviarTextoAsync(
        string destino,
        string texto,
        CancellationToken cancellationToken = default)
    {
        var cliente = await IniciarAsync(cancellationToken).ConfigureAwait(false);

        var pasta = Path.Combine(_pastaDoMotor, "saida");
        Directory.CreateDirectory(pasta);
        // The time has one-second resolution, so a unique suffix keeps two texts sent within the
        // same second in files of their own.
        var arquivo = Path.Combine(
            pasta,
            "mensagem-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-"
            + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".txt");
        // UTF-8 is written without a BOM; a null text becomes an empty file rather than an error.
        await File.WriteAllTextAsync(arquivo, texto ?? string.Empty, new UTF8Encoding(false), cancellationToken)
            .ConfigureAwait(false);

        return await cliente.EnviarArquivoAsync(destino, arquivo, null, "document", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Para o motor limpo: pede desligamento pela API e, se demorar, encerra o processo.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_cliente is not null)
        {
            // The API shutdown is tried first; closing stdin and then killing the process tree are
            // the fallbacks.
            await _cliente.DesligarAsync().ConfigureAwait(false);
            _cliente.Dispose();
            _cliente = null;
        }

        if (_processo is { HasExited: false })
        {
            try
            {
                _processo.StandardInput.Close();
                using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // Waits at most 5 s; a timeout raises OperationCanceledException, which leads to
                // the kill below.
                await _processo.WaitForExitAsync(limite.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
            {
                try
                {
                    // Kill can throw InvalidOperationException if the process has already exited,
                    // which is ignored here.
                    _processo.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException) { }
            }
        }

        _processo?.Dispose();
        _processo = null;
    }
}
