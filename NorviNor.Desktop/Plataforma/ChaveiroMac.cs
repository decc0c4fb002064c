namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Guarda segredos (senha SMTP do e-mail, chave do cofre da sessão do WhatsApp) no Chaveiro do
/// macOS por meio do <c>/usr/bin/security</c> — nada de arquivo de texto com a senha em claro.
/// </summary>
public static class ChaveiroMac
{
    /// <summary>
    /// Every secret of the app is stored under this service name. Changing it leaves the secrets
    /// already saved unreachable.
    /// </summary>
    public const string Servico = "co.oblavo.mac";

    /// <summary>Chave estável do segredo SMTP de uma conta — o usuário (e-mail) identifica.</summary>
    public static string ChaveDoEmail(string usuario)
        => string.IsNullOrWhiteSpace(usuario) ? "smtp-padrao" : $"smtp:{usuario.Trim().ToLowerInvariant()}";

    /// <summary>Grava (ou substitui) um segredo no Chaveiro. <c>-U</c> atualiza se já existir.</summary>
    public static async Task<ResultadoDeComando> GravarAsync(
        string conta,
        string senha,
        CancellationToken cancellationToken = default)
    {
        if (!MacSistema.EhMac)
        {
            // -1 marks that the command was never run, as opposed to a real exit code from the
            // tool.
            return new ResultadoDeComando(-1, string.Empty, "O Chaveiro so existe no macOS.");
        }

        // The secret goes to the tool as the value of -w. -U replaces an existing item for the
        // same account and service instead of failing.
        return await MacSistema.ExecutarAsync(
                "/usr/bin/security",
                new[] { "add-generic-password", "-a", conta, "-s", Servico, "-w", senha, "-U" },
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Lê um segredo do Chaveiro; vazio quando não está lá ou o uso foi negado.</summary>
    public static async Task<string> LerAsync(
        string conta,
        CancellationToken cancellationToken = default)
    {
        if (!MacSistema.EhMac)
        {
            return string.Empty;
        }

        // There is no error detail here; callers only see whether text came back.
        var resultado = await MacSistema.ExecutarAsync(
                "/usr/bin/security",
                new[] { "find-generic-password", "-a", conta, "-s", Servico, "-w" },
                cancellationToken)
            .ConfigureAwait(false);
        // The output is trimmed to drop the newline the tool prints after the secret. Any failure,
        // including a missing item or denied access, reads as empty.
        return resultado.Ok ? resultado.Saida.Trim() : string.Empty;
    }

    /// <summary>True quando o segredo existe e pôde ser lido por este aplicativo.</summary>
    public static async Task<bool> ExisteAsync(
        string conta,
        CancellationToken cancellationToken = default)
        => !string.IsNullOrEmpty(await LerAsync(conta, cancellationToken).ConfigureAwait(false));

    /// <summary>Remove o segredo do Chaveiro.</summary>
    public static async Task<ResultadoDeComando> RemoverAsync(
        string conta,
        CancellationToken cancellationToken = default)
    {
        if (!MacSistema.EhMac)
        {
            return new ResultadoDeComando(-1, string.Empty, "O Chaveiro so existe no macOS.");
        }

        return await MacSistema.ExecutarAsync(
                "/usr/bin/security",
                new[] { "delete-generic-password", "-a", conta, "-s", Servico },
                cancellationToken)
            .ConfigureAwait(false);
    }
}
