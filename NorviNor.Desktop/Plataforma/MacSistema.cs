using System.ComponentModel;
using System.Diagnostics;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Resultado de um comando externo.
/// </summary>
/// <param name="Codigo">Código de saída (-1 indica falha ao executar).</param>
/// <param name="Saida">Saída padrão.</param>
/// <param name="Erro">Saída de erro padrão.</param>
public sealed record ResultadoDeComando(int Codigo, string Saida, string Erro)
{
    /// <summary>Indica se o comando terminou com código 0.</summary>
    public bool Ok => Codigo == 0;

    /// <summary>Junta saída e erro para exibição em log ao usuário.</summary>
    public string Tudo
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Erro))
            {
                return Saida + Erro;
            }
            return Saida;
        }
    }
}

/// <summary>
/// Ponte entre o aplicativo e o sistema do Mac: executa comandos e abre o Finder.
/// Fora do macOS as aberturas retornam falso e os comandos falham de forma amigável.
/// </summary>
public static class MacSistema
{
    /// <summary>Verdadeiro quando o processo roda de fato em macOS.</summary>
    public static bool EhMac => OperatingSystem.IsMacOS();

    /// <summary>
    /// Executa um programa com argumentos, devolvendo saída, erro e código de saída.
    /// O cancelamento mata o processo. Argumentos vão como lista (sem concatenar
    /// texto), evitando injeção por nome de pasta com espaços ou aspas.
    /// </summary>
    public static async Task<ResultadoDeComando> ExecutarAsync(string programa,
        IReadOnlyList<string> argumentos, CancellationToken cancellationToken = default)
    {
        var info = new ProcessStartInfo
        {
            FileName = programa,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (string argumento in argumentos)
        {
            info.ArgumentList.Add(argumento);
        }

        try
        {
            using var processo = Process.Start(info);
            if (processo == null)
            {
                return new ResultadoDeComando(-1, string.Empty, "nao foi possivel iniciar " + programa);
            }

            Task<string> leituraSaida = processo.StandardOutput.ReadToEndAsync(cancellationToken);
            Task<string> leituraErro = processo.StandardError.ReadToEndAsync(cancellationToken);

            try
            {
                await processo.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    processo.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                }

                throw;
            }

            int codigo = processo.ExitCode;
            string saida = await leituraSaida.ConfigureAwait(false);
            string erro = await leituraErro.ConfigureAwait(false);
            return new ResultadoDeComando(codigo, saida, erro);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return new ResultadoDeComando(-1, string.Empty, ex.Message);
        }
    }

    /// <summary>Abre um caminho no Finder usando o comando do sistema.</summary>
    public static async Task<bool> AbrirNoFinderAsync(string caminho, CancellationToken cancellationToken = default)
    {
        if (!EhMac || string.IsNullOrWhiteSpace(caminho))
        {
            return false;
        }

        ResultadoDeComando resultado = await ExecutarAsync("/usr/bin/open", [caminho], cancellationToken).ConfigureAwait(false);
        return resultado.Ok;
    }

    /// <summary>Abre uma URL no navegador padrão usando o utilitário <c>open</c>.</summary>
    public static async Task<bool> AbrirUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        if (!EhMac || string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        ResultadoDeComando resultado = await ExecutarAsync("/usr/bin/open", [url], cancellationToken).ConfigureAwait(false);
        return resultado.Ok;
    }
}
