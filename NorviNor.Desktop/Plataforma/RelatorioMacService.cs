/*
 * Builds a period report of exams from the local SQLite data. CarregarAsync turns the two dates
 * into yyyyMMdd strings and opens one connection from the repository. It then runs three counts
 * through ContarAsync and two top-ten rankings through RankingAsync on that connection, all with
 * the same @Inicio/@Fim parameters. Each helper catches its own query errors and yields 0 or an
 * empty list, so one failed query leaves the rest of the report intact. A caught failure outside
 * the helpers, such as while opening the connection, returns an empty summary that still carries
 * the period label.
 */
using System.Globalization;
using OblaVo.Core.Storage;
using Microsoft.Data.Sqlite;

namespace NorviNor.Desktop.Plataforma;

/// <summary>Leitura local só com atividade real. Sem paciente, médico ou entidade fictícia.</summary>
public sealed record RelatorioMacResumo(string Periodo, int Exames, int Pacientes, int LaudosFinalizados, IReadOnlyList<RankingMac> PorTipo, IReadOnlyList<RankingMac> PorCrm)
{
    /// <summary>
    /// Result used when loading fails; because Exames is 0, its Texto is the fixed no-exams
    /// message.
    /// </summary>
    public static RelatorioMacResumo Vazio { get; } = new(string.Empty, 0, 0, 0, Array.Empty<RankingMac>(), Array.Empty<RankingMac>());
    /// <summary>
    /// Only Exames decides the branch; for example 3 exams, 2 patients and 1 report give "3
    /// exame(s) · 2 paciente(s) · 1 laudo(s) finalizado(s)".
    /// </summary>
    public string Texto => Exames == 0 ? "Nenhum exame no período escolhido." : $"{Exames} exame(s) · {Pacientes} paciente(s) · {LaudosFinalizados} laudo(s) finalizado(s)";
}

/// <summary>Uma linha do ranking do relatorio: rotulo e quantidade de exames.</summary>
public sealed record RankingMac(string Rotulo, int Quantidade)
{
    public string Texto => Rotulo + ": " + Quantidade + " exame(s)";
}

public sealed class RelatorioMacService
{
    private readonly OblaVoRepository _repositorio;

    public RelatorioMacService(OblaVoRepository repositorio)
    {
        _repositorio = repositorio ?? throw new ArgumentNullException(nameof(repositorio));
    }

    public async Task<RelatorioMacResumo> CarregarAsync(DateTime de, DateTime ate, CancellationToken cancellationToken = default)
    {
        // The stored Data text is compared as a yyyyMMdd string, so both bounds use this order and
        // the invariant culture; the time of day is dropped and BETWEEN makes both ends inclusive.
        var inicio = de.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var fim = ate.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var periodo = de.Date.ToString("dd/MM/yyyy") + " a " + ate.Date.ToString("dd/MM/yyyy");

        try
        {
            await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);
            await using var conexao = await _repositorio.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The same tuples can be reused because every helper creates a fresh command and adds
            // them again.
            var parametros = new[] { ("@Inicio", (object)inicio), ("@Fim", (object)fim) };
            // Rows whose Deletado is NULL count as not deleted. Data must have at least 10
            // characters and is read as dd/MM/yyyy, so "05/03/2024" becomes "20240305" before the
            // range test.
            var exames = await ContarAsync(conexao, "SELECT COUNT(*) FROM \"Procedimento\" p\nWHERE COALESCE(p.\"Deletado\", 0) = 0\n  AND LENGTH(TRIM(COALESCE(p.\"Data\", ''))) >= 10\n  AND (SUBSTR(p.\"Data\", 7, 4) || SUBSTR(p.\"Data\", 4, 2) || SUBSTR(p.\"Data\", 1, 2)) BETWEEN @Inicio AND @Fim", parametros, cancellationToken).ConfigureAwait(false);
            // Patients are distinct names after trimming and upper-casing, so "ana " and "ANA"
            // count once; blank names are left out.
            var pacientes = await ContarAsync(conexao, "SELECT COUNT(*) FROM (SELECT DISTINCT UPPER(TRIM(COALESCE(p.\"Nome\", ''))) FROM \"Procedimento\" p\nWHERE COALESCE(p.\"Deletado\", 0) = 0\n  AND LENGTH(TRIM(COALESCE(p.\"Data\", ''))) >= 10\n  AND (SUBSTR(p.\"Data\", 7, 4) || SUBSTR(p.\"Data\", 4, 2) || SUBSTR(p.\"Data\", 1, 2)) BETWEEN @Inicio AND @Fim AND TRIM(COALESCE(p.\"Nome\", '')) <> '')", parametros, cancellationToken).ConfigureAwait(false);
            // This counts report rows, not procedures, whose status is one of the three values in
            // any letter case; a procedure with two such reports counts twice.
            var finalizados = await ContarAsync(conexao, "SELECT COUNT(*) FROM \"Laudo\" l JOIN \"Procedimento\" p ON p.\"IdProcedimento\" = l.\"IdProcedimento\" WHERE COALESCE(p.\"Deletado\", 0) = 0 AND LOWER(COALESCE(l.\"Status\", '')) IN ('finalizado', 'entregue', 'visualizado') AND LENGTH(TRIM(COALESCE(p.\"Data\", ''))) >= 10 AND (SUBSTR(p.\"Data\", 7, 4) || SUBSTR(p.\"Data\", 4, 2) || SUBSTR(p.\"Data\", 1, 2)) BETWEEN @Inicio AND @Fim", parametros, cancellationToken).ConfigureAwait(false);
            var porTipo = await RankingAsync(conexao, "COALESCE(NULLIF(TRIM(p.\"Tipo\"), ''), 'Sem tipo')", "FROM \"Procedimento\" p\nWHERE COALESCE(p.\"Deletado\", 0) = 0\n  AND LENGTH(TRIM(COALESCE(p.\"Data\", ''))) >= 10\n  AND (SUBSTR(p.\"Data\", 7, 4) || SUBSTR(p.\"Data\", 4, 2) || SUBSTR(p.\"Data\", 1, 2)) BETWEEN @Inicio AND @Fim", parametros, cancellationToken).ConfigureAwait(false);
            var porCrm = await RankingAsync(conexao, "COALESCE(NULLIF(TRIM(p.\"CRM\"), ''), 'Sem profissional')", "FROM \"Procedimento\" p\nWHERE COALESCE(p.\"Deletado\", 0) = 0\n  AND LENGTH(TRIM(COALESCE(p.\"Data\", ''))) >= 10\n  AND (SUBSTR(p.\"Data\", 7, 4) || SUBSTR(p.\"Data\", 4, 2) || SUBSTR(p.\"Data\", 1, 2)) BETWEEN @Inicio AND @Fim", parametros, cancellationToken).ConfigureAwait(false);
            return new RelatorioMacResumo(periodo, exames, pacientes, finalizados, porTipo, porCrm);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException)
        {
            return RelatorioMacResumo.Vazio with { Periodo = periodo };
        }
    }

    private static async Task<IReadOnlyList<RankingMac>> RankingAsync(SqliteConnection conexao, string expressao, string doPeriodo, (string Name, object Value)[] parametros, CancellationToken cancellationToken)
    {
        var linhas = new List<RankingMac>();
        try
        {
            await using var comando = conexao.CreateCommand();
            // GROUP BY uses the Rotulo alias; rows are sorted by count descending, ties by label
            // ascending, and cut to ten.
            comando.CommandText = "SELECT " + expressao + " AS Rotulo, COUNT(*) AS Quantidade " + doPeriodo + " GROUP BY Rotulo ORDER BY Quantidade DESC, Rotulo LIMIT 10";
            foreach (var p in parametros) { comando.Parameters.AddWithValue(p.Name, p.Value); }
            await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // A blank type or CRM already becomes a fallback label in SQL, so this NULL branch
            // only applies if the expression itself yields NULL.
            while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false)) { linhas.Add(new RankingMac(leitor.IsDBNull(0) ? "Não informado" : leitor.GetString(0), leitor.GetInt32(1))); }
        }
        catch (SqliteException) { }
        return linhas;
    }

    private static async Task<int> ContarAsync(SqliteConnection conexao, string sql, (string Name, object Value)[] parametros, CancellationToken cancellationToken)
    {
        try
        {
            await using var comando = conexao.CreateCommand();
            comando.CommandText = sql;
            foreach (var p in parametros) { comando.Parameters.AddWithValue(p.Name, p.Value); }
            var valor = await comando.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // A null or DBNull scalar is reported as 0; otherwise the COUNT value is converted to
            // int.
            return valor is null or DBNull ? 0 : Convert.ToInt32(valor, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or FormatException)
        {
            return 0;
        }
    }
}
