/*
 * Loads and saves a JSON settings record for the desktop app, covering equipment, cleaning
 * interval, email, voice and folder settings. ConfiguracoesMacService reads and writes
 * config-mac.json in the data root directory, and both operations wait on one shared semaphore, so
 * a load never runs while a save is replacing the file. Loaded and saved records both pass through
 * Ajustar, which fills blank folders from OblaVoPaths and resets out-of-range numbers to their
 * defaults. The static helpers turn the stored last-cleaning date into a day count and a status
 * message.
 */
using System.Globalization;
using System.Text.Json;
using OblaVo.Core.Storage;

namespace NorviNor.Desktop.Plataforma;

public sealed record ConfiguracoesMac
{
    public int Version { get; init; } = 1;
    public string EquipamentoNome { get; init; } = string.Empty;
    public string EquipamentoSerie { get; init; } = string.Empty;
    public string UltimaLimpeza { get; init; } = string.Empty;
    public int IntervaloLimpezaDias { get; init; } = 7;
    public string EmailServidor { get; init; } = string.Empty;
    public int EmailPorta { get; init; } = 587;
    public string EmailUsuario { get; init; } = string.Empty;
    public bool EmailUsaTls { get; init; } = true;
    public string EmailRemetente { get; init; } = string.Empty;
    public string EmailDestinatarioPadrao { get; init; } = string.Empty;
    public string EmailAssuntoPadrao { get; init; } = "Laudo OblaVo";
    public string EmailMensagemPadrao { get; init; } = "Ola! Segue o laudo do exame em anexo. Qualquer duvida estamos a disposicao.";
    public bool VozAtiva { get; init; } = true;
    public string VozIdioma { get; init; } = "pt-BR";
    /// <summary>
    /// No initializer, so the default is 0, and Ajustar accepts only -10 to 10.
    /// </summary>
    public int VozVelocidade { get; init; }
    public string PastaMidia { get; init; } = string.Empty;
    public string PastaLaudos { get; init; } = string.Empty;

    /// <summary>
    /// Built when the file is missing, holds JSON null or cannot be parsed.
    /// </summary>
    public static ConfiguracoesMac Padrao(OblaVoPaths caminhos)
    {
        return new ConfiguracoesMac
        {
            PastaMidia = caminhos.MediaDirectory,
            PastaLaudos = caminhos.ReportDirectory
        };
    }
}

public sealed class ConfiguracoesMacService
{
    /// <summary>
    /// Case-insensitive matching lets keys in any casing map onto the properties.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new(JsonSerializerDefaults.General)
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly OblaVoPaths _caminhos;
    /// <summary>
    /// A count of one means at most one load or save holds the file at a time.
    /// </summary>
    private readonly SemaphoreSlim _porta = new(1, 1);

    public ConfiguracoesMacService(OblaVoPaths caminhos)
    {
        _caminhos = caminhos ?? throw new ArgumentNullException(nameof(caminhos));
    }

    public string Arquivo => Path.Combine(_caminhos.RootDirectory, "config-mac.json");

    public async Task<ConfiguracoesMac> CarregarAsync(CancellationToken cancellationToken = default)
    {
        await _porta.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing file yields defaults and does not create the file.
            if (!File.Exists(Arquivo))
            {
                return ConfiguracoesMac.Padrao(_caminhos);
            }

            await using var fluxo = new FileStream(
                Arquivo,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                options: FileOptions.Asynchronous);
            var lida = await JsonSerializer.DeserializeAsync<ConfiguracoesMac>(
                fluxo,
                Opcoes,
                cancellationToken).ConfigureAwait(false);

            // A file containing the JSON literal null deserializes to null, so defaults are used
            // instead.
            return Ajustar(lida ?? ConfiguracoesMac.Padrao(_caminhos));
        }
        catch (JsonException)
        {
            // Only malformed JSON falls back to defaults; I/O errors propagate, and the finally
            // block still releases the semaphore.
            return ConfiguracoesMac.Padrao(_caminhos);
        }
        finally
        {
            _porta.Release();
        }
    }

    public async Task GravarAsync(ConfiguracoesMac configuracoes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuracoes);

        await _porta.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The temporary file sits beside the target, so the final move replaces the settings in
        // one step, and the GUID keeps the name unique.
        var temporario = Arquivo + "." + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".tmp";
        try
        {
            // The root directory may not exist before the first save.
            Directory.CreateDirectory(_caminhos.RootDirectory);
            await using (var fluxo = new FileStream(
                               temporario,
                               FileMode.CreateNew,
                               FileAccess.Write,
                               FileShare.None,
                               bufferSize: 64 * 1024,
                               options: FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(fluxo, Ajustar(configuracoes), Opcoes, cancellationToken)
                    .ConfigureAwait(false);
                await fluxo.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Asks the OS to commit the bytes to disk before the temporary file replaces the
                // real one.
                fluxo.Flush(flushToDisk: true);
            }

            // Runs only after a complete write, so a failed serialization leaves the previous file
            // untouched.
            File.Move(temporario, Arquivo, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone; this only removes leftovers from
            // a failed write.
            if (File.Exists(temporario)) File.Delete(temporario);
            _porta.Release();
        }
    }

    /// <summary>
    /// Parses with pt-BR conventions, so day comes before month. It returns -1 for empty or
    /// unparseable text, and a future date gives a negative count.
    /// </summary>
    public static int DiasDesdeLimpeza(ConfiguracoesMac configuracoes)
    {
        if (!DateTime.TryParse(
                configuracoes.UltimaLimpeza,
                CultureInfo.GetCultureInfo("pt-BR"),
                DateTimeStyles.None,
                out var ultima))
        {
            return -1;
        }

        return (int)(DateTime.Today - ultima.Date).TotalDays;
    }

    public static string SituacaoDaLimpeza(ConfiguracoesMac configuracoes)
    {
        var dias = DiasDesdeLimpeza(configuracoes);
        // Any negative count, including one from a future date, is reported as not registered.
        if (dias < 0) return "Limpeza do equipamento ainda nao registrada.";

        // Counts equal to the interval are overdue: with 7 days since cleaning and an interval of
        // 7, the result is "Limpeza vencida."
        var intervalo = Math.Max(1, configuracoes.IntervaloLimpezaDias);
        return "Ultima limpeza ha " + dias + " dia(s) (intervalo de " + intervalo + " dia(s))." +
               (dias < intervalo ? " Em dia." : " Limpeza vencida.");
    }

    /// <summary>
    /// For example, port 0 becomes 587, an interval of 400 becomes 7, and speed 15 becomes 0.
    /// </summary>
    private ConfiguracoesMac Ajustar(ConfiguracoesMac configuracoes)
    {
        var ajustada = configuracoes with
        {
            PastaMidia = string.IsNullOrWhiteSpace(configuracoes.PastaMidia)
                ? _caminhos.MediaDirectory
                : configuracoes.PastaMidia,
            PastaLaudos = string.IsNullOrWhiteSpace(configuracoes.PastaLaudos)
                ? _caminhos.ReportDirectory
                : configuracoes.PastaLaudos,
            IntervaloLimpezaDias = configuracoes.IntervaloLimpezaDias is < 1 or > 365
                ? 7
                : configuracoes.IntervaloLimpezaDias,
            EmailPorta = configuracoes.EmailPorta is < 1 or > 65535 ? 587 : configuracoes.EmailPorta,
            VozVelocidade = configuracoes.VozVelocidade is < -10 or > 10 ? 0 : configuracoes.VozVelocidade
        };
        return ajustada;
    }
}
