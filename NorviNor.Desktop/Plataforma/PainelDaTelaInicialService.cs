using System.Globalization;
using OblaVo.Core.Storage;
using Microsoft.Data.Sqlite;

namespace NorviNor.Desktop.Plataforma;

/// <summary>Os textos do painel da tela inicial.</summary>
public sealed record PainelMac(string ResumoDoDia, string ResumoDoMes, string ResumoDaMidia, string ResumoDaNuvem, string Limpeza);

/// <summary>
/// Contadores reais do acervo local para a tela inicial: exames do dia e do mes (pela coluna
/// "Data", gravada como dd/MM/yyyy), laudos finalizados, midia ativa e fila de envio.
/// </summary>
public sealed class PainelDaTelaInicialService
{
    private readonly OblaVoRepository _repositorio;

    public PainelDaTelaInicialService(OblaVoRepository repositorio)
    {
        _repositorio = repositorio ?? throw new ArgumentNullException(nameof(repositorio));
    }

    /// <summary>Painel com os agendamentos do dia e a situacao da limpeza ja lidos pelo chamador.</summary>
    public async Task<PainelMac> CarregarAsync(int agendadosHoje, string limpeza, CancellationToken cancellationToken = default)
    {
        DateTime hoje = DateTime.Today;
        string dia = hoje.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        string mes = hoje.ToString("MM/yyyy", CultureInfo.InvariantCulture);
        await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection conexao = await _repositorio.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        const string Ativos = "COALESCE(p.\"Deletado\", 0) = 0";
        long examesDoDia = await ContarAsync(conexao, "SELECT COUNT(*) FROM \"Procedimento\" p WHERE " + Ativos + " AND SUBSTR(p.\"Data\", 1, 10) = @dia", cancellationToken, ("@dia", dia)).ConfigureAwait(false);
        long examesDoMes = await ContarAsync(conexao, "SELECT COUNT(*) FROM \"Procedimento\" p WHERE " + Ativos + " AND SUBSTR(p.\"Data\", 4, 7) = @mes", cancellationToken, ("@mes", mes)).ConfigureAwait(false);
        long laudosDoMes = await ContarAsync(conexao, "SELECT COUNT(*) FROM \"Laudo\" l JOIN \"Procedimento\" p ON p.\"IdProcedimento\" = l.\"IdProcedimento\" WHERE " + Ativos + " AND LOWER(COALESCE(l.\"Status\", '')) IN ('finalizado', 'entregue', 'visualizado') AND SUBSTR(p.\"Data\", 4, 7) = @mes", cancellationToken, ("@mes", mes)).ConfigureAwait(false);
        long imagens = await ContarAsync(conexao, "SELECT COUNT(*) FROM \"ProcedimentoImagem\" WHERE COALESCE(\"Deletado\", 0) = 0", cancellationToken).ConfigureAwait(false);
        long videos = await ContarAsync(conexao, "SELECT COUNT(*) FROM \"ProcedimentoVideo\" WHERE COALESCE(\"Deletado\", 0) = 0", cancellationToken).ConfigureAwait(false);
        long naFila = await ContarAsync(conexao, "SELECT COUNT(*) FROM \"UploadQueueItem\" WHERE \"ConfirmedUtc\" IS NULL", cancellationToken).ConfigureAwait(false);
        long confirmados = await ContarAsync(conexao, "SELECT COUNT(*) FROM \"UploadQueueItem\" WHERE \"ConfirmedUtc\" IS NOT NULL", cancellationToken).ConfigureAwait(false);

        return new PainelMac(
            "Hoje: " + examesDoDia + " exame(s) no acervo e " + agendadosHoje + " agendamento(s).",
            "Mes " + mes + ": " + examesDoMes + " exame(s), " + laudosDoMes + " laudo(s) finalizado(s).",
            "Midia: " + imagens + " imagem(ns) e " + videos + " video(s) no computador.",
            "Nuvem: " + naFila + " arquivo(s) na fila, " + confirmados + " confirmado(s).",
            limpeza);
    }

    /// <summary>
    /// Painel lido inteiro daqui: a agenda do dia vem da pasta de dados do repositorio e a limpeza
    /// e a registrada para o exame informado.
    /// </summary>
    public async Task<PainelMac> CarregarAsync(long procedimentoId, string nomePaciente, CancellationToken cancellationToken = default)
    {
        int agendados = await new AgendaMacService(_repositorio.Database.Paths).ContarDoDiaAsync(DateTime.Today, cancellationToken).ConfigureAwait(false);
        await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);
        long limpezas;
        await using (SqliteConnection conexao = await _repositorio.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
            limpezas = await ContarAsync(conexao, "SELECT COUNT(*) FROM \"EquipamentoLimpeza\" WHERE \"Deletado\" = 0 AND \"IdProcedimento\" = @id", cancellationToken, ("@id", procedimentoId)).ConfigureAwait(false);
        }
        string limpeza = "Exame " + procedimentoId + " (" + nomePaciente + "): " + limpezas + " limpeza(s) registrada(s).";
        return await CarregarAsync(agendados, limpeza, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<long> ContarAsync(SqliteConnection conexao, string sql, CancellationToken cancellationToken, params (string Nome, object Valor)[] parametros)
    {
        await using SqliteCommand comando = conexao.CreateCommand();
        comando.CommandText = sql + ";";
        foreach (var parametro in parametros) { comando.Parameters.AddWithValue(parametro.Nome, parametro.Valor); }
        object? resultado = await comando.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return resultado is null or DBNull ? 0 : Convert.ToInt64(resultado, CultureInfo.InvariantCulture);
    }
}
