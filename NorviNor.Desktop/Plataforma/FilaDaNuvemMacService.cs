/*
 * Reads the local SQLite upload queue for the cloud tab without changing it. ResumoAsync combines
 * a one-line description of the cloud settings with three COUNT queries on UploadQueueItem, all
 * run over one connection through ContarAsync. ListarAsync turns the newest rows into display
 * records, using Situacao to map each numeric state to a label. Both methods call InitializeAsync
 * on a repository that the constructor builds from the same OblaVoPaths that
 * DescreverConfiguracaoAsync uses to load settings. Database, I/O and invalid-operation errors are
 * caught and become zeros, a message or a shorter list instead of exceptions.
 */
using System.Globalization;
using System.Text.Json;
using OblaVo.Core.Settings;
using OblaVo.Core.Storage;
using Microsoft.Data.Sqlite;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Serviço da aba Nuvem sobre a fila de envio da base local.
/// Esta versão apenas lê a fila.
/// </summary>
public sealed class FilaDaNuvemMacService
{
    private readonly OblaVoPaths _caminhos;
    /// <summary>
    /// The constructor builds this from the given paths rather than receiving it, so this service
    /// has its own repository and database object.
    /// </summary>
    private readonly OblaVoRepository _repositorio;

    public FilaDaNuvemMacService(OblaVoPaths caminhos)
    {
        _caminhos = caminhos ?? throw new ArgumentNullException(nameof(caminhos));
        _repositorio = new OblaVoRepository(new OblaVoDatabase(caminhos));
    }

    public async Task<ResumoDaNuvem> ResumoAsync(CancellationToken cancellationToken = default)
    {
        // This is read before the try block so the settings description is still available when
        // the queue cannot be read, and the catch below appends the error to it.
        string configuracao = await DescreverConfiguracaoAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);

            await using SqliteConnection conexao = await _repositorio.Database
                .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

            // A row counts as pending whenever ConfirmedUtc is null, whatever its State; all three
            // counts share this one connection.
            int naFila = await ContarAsync(conexao,
                """SELECT COUNT(*) FROM "UploadQueueItem" WHERE "ConfirmedUtc" IS NULL;""",
                cancellationToken).ConfigureAwait(false);

            int confirmados = await ContarAsync(conexao,
                """SELECT COUNT(*) FROM "UploadQueueItem" WHERE "ConfirmedUtc" IS NOT NULL;""",
                cancellationToken).ConfigureAwait(false);

            // This counts confirmed rows whose DeletionState, with null read as 0, is below 2,
            // which are the confirmed items that Situacao labels as still awaiting local removal.
            int estadoDeConfirmado = await ContarAsync(conexao,
                """SELECT COUNT(*) FROM "UploadQueueItem" WHERE "ConfirmedUtc" IS NOT NULL AND COALESCE("DeletionState",0) < 2;""",
                cancellationToken).ConfigureAwait(false);

            return new ResumoDaNuvem(naFila, confirmados, estadoDeConfirmado, configuracao);
        }
        catch (Exception erro) when (
            erro is SqliteException or InvalidOperationException or IOException)
        {
            // Every count falls back to zero, so only the appended message tells an unreadable
            // queue apart from an empty one.
            return new ResumoDaNuvem(0, 0, 0, configuracao + " (nao consegui ler a fila: " + erro.Message + ")");
        }
    }

    public async Task<IReadOnlyList<ItemDaFila>> ListarAsync(
        int limite = 50,
        CancellationToken cancellationToken = default)
    {
        // The list is created outside the try so that rows read before a failure are still
        // returned.
        List<ItemDaFila> itens = new();

        try
        {
            await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);

            await using SqliteConnection conexao = await _repositorio.Database
                .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand comando = conexao.CreateCommand();

            // COALESCE turns null numeric columns into 0, so the loop can call GetInt64 without
            // null checks; only LocalPath, LastError and ConfirmedUtc can arrive as null.
            comando.CommandText = """
                SELECT "LocalPath", COALESCE("FileSizeBytes",0), COALESCE("State",0), COALESCE("AttemptCount",0),
                       "LastError", "ConfirmedUtc", COALESCE("DeletionState",0)
                  FROM "UploadQueueItem"
                 ORDER BY "Id" DESC
                 LIMIT @limite;
                """;
            // This keeps the row count between 1 and 500: a limit of 0 becomes 1 and a limit of
            // 1000 becomes 500.
            comando.Parameters.AddWithValue("@limite", Math.Clamp(limite, 1, 500));

            await using SqliteDataReader leitor = await comando.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string caminho = leitor.IsDBNull(0) ? string.Empty : leitor.GetString(0);
                long bytes = leitor.GetInt64(1);
                long estado = leitor.GetInt64(2);
                long tentativas = leitor.GetInt64(3);
                string erro = leitor.IsDBNull(4) ? string.Empty : leitor.GetString(4);
                // Only whether ConfirmedUtc is present matters here; its value is never read.
                bool confirmado = !leitor.IsDBNull(5);
                long exclusao = leitor.GetInt64(6);

                // Only the file name of the path is kept. The size is shown in mebibytes with one
                // decimal in pt-BR format, so 1572864 bytes gives 1.5, printed as "1,5 MB".
                itens.Add(new ItemDaFila(
                    Path.GetFileName(caminho),
                    (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " MB",
                    Situacao(estado, confirmado, exclusao),
                    tentativas + " tentativa(s)",
                    erro));
            }
        }
        catch (Exception erro) when (
            erro is SqliteException or InvalidOperationException or IOException)
        {
            // Banco indisponível: a lista volta com o que foi lido, sem derrubar a interface.
        }

        return itens;
    }

    private async Task<string> DescreverConfiguracaoAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Settings are loaded anew on every call, so each summary reflects the current
            // settings file.
            ApplicationSettings configuracoes = await new JsonSettingsStore(_caminhos)
                .LoadAsync(cancellationToken).ConfigureAwait(false);
            CloudSettings nuvem = configuracoes.Cloud;

            var partes = new List<string>
            {
                nuvem.AutomaticUploadEnabled ? "envio automatico ligado" : "envio automatico desligado",
                nuvem.ApiEndpoint is null ? "endereco da nuvem nao informado" : "nuvem em " + nuvem.ApiEndpoint,
                nuvem.AutomaticDeletionEnabled ? "exclusao local apos confirmacao ligada" : "exclusao local automatica desligada"
            };

            // The three phrases are joined with " | " and end with a period, for example
            // "Configuracao: envio automatico ligado | endereco da nuvem nao informado | exclusao
            // local automatica desligada."
            return "Configuracao: " + string.Join(" | ", partes) + ".";
        }
        catch (Exception erro) when (
            erro is IOException or InvalidOperationException or JsonException or InvalidDataException)
        {
            return "Configuracao: nao consegui ler settings.json (" + erro.Message + ").";
        }
    }

    /// <summary>
    /// The numbers are OblaVo.Core's item states: 0 awaiting preparation, 1 pending, 2 uploading,
    /// 3 retry, 4 succeeded (confirmed by the remote side), 5 failed. A confirmed item also tells
    /// whether its local original was removed (exclusao of 2 or more).
    /// </summary>
    private static string Situacao(long estado, bool confirmado, long exclusao) => estado switch
    {
        0 => "aguardando",
        1 => "na fila",
        2 => "enviando",
        3 => "nova tentativa",
        5 => "falhou",
        _ => "confirmado" + (exclusao >= 2 ? ", original removido" : ", aguardando remocao local")
    };

    /// <summary>
    /// This runs a scalar query on the caller's open connection and leaves that connection open. A
    /// null or DBNull result counts as 0; any other result is converted to int with the invariant
    /// culture.
    /// </summary>
    private static async Task<int> ContarAsync(
        SqliteConnection conexao,
        string sql,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand comando = conexao.CreateCommand();
        comando.CommandText = sql;
        object? valor = await comando.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return valor is null or DBNull ? 0 : Convert.ToInt32(valor, CultureInfo.InvariantCulture);
    }
}
