using OblaVo.Core.Storage;
using Microsoft.Data.Sqlite;

namespace NorviNor.Desktop.Plataforma;

/// <summary>Totais do acervo local mostrados na tela inicial.</summary>
public sealed record AcervoResumo(long Exames, long Imagens, long Videos, long Laudos, string Mensagem)
{
    public string Texto => string.IsNullOrEmpty(Mensagem)
        ? "Acervo local: " + Exames + " exame(s), " + Imagens + " imagem(ns), " + Videos + " video(s) e " + Laudos + " laudo(s)."
        : Mensagem;
}

/// <summary>Le do banco deste computador quantos exames, imagens, videos e laudos estao ativos.</summary>
public sealed class PainelDoAcervoService
{
    private readonly OblaVoRepository _repositorio;

    public PainelDoAcervoService(OblaVoRepository repositorio)
    {
        _repositorio = repositorio ?? throw new ArgumentNullException(nameof(repositorio));
    }

    public async Task<AcervoResumo> CarregarAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteConnection conexao = await _repositorio.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand comando = conexao.CreateCommand();
            comando.CommandText = """
                SELECT (SELECT COUNT(*) FROM "Procedimento" WHERE COALESCE("Deletado", 0) = 0),
                       (SELECT COUNT(*) FROM "ProcedimentoImagem" WHERE COALESCE("Deletado", 0) = 0),
                       (SELECT COUNT(*) FROM "ProcedimentoVideo" WHERE COALESCE("Deletado", 0) = 0),
                       (SELECT COUNT(*) FROM "Laudo" l JOIN "Procedimento" p ON p."IdProcedimento" = l."IdProcedimento"
                         WHERE COALESCE(p."Deletado", 0) = 0);
                """;
            await using SqliteDataReader leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await leitor.ReadAsync(cancellationToken).ConfigureAwait(false);
            return new AcervoResumo(leitor.GetInt64(0), leitor.GetInt64(1), leitor.GetInt64(2), leitor.GetInt64(3), string.Empty);
        }
        catch (Exception erro) when (erro is SqliteException or InvalidOperationException or IOException)
        {
            return new AcervoResumo(0, 0, 0, 0, "Nao consegui ler o acervo local: " + erro.Message);
        }
    }
}
