/*
 * Reads audit-trail events and soft-deleted exam records from the SQLite database behind the
 * repository, and appends new audit events to it. Each public method first awaits the repository's
 * initialization, then opens its own connection and runs one parameterized command, and disposes
 * the connection, command and reader before it returns. Stored timestamps go through EmData before
 * they are shown. SQLite, invalid-operation and IO errors are caught, so a listing returns
 * whatever rows it had read by then (possibly none) and a write returns false.
 */
using Microsoft.Data.Sqlite;
using OblaVo.Core.Storage;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Lê a trilha de auditoria e a lixeira de exames do banco e acrescenta eventos à trilha.
/// Falhas do banco não interrompem o trabalho: as listas voltam vazias e o registro devolve falso.
/// </summary>
public sealed class AuditoriaMacService
{
    /// <summary>
    /// The only state the instance holds; every method uses it to initialize and to open a fresh
    /// connection, so no connection is kept between calls.
    /// </summary>
    private readonly OblaVoRepository _repositorio;

    public AuditoriaMacService(OblaVoRepository repositorio)
    {
        _repositorio = repositorio ?? throw new ArgumentNullException(nameof(repositorio));
    }

    /// <summary>Eventos da trilha de auditoria do banco, do mais novo para o mais antigo.</summary>
    public async Task<IReadOnlyList<EventoDeAuditoria>> ListarEventosAsync(
        int limite = 60,
        CancellationToken cancellationToken = default)
    {
        var eventos = new List<EventoDeAuditoria>();
        try
        {
            await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);
            await using var conexao = await _repositorio.Database
                .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var comando = conexao.CreateCommand();
            // COALESCE turns NULL columns into empty strings, so GetString below never meets a
            // NULL, and an empty QuandoUtc comes back from EmData as an empty string.
            comando.CommandText = """
                SELECT COALESCE("QuandoUtc",''), COALESCE("Categoria",''), COALESCE("Acao",''), COALESCE("Nivel",''),
                       COALESCE("Paciente",''), COALESCE("Usuario",''), COALESCE("Descricao",'')
                  FROM "AuditoriaEvento"
                 ORDER BY "Id" DESC
                 LIMIT @limite;
                """;
            // The limit is kept within 1..500: 0 or -5 becomes 1, 1000 becomes 500, and the
            // default 60 passes unchanged.
            comando.Parameters.AddWithValue("@limite", Math.Clamp(limite, 1, 500));
            await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Reader columns are taken by position, so their order must match both the SELECT
                // list and the record's constructor; only column 0 is reformatted as a date.
                eventos.Add(new EventoDeAuditoria(
                    EmData(leitor.GetString(0)), leitor.GetString(1), leitor.GetString(2),
                    leitor.GetString(3), leitor.GetString(4), leitor.GetString(5), leitor.GetString(6)));
            }
        }
        catch (Exception erro) when (erro is SqliteException or InvalidOperationException or IOException)
        {
            // Banco indisponível aqui não impede trabalhar — devolve o que há (nada).
        }

        return eventos;
    }

    /// <summary>Exames que vieram marcados como apagados no banco (lixeira).</summary>
    public async Task<IReadOnlyList<ExameNaLixeira>> ListarLixeiraAsync(
        int limite = 60,
        CancellationToken cancellationToken = default)
    {
        // Filled row by row, so an error partway through the reader still returns the rows read
        // before it.
        var exames = new List<ExameNaLixeira>();
        try
        {
            await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);
            await using var conexao = await _repositorio.Database
                .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var comando = conexao.CreateCommand();
            comando.CommandText = """
                SELECT "IdProcedimento", COALESCE("Nome",''), COALESCE("Data",''),
                       COALESCE("DeletadoUtc",''), COALESCE("DeletadoPor",'')
                  FROM "Procedimento"
                 WHERE COALESCE("Deletado",0) <> 0
                 ORDER BY "IdProcedimento" DESC
                 LIMIT @limite;
                """;
            comando.Parameters.AddWithValue("@limite", Math.Clamp(limite, 1, 500));
            await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // DeletadoUtc (column 3) is the only value reformatted; Data is passed through
                // exactly as stored.
                exames.Add(new ExameNaLixeira(
                    leitor.GetInt64(0), leitor.GetString(1), leitor.GetString(2),
                    EmData(leitor.GetString(3)), leitor.GetString(4)));
            }
        }
        catch (Exception erro) when (erro is SqliteException or InvalidOperationException or IOException)
        {
        }

        return exames;
    }

    /// <summary>
    /// Acrescenta um evento à trilha de auditoria do banco, com o usuário do sistema e o
    /// instante em UTC.
    /// </summary>
    public async Task<bool> RegistrarAsync(
        string categoria,
        string acao,
        string descricao,
        long? idProcedimento = null,
        string? paciente = null,
        string nivel = "informativo",
        CancellationToken cancellationToken = default)
    {
        try
        {
            await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);
            await using var conexao = await _repositorio.Database
                .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var comando = conexao.CreateCommand();
            comando.CommandText = """
                INSERT INTO "AuditoriaEvento"
                    ("QuandoUtc", "Categoria", "Acao", "Descricao", "IdProcedimento", "Paciente", "Usuario", "Nivel", "CriadoUtc")
                VALUES (@quando, @categoria, @acao, @descricao, @procedimento, @paciente, @usuario, @nivel, @criado);
                """;
            // One instant fills both QuandoUtc and CriadoUtc, so the two columns always agree. The
            // round-trip "o" format keeps the offset, which EmData parses back.
            var agora = DateTimeOffset.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            comando.Parameters.AddWithValue("@quando", agora);
            comando.Parameters.AddWithValue("@categoria", categoria ?? string.Empty);
            comando.Parameters.AddWithValue("@acao", acao ?? string.Empty);
            comando.Parameters.AddWithValue("@descricao", descricao ?? string.Empty);
            // A missing procedure or patient is stored as SQL NULL rather than an empty value.
            comando.Parameters.AddWithValue("@procedimento", (object?)idProcedimento ?? DBNull.Value);
            comando.Parameters.AddWithValue("@paciente", (object?)paciente ?? DBNull.Value);
            comando.Parameters.AddWithValue("@usuario", Environment.UserName);
            // A blank or whitespace-only level falls back to the same default as the parameter.
            comando.Parameters.AddWithValue("@nivel", string.IsNullOrWhiteSpace(nivel) ? "informativo" : nivel);
            comando.Parameters.AddWithValue("@criado", agora);
            // True only when the insert reports at least one affected row.
            return await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) > 0;
        }
        catch (Exception erro) when (erro is SqliteException or InvalidOperationException or IOException)
        {
            // Trilha é importante, mas falhar gravando nela não trava o que está sendo feito.
            return false;
        }
    }

    /// <summary>
    /// A value with no offset is taken as UTC, converted to the machine's local time and shown as
    /// dd/MM/yyyy HH:mm. With a local offset of UTC-3, a 15:00 UTC stamp shows as 12:00. Text that
    /// does not parse is returned unchanged, and blank text becomes an empty string.
    /// </summary>
    private static string EmData(string valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return string.Empty;
        }

        return DateTime.TryParse(valor, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var instante)
            ? instante.ToLocalTime().ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))
            : valor;
    }
}
