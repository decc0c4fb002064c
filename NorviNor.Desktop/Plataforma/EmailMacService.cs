/*
 * Builds SMTP settings from the app configuration and a password read through ChaveiroMac, then
 * sends an e-mail with file attachments and reports the outcome as a ResultadoDoEmail instead of
 * throwing. ParametrosAsync fetches the password and passes it to ParametrosDeEmail.De, which
 * trims the fields and fills in defaults. EnviarAsync checks the recipient and Configurado before
 * handing off to EnviarInternoAsync. That method attaches only files that exist, and it turns the
 * listed SMTP, format, I/O and socket exceptions into a failure result. Any other exception still
 * reaches the caller.
 */
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;

namespace NorviNor.Desktop.Plataforma;

// A senha SMTP fica no Chaveiro; as demais configuracoes do e-mail vem das configuracoes do app.
public sealed record ParametrosDeEmail(string Servidor, int Porta, string Usuario, string Senha, bool UsaTls, string Remetente, string Destinatario, string Assunto, string Mensagem)
{
    /// <summary>
    /// User and password are not required here, so a server without authentication still counts as
    /// configured; a port of 0 or 70000 makes this false.
    /// </summary>
    public bool Configurado => !string.IsNullOrWhiteSpace(Servidor) && !string.IsNullOrWhiteSpace(Remetente)
        && !string.IsNullOrWhiteSpace(Destinatario) && Porta is > 0 and <= 65535;

    public static ParametrosDeEmail De(ConfiguracoesMac configuracoes, string senha)
    {
        // Remetente falls back to the trimmed EmailUsuario when EmailRemetente is blank. The
        // subject falls back to a fixed text. The password and the message body are kept
        // untrimmed.
        return new ParametrosDeEmail(
            (configuracoes.EmailServidor ?? string.Empty).Trim(),
            configuracoes.EmailPorta,
            (configuracoes.EmailUsuario ?? string.Empty).Trim(),
            senha ?? string.Empty,
            configuracoes.EmailUsaTls,
            string.IsNullOrWhiteSpace(configuracoes.EmailRemetente) ? (configuracoes.EmailUsuario ?? string.Empty).Trim() : configuracoes.EmailRemetente.Trim(),
            (configuracoes.EmailDestinatarioPadrao ?? string.Empty).Trim(),
            string.IsNullOrWhiteSpace(configuracoes.EmailAssuntoPadrao) ? "Laudo OblaVo" : configuracoes.EmailAssuntoPadrao.Trim(),
            configuracoes.EmailMensagemPadrao ?? string.Empty);
    }
}

public sealed record ResultadoDoEmail(bool Ok, string Para, string Mensagem);

public sealed class EmailMacService
{
    public static async Task<ParametrosDeEmail> ParametrosAsync(ConfiguracoesMac configuracoes, CancellationToken cancellationToken = default)
    {
        // The keychain entry is chosen from the raw, untrimmed EmailUsuario, so changing the user
        // name means a different stored password is read.
        var senha = await ChaveiroMac.LerAsync(ChaveiroMac.ChaveDoEmail(configuracoes.EmailUsuario), cancellationToken).ConfigureAwait(false);
        return ParametrosDeEmail.De(configuracoes, senha);
    }

    // Envia o laudo com os anexos para o destinatario; recusas do
    // servidor viram uma mensagem amigavel em vez de derrubar a tela.
    public Task<ResultadoDoEmail> EnviarAsync(
        ParametrosDeEmail parametros,
        IReadOnlyList<string> anexos,
        string? mensagem = null,
        string? assunto = null,
        string? para = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parametros);
        // An explicit para overrides the default recipient, but Configurado below still requires a
        // non-blank Destinatario.
        var destino = string.IsNullOrWhiteSpace(para) ? parametros.Destinatario : para.Trim();
        if (string.IsNullOrWhiteSpace(destino))
        {
            return Task.FromResult(new ResultadoDoEmail(false, destino, "Informe o e-mail do destinatario."));
        }

        if (!parametros.Configurado)
        {
            return Task.FromResult(new ResultadoDoEmail(false, destino, "O e-mail ainda nao esta configurado. Abra Configuracoes, informe servidor, remetente e destinatario."));
        }

        // Validation failures come back as already completed tasks, while a null parametros throws
        // synchronously before any task exists.
        return EnviarInternoAsync(parametros, destino, anexos, mensagem, assunto, cancellationToken);
    }

    private static async Task<ResultadoDoEmail> EnviarInternoAsync(ParametrosDeEmail parametros, string destino, IReadOnlyList<string> anexos, string? mensagem, string? assunto, CancellationToken cancellationToken)
    {
        var enviados = new List<string>();
        try
        {
            using var email = new MailMessage
            {
                From = new MailAddress(parametros.Remetente, parametros.Remetente),
                Subject = string.IsNullOrWhiteSpace(assunto) ? parametros.Assunto : assunto.Trim(),
                Body = string.IsNullOrWhiteSpace(mensagem) ? parametros.Mensagem : mensagem,
                IsBodyHtml = false
            };
            // The address string is parsed here; a malformed one raises FormatException, which the
            // filter below turns into a failure result.
            email.To.Add(destino);
            foreach (var anexo in anexos ?? Array.Empty<string>())
            {
                // Blank paths and missing files are skipped without notice, so they are absent
                // from the success message's list.
                if (string.IsNullOrWhiteSpace(anexo) || !File.Exists(anexo))
                {
                    continue;
                }

                email.Attachments.Add(new Attachment(anexo));
                enviados.Add(Path.GetFileName(anexo));
            }

            using var cliente = new SmtpClient(parametros.Servidor, parametros.Porta)
            {
                EnableSsl = parametros.UsaTls,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = 60000
            };
            // Credentials are set only when a user is given; otherwise the client sends no
            // explicit credentials.
            if (!string.IsNullOrWhiteSpace(parametros.Usuario))
            {
                cliente.UseDefaultCredentials = false;
                cliente.Credentials = new NetworkCredential(parametros.Usuario, parametros.Senha);
            }

            // A cancellation surfaces as OperationCanceledException, which the filter below does
            // not catch, so it propagates.
            await cliente.SendMailAsync(email, cancellationToken).ConfigureAwait(false);
            // With a.pdf and b.jpg attached, the text ends "com 2 anexo(s): a.pdf, b.jpg"; with
            // none it ends "com 0 anexo(s).".
            return new ResultadoDoEmail(true, destino,
                "E-mail enviado para " + destino + " com " + enviados.Count + " anexo(s)" + (enviados.Count == 0 ? "." : ": " + string.Join(", ", enviados)));
        }
        catch (Exception ex) when (ex is SmtpException or InvalidOperationException or FormatException or IOException or SocketException)
        {
            return new ResultadoDoEmail(false, destino, "O servidor de e-mail recusou o envio: " + ex.Message + " Confira servidor, porta, TLS/SSL e a senha (Chaveiro) nas configuracoes.");
        }
    }

    /// <summary>
    /// The invariant culture keeps the id free of group separators, so 12345 always prints as
    /// 12345. A blank paciente drops the " de ..." part.
    /// </summary>
    public static string MensagemDoLaudo(string? paciente, long idProcedimento)
        => "Ola! Segue o laudo do exame " + idProcedimento.ToString(CultureInfo.InvariantCulture) + (string.IsNullOrWhiteSpace(paciente) ? string.Empty : " de " + paciente) + " em anexo. Qualquer duvida estamos a disposicao.";
}
