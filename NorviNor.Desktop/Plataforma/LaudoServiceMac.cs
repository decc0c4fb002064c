/*
 * Reads and writes one report row per procedure in the "Laudo" table, opening a fresh connection
 * from the repository for each call after initializing it. ObterAsync returns a report keyed by
 * procedure id and turns read failures into InvalidOperationException. SalvarAsync inserts or
 * updates that row, raising Versao on each update, then reads the row back through ObterAsync to
 * return its Id, giving 0 on any handled failure. UltimoExameAsync hands back the first procedure
 * the repository query yields, or null.
 */
using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using SqlException = Microsoft.Data.Sqlite.SqliteException;

namespace NorviNor.Desktop.Plataforma;

public sealed class LaudoServiceMac
{
    /// <summary>
    /// Shared by all three methods; each call runs InitializeAsync on it before opening a
    /// connection.
    /// </summary>
    private readonly OblaVoRepository _repositorio;

    public LaudoServiceMac(OblaVoRepository repositorio)
    {
        _repositorio = repositorio ?? throw new System.ArgumentNullException(nameof(repositorio));
    }

    /// <summary>
    /// When no row exists this is not an error: the result keeps Id 0 and the default field values,
    /// which lets callers tell a stored report from a new one.
    /// </summary>
    public async Task<LaudoMac> ObterAsync(long idProcedimento, CancellationToken cancellationToken = default)
    {
        // Setting IdProcedimento up front means a missing row still yields an object SalvarAsync
        // can insert.
        var laudo = new LaudoMac { IdProcedimento = idProcedimento };
        try
        {
            await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);

            await using var conexao = await _repositorio.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var comando = conexao.CreateCommand();
            // COALESCE maps NULL columns to defaults so the GetString calls below never see a
            // database null; the column order fixes the ordinals 0 to 11 read below.
            comando.CommandText = """
                SELECT "Id", COALESCE("Status", 'rascunho'), COALESCE("Titulo", ''),
                       COALESCE("Indicacao", ''), COALESCE("Tecnica", ''), COALESCE("Achados", ''),
                       COALESCE("Conclusao", ''), COALESCE("Recomendacoes", ''), COALESCE("Observacoes", ''),
                       COALESCE("ProfissionalNome", ''), COALESCE("ProfissionalCRM", ''),
                       COALESCE("AtualizadoUtc", '')
                  FROM "Laudo"
                 WHERE "IdProcedimento" = @Id
                 LIMIT 1;
                """;
            comando.Parameters.AddWithValue("@Id", idProcedimento);

            await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Only the first row is read; the upsert's conflict target on IdProcedimento needs
            // that column to be unique, so there is at most one.
            if (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                laudo.Id = leitor.GetInt64(0);
                laudo.Status = leitor.GetString(1);
                laudo.Titulo = leitor.GetString(2);
                laudo.Indicacao = leitor.GetString(3);
                laudo.Tecnica = leitor.GetString(4);
                laudo.Achados = leitor.GetString(5);
                laudo.Conclusao = leitor.GetString(6);
                laudo.Recomendacoes = leitor.GetString(7);
                laudo.Observacoes = leitor.GetString(8);
                laudo.ProfissionalNome = leitor.GetString(9);
                laudo.ProfissionalCRM = leitor.GetString(10);
                laudo.AtualizadoUtc = leitor.GetString(11);
            }
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or IOException)
        {
            // A report that could not be read is not an empty one: handing back a blank report
            // would let the next save overwrite the stored one.
            throw new InvalidOperationException("Nao consegui ler o laudo do exame " + idProcedimento + ": " + ex.Message, ex);
        }

        return laudo;
    }

    /// <summary>
    /// Returns the stored row's Id, or 0 both for a non-positive procedure id and for a handled
    /// database or I/O failure.
    /// </summary>
    public async Task<long> SalvarAsync(LaudoMac laudo, CancellationToken cancellationToken = default)
    {
        // Rejected before touching the database, so no row is ever keyed by 0 or a negative id.
        if (laudo.IdProcedimento <= 0)
        {
            return 0;
        }

        try
        {
            await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);

            await using var conexao = await _repositorio.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var comando = conexao.CreateCommand();
            // Round-trip ISO 8601 text in UTC; on insert the same value fills both CriadoUtc and
            // AtualizadoUtc.
            var agora = System.DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            // On conflict CriadoUtc keeps its first value and Versao grows by one: a stored 3
            // becomes 4, a NULL becomes 2; a new row starts at 1.
            comando.CommandText = """
                INSERT INTO "Laudo" ("IdProcedimento", "Status", "Titulo", "Indicacao", "Tecnica", "Achados",
                                     "Conclusao", "Recomendacoes", "Observacoes", "ProfissionalNome",
                                     "ProfissionalCRM", "Versao", "CriadoUtc", "AtualizadoUtc")
                VALUES (@IdProcedimento, @Status, @Titulo, @Indicacao, @Tecnica, @Achados, @Conclusao,
                        @Recomendacoes, @Observacoes, @ProfissionalNome, @ProfissionalCRM, 1, @Agora, @Agora)
                ON CONFLICT("IdProcedimento") DO UPDATE SET
                    "Status" = excluded."Status",
                    "Titulo" = excluded."Titulo",
                    "Indicacao" = excluded."Indicacao",
                    "Tecnica" = excluded."Tecnica",
                    "Achados" = excluded."Achados",
                    "Conclusao" = excluded."Conclusao",
                    "Recomendacoes" = excluded."Recomendacoes",
                    "Observacoes" = excluded."Observacoes",
                    "ProfissionalNome" = excluded."ProfissionalNome",
                    "ProfissionalCRM" = excluded."ProfissionalCRM",
                    "Versao" = COALESCE("Laudo"."Versao", 1) + 1,
                    "AtualizadoUtc" = excluded."AtualizadoUtc";
                """;
            comando.Parameters.AddWithValue("@IdProcedimento", laudo.IdProcedimento);
            // A blank status falls back to the same default that ObterAsync uses for a NULL
            // column.
            comando.Parameters.AddWithValue("@Status", string.IsNullOrWhiteSpace(laudo.Status) ? "rascunho" : laudo.Status);
            // Null fields are written as empty text, matching what ObterAsync returns for missing
            // values.
            comando.Parameters.AddWithValue("@Titulo", laudo.Titulo ?? string.Empty);
            comando.Parameters.AddWithValue("@Indicacao", laudo.Indicacao ?? string.Empty);
            comando.Parameters.AddWithValue("@Tecnica", laudo.Tecnica ?? string.Empty);
            comando.Parameters.AddWithValue("@Achados", laudo.Achados ?? string.Empty);
            comando.Parameters.AddWithValue("@Conclusao", laudo.Conclusao ?? string.Empty);
            comando.Parameters.AddWithValue("@Recomendacoes", laudo.Recomendacoes ?? string.Empty);
            comando.Parameters.AddWithValue("@Observacoes", laudo.Observacoes ?? string.Empty);
            comando.Parameters.AddWithValue("@ProfissionalNome", laudo.ProfissionalNome ?? string.Empty);
            comando.Parameters.AddWithValue("@ProfissionalCRM", laudo.ProfissionalCRM ?? string.Empty);
            comando.Parameters.AddWithValue("@Agora", agora);

            await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // The upsert does not report the row id, so it is read back; if this read fails, its
            // InvalidOperationException is caught below and 0 is returned.
            var gravado = await ObterAsync(laudo.IdProcedimento, cancellationToken).ConfigureAwait(false);
            return gravado.Id;
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or IOException)
        {
            return 0;
        }
    }

    /// <summary>Obtém o primeiro exame devolvido pela consulta de procedimentos.</summary>
    public async Task<Procedimento?> UltimoExameAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Returns on the first item, so only the repository's ordering decides which procedure
            // comes back.
            foreach (var exame in await _repositorio.QueryProceduresAsync(null, cancellationToken).ConfigureAwait(false))
            {
                return exame;
            }
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or IOException)
        {
        }

        // Reached when the query yields nothing or a handled exception was swallowed.
        return null;
    }
}
