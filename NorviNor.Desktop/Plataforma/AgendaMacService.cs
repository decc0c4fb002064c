/*
 * Keeps CompromissoMac appointments in a JSON file under the root directory, loading it into
 * memory on first need and rewriting the whole file after every change. Each public method takes
 * the single-permit gate, loads the list if it is still empty, then reads or edits the in-memory
 * copy. Edits end with GravarAsync, which writes a temporary file and moves it over the target.
 */
using System.Globalization;
using System.Text.Json;
using OblaVo.Core.Storage;
namespace NorviNor.Desktop.Plataforma;
public sealed class AgendaMacService
{
    /// <summary>
    /// Reading matches JSON property names regardless of case, and writing produces indented
    /// output.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new(JsonSerializerDefaults.General)
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly string _arquivo;
    /// <summary>
    /// Each public operation holds the one permit from load to write, so concurrent calls never
    /// reload the list over a change or write it while another call changes it.
    /// </summary>
    private readonly SemaphoreSlim _porta = new(1, 1);
    private List<CompromissoMac> _itens = [];

    public AgendaMacService(OblaVoPaths caminhos)
    {
        ArgumentNullException.ThrowIfNull(caminhos);
        _arquivo = Path.Combine(caminhos.RootDirectory, "agenda-mac.json");
    }

    public string Arquivo => _arquivo;

    public async Task<IReadOnlyList<CompromissoMac>> ListarAsync(
        DateTime? de = null, DateTime? ate = null, CancellationToken cancellationToken = default)
    {
        await _porta.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await CarregarSePrecisoAsync(cancellationToken).ConfigureAwait(false);
            // The range covers whole days: times are dropped and the end becomes an exclusive
            // bound one day later. For de at 10 March 14:00 and no ate, items from 10 March 00:00
            // up to, but not including, 11 March 00:00 are returned. An ate before de gives none.
            var inicio = (de ?? DateTime.Today).Date;
            var fim = (ate ?? inicio).Date.AddDays(1);
            return _itens.Where(item => item.Quando >= inicio && item.Quando < fim)
                .OrderBy(item => item.Quando).ToList();
        }
        finally
        {
            _porta.Release();
        }
    }

    // Leitura da agenda completa, sem recorte de datas.
    public async Task<IReadOnlyList<CompromissoMac>> ListarTudoAsync(CancellationToken cancellationToken = default)
    {
        await _porta.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await CarregarSePrecisoAsync(cancellationToken).ConfigureAwait(false);
            return _itens.OrderBy(item => item.Quando).ToList();
        }
        finally
        {
            _porta.Release();
        }
    }

    public async Task<long> AgendarAsync(CompromissoMac compromisso, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(compromisso);
        await _porta.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await CarregarSePrecisoAsync(cancellationToken).ConfigureAwait(false);
            // A positive Id is kept as given; otherwise the next number after the largest stored
            // Id is used. So stored Ids 3 and 7 give 8, and an empty list gives 1.
            var id = compromisso.Id > 0 ? compromisso.Id : _itens.Count == 0 ? 1 : _itens.Max(item => item.Id) + 1;
            var gravado = compromisso with { Id = id };
            // Removing any item with that Id first makes the call an insert-or-replace and keeps
            // Ids unique.
            _itens.RemoveAll(item => item.Id == id);
            _itens.Add(gravado);
            await GravarAsync(cancellationToken).ConfigureAwait(false);
            return id;
        }
        finally
        {
            _porta.Release();
        }
    }

    public async Task AlterarStatusAsync(long id, string status, CancellationToken cancellationToken = default)
    {
        await _porta.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await CarregarSePrecisoAsync(cancellationToken).ConfigureAwait(false);
            var indice = _itens.FindIndex(item => item.Id == id);
            // An unknown Id is ignored without error and without writing the file; the status text
            // is stored as given.
            if (indice < 0)
            {
                return;
            }

            _itens[indice] = _itens[indice] with { Status = status };
            await GravarAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _porta.Release();
        }
    }

    public async Task<bool> ExcluirAsync(long id, CancellationToken cancellationToken = default)
    {
        await _porta.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await CarregarSePrecisoAsync(cancellationToken).ConfigureAwait(false);
            // Nothing is written when no item matched.
            if (_itens.RemoveAll(item => item.Id == id) <= 0)
            {
                return false;
            }

            await GravarAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _porta.Release();
        }
    }

    public async Task<int> ContarDoDiaAsync(DateTime dia, CancellationToken cancellationToken = default)
    {
        // This method takes no gate of its own: ListarAsync takes it, and SemaphoreSlim is not
        // reentrant, so holding it here would block forever.
        var itens = await ListarAsync(dia, dia, cancellationToken).ConfigureAwait(false);
        return itens.Count;
    }

    /// <summary>
    /// The list is considered loaded only when it has items, so an empty agenda makes every call
    /// check the file again. Runs under the gate taken by the public operation.
    /// </summary>
    private async Task CarregarSePrecisoAsync(CancellationToken cancellationToken)
    {
        if (_itens.Count > 0)
        {
            return;
        }

        try
        {
            if (!File.Exists(_arquivo))
            {
                _itens = [];
                return;
            }

            await using var fluxo = new FileStream(
                _arquivo, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            _itens = await JsonSerializer.DeserializeAsync<List<CompromissoMac>>(fluxo, Opcoes, cancellationToken).ConfigureAwait(false) ?? [];
        }
        catch (JsonException)
        {
            // Unreadable JSON counts as an empty agenda, so the next successful write replaces the
            // file with only the items added since.
            _itens = [];
        }
    }

    /// <summary>Runs under the gate taken by the public operation.</summary>
    private async Task GravarAsync(CancellationToken cancellationToken)
    {
        // A fresh name per write, opened with CreateNew, keeps the temporary file from colliding
        // with any existing file.
        var temporario = _arquivo + "." + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
            await using (var fluxo = new FileStream(
                             temporario, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                             64 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(fluxo, _itens, Opcoes, cancellationToken).ConfigureAwait(false);
                await fluxo.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Flush(true) also asks the operating system to push the data to disk before the
                // move.
                fluxo.Flush(true);
            }

            // The target is replaced only after the full contents are written, so a failed
            // serialization never leaves it half-written.
            File.Move(temporario, _arquivo, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. It survives only a
            // failed or cancelled write, and is removed here.
            if (File.Exists(temporario))
            {
                File.Delete(temporario);
            }
        }
    }
}
