/*
 * Bindable state and commands for one WhatsApp screen that covers two routes. The first is a local
 * outbox kept through the service, where messages are queued, listed, opened as wa.me links,
 * marked and deleted. The second is an optional engine with QR pairing, session vault, connect,
 * refresh, disconnect and direct send. Every command writes its outcome into Status or MotorStatus
 * and raises PropertyChanged itself, because the plain setters raise nothing. Commands that change
 * the outbox end by calling CarregarAsync, so Itens and Resumo match the service again. Engine
 * commands return early, with or without a message, when no paths were given to the constructor.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using OblaVo.Core.Storage;
using NorviNor.Desktop.Plataforma;

namespace NorviNor.Desktop.ViewModels;

/// <summary>
/// WhatsApp do OblaVo no Mac: caixa de saída, abertura da conversa (wa.me), motor próprio
/// com pareamento por QR code e cofre da sessão.
/// </summary>
public sealed class WhatsAppMacViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Required outbox service; every queue read and write goes through it.
    /// </summary>
    private readonly WhatsAppMacService _servico;
    /// <summary>
    /// Null together with _cofre when the constructor gets no paths; each engine command checks it
    /// before doing anything.
    /// </summary>
    private readonly MotorDoWhatsApp? _motor;
    private readonly CofreDaSessaoMac? _cofre;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Replaced wholesale by CarregarAsync in the order ListarAsync returns; never edited in place.
    /// </summary>
    public ObservableCollection<MensagemWhatsApp> Itens { get; } = new();

    /// <summary>Telefone com DDD digitado pelo usuário.</summary>
    public string Destino { get; set; } = string.Empty;

    public string DestinatarioNome { get; set; } = string.Empty;

    public string Texto { get; set; } = string.Empty;

    /// <summary>
    /// Optional file path to queue; EnfileirarAsync rejects it when the file does not exist.
    /// </summary>
    public string Arquivo { get; set; } = string.Empty;

    /// <summary>
    /// Set only by AbrirConversaAsync, to the last link built, whether or not it opened.
    /// </summary>
    public string UltimoLink { get; private set; } = string.Empty;

    public string Status { get; private set; } = "Informe o telefone com DDD, escreva a mensagem e use “Enfileirar” ou “Abrir conversa”.";

    /// <summary>Estado do motor proprio do WhatsApp neste computador (parear, reconectar, enviar pelo motor).</summary>
    public string MotorStatus { get; private set; } = "Motor proprio do WhatsApp nao verificado ainda.";

    /// <summary>
    /// The engine and its vault are built only when paths are given, and the vault uses the
    /// engine's folder. LocalizarMotor is static, so the install message reflects this computer
    /// even when the engine itself is unavailable in this run.
    /// </summary>
    public WhatsAppMacViewModel(WhatsAppMacService servico, OblaVoPaths? caminhos = null)
    {
        _servico = servico ?? throw new ArgumentNullException(nameof(servico));
        if (caminhos is not null)
        {
            _motor = new MotorDoWhatsApp(caminhos);
            _cofre = new CofreDaSessaoMac(_motor.PastaDoMotor);
        }

        var localizado = MotorDoWhatsApp.LocalizarMotor();
        MotorStatus = localizado is null
            ? "O motor proprio do WhatsApp nao esta instalado neste computador (a fila e o link wa.me continuam funcionando)."
            : $"Motor proprio encontrado em {localizado}. Clique em “Conectar motor” para parear pelo QR code.";
    }

    /// <summary>
    /// Fallback source of phone and text for EnviarPeloMotorAsync and AbrirConversaAsync, and the
    /// target of the mark and delete commands; its setter raises no notification.
    /// </summary>
    public MensagemWhatsApp? Selecionado { get; set; }

    public string Fila => $"Caixa de saida: {_servico.Arquivo}";

    /// <summary>
    /// Notified only from CarregarAsync, after Itens is refilled.
    /// </summary>
    public string Resumo => Itens.Count == 0
        ? "Nenhuma mensagem na caixa de saida deste computador."
        : $"{Itens.Count.ToString()} mensagem(ns) na caixa de saida (mais recentes primeiro).";

    /// <summary>QR code de pareamento em andamento (imagem e prazo). Nulo quando nao ha pareamento.</summary>
    public QrDoWhatsApp? QrAtual { get; private set; }

    /// <summary>Texto-resumo do QR atual para a interface.</summary>
    public string QrResumo => QrAtual is null
        ? "Sem QR code no momento."
        : $"QR code de pareamento ({QrAtual.Tamanho.ToString()}x{QrAtual.Tamanho.ToString()} modulos, " +
          $"expira em {QrAtual.ExpiraEmSegundos.ToString()} s): leia com o WhatsApp da clinica em Aparelhos conectados.";

    /// <summary>Resumo do cofre da sessao: se ha sessao guardada neste computador.</summary>
    public string CofreStatus => _cofre is null
        ? "Cofre da sessao indisponivel."
        : _cofre.TemCofre
            ? "Existe sessao guardada no cofre deste computador."
            : "Nenhuma sessao guardada no cofre ainda.";

    /// <summary>
    /// Raised wherever QrAtual may have changed, so the view can redraw the QR image, which a
    /// property notification alone does not trigger.
    /// </summary>
    public event Action? QrMudou;

    /// <summary>
    /// Order matters: the engine is started first, then any vaulted session is restored, then the
    /// connection is requested and its state is applied.
    /// </summary>
    public async Task ConectarMotorAsync(CancellationToken cancellationToken = default)
    {
        if (_motor is null)
        {
            MotorStatus = "O motor proprio do WhatsApp nao esta disponivel nesta execucao.";
            Avisar(nameof(MotorStatus));
            return;
        }

        try
        {
            MotorStatus = "Subindo o motor do WhatsApp...";
            Avisar(nameof(MotorStatus));

            // ConfigureAwait(true) resumes on the captured context, so the property changes and
            // events below are raised where the bound view expects them.
            var cliente = await _motor.IniciarAsync(cancellationToken).ConfigureAwait(true);

            // Sessão guardada no cofre deste computador volta para o disco antes do pedido de conexão.
            var cofre = _cofre;
            if (cofre is not null && cofre.TemCofre && !cofre.SessaoEmDisco)
            {
                var restaurado = await cofre.RestaurarAsync(cancellationToken).ConfigureAwait(true);
                MotorStatus = restaurado.Mensagem;
            }

            MotorStatus = "Motor no ar. Pedindo a conexao...";
            Avisar(nameof(MotorStatus));

            var estado = await cliente.ConectarAsync(cancellationToken).ConfigureAwait(true);
            await AtualizarEstadoAsync(cliente, estado, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is ErroDoMotorWhatsApp or IOException or InvalidOperationException or HttpRequestException)
        {
            MotorStatus = $"Falha ao ligar o motor: {ex.Message}";
            Avisar(nameof(MotorStatus));
        }
    }

    /// <summary>Relê o estado do motor sem encerrar o processo.</summary>
    public async Task AtualizarMotorAsync(CancellationToken cancellationToken = default)
    {
        // Returns without a message when the engine is absent or not running.
        if (_motor is null || !_motor.Rodando)
        {
            return;
        }

        try
        {
            var cliente = await _motor.IniciarAsync(cancellationToken).ConfigureAwait(true);
            // State and QR are read in one call and the QR is passed on, so
            // AtualizarEstadoInternoAsync does not fetch it a second time.
            var (estado, qr) = await cliente.LerEstadoComQrAsync(cancellationToken).ConfigureAwait(true);
            await AtualizarEstadoAsync(cliente, estado, cancellationToken, qr).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is ErroDoMotorWhatsApp or IOException or HttpRequestException)
        {
            MotorStatus = $"Motor sem resposta: {ex.Message}";
            Avisar(nameof(MotorStatus));
        }
    }

    public async Task DesconectarMotorAsync(CancellationToken cancellationToken = default)
    {
        if (_motor is null)
        {
            return;
        }

        // No try block here: any failure from starting or disconnecting propagates and leaves
        // QrAtual and MotorStatus as they were.
        var cliente = await _motor.IniciarAsync(cancellationToken).ConfigureAwait(true);
        var estado = await cliente.DesconectarAsync(cancellationToken).ConfigureAwait(true);
        QrAtual = null;
        QrMudou?.Invoke();
        MotorStatus = $"Sessao desconectada: {estado.Texto}";
        Avisar(nameof(MotorStatus));
        Avisar(nameof(QrResumo));
    }

    /// <summary>
    /// Guarda a sessão do motor no cofre deste computador e encerra o motor; depois o operador
    /// reconecta com "Conectar motor".
    /// </summary>
    public async Task GuardarSessaoNoCofreAsync(CancellationToken cancellationToken = default)
    {
        // Needs both engine and vault; otherwise it returns with no status change.
        if (_motor is null || _cofre is null)
        {
            return;
        }

        try
        {
            var resultado = await _cofre.ProtegerAsync(cancellationToken).ConfigureAwait(true);
            MotorStatus = $"{resultado.Mensagem} O motor foi encerrado para poder guardar a sessao; " +
                          "clique em “Conectar motor” de novo quando precisar.";
        }
        finally
        {
            // The engine is disposed even when ProtegerAsync throws; in that case the exception
            // leaves the method before the notifications below.
            await _motor.DisposeAsync();
        }

        Avisar(nameof(MotorStatus));
        Avisar(nameof(CofreStatus));
    }

    /// <summary>
    /// Manda a mensagem pelo motor proprio usando o telefone e o texto desta tela (ou a mensagem
    /// da caixa de saida escolhida) e lê a situacao da missao.
    /// </summary>
    public async Task EnviarPeloMotorAsync(CancellationToken cancellationToken = default)
    {
        if (_motor is null)
        {
            MotorStatus = "O motor proprio do WhatsApp nao esta disponivel nesta execucao.";
            Avisar(nameof(MotorStatus));
            return;
        }

        // Each field falls back to the selected message on its own, so a typed phone can be paired
        // with the selected message's text when the typed text is blank.
        var destino = !string.IsNullOrWhiteSpace(Destino) ? Destino : Selecionado?.Destino ?? string.Empty;
        var texto = !string.IsNullOrWhiteSpace(Texto) ? Texto : Selecionado?.Texto ?? string.Empty;
        if (string.IsNullOrWhiteSpace(destino) || string.IsNullOrWhiteSpace(texto))
        {
            MotorStatus = "Informe telefone e mensagem (ou escolha uma mensagem da caixa de saida).";
            Avisar(nameof(MotorStatus));
            return;
        }

        try
        {
            MotorStatus = "Enviando pelo motor...";
            Avisar(nameof(MotorStatus));

            var missao = await _motor.EnviarTextoAsync(destino, texto, cancellationToken).ConfigureAwait(true);
            // Without a mission id the method stops here, so the selected message is not marked
            // and the list is not reloaded.
            if (string.IsNullOrWhiteSpace(missao))
            {
                MotorStatus = "O motor aceitou o pedido, mas nao devolveu o identificador da missao.";
                Avisar(nameof(MotorStatus));
                return;
            }

            MotorStatus = $"Missao {missao} entregue ao motor do WhatsApp.";

            // A client is obtained again to read the mission, since EnviarTextoAsync returned only
            // its id.
            var cliente = await _motor.IniciarAsync(cancellationToken).ConfigureAwait(true);
            var situacao = await cliente.LerMissaoAsync(missao, cancellationToken).ConfigureAwait(true);
            // When no situation comes back, the status stays at the delivery line alone.
            if (situacao is not null)
            {
                MotorStatus = $"{MotorStatus} Situacao: {situacao.Estado} {situacao.Fase} ({situacao.Percentual.ToString()}%)" +
                              (string.IsNullOrWhiteSpace(situacao.Erro) ? string.Empty : $" | {situacao.Erro}");
            }

            // The selected message is marked only after the engine returned a mission id, and only
            // when it is the message sent (typed phone and text may be another one); the list is
            // reloaded to show the new state.
            if (Selecionado is not null && texto == Selecionado.Texto
                && WhatsAppMacService.NormalizarTelefone(destino) == WhatsAppMacService.NormalizarTelefone(Selecionado.Destino))
            {
                await _servico.MarcarSituacaoAsync(Selecionado.Id, "enviada pelo motor", cancellationToken).ConfigureAwait(true);
                await CarregarAsync(cancellationToken).ConfigureAwait(true);
            }
        }
        catch (ErroDoMotorWhatsApp ex)
        {
            MotorStatus = $"O motor recusou o envio ({ex.Codigo}): {ex.Message}";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or HttpRequestException)
        {
            MotorStatus = $"Falha ao enviar pelo motor: {ex.Message}";
        }

        // One notification covers success and both caught failures.
        Avisar(nameof(MotorStatus));
    }

    /// <summary>
    /// Thin wrapper that lets qr be an optional trailing argument while the inner method takes it
    /// before the token.
    /// </summary>
    private Task AtualizarEstadoAsync(
        ClienteDoMotorWhatsApp cliente,
        EstadoDoMotorWhatsApp estado,
        CancellationToken cancellationToken,
        QrDoWhatsApp? qr = null)
    {
        return AtualizarEstadoInternoAsync(cliente, estado, qr, cancellationToken);
    }

    private async Task AtualizarEstadoInternoAsync(
        ClienteDoMotorWhatsApp cliente,
        EstadoDoMotorWhatsApp estado,
        QrDoWhatsApp? qr,
        CancellationToken cancellationToken)
    {
        // The "or" pattern binds inside "is", so the QR is fetched only when none was passed and
        // the state is "pairing" or "pairing_expired".
        if (qr is null && estado.Estado is "pairing" or "pairing_expired")
        {
            (_, qr) = await cliente.LerEstadoComQrAsync(cancellationToken).ConfigureAwait(true);
        }

        // Overwritten on every call, so a state that is not pairing and has no QR passed in clears
        // any stale QR.
        QrAtual = qr;
        // Text T with an empty Versao and SessaoSalva false gives just "Motor: T"; a version adds
        // " (versao V)" and a saved session adds the closing sentence.
        MotorStatus = $"Motor: {estado.Texto}" +
                      (string.IsNullOrWhiteSpace(estado.Versao) ? string.Empty : $" (versao {estado.Versao})") +
                      (estado.SessaoSalva ? " Sessao salva neste computador." : string.Empty);
        Avisar(nameof(MotorStatus));
        Avisar(nameof(QrResumo));
        // CofreStatus is notified as well, so the view re-reads TemCofre after each state change.
        Avisar(nameof(CofreStatus));
        QrMudou?.Invoke();
    }

    public async Task CarregarAsync(CancellationToken cancellationToken = default)
    {
        var lista = await _servico.ListarAsync(cancellationToken).ConfigureAwait(true);
        // Clear followed by Add raises one collection event per change; current items are
        // replaced, not merged.
        Itens.Clear();
        foreach (var item in lista)
        {
            Itens.Add(item);
        }

        OnPropertyChanged(nameof(Resumo));
    }

    public async Task EnfileirarAsync(CancellationToken cancellationToken = default)
    {
        // Checks run in order (phone, then text or file, then file existence), and the first
        // failure sets Status and returns without queuing.
        if (string.IsNullOrWhiteSpace(Destino))
        {
            Status = "Informe o telefone com DDD do destinatario.";
            Avisar(nameof(Status));
            return;
        }

        if (string.IsNullOrWhiteSpace(Texto) && string.IsNullOrWhiteSpace(Arquivo))
        {
            Status = "Escreva a mensagem ou escolha um arquivo antes de enfileirar.";
            Avisar(nameof(Status));
            return;
        }

        if (!string.IsNullOrWhiteSpace(Arquivo) && !File.Exists(Arquivo))
        {
            Status = "O arquivo informado nao existe neste computador: " + Arquivo;
            Avisar(nameof(Status));
            return;
        }

        // The raw phone is handed to the service, while the status shows its normalized form.
        var id = await _servico.EnfileirarAsync(Destino, DestinatarioNome, Texto, Arquivo, cancellationToken).ConfigureAwait(true);
        Status = "Mensagem " + id.ToString() + " na fila para " + WhatsAppMacService.NormalizarTelefone(Destino) + ".";
        // Only the text is cleared after queuing; phone, name and file stay for the next message.
        Texto = string.Empty;
        Avisar(nameof(Texto));
        Avisar(nameof(Status));
        await CarregarAsync(cancellationToken).ConfigureAwait(true);
    }

    public async Task AbrirConversaAsync(CancellationToken cancellationToken = default)
    {
        // Same fallback as the engine send, but only the phone is required here; a blank text
        // still yields a link.
        var destino = !string.IsNullOrWhiteSpace(Destino) ? Destino : Selecionado?.Destino ?? string.Empty;
        var texto = !string.IsNullOrWhiteSpace(Texto) ? Texto : Selecionado?.Texto ?? string.Empty;
        if (string.IsNullOrWhiteSpace(destino))
        {
            Status = "Informe o telefone com DDD (ou escolha uma mensagem da caixa de saida).";
            Avisar(nameof(Status));
            return;
        }

        var link = WhatsAppMacService.MontarLink(destino, texto);
        UltimoLink = link;
        var abriu = await MacSistema.AbrirUrlAsync(link, cancellationToken).ConfigureAwait(true);

        // The selected message is marked as opened when the link is its own, even when opening the
        // URL failed; the status below tells the two cases apart.
        if (Selecionado is not null && texto == Selecionado.Texto
            && WhatsAppMacService.NormalizarTelefone(destino) == WhatsAppMacService.NormalizarTelefone(Selecionado.Destino))
        {
            await _servico.MarcarSituacaoAsync(Selecionado.Id, "aberta no WhatsApp", cancellationToken).ConfigureAwait(true);
            // Clearing the selection means a later call will not fall back to this message again.
            Selecionado = null;
            Avisar(nameof(Selecionado));
            await CarregarAsync(cancellationToken).ConfigureAwait(true);
        }

        Status = abriu ? "Conversa aberta no WhatsApp: " + link : "Link pronto, mas nao consegui abrir o WhatsApp neste computador: " + link;
        Avisar(nameof(UltimoLink));
        Avisar(nameof(Status));
    }

    /// <summary>
    /// Records "enviada" for the selected message without sending anything, then reloads the list.
    /// </summary>
    public async Task MarcarEnviadaAsync(CancellationToken cancellationToken = default)
    {
        if (Selecionado is null)
        {
            Status = "Escolha uma mensagem da caixa de saida primeiro.";
            Avisar(nameof(Status));
            return;
        }

        await _servico.MarcarSituacaoAsync(Selecionado.Id, "enviada", cancellationToken).ConfigureAwait(true);
        Status = "Mensagem " + Selecionado.Id.ToString() + " marcada como enviada.";
        Avisar(nameof(Status));
        await CarregarAsync(cancellationToken).ConfigureAwait(true);
    }

    public async Task ExcluirSelecionadaAsync(CancellationToken cancellationToken = default)
    {
        if (Selecionado is null)
        {
            Status = "Escolha uma mensagem da caixa de saida primeiro.";
            Avisar(nameof(Status));
            return;
        }

        // The id is captured before the await, so both status texts name the id that was passed to
        // ExcluirAsync; a false result means the service no longer had it.
        var id = Selecionado.Id;
        var removida = await _servico.ExcluirAsync(id, cancellationToken).ConfigureAwait(true);
        Status = removida
            ? "Mensagem " + id.ToString() + " excluida da caixa de saida."
            : "Mensagem " + id.ToString() + " nao estava mais na fila.";
        Avisar(nameof(Status));
        await CarregarAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Prepara um aviso de confirmacao do exame do paciente pronto para "Abrir conversa".
    /// </summary>
    public void PrepararAviso(string telefone, string nome, string tipo, DateTime quando)
    {
        // Null arguments become empty strings; Arquivo is left untouched and nothing is queued or
        // sent.
        Destino = telefone ?? string.Empty;
        DestinatarioNome = nome ?? string.Empty;
        // The greeting uses the first word of the trimmed name, so " Maria Silva " gives "Maria"
        // and an empty name gives "Ola !"; the date uses pt-BR with a literal "as" between day and
        // time.
        Texto = $"Ola {(nome ?? string.Empty).Trim().Split(' ')[0]}! Confirmando seu exame" +
                (string.IsNullOrWhiteSpace(tipo) ? string.Empty : $" de {tipo}") +
                $" em {quando.ToString("dd/MM/yyyy 'as' HH:mm", CultureInfo.GetCultureInfo("pt-BR"))}. " +
                "Qualquer duvida e so responder por aqui.";
        Avisar(nameof(Destino));
        Avisar(nameof(DestinatarioNome));
        Avisar(nameof(Texto));
    }

    /// <summary>
    /// Property names are always passed explicitly, because CallerMemberName would otherwise supply
    /// the calling method's name.
    /// </summary>
    private void Avisar(string nome)
    {
        OnPropertyChanged(nome);
    }

    private void OnPropertyChanged([CallerMemberName] string? nome = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
}
