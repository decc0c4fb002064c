using System.Diagnostics.CodeAnalysis;
using OblaVo.Core.Models;

namespace OblaVo.Core.Uploads;

/// <summary>
/// Informa os campos que autorizam o processamento remoto sem expor bytes ou objeto do armazenamento.
/// </summary>
public sealed record UploadTransportRequest
{
    /// <summary>
    /// Identifica o item na fila local.
    /// </summary>
    public required long QueueItemId { get; init; }

    /// <summary>
    /// Preserva a data local de criação do item, quando a mídia provém de captura.
    /// </summary>
    public DateTimeOffset? CreatedUtc { get; init; }

    /// <summary>
    /// Identifica o job persistido, sem clínica, médico ou nome de paciente.
    /// </summary>
    public required long JobId { get; init; }

    /// <summary>
    /// Identifica o procedimento local, quando a mídia foi classificada antes do envio.
    /// </summary>
    public long? ProcedureId { get; init; }

    /// <summary>
    /// Distingue imagens de vídeos entre mídias que compartilham identificadores locais.
    /// </summary>
    public required UploadMediaKind MediaKind { get; init; }

    /// <summary>
    /// Associa o arquivo aos metadados locais que informaram a mídia.
    /// </summary>
    public long? MediaRecordId { get; init; }

    /// <summary>
    /// Identifica o tamanho verificado do original.
    /// </summary>
    public required long FileSizeBytes { get; init; }

    /// <summary>
    /// Permite ao receptor comparar bytes transferidos sem depender do caminho local.
    /// </summary>
    public required string ContentSha256 { get; init; }

    /// <summary>
    /// Reaplica a chave estável do item em tentativas repetidas.
    /// </summary>
    public required string IdempotencyKey { get; init; }
}

/// <summary>
/// Representa uma falha do transporte de upload, com código técnico e indicação de repetição.
/// </summary>
/// <param name="errorCode">Código técnico persistido sem caminho local, conteúdo de mídia ou objeto de assinatura.</param>
/// <param name="isTransient">Informa se o erro deve preservar a sessão local para repetição.</param>
/// <param name="retryAfter">Define o intervalo mínimo informado pelo receptor ou pelo canal.</param>
/// <param name="innerException">Contexto técnico sem exigir que chamadores conheçam o cliente HTTP.</param>
public sealed class UploadTransportException(
    string errorCode,
    bool isTransient,
    TimeSpan? retryAfter = null,
    Exception? innerException = null) : Exception(DefaultMessage, innerException)
{
    /// <summary>
    /// Every failure shares this fixed message, so Message never varies with the code, a local path
    /// or media content; callers tell failures apart by ErrorCode, IsTransient and RetryAfter. A
    /// null, empty or whitespace code makes the constructor throw ArgumentException instead of
    /// creating the exception.
    /// </summary>
    private const string DefaultMessage = "O transporte de upload informou uma falha.";

    /// <summary>
    /// Código local de falha.
    /// </summary>
    public string ErrorCode { get; } = !string.IsNullOrWhiteSpace(errorCode)
        ? errorCode
        : throw new ArgumentException("O código da falha é obrigatório.", nameof(errorCode));

    /// <summary>
    /// Indica se o item deve voltar para uma nova tentativa.
    /// </summary>
    public bool IsTransient { get; } = isTransient;

    /// <summary>
    /// Intervalo mínimo antes da próxima tentativa.
    /// </summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;
}

/// <summary>
/// Substitui o transporte real até o contrato vigente e o ambiente de homologação existirem.
/// </summary>
public sealed class UnconfiguredUploadTransport : IUploadTransport
{
    /// <summary>
    /// The private constructor leaves Instance as the only object of this type, and it holds no
    /// state. IsConfigured is always false, and CheckHealthAsync always reports Unavailable with
    /// "transport_not_configured". UploadAsync never reads the request or the stream. It returns an
    /// already faulted task instead of throwing during the call, so the error surfaces only when
    /// the caller awaits. The failure is marked non-transient and has no RetryAfter, so the item is
    /// not flagged for another attempt.
    /// </summary>
    private UnconfiguredUploadTransport()
    {
    }

    /// <summary>
    /// Instância passiva que impede disponibilidade remota sem configuração completa.
    /// </summary>
    public static UnconfiguredUploadTransport Instance { get; } = new();

    /// <summary>
    /// Nunca finge sucesso enquanto o contrato real não substituir esta ponta operacional.
    /// </summary>
    public bool IsConfigured => false;

    /// <summary>
    /// Mantém a fila pausada com rótulo genérico até a configuração segura existir.
    /// </summary>
    public ValueTask<UploadTransportHealth> CheckHealthAsync(CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(UploadTransportHealth.Unavailable("transport_not_configured"));

    /// <summary>
    /// Falha antes do envio para ninguém interpretar autenticação simulada como sucesso.
    /// </summary>
    [SuppressMessage(
        "Performance",
        "CA1822:Mark members as static",
        Justification = "A implementação precisa permanecer atrás do contrato antes de um transporte ser substituído em uma troca isolada.")]
    public Task<UploadRemoteConfirmation> UploadAsync(
        UploadTransportRequest request,
        Stream content,
        CancellationToken cancellationToken = default) =>
        Task.FromException<UploadRemoteConfirmation>(new UploadTransportException("transport_not_configured", isTransient: false));
}
