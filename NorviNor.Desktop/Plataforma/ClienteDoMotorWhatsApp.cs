/*
 * Talks to a WhatsApp engine on the same machine over HTTP, sending a bearer token, and turns its
 * JSON replies into records for the desktop screens. Status reads, connect and disconnect go
 * through PedirEstadoAsync, or through an inline copy in LerEstadoComQrAsync. Both hand the
 * response to LerAsync, which parses the body and throws ErroDoMotorWhatsApp on a non-success
 * status. Sending a file returns a job id that the caller polls with LerMissaoAsync until
 * Terminou. Texto and Numero read loosely typed fields and give null or 0 instead of throwing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace NorviNor.Desktop.Plataforma;

/// <summary>Resumo do processo do motor de WhatsApp, como o desktop o enxerga.</summary>
public sealed record EstadoDoMotorWhatsApp(
    string Estado,
    string Detalhe,
    string Telefone,
    string Nome,
    string UltimoErro,
    bool SessaoSalva,
    string Versao)
{
    /// <summary>Frase curta para a tela, sem o jargao de siglas do Motor.</summary>
    public string Texto => Estado switch
    {
        "stopped" => "Motor parado.",
        "starting" => "Motor iniciando...",
        "pairing" => "Aguardando leitura do QR code com o WhatsApp da clinica.",
        "pairing_expired" => "O QR code venceu: peca um novo.",
        "connected" => $"Conectado{(string.IsNullOrWhiteSpace(Telefone) ? "." : $" como {Nome ?? "?"} ({Telefone}).")}",
        "reconnecting" => "Reconectando...",
        "logged_out" => "Sessao encerrada no celular. Conecte de novo.",
        "error" => $"Erro no motor: {UltimoErro ?? Detalhe}",
        _ => $"Estado: {Estado}"
    };
}

/// <summary>QR code pedido pelo Motor, ja desenhavel (modulos em ASCII).</summary>
public sealed record QrDoWhatsApp(string Codigo, int Tamanho, string Modulos, int ExpiraEmSegundos)
{
    /// <summary>Se o modulo na linha/coluna e preto (1).</summary>
    public bool Escuro(int linha, int coluna)
    {
        // Flat index into the row-major Modulos string; for example, Tamanho 21, linha 2, coluna 3
        // gives 2*21+3 = 45.
        var indice = linha * Tamanho + coluna;
        // An index outside the string, including a negative one, counts as light instead of
        // throwing.
        return indice >= 0 && indice < Modulos.Length && Modulos[indice] == '1';
    }
}

/// <summary>Execucao de um envio feito pelo Motor (arquivo e mensagem).</summary>
public sealed record MissaoDoWhatsApp(string Id, string Estado, string Fase, int Percentual, string Erro)
{
    /// <summary>
    /// Any other state, such as the "queued" default from LerMissaoAsync, means the job is still
    /// running and should be polled again.
    /// </summary>
    public bool Terminou => Estado is "sent" or "failed";
}

/// <summary>Falha de API do Motor, com o codigo guardado por ele.</summary>
public sealed class ErroDoMotorWhatsApp(string codigo, string mensagem) : Exception(mensagem)
{
    /// <summary>
    /// Taken from error.code in the reply body, or "erro_motor" when the body has none.
    /// </summary>
    public string Codigo { get; } = codigo;
}

/// <summary>
/// Cliente HTTP do Motor de WhatsApp local.
/// </summary>
public sealed class ClienteDoMotorWhatsApp : IDisposable
{
    /// <summary>
    /// Created in the constructor, used by every call of this instance and released only by
    /// Dispose.
    /// </summary>
    private readonly HttpClient _http;

    public ClienteDoMotorWhatsApp(Uri endereco, string token)
    {
        // Routes are absolute paths ("/v1/...") resolved against this base address, and the
        // 60-second timeout bounds every request, shutdown included.
        _http = new HttpClient { BaseAddress = endereco, Timeout = TimeSpan.FromSeconds(60) };
        // Set once as a default header, so every request carries the token.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>Se o processo do Motor esta no ar (mesmo antes de pedir WhatsApp).</summary>
    public async Task<bool> RespondendoAsync(CancellationToken cancellationToken = default)
    {
        // Transport failures and cancellations map to false, whether they come from the caller's
        // token or from the timeout. Any other exception still propagates.
        try
        {
            using var resposta = await _http.GetAsync("/v1/health", cancellationToken).ConfigureAwait(false);
            // Only the status code matters here; the body is never read.
            return resposta.IsSuccessStatusCode;
        }
        catch (Exception erro) when (erro is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same GET as LerEstadoComQrAsync, but any qr block is ignored.
    /// </summary>
    public Task<EstadoDoMotorWhatsApp> LerEstadoAsync(CancellationToken cancellationToken = default)
        => PedirEstadoAsync("/v1/status", corpo: null, cancellationToken);

    /// <summary>Estado e, na fase de pareamento, o QR a desenhar na tela, numa chamada so.</summary>
    public async Task<(EstadoDoMotorWhatsApp Estado, QrDoWhatsApp? Qr)> LerEstadoComQrAsync(CancellationToken cancellationToken = default)
    {
        // Parses the state the same way as PedirEstadoAsync, done inline so that the same parsed
        // root can also feed LerQr without a second request.
        using var resposta = await _http.GetAsync("/v1/status", cancellationToken).ConfigureAwait(false);
        var raiz = await LerAsync(resposta, cancellationToken).ConfigureAwait(false);
        string? telefone = null, nome = null;
        // Phone and name stay null unless "me" is a JSON object.
        if (raiz.TryGetProperty("me", out var eu) && eu.ValueKind == JsonValueKind.Object)
        {
            telefone = Texto(eu, "phone");
            nome = Texto(eu, "name");
        }
        // The state defaults to "unknown", which Texto shows as "Estado: unknown". sessionSaved is
        // true only for a JSON true literal, not for the string "true".
        var estado = new EstadoDoMotorWhatsApp(
            Texto(raiz, "state") ?? "unknown",
            Texto(raiz, "detail") ?? string.Empty,
            telefone,
            nome,
            Texto(raiz, "lastError"),
            raiz.TryGetProperty("sessionSaved", out var salva) && salva.ValueKind == JsonValueKind.True,
            raiz.TryGetProperty("engine", out var eng) ? Texto(eng, "version") ?? string.Empty : string.Empty);
        // The QR part is null whenever the reply has no usable qr block.
        return (estado, LerQr(raiz));
    }

    /// <summary>
    /// The empty object only makes PedirEstadoAsync choose POST; the body actually sent is the
    /// literal "{}".
    /// </summary>
    public Task<EstadoDoMotorWhatsApp> ConectarAsync(CancellationToken cancellationToken = default)
        => PedirEstadoAsync("/v1/connect", corpo: new { }, cancellationToken);

    public Task<EstadoDoMotorWhatsApp> DesconectarAsync(CancellationToken cancellationToken = default)
        => PedirEstadoAsync("/v1/disconnect", corpo: new { }, cancellationToken);

    /// <summary>
    /// Envia um arquivo por WhatsApp pelo Motor. <c>caminho</c> e ABSOLUTO: como o Motor roda na mesma
    /// maquina, o desktop manda so "me mostra esse arquivo" - o stream binario nao passa pelo socket.
    /// </summary>
    public async Task<string> EnviarArquivoAsync(string destino, string caminho, string legenda, string tipo, CancellationToken cancellationToken = default)
    {
        // fileName is derived locally from the path; for example, C:\docs\laudo.pdf gives
        // laudo.pdf.
        var corpo = JsonSerializer.Serialize(new
        {
            phone = destino,
            filePath = caminho,
            fileKind = tipo,
            caption = legenda,
            fileName = Path.GetFileName(caminho)
        }, Opcoes);
        using var conteudo = new StringContent(corpo, System.Text.Encoding.UTF8, "application/json");
        using var resposta = await _http.PostAsync("/v1/send", conteudo, cancellationToken).ConfigureAwait(false);
        var raiz = await LerAsync(resposta, cancellationToken).ConfigureAwait(false);
        // Returns an empty string instead of throwing when jobId is missing or not a string, so
        // callers must check it before polling.
        return raiz.TryGetProperty("jobId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() ?? string.Empty : string.Empty;
    }

    /// <summary>Le a missao pelo id, ou <c>null</c> quando o Motor ja a expirou da memoria.</summary>
    public async Task<MissaoDoWhatsApp?> LerMissaoAsync(string id, CancellationToken cancellationToken = default)
    {
        // The id is escaped so characters such as "/" or spaces stay inside one path segment.
        using var resposta = await _http.GetAsync("/v1/jobs/" + Uri.EscapeDataString(id), cancellationToken).ConfigureAwait(false);
        // 404 is handled before LerAsync, which would otherwise throw ErroDoMotorWhatsApp for it.
        if (resposta.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        var raiz = await LerAsync(resposta, cancellationToken).ConfigureAwait(false);
        // percent goes through Numero, so a numeric string such as "42" also works, and anything
        // unparseable becomes 0.
        return new MissaoDoWhatsApp(
            Texto(raiz, "id") ?? id,
            Texto(raiz, "state") ?? "queued",
            Texto(raiz, "phase") ?? string.Empty,
            (int)Numero(raiz, "percent"),
            Texto(raiz, "errorMessage"));
    }

    /// <summary>Pede o desligamento gracioso (o Motor fecha a resposta antes de cair).</summary>
    public async Task DesligarAsync()
    {
        try
        {
            using var conteudo = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
            // Uses CancellationToken.None so no caller token can abort the shutdown. The client
            // timeout still bounds it and surfaces as TaskCanceledException, which the catch below
            // absorbs.
            using var resposta = await _http.PostAsync("/v1/shutdown", conteudo, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception erro) when (erro is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // O processo pode cair antes de responder: e o desfecho esperado.
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// A null corpo selects GET; any other value selects POST.
    /// </summary>
    private async Task<EstadoDoMotorWhatsApp> PedirEstadoAsync(string rota, object? corpo, CancellationToken cancellationToken)
    {
        HttpResponseMessage resposta;
        if (corpo is null)
        {
            resposta = await _http.GetAsync(rota, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            using var conteudo = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
            resposta = await _http.PostAsync(rota, conteudo, cancellationToken).ConfigureAwait(false);
        }
        // The response is disposed on both paths, after its body has been read.
        using (resposta)
        {
            var raiz = await LerAsync(resposta, cancellationToken).ConfigureAwait(false);
            string? telefone = null, nome = null;
            if (raiz.TryGetProperty("me", out var eu) && eu.ValueKind == JsonValueKind.Object)
            {
                telefone = Texto(eu, "phone");
                nome = Texto(eu, "name");
            }
            return new EstadoDoMotorWhatsApp(
                Texto(raiz, "state") ?? "unknown",
                Texto(raiz, "detail") ?? string.Empty,
                telefone,
                nome,
                Texto(raiz, "lastError"),
                raiz.TryGetProperty("sessionSaved", out var salva) && salva.ValueKind == JsonValueKind.True,
                raiz.TryGetProperty("engine", out var eng) ? Texto(eng, "version") ?? string.Empty : string.Empty);
        }
    }

    /// <summary>O QR code, se a fase atual pedir pareamento e o Motor ja tiver um.</summary>
    public static QrDoWhatsApp? LerQr(JsonElement raiz)
    {
        // A missing or non-object qr means there is no pairing code to show.
        if (!raiz.TryGetProperty("qr", out var qr) || qr.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var modulos = Texto(qr, "modules");
        var tamanho = (int)Numero(qr, "size");
        // Empty modules or a non-positive size returns null, so the screen never gets a grid it
        // cannot draw. The expiry falls back to 0 when it is absent.
        return string.IsNullOrEmpty(modulos) || tamanho <= 0
            ? null
            : new QrDoWhatsApp(Texto(qr, "code") ?? string.Empty, tamanho, modulos, (int)Numero(qr, "expiresInSeconds"));
    }

    private static async Task<JsonElement> LerAsync(HttpResponseMessage resposta, CancellationToken cancellationToken)
    {
        // The body is read whatever the status, so that the error block can be used.
        var conteudo = await resposta.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // An empty or whitespace body is treated as an empty object. A non-JSON body makes Parse
        // throw JsonException before the status is checked.
        using var documento = JsonDocument.Parse(string.IsNullOrWhiteSpace(conteudo) ? "{}" : conteudo);
        // Clone copies the root out of the document, which is disposed when this method returns.
        var raiz = documento.RootElement.Clone();
        if (!resposta.IsSuccessStatusCode)
        {
            var codigo = "erro_motor";
            // For example, a 502 with no error block yields code "erro_motor" and the message
            // "Falha do motor do WhatsApp (HTTP 502).".
            var mensagem = $"Falha do motor do WhatsApp (HTTP {(int)resposta.StatusCode}).";
            if (raiz.TryGetProperty("error", out var erro))
            {
                // Code and message each fall back on their own, so a reply with only error.message
                // keeps the default code.
                codigo = Texto(erro, "code") ?? codigo;
                mensagem = Texto(erro, "message") ?? mensagem;
            }
            throw new ErroDoMotorWhatsApp(codigo, mensagem);
        }
        return raiz;
    }

    private static string? Texto(JsonElement elemento, string propriedade)
    {
        // A non-object element, such as an "engine" that is a string, yields null instead of
        // letting TryGetProperty throw.
        if (elemento.ValueKind != JsonValueKind.Object || !elemento.TryGetProperty(propriedade, out var valor))
        {
            return null;
        }
        // Numbers keep their raw JSON text, so 12.50 stays "12.50". Objects and arrays come back
        // as their JSON text, and JSON null gives null.
        return valor.ValueKind switch
        {
            JsonValueKind.String => valor.GetString(),
            JsonValueKind.Number => valor.ToString(),
            JsonValueKind.Null => null,
            _ => valor.ToString()
        };
    }

    private static long Numero(JsonElement elemento, string propriedade)
    {
        // Missing properties and non-object elements read as 0, which callers such as LerQr treat
        // as absent.
        if (elemento.ValueKind != JsonValueKind.Object || !elemento.TryGetProperty(propriedade, out var valor))
        {
            return 0;
        }
        // Integers only: 12.5, a value beyond the long range and "abc" all give 0.
        return valor.ValueKind switch
        {
            JsonValueKind.Number when valor.TryGetInt64(out var numero) => numero,
            JsonValueKind.String when long.TryParse(valor.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var numero) => numero,
            _ => 0
        };
    }

    /// <summary>
    /// Created once and reused by every serialization in this class.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new(JsonSerializerDefaults.Web);
}
