using System.ComponentModel;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using OblaVo.Core.Storage;
using NorviNor.Desktop.Plataforma;

namespace NorviNor.Desktop.ViewModels;

/// <summary>
/// Tela de configurações do Mac: os caminhos deste computador, a limpeza do
/// equipamento, os Parâmetros de E-mail, a voz e a atualização do aplicativo.
/// </summary>
public sealed class ConfiguracoesMacViewModel : INotifyPropertyChanged
{
    private readonly OblaVoPaths _caminhos;
    private readonly ConfiguracoesMacService _servico;
    private readonly AtualizadorMacService _atualizador;
    private ConfiguracoesMac _atuais;
    private ManifestoMac? _manifesto;
    private string _instaladorBaixado = string.Empty;

    /// <summary>Construtor da tela de configurações.</summary>
    public ConfiguracoesMacViewModel(OblaVoPaths caminhos)
    {
        _caminhos = caminhos ?? throw new ArgumentNullException(nameof(caminhos));
        _servico = new ConfiguracoesMacService(caminhos);
        // Update downloads go into a subfolder of the data root of this computer.
        _atualizador = new AtualizadorMacService(Path.Combine(caminhos.RootDirectory, "Atualizacoes"));
        // Until CarregarAsync runs, saving starts from these defaults, and anything not on the
        // screen, such as UltimaLimpeza, comes from them.
        _atuais = ConfiguracoesMac.Padrao(caminhos);
    }

    /// <summary>Nome do equipamento informado pelo atendente.</summary>
    public string EquipamentoNome { get; set; } = string.Empty;

    /// <summary>Número de série do equipamento.</summary>
    public string EquipamentoSerie { get; set; } = string.Empty;

    /// <summary>Última limpeza registrada.</summary>
    public string UltimaLimpeza { get; private set; } = "nunca registrada";

    /// <summary>Intervalo entre limpezas, em dias.</summary>
    public string IntervaloLimpezaDias { get; set; } = "7";

    /// <summary>Servidor SMTP de Parâmetros de E-mail.</summary>
    public string EmailServidor { get; set; } = string.Empty;

    /// <summary>Porta do SMTP.</summary>
    public string EmailPorta { get; set; } = "587";

    /// <summary>Conta SMTP usada para autenticar.</summary>
    public string EmailUsuario { get; set; } = string.Empty;

    /// <summary>Senha da conta — só vai pro Chaveiro do macOS, nunca pro arquivo.</summary>
    public string EmailSenha { get; set; } = string.Empty;

    /// <summary>Se a conexão usa TLS.</summary>
    public bool EmailUsaTls { get; set; } = true;

    /// <summary>E-mail que aparece como remetente do laudo.</summary>
    public string EmailRemetente { get; set; } = string.Empty;

    /// <summary>Destinatário padrão (normalmente o e-mail do paciente).</summary>
    public string EmailDestinatario { get; set; } = string.Empty;

    /// <summary>Assunto que abre junto com o laudo.</summary>
    public string EmailAssunto { get; set; } = "Laudo OblaVo";

    /// <summary>Mensagem padrão do e-mail.</summary>
    public string EmailMensagem { get; set; } = "Ola! Segue o laudo do exame em anexo.";

    /// <summary>Se o conector de voz está ligado.</summary>
    public bool VozAtiva { get; set; } = true;

    /// <summary>Idioma da voz de aviso.</summary>
    public string VozIdioma { get; set; } = "pt-BR";

    /// <summary>Velocidade da voz de aviso, de -10 a 10.</summary>
    public string VozVelocidade { get; set; } = "0";

    /// <summary>Pasta deste computador onde os uploads de mídia ficam guardados.</summary>
    public string PastaMidia { get; private set; } = string.Empty;

    /// <summary>Pasta deste computador onde os laudos ficam guardados.</summary>
    public string PastaLaudos { get; private set; } = string.Empty;

    /// <summary>Última mensagem da tela, para o atendente.</summary>
    public string Status { get; private set; } = "Clique em carregar para ver as configuracoes gravadas.";

    /// <summary>Se o e-mail atual já tem senha guardada no Chaveiro do macOS.</summary>
    public string SenhaStatus { get; private set; } = "A senha do e-mail e guardada no Chaveiro do macOS, nunca em arquivo.";

    /// <summary>Caminho do arquivo de configuração do Mac.</summary>
    public string Arquivo => $"Arquivo de configuracao: {_servico.Arquivo}";

    /// <summary>Resumo da última verificação do servidor de atualização.</summary>
    public string AtualizacaoStatus { get; private set; } = "Clique em “Verificar atualizacao” para conferir a versao publicada no site.";

    /// <summary>Detalhe técnico da atualização (notas da versão e assinatura se houver).</summary>
    public string AtualizacaoDetalhe { get; private set; } = "Manifesto: https://updates.example/cloud/updates/mac.json";

    /// <summary>Versão deste aplicativo instalado agora.</summary>
    public string VersaoDoAplicativo => $"Versao instalada deste aplicativo: {AtualizadorMacService.VersaoInstalada()}";

    /// <summary>Consulta o manifesto de atualização do Mac no site da empresa.</summary>
    public async Task VerificarAtualizacaoAsync(CancellationToken cancellationToken = default)
    {
        AtualizacaoStatus = "Consultando o servidor de atualizacao...";
        Avisar(nameof(AtualizacaoStatus));
        ResultadoDaAtualizacao resultado = await _atualizador.VerificarAsync(cancellationToken).ConfigureAwait(true);
        // A failed check clears the previously known manifest, so a later download has to check
        // again.
        _manifesto = resultado.Manifesto;
        AtualizacaoStatus = resultado.Mensagem;
        AtualizacaoDetalhe = resultado.Manifesto is null
            ? "Manifesto: https://updates.example/cloud/updates/mac.json"
            : $"{resultado.Manifesto.Resumo}{(string.IsNullOrWhiteSpace(resultado.Manifesto.Assinatura) ? string.Empty : Environment.NewLine + "Assinatura: " + resultado.Manifesto.Assinatura)}";
        Avisar(nameof(AtualizacaoStatus));
        Avisar(nameof(AtualizacaoDetalhe));
    }

    /// <summary>Baixa o instalador .dmg da versão publicada.</summary>
    public async Task BaixarAtualizacaoAsync(CancellationToken cancellationToken = default)
    {
        if (_manifesto is null)
        {
            // Lets the download work with one click, checking first when no manifest is in memory.
            await VerificarAtualizacaoAsync(cancellationToken).ConfigureAwait(true);
        }

        if (_manifesto is null || string.IsNullOrWhiteSpace(_manifesto.DmgUrl))
        {
            AtualizacaoStatus = "Nao ha instalador para baixar: verifique a atualizacao primeiro.";
            Avisar(nameof(AtualizacaoStatus));
            return;
        }

        // Progress captures the context of the UI thread when it is created, so the progress texts
        // update Status on that thread.
        Progress<string> progresso = new(texto =>
        {
            AtualizacaoStatus = texto;
            Avisar(nameof(AtualizacaoStatus));
        });
        (bool ok, string mensagem, string arquivo) = await _atualizador.BaixarAsync(_manifesto, progresso, cancellationToken).ConfigureAwait(true);
        AtualizacaoStatus = mensagem;
        if (ok)
        {
            // The path is kept only on success; after a failure the earlier download, if any, is
            // still the one opened.
            _instaladorBaixado = arquivo;
            AtualizacaoDetalhe = "Abra o instalador (botao abaixo) e arraste o NorviNor para Aplicativos.";
            Avisar(nameof(AtualizacaoDetalhe));
        }

        Avisar(nameof(AtualizacaoStatus));
    }

    /// <summary>Abre o instalador baixado para a troca da versão.</summary>
    public async Task AbrirInstaladorAsync(CancellationToken cancellationToken = default)
    {
        // Also checks the disk, because the file may have been deleted after the download.
        if (string.IsNullOrWhiteSpace(_instaladorBaixado) || !File.Exists(_instaladorBaixado))
        {
            AtualizacaoStatus = "Baixe o instalador antes de abrir.";
            Avisar(nameof(AtualizacaoStatus));
            return;
        }

        bool aberto = await _atualizador.AbrirInstaladorAsync(_instaladorBaixado, cancellationToken).ConfigureAwait(true);
        AtualizacaoStatus = aberto
            ? "Instalador aberto: arraste o NorviNor para Aplicativos e abra com o botao direito > Abrir."
            : $"Instalador em {_instaladorBaixado} (abra manualmente pelo Finder).";
        Avisar(nameof(AtualizacaoStatus));
    }

    /// <summary>Carrega as configurações desta máquina.</summary>
    public async Task CarregarAsync(CancellationToken cancellationToken = default)
    {
        ConfiguracoesMac atuais = await _servico.CarregarAsync(cancellationToken).ConfigureAwait(true);
        // From here on, saves start from what is on disk, keeping fields this screen does not
        // edit.
        _atuais = atuais;

        EquipamentoNome = _atuais.EquipamentoNome;
        EquipamentoSerie = _atuais.EquipamentoSerie;
        UltimaLimpeza = string.IsNullOrWhiteSpace(_atuais.UltimaLimpeza) ? "nunca registrada" : _atuais.UltimaLimpeza;
        IntervaloLimpezaDias = _atuais.IntervaloLimpezaDias.ToString(CultureInfo.InvariantCulture);

        EmailServidor = _atuais.EmailServidor;
        EmailPorta = _atuais.EmailPorta.ToString(CultureInfo.InvariantCulture);
        EmailUsuario = _atuais.EmailUsuario;
        EmailUsaTls = _atuais.EmailUsaTls;
        EmailRemetente = _atuais.EmailRemetente;
        EmailDestinatario = _atuais.EmailDestinatarioPadrao;
        EmailAssunto = _atuais.EmailAssuntoPadrao;
        EmailMensagem = _atuais.EmailMensagemPadrao;
        VozAtiva = _atuais.VozAtiva;
        VozIdioma = _atuais.VozIdioma;
        VozVelocidade = _atuais.VozVelocidade.ToString(CultureInfo.InvariantCulture);

        PastaMidia = _atuais.PastaMidia;
        PastaLaudos = _atuais.PastaLaudos;

        Status = $"Configuracoes carregadas de {_servico.Arquivo}.";
        // The password is never read from the Keychain; only whether it exists for the key derived
        // from the user is checked.
        SenhaStatus = await ChaveiroMac.ExisteAsync(ChaveiroMac.ChaveDoEmail(EmailUsuario), cancellationToken).ConfigureAwait(true)
            ? $"Ja existe senha guardada no Chaveiro para {EmailUsuario}."
            : $"Nenhuma senha guardada no Chaveiro para {(string.IsNullOrWhiteSpace(EmailUsuario) ? "o e-mail padrao" : EmailUsuario)}.";
        AvisarTodas();
    }

    /// <summary>Grava o que foi digitado; a senha de e-mail vai pro Chaveiro do macOS.</summary>
    public async Task SalvarAsync(CancellationToken cancellationToken = default)
    {
        // Values out of range or unreadable fall back to the default without warning: for example,
        // port 70000 becomes 587.
        int intervalo = LerInteiro(IntervaloLimpezaDias, 7, 1, 365);
        int porta = LerInteiro(EmailPorta, 587, 1, 65535);
        int velocidade = LerInteiro(VozVelocidade, 0, -10, 10);

        // It uses with on _atuais so UltimaLimpeza and any other fields not on the screen survive
        // the save.
        ConfiguracoesMac novas = _atuais with
        {
            EquipamentoNome = EquipamentoNome?.Trim() ?? string.Empty,
            EquipamentoSerie = EquipamentoSerie?.Trim() ?? string.Empty,
            IntervaloLimpezaDias = intervalo,
            EmailServidor = EmailServidor?.Trim() ?? string.Empty,
            EmailPorta = porta,
            EmailUsuario = EmailUsuario?.Trim() ?? string.Empty,
            EmailUsaTls = EmailUsaTls,
            EmailRemetente = EmailRemetente?.Trim() ?? string.Empty,
            EmailDestinatarioPadrao = EmailDestinatario?.Trim() ?? string.Empty,
            EmailAssuntoPadrao = string.IsNullOrWhiteSpace(EmailAssunto) ? "Laudo OblaVo" : EmailAssunto.Trim(),
            EmailMensagemPadrao = string.IsNullOrWhiteSpace(EmailMensagem) ? "Ola! Segue o laudo do exame em anexo." : EmailMensagem.Trim(),
            VozAtiva = VozAtiva,
            VozIdioma = string.IsNullOrWhiteSpace(VozIdioma) ? "pt-BR" : VozIdioma.Trim(),
            VozVelocidade = velocidade,
            PastaMidia = string.IsNullOrWhiteSpace(PastaMidia) ? _caminhos.MediaDirectory : PastaMidia,
            PastaLaudos = string.IsNullOrWhiteSpace(PastaLaudos) ? _caminhos.ReportDirectory : PastaLaudos,
        };

        // The file is written before the Keychain; if the password fails, the settings are already
        // saved.
        await _servico.GravarAsync(novas, cancellationToken).ConfigureAwait(true);
        _atuais = novas;
        Status = $"Configuracoes gravadas em {_servico.Arquivo}.";

        // A blank password field means "keep the current one": the Keychain is left untouched.
        if (!string.IsNullOrWhiteSpace(EmailSenha))
        {
            // The key uses the user that was just saved and trimmed, not the raw text from the
            // screen.
            ResultadoDeComando resultado = await ChaveiroMac.GravarAsync(ChaveiroMac.ChaveDoEmail(novas.EmailUsuario), EmailSenha, cancellationToken).ConfigureAwait(true);
            SenhaStatus = resultado.Ok
                ? "Senha do e-mail guardada no Chaveiro do macOS."
                : $"Nao foi possivel guardar a senha no Chaveiro: {resultado.Erro.Trim()}";
            if (resultado.Ok)
            {
                // The field is cleared only when the Keychain accepted it, so the attendant can
                // try again after a failure.
                EmailSenha = string.Empty;
                OnPropertyChanged(nameof(EmailSenha));
            }
        }

        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(SenhaStatus));
    }

    /// <summary>Envia um e-mail de teste de verdade pelos Parâmetros de E-mail gravados.</summary>
    public async Task TestarEnvioAsync(CancellationToken cancellationToken = default)
    {
        EmailStatus = "Enviando e-mail de teste...";
        Avisar(nameof(EmailStatus));
        // It saves first because the test uses _atuais, that is, what was saved, and not the
        // screen fields directly.
        await SalvarAsync(cancellationToken).ConfigureAwait(true);
        // The parameters are built from the saved settings; looking up the password is up to
        // EmailMacService.
        ParametrosDeEmail parametros = await EmailMacService.ParametrosAsync(_atuais, cancellationToken).ConfigureAwait(true);
        ResultadoDoEmail resultado = await new EmailMacService().EnviarAsync(
            parametros,
            Array.Empty<string>(),
            "Teste de envio do OblaVo para macOS.",
            "OblaVo - teste de e-mail",
            null,
            cancellationToken).ConfigureAwait(true);
        EmailStatus = resultado.Mensagem;
        Avisar(nameof(EmailStatus));
    }

    /// <summary>Resultado do último envio de e-mail de teste.</summary>
    public string EmailStatus { get; private set; } = "Use “Enviar e-mail de teste” para conferir o envio de verdade.";

    /// <summary>Registra que a limpeza do equipamento foi feita agora.</summary>
    public async Task RegistrarLimpezaAsync(CancellationToken cancellationToken = default)
    {
        // It saves only this field on top of _atuais; edits typed on the screen and not yet saved
        // are not written here.
        _atuais = _atuais with { UltimaLimpeza = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")) };
        await _servico.GravarAsync(_atuais, cancellationToken).ConfigureAwait(true);
        UltimaLimpeza = _atuais.UltimaLimpeza;
        Status = "Limpeza do equipamento registrada agora.";
        OnPropertyChanged(nameof(UltimaLimpeza));
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>Confere se o servidor SMTP da tela responde, sem autenticar ainda.</summary>
    public async Task TestarEmailAsync(CancellationToken cancellationToken = default)
    {
        string host = (EmailServidor ?? string.Empty).Trim();
        // It uses the port from the screen, not the saved one, so it tests before saving.
        int porta = LerInteiro(EmailPorta, 587, 1, 65535);
        if (host.Length == 0)
        {
            Status = "Informe o servidor de e-mail antes de testar.";
            OnPropertyChanged(nameof(Status));
            return;
        }

        try
        {
            using TcpClient cliente = new();
            // The ValueTask becomes a Task once so it can go into WhenAny and still be awaited
            // afterwards.
            ValueTask conexao = cliente.ConnectAsync(host, porta, cancellationToken);
            Task conexaoComoTask = conexao.AsTask();
            // If the token is cancelled, the Delay ends cancelled and WhenAny returns it; it is
            // treated as no response, not as an exception.
            Task primeiro = await Task.WhenAny(conexaoComoTask, Task.Delay(TimeSpan.FromSeconds(10), cancellationToken)).ConfigureAwait(true);
            if (primeiro != conexaoComoTask)
            {
                Status = $"O servidor {host}:{porta} nao respondeu em 10 segundos.";
            }
            else
            {
                // Awaiting again rethrows the connection failure, caught below.
                await conexaoComoTask.ConfigureAwait(true);
                Status = $"Conexao com {host}:{porta} respondeu. A senha fica no Chaveiro; o envio do laudo entra depois.";
            }
        }
        catch (Exception erro) when (erro is SocketException or ArgumentException or InvalidOperationException or OperationCanceledException)
        {
            Status = $"Falha ao testar {host}:{porta} - {erro.Message}";
        }

        OnPropertyChanged(nameof(Status));
    }

    /// <summary>Abre no Finder a pasta de mídia deste equipamento.</summary>
    public async Task AbrirPastaMidiaAsync(CancellationToken cancellationToken = default)
    {
        bool aberto = await MacSistema.AbrirNoFinderAsync(PastaMidia, cancellationToken).ConfigureAwait(true);
        Status = aberto ? $"Pasta de midia aberta no Finder: {PastaMidia}" : $"Nao foi possivel abrir {PastaMidia} (somente no macOS).";
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>Abre no Finder a pasta de laudos deste equipamento.</summary>
    public async Task AbrirPastaLaudosAsync(CancellationToken cancellationToken = default)
    {
        bool aberto = await MacSistema.AbrirNoFinderAsync(PastaLaudos, cancellationToken).ConfigureAwait(true);
        Status = aberto ? $"Pasta de laudos aberta no Finder: {PastaLaudos}" : $"Nao foi possivel abrir {PastaLaudos} (somente no macOS).";
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>Define as pastas de mídia e de laudos mostradas na tela.</summary>
    public void DefinirPastas(string pastaMidia, string pastaLaudos)
    {
        // It does not save: the folders go to the file only on the next SalvarAsync, where empty
        // falls back to the default paths.
        PastaMidia = pastaMidia;
        PastaLaudos = pastaLaudos;
        OnPropertyChanged(nameof(PastaMidia));
        OnPropertyChanged(nameof(PastaLaudos));
    }

    private void Avisar(string nome)
    {
        OnPropertyChanged(nome);
    }

    private static int LerInteiro(string texto, int padrao, int minimo, int maximo)
    {
        if (!int.TryParse((texto ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int valor) || valor < minimo || valor > maximo)
        {
            return padrao;
        }

        return valor;
    }

    private void AvisarTodas()
    {
        // Each property has a plain setter with no notice, so after loading, all of them must be
        // announced to the screen here.
        foreach (string nome in new[]
        {
            nameof(EquipamentoNome), nameof(EquipamentoSerie), nameof(UltimaLimpeza), nameof(IntervaloLimpezaDias),
            nameof(EmailServidor), nameof(EmailPorta), nameof(EmailUsuario), nameof(EmailUsaTls), nameof(EmailRemetente),
            nameof(EmailDestinatario), nameof(EmailAssunto), nameof(VozAtiva), nameof(VozIdioma), nameof(VozVelocidade), nameof(EmailMensagem),
            nameof(PastaMidia), nameof(PastaLaudos), nameof(Status), nameof(SenhaStatus), nameof(EmailStatus),
        })
        {
            OnPropertyChanged(nome);
        }
    }

    /// <summary>Evento de mudança das propriedades para o Avalonia atualizar a tela.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? nome = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
    }
}
