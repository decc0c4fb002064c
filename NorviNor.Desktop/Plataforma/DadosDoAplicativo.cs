/*
 * Chooses the folder where the app keeps its data and creates the local database there. Resolver
 * picks the folder: an environment variable comes first, then Application Support on macOS, then
 * the library default. PrepararAsync reports I/O, permission and invalid-operation failures as a
 * summary record instead of throwing them.
 */
using OblaVo.Core.Storage;

namespace NorviNor.Desktop.Plataforma;

public sealed record DadosDoAplicativoResumo(string Pasta, string Banco, bool BancoCriado, string Mensagem);

public static class DadosDoAplicativo
{
    public const string NomeDaPasta = "NorviNor";

    public static OblaVoPaths Resolver()
    {
        var raizConfigurada = Environment.GetEnvironmentVariable("OBLAVO_DATA_ROOT");
        if (!string.IsNullOrWhiteSpace(raizConfigurada))
        {
            // A non-blank override wins on every platform.
            return OblaVoPaths.FromRoot(raizConfigurada, false);
        }

        if (OperatingSystem.IsMacOS())
        {
            var suporte = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return OblaVoPaths.FromRoot(Path.Combine(
                suporte,
                "Library",
                "Application Support",
                NomeDaPasta), false);
        }

        return OblaVoPaths.ResolveDefault();
    }

    public static async Task<DadosDoAplicativoResumo> PrepararAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var caminhos = Resolver();
            var repositorio = new OblaVoRepository(new OblaVoDatabase(caminhos));
            await repositorio.InitializeAsync(cancellationToken).ConfigureAwait(false);
            // Checked after initialization so the summary reflects whether the database file
            // actually exists.
            var criado = File.Exists(caminhos.DatabasePath);
            return new DadosDoAplicativoResumo(
                caminhos.RootDirectory,
                caminhos.DatabasePath,
                criado,
                criado ? "Banco local pronto nesta pasta." : "As pastas foram criadas, mas o banco ainda não apareceu.");
        }
        catch (Exception erro) when (erro is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Empty paths and false mark failure; other exception types still propagate.
            return new DadosDoAplicativoResumo(string.Empty, string.Empty, false, "Não foi possível preparar os dados: " + erro.Message);
        }
    }
}
