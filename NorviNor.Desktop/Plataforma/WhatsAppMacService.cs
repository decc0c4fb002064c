/*
 * Keeps a list of WhatsApp messages in whatsapp-mac.json and offers helpers that normalize
 * Brazilian phone numbers and build wa.me links. Each operation first has CarregarAsync read the
 * file into memory, then changes the list in memory, and then has GravarAsync rewrite the whole
 * file. The semaphore covers only those file reads and writes, not the list edits between them.
 */
using System.Globalization;
using System.Text.Json;
using OblaVo.Core.Storage;

namespace NorviNor.Desktop.Plataforma;

/// <summary>Uma linha de mensagem do WhatsApp.</summary>
public sealed record MensagemWhatsApp
{
    public long Id { get; init; }
    public string Destino { get; init; } = string.Empty;
    public string Destinatario { get; init; } = string.Empty;
    public string Texto { get; init; } = string.Empty;
    public string Arquivo { get; init; } = string.Empty;
    /// <summary>
    /// An item read from JSON without this property keeps the local time at which it was
    /// deserialized.
    /// </summary>
    public DateTime CriadaEm { get; init; } = DateTime.Now;
    public string Situacao { get; init; } = "na fila";

    /// <summary>
    /// Texts longer than 48 characters show their first 48 followed by "...", and the date uses
    /// pt-BR day/month order.
    /// </summary>
    public string Linha =>
        $"{CriadaEm.ToString("dd/MM HH:mm", CultureInfo.GetCultureInfo("pt-BR"))}  {Destino}  [{Situacao}]  {(Texto.Length > 48 ? Texto[..48] + "..." : Texto)}";
}

public sealed class WhatsAppMacService
{
    /// <summary>
    /// Case-insensitive names let the file load even when property casing differs from the
    /// record's.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes =
        new(JsonSerializerDefaults.General) { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly string _arquivo;
    private readonly SemaphoreSlim _porta = new(1, 1);
    /// <summary>
    /// An empty list means nothing is loaded yet, so CarregarAsync reads the file again while it
    /// stays empty.
    /// </summary>
    private List<MensagemWhatsApp> _itens = [];

    public WhatsAppMacService(OblaVoPaths caminhos)
    {
        ArgumentNullException.ThrowIfNull(caminhos);
        _arquivo = Path.Combine(caminhos.RootDirectory, "whatsapp-mac.json");
    }

    public string Arquivo => _arquivo;

    /// <summary>Mantém só dígitos e acrescenta 55 nos telefones brasileiros sem DDI.</summary>
    public static string NormalizarTelefone(string? telefone)
    {
        var digitos = new string((telefone ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digitos.Length == 0) return string.Empty;
        // Only 12 or more digits count as already carrying country code 55; "5533334444" has 10,
        // so it still gets the prefix and becomes "555533334444".
        if (digitos.StartsWith("55", StringComparison.Ordinal) && digitos.Length >= 12) return digitos;
        // Ten or eleven digits are taken as area code plus number: "(11) 98765-4321" becomes
        // "11987654321" and then "5511987654321". Other lengths pass through unchanged.
        return digitos.Length is 10 or 11 ? "55" + digitos : digitos;
    }

    public static string MontarLink(string? telefone, string? texto)
    {
        var destino = NormalizarTelefone(telefone);
        var mensagem = Uri.EscapeDataString(texto ?? string.Empty);
        // An empty text escapes to an empty string and leaves the query off; "oi mundo" gives
        // "?text=oi%20mundo".
        return "https://wa.me/" + destino + (string.IsNullOrEmpty(mensagem) ? string.Empty : "?text=" + mensagem);
    }

    public async Task<IReadOnlyList<MensagemWhatsApp>> ListarAsync(CancellationToken cancellationToken = default)
    {
        await CarregarAsync(cancellationToken).ConfigureAwait(false);
        return _itens.OrderByDescending(item => item.CriadaEm).ToList();
    }

    public async Task<long> EnfileirarAsync(
        string destino,
        string destinatario,
        string texto,
        string arquivo,
        CancellationToken cancellationToken = default)
    {
        await CarregarAsync(cancellationToken).ConfigureAwait(false);
        // The new id is one above the highest existing one, so ids 1, 2 and 5 give 6; after the
        // highest id is deleted, that number can be handed out again.
        var id = _itens.Count == 0 ? 1L : _itens.Max(item => item.Id) + 1L;
        _itens.Add(new MensagemWhatsApp
        {
            Id = id,
            Destino = NormalizarTelefone(destino),
            Destinatario = destinatario ?? string.Empty,
            Texto = texto ?? string.Empty,
            Arquivo = arquivo ?? string.Empty
        });
        await GravarAsync(cancellationToken).ConfigureAwait(false);
        return id;
    }

    public async Task MarcarSituacaoAsync(long id, string situacao, CancellationToken cancellationToken = default)
    {
        await CarregarAsync(cancellationToken).ConfigureAwait(false);
        var indice = _itens.FindIndex(item => item.Id == id);
        // An unknown id is ignored and the file is not rewritten.
        if (indice < 0) return;
        // Records are immutable, so the entry is replaced by a copy that carries the new status.
        _itens[indice] = _itens[indice] with { Situacao = situacao };
        await GravarAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> ExcluirAsync(long id, CancellationToken cancellationToken = default)
    {
        await CarregarAsync(cancellationToken).ConfigureAwait(false);
        // When nothing was removed there is nothing to save, so the file is left untouched.
        if (_itens.RemoveAll(item => item.Id == id) <= 0) return false;
        await GravarAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task CarregarAsync(CancellationToken cancellationToken)
    {
        // Once the list holds items, later calls skip the file and use the list in memory.
        if (_itens.Count != 0) return;
        await _porta.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_arquivo))
            {
                _itens = [];
                return;
            }
            await using var fluxo = new FileStream(
                _arquivo,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                65536,
                FileOptions.Asynchronous);
            // A file that holds JSON null yields an empty list instead of null.
            _itens = await JsonSerializer.DeserializeAsync<List<MensagemWhatsApp>>(fluxo, Opcoes, cancellationToken)
                .ConfigureAwait(false) ?? [];
        }
        catch (JsonException)
        {
            // A file that cannot be parsed is treated as empty, and the next write replaces it.
            _itens = [];
        }
        finally
        {
            _porta.Release();
        }
    }

    private async Task GravarAsync(CancellationToken cancellationToken)
    {
        await _porta.WaitAsync(cancellationToken).ConfigureAwait(false);
        // A unique name keeps two writes from sharing a temporary file, and FileMode.CreateNew
        // fails rather than overwrite an existing one.
        var temporario = _arquivo + "." + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
            await using (var fluxo = new FileStream(
                             temporario,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             65536,
                             FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(fluxo, _itens, Opcoes, cancellationToken).ConfigureAwait(false);
                await fluxo.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Flush(true) asks the operating system to push the data to disk before the
                // rename.
                fluxo.Flush(true);
            }
            // The target is replaced only after a full write, so it holds either the old list or
            // the new one and never a half-written file.
            File.Move(temporario, _arquivo, overwrite: true);
        }
        finally
        {
            // The temporary file is still here only when an error stopped the write before the
            // move, and deleting it leaves no stray .tmp file.
            if (File.Exists(temporario))
            {
                File.Delete(temporario);
            }
            _porta.Release();
        }
    }
}
