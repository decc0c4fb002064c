/*
 * Drives the desktop shell: one view model holds the list of screens, the selected one and the
 * state of most of the screens it shows, and hands the rest to child view models. Selecting a
 * screen raises every visibility flag and then calls AbrirTelaAsync, which loads only the screen
 * that became visible. The latest exam in the local archive feeds the report editor and the image
 * gallery, and the annotation, dictation, capture, licence and e-mail actions update that state in
 * place. Each of those actions reports through a status string and records successful clinical,
 * image and capture actions in the audit trail. Every await resumes on the captured context, so
 * collections and properties bound to the view change on the caller's thread.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using NorviNor.Desktop.Captura;
using NorviNor.Desktop.Models;
using NorviNor.Desktop.Plataforma;
using Microsoft.Data.Sqlite;

namespace NorviNor.Desktop.ViewModels
{
    /// <summary>
    /// View model for the main window; most properties are bound to a view and each long action
    /// ends by setting a status text instead of throwing for the expected file, database and state
    /// errors.
    /// </summary>
    public sealed class ShellViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Never null once the constructor has run: it starts as the first screen and the setter
        /// ignores null, so every Mostrar getter can read Selecionada without a null check.
        /// </summary>
        private TelaDoPorte _selecionada;
        private readonly HistoricoService _historico;
        private readonly LaudoServiceMac _laudoService;
        private readonly LicencaMacService _licencaService;
        /// <summary>
        /// Replaced only when an activation returns an active licence, so a failed attempt leaves
        /// the previous state shown by LicencaStatus.
        /// </summary>
        private LicencaMac _licenca;
        /// <summary>
        /// Created once by the factory in the constructor; camera listing, preview, photo and
        /// recording all go through this one instance.
        /// </summary>
        private readonly ICapturaDeVideo _captura;
        private readonly RelatorioMacService _relatorio;
        private readonly GaleriaMacService _galeria;
        /// <summary>
        /// Backing field for ImagemSelecionada; only SelecionarImagem writes it, so changing the
        /// image always resets the strokes and the bitmap too.
        /// </summary>
        private ProcedimentoImagem _imagemSelecionada;
        /// <summary>
        /// Resolved once in the constructor and shared by the child view models and the capture
        /// folders; most other methods call DadosDoAplicativo.Resolver again when they need paths.
        /// </summary>
        private OblaVoPaths _caminhosMac;
        private ConfiguracoesMacService _configuracoesMacService;
        /// <summary>
        /// Created on first use by RegistrarAuditoriaAsync, not in the constructor.
        /// </summary>
        private AuditoriaMacService _trilhaDeAuditoria;
        private string _laudoStatus = "Clique em \"Carregar o último exame\" para escrever o laudo.";
        private string _capturaStatus = "Abra a tela de captura para ver as câmeras deste computador.";
        private string _relatorioResumo = "Escolha o período e clique em calcular.";
        /// <summary>
        /// Created with the view model; DitarAsync records and transcribes through it.
        /// </summary>
        private readonly DitadoMacService _ditado = new DitadoMacService();
        private string _ditadoTexto = string.Empty;
        private string _ditadoStatus = "Ditado: clique em “Gravar e transcrever” para ditar o laudo.";
        private string _anotacaoStatus = "Escolha uma imagem da galeria para anotar.";
        private string _galeriaStatus = "Abra um exame do acervo para ver as imagens.";
        private string _licencaMensagem = "Informe o código do Mac (formato HPXM-AAAA-BBBB-CCCC).";
        private string _dados = string.Empty;
        private string _acervo = "Lendo o acervo local...";
        /// <summary>
        /// Backing field for CapturaMidia, which has no setter, so the capture methods write here
        /// and raise CapturaMidia themselves.
        /// </summary>
        private string _capturaMidia = "Nenhuma foto nem video gravado nesta sessao.";

        public ObservableCollection<TelaDoPorte> Telas { get; }
        /// <summary>
        /// Currently selected screen; setting a different, non-null screen raises the summary and
        /// every visibility flag and starts loading the new screen's data.
        /// </summary>
        public TelaDoPorte Selecionada
        {
            get { return _selecionada; }
            set
            {
                // Reassigning the same screen does nothing, so clicking the current screen again
                // does not reload it.
                if (ReferenceEquals(value, _selecionada) || value == null) { return; }
                _selecionada = value;
                OnPropertyChanged("Selecionada");
                OnPropertyChanged("Resumo");
                // As telas operacionais com codigo proprio precisam avisar quando viram a selecionada.
                OnPropertyChanged("MostrarNovoProcedimento");
                OnPropertyChanged("MostrarHistorico");
                OnPropertyChanged("MostrarLaudo");
                OnPropertyChanged("MostrarLicenca");
                OnPropertyChanged("MostrarCaptura");
                OnPropertyChanged("MostrarRelatorio");
                OnPropertyChanged("MostrarGaleria");
                OnPropertyChanged("MostrarInicio");
                OnPropertyChanged("MostrarConfiguracoes");
                OnPropertyChanged("MostrarAgenda");
                OnPropertyChanged("MostrarWhatsApp");
                OnPropertyChanged("MostrarEditor");
                OnPropertyChanged("MostrarNuvem");
                OnPropertyChanged("MostrarAuditoria");
                // Telas operacionais precisam ser preenchidas do acervo na hora em que
                // viram a selecionada.
                _ = AbrirTelaAsync();
            }
        }
        public string Resumo
        {
            get
            {
                // Counts the screens by situation; anything other than "nucleo", "andamento" or
                // "macos" falls into the last group, for example two "nucleo", one "andamento" and
                // one "pronta" give 2, 1, 0 and 1.
                return Telas.Count(tela => tela.Situacao == "nucleo").ToString()
                    + " tela(s) com nucleo reaproveitado, "
                    + Telas.Count(tela => tela.Situacao == "andamento").ToString() + " em andamento, "
                    + Telas.Count(tela => tela.Situacao == "macos").ToString() + " dependem de macOS e "
                    + Telas.Count(tela => tela.Situacao != "nucleo" && tela.Situacao != "andamento" && tela.Situacao != "macos").ToString() + " a fazer.";
            }
        }

        /// <summary>
        /// Filled by CarregarHistoricoAsync, which clears it before adding the new list.
        /// </summary>
        public ObservableCollection<Procedimento> Historico { get; } = new ObservableCollection<Procedimento>();
        /// <summary>
        /// Report currently being edited; its setter raises nothing, so every method that replaces
        /// it raises "Laudo" itself.
        /// </summary>
        public LaudoMac Laudo { get; private set; } = new LaudoMac();
        public string CodigoLicenca { get; set; } = string.Empty;
        public ObservableCollection<CameraDeVideo> Cameras { get; } = new ObservableCollection<CameraDeVideo>();
        public ObservableCollection<ProcedimentoImagem> Galeria { get; } = new ObservableCollection<ProcedimentoImagem>();
        /// <summary>
        /// Free text from the view; DitarAsync parses it and clamps the result.
        /// </summary>
        public string DitadoSegundos { get; set; } = "10";
        /// <summary>
        /// A plain list raises no change events, so each method that changes it fires TracosMudaram
        /// for the drawing surface.
        /// </summary>
        public List<TracoDeAnotacao> Tracos { get; } = new List<TracoDeAnotacao>();
        /// <summary>
        /// "circulo" and "texto" select those tools in AdicionarTraco; any other value, including
        /// "seta", draws an arrow.
        /// </summary>
        public string FerramentaAtual { get; set; } = "seta";
        /// <summary>
        /// Copied into each new stroke as it is added, so changing it later does not recolour
        /// existing strokes.
        /// </summary>
        public string CorAtual { get; set; } = "vermelho";
        public string TextoAnotacao { get; set; } = string.Empty;
        /// <summary>
        /// Both rankings are cleared and refilled together by CarregarRelatorioAsync.
        /// </summary>
        public ObservableCollection<RankingMac> RelatorioPorTipo { get; } = new ObservableCollection<RankingMac>();
        public ObservableCollection<RankingMac> RelatorioPorCrm { get; } = new ObservableCollection<RankingMac>();

        /// <summary>
        /// Builds the screen list, the services and the child view models, and wires the callbacks
        /// between them; no data is loaded here, that waits for IniciarAsync or a screen change.
        /// </summary>
        public ShellViewModel()
        {
            // Set before anything else so the view shows a waiting text until IniciarAsync
            // replaces it.
            Dados = "Verificando a pasta de dados deste computador...";
            Telas = new ObservableCollection<TelaDoPorte>
            {
                new TelaDoPorte("Início", "Painel do dia: contadores de pacientes, exames, laudos e limpeza de equipamento.", "andamento", "Painel com contadores reais do acervo (exames do dia e do mes, laudos, midia e fila de envio), agenda do dia e limpeza do equipamento."),
                new TelaDoPorte("Novo procedimento", "Cadastro do exame com paciente, convenio, tipo e profissional.", "andamento", "Campos e validacoes vem do nucleo; tela nova em Avalonia."),
                new TelaDoPorte("Captura", "Video ao vivo (USB/UVC), foto, gravacao com audio, pausa e miniaturas.", "andamento", "Captura real por AVFoundation (auxiliar nativo) com lista de cameras, foto e gravacao; sem camera o aplicativo avisa em vez de fingir."),
                new TelaDoPorte("Laudo", "Secoes estruturadas, modelos, frases, imagens com legenda, receita e assinatura.", "nucleo", "Servicos e o gerador de PDF/Word sao reaproveitados; editor rico em Avalonia."),
                new TelaDoPorte("Histórico", "Busca de exames, detalhes, envio e exclusao recuperavel.", "nucleo", "Consultas do nucleo reaproveitadas."),
                new TelaDoPorte("Galeria e anotação", "Imagens do exame, legenda, ordem, seta/circulo/texto e inclusao no laudo.", "nucleo", "Anotacao e composicao portadas do aplicativo Windows."),
                new TelaDoPorte("Editor de vídeo", "Linha do tempo, transicoes, textos e exportacao por resolucao.", "andamento", "Editor ligado ao FFmpeg do proprio aplicativo: corta, junta, redimensiona e extrai quadro de verdade."),
                new TelaDoPorte("WhatsApp", "Envio de mensagens e arquivos pelo motor proprio do aplicativo.", "andamento", "Caixa de saida real em disco e conversa pelo link oficial wa.me; o motor proprio (Rust) entra quando for compilado para macOS."),
                new TelaDoPorte("Agenda", "Agendamentos do dia, iniciar exame e avisos ao paciente.", "andamento", "Agendamentos gravados no computador, inicio do exame pelo agendamento e aviso por WhatsApp."),
                new TelaDoPorte("Relatórios", "Indicadores do acervo local e exportacao CSV.", "nucleo", "Consultas reaproveitadas do relatorio clinico."),
                new TelaDoPorte("Configurações", "Equipamentos/limpeza, e-mail do laudo, modelos, voz e pastas.", "andamento", "Equipamento/limpeza, e-mail do laudo, voz e pastas; a senha do e-mail fica no Chaveiro do macOS."),
                new TelaDoPorte("Auditoria e Lixeira", "Trilha do que aconteceu, relatorio de conformidade e exclusao recuperavel.", "nucleo", "Servicos reaproveitados."),
                new TelaDoPorte("Envio para a nuvem", "Fila persistente que envia cada exame direto para a Contabo.", "nucleo", "Mesmo motor multipart assinado; nada passa pelo servidor."),
                new TelaDoPorte("Licença", "Ativacao propria do Mac, separada da versao Windows.", "andamento", "Produto e codigos proprios (decisao do dono: licencas separadas).")
            };
            // Assigned to the field, not the property, so construction raises nothing and does not
            // start AbrirTelaAsync; IniciarAsync opens this first screen later.
            _selecionada = Telas[0];
            // Each service gets its own repository and database object built from freshly resolved
            // paths; they do not share one instance.
            NovoProcedimento = new NovoProcedimentoViewModel(new OblaVoRepository(new OblaVoDatabase(DadosDoAplicativo.Resolver())));
            _historico = new HistoricoService(new OblaVoRepository(new OblaVoDatabase(DadosDoAplicativo.Resolver())));
            _laudoService = new LaudoServiceMac(new OblaVoRepository(new OblaVoDatabase(DadosDoAplicativo.Resolver())));
            _licencaService = new LicencaMacService();
            _licenca = _licencaService.Ler();
            _captura = CapturaDeVideoFactory.Criar();
            _caminhosMac = DadosDoAplicativo.Resolver();
            _configuracoesMacService = new ConfiguracoesMacService(_caminhosMac);
            AgendaMacService agendaService = new AgendaMacService(_caminhosMac);
            WhatsAppMacService whatsAppService = new WhatsAppMacService(_caminhosMac);
            Inicio = new InicioMacViewModel(_caminhosMac, agendaService, _configuracoesMacService);
            Configuracoes = new ConfiguracoesMacViewModel(_caminhosMac);
            Agenda = new AgendaMacViewModel(agendaService);
            // The agenda view model asks the shell to start an exam or send a WhatsApp notice
            // through these callbacks, so it never changes the selected screen itself.
            Agenda.AoSolicitarExame = IniciarExameDoAgendamento;
            Agenda.AoAvisarWhatsApp = AvisarAgendamentoPeloWhatsAppAsync;
            WhatsApp = new WhatsAppMacViewModel(whatsAppService, _caminhosMac);
            Editor = new EditorMacViewModel(_caminhosMac);
            // The editor asks for the capture screen through this callback; First throws if no
            // screen has the key "captura".
            Editor.AoAbrirCaptura = () =>
            {
                Selecionada = Telas.First(tela => tela.Chave == "captura");
            };
            Nuvem = new NuvemMacViewModel(_caminhosMac);
            Auditoria = new AuditoriaMacViewModel(_caminhosMac);
            _relatorio = new RelatorioMacService(new OblaVoRepository(new OblaVoDatabase(DadosDoAplicativo.Resolver())));
            _galeria = new GaleriaMacService(new OblaVoRepository(new OblaVoDatabase(DadosDoAplicativo.Resolver())));
        }

        public NovoProcedimentoViewModel NovoProcedimento { get; }

        /// <summary>
        /// This flag and MostrarHistorico, MostrarLaudo, MostrarLicenca, MostrarCaptura,
        /// MostrarRelatorio and MostrarGaleria compare the display name ignoring case, while the
        /// flags further down compare the key.
        /// </summary>
        public bool MostrarNovoProcedimento
        {
            get { return string.Equals(Selecionada.Nome, "Novo procedimento", StringComparison.OrdinalIgnoreCase); }
        }

        public bool MostrarHistorico
        {
            get { return string.Equals(Selecionada.Nome, "Histórico", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Reloads the exam list from the history service; AbrirTelaAsync calls it each time the
        /// history screen is selected.
        /// </summary>
        public async Task CarregarHistoricoAsync(CancellationToken cancellationToken = default)
        {
            IReadOnlyList<Procedimento> exames = await _historico.ListarAsync(cancellationToken).ConfigureAwait(true);
            // Cleared only after the query has returned, so a failed query leaves the previous
            // list on screen.
            Historico.Clear();
            foreach (Procedimento exame in exames) { Historico.Add(exame); }
            // HistoricoResumo has no setter of its own, so it is raised here once the collection
            // is final.
            OnPropertyChanged("HistoricoResumo");
        }

        /// <summary>
        /// Computed from the current count on each read; it is only accurate after the
        /// "HistoricoResumo" notification raised by CarregarHistoricoAsync.
        /// </summary>
        public string HistoricoResumo
        {
            get
            {
                if (Historico.Count != 0)
                {
                    return Historico.Count.ToString() + " exame(s) no acervo local (mais recentes primeiro).";
                }
                return "Nenhum exame no acervo deste computador.";
            }
        }

        /// <summary>
        /// This and the other status properties raise only when the text really changes, compared
        /// ordinally; methods that must refresh the view with an unchanged text raise the name
        /// again themselves.
        /// </summary>
        public string LaudoStatus
        {
            get { return _laudoStatus; }
            private set
            {
                if (string.Equals(_laudoStatus, value, StringComparison.Ordinal)) { return; }
                _laudoStatus = value;
                OnPropertyChanged("LaudoStatus");
            }
        }

        public bool MostrarLaudo
        {
            get { return string.Equals(Selecionada.Nome, "Laudo", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Built from _licenca on each read, so AtivarLicencaAsync raises it by name after
        /// replacing the licence.
        /// </summary>
        public string LicencaStatus
        {
            get
            {
                if (!_licenca.Ativa)
                {
                    return "Licença do Mac: não ativada. O aplicativo do Mac usa licença própria, separada da versão Windows.";
                }
                return "Licença do Mac: " + _licenca.Codigo + " · " + _licenca.Situacao;
            }
        }

        public bool MostrarLicenca
        {
            get { return string.Equals(Selecionada.Nome, "Licença", StringComparison.OrdinalIgnoreCase); }
        }

        public bool MostrarCaptura
        {
            get { return string.Equals(Selecionada.Nome, "Captura", StringComparison.OrdinalIgnoreCase); }
        }

        public string CapturaStatus
        {
            get { return _capturaStatus; }
            private set
            {
                if (string.Equals(_capturaStatus, value, StringComparison.Ordinal)) { return; }
                _capturaStatus = value;
                OnPropertyChanged("CapturaStatus");
            }
        }

        public string RelatorioResumo
        {
            get { return _relatorioResumo; }
            private set
            {
                if (string.Equals(_relatorioResumo, value, StringComparison.Ordinal)) { return; }
                _relatorioResumo = value;
                OnPropertyChanged("RelatorioResumo");
            }
        }

        /// <summary>
        /// Exam whose images are in Galeria; 0 means none is loaded, and SalvarGaleriaAsync refuses
        /// to save in that case.
        /// </summary>
        public long GaleriaIdProcedimento { get; private set; }

        public bool MostrarGaleria
        {
            get { return string.Equals(Selecionada.Nome, "Galeria e anotação", StringComparison.OrdinalIgnoreCase); }
        }

        public string DitadoTexto
        {
            get { return _ditadoTexto; }
            private set
            {
                if (string.Equals(_ditadoTexto, value, StringComparison.Ordinal)) { return; }
                _ditadoTexto = value;
                OnPropertyChanged("DitadoTexto");
            }
        }

        public string DitadoStatus
        {
            get { return _ditadoStatus; }
            private set
            {
                if (string.Equals(_ditadoStatus, value, StringComparison.Ordinal)) { return; }
                _ditadoStatus = value;
                OnPropertyChanged("DitadoStatus");
            }
        }

        /// <summary>
        /// Records and transcribes Portuguese audio into the data folder's temporary directory and
        /// reports the outcome in DitadoStatus.
        /// </summary>
        public async Task DitarAsync(CancellationToken cancellationToken = default)
        {
            // Blank or non-numeric input falls back to 10 seconds and numbers are clamped to 2
            // through 120, so "1" gives 2, "300" gives 120 and "abc" gives 10.
            int segundos = int.TryParse((DitadoSegundos ?? string.Empty).Trim(), out int informado) ? Math.Clamp(informado, 2, 120) : 10;
            DitadoStatus = "Gravando " + segundos.ToString() + " segundos de audio...";
            var resultado = await _ditado.DitarAsync(segundos, "pt", DadosDoAplicativo.Resolver().TempDirectory, cancellationToken).ConfigureAwait(true);
            DitadoStatus = resultado.Mensagem;
            // The transcript replaces DitadoTexto only when the dictation reports success. After a
            // failure, the earlier text stays available for insertion.
            if (resultado.Ok) { DitadoTexto = resultado.Texto; }
            // Raised again because the setter skips an unchanged message, and the view should
            // refresh even when two runs end with the same text.
            OnPropertyChanged("DitadoStatus");
        }

        /// <summary>
        /// Appends the last transcript to the findings on a new line, or uses it as the whole text
        /// when the findings are blank.
        /// </summary>
        public void InserirDitadoNoAchados()
        {
            if (string.IsNullOrWhiteSpace(DitadoTexto))
            {
                DitadoStatus = "Nada para inserir: dite o texto primeiro.";
                OnPropertyChanged("DitadoStatus");
                return;
            }
            // TrimEnd drops trailing blank lines first, so "texto\n\n" plus the transcript gives
            // exactly one line break between them.
            Laudo.Achados = string.IsNullOrWhiteSpace(Laudo.Achados) ? DitadoTexto : Laudo.Achados.TrimEnd() + Environment.NewLine + DitadoTexto;
            RelerLaudo();
            DitadoStatus = "Texto inserido em Achados.";
            OnPropertyChanged("DitadoStatus");
        }

        /// <summary>
        /// Same steps as InserirDitadoNoAchados, applied to the conclusion field.
        /// </summary>
        public void InserirDitadoNaConclusao()
        {
            if (string.IsNullOrWhiteSpace(DitadoTexto))
            {
                DitadoStatus = "Nada para inserir: dite o texto primeiro.";
                OnPropertyChanged("DitadoStatus");
                return;
            }
            Laudo.Conclusao = string.IsNullOrWhiteSpace(Laudo.Conclusao) ? DitadoTexto : Laudo.Conclusao.TrimEnd() + Environment.NewLine + DitadoTexto;
            RelerLaudo();
            DitadoStatus = "Texto inserido na Conclusao.";
            OnPropertyChanged("DitadoStatus");
        }

        // LaudoMac raises nothing itself, and the view re-reads Laudo.Achados and Laudo.Conclusao
        // only when Laudo is another object, so Laudo is raised once empty and then again.
        private void RelerLaudo()
        {
            LaudoMac laudo = Laudo;
            Laudo = null!;
            OnPropertyChanged("Laudo");
            Laudo = laudo;
            OnPropertyChanged("Laudo");
        }

        public ProcedimentoImagem ImagemSelecionada
        {
            get { return _imagemSelecionada; }
            // Routes every assignment from the view through SelecionarImagem so the bitmap and
            // strokes stay tied to the chosen image.
            set { SelecionarImagem(value); }
        }

        /// <summary>
        /// Decoded image shown under the annotation canvas; it is disposed and replaced on every
        /// selection, and null when the file is missing or unreadable.
        /// </summary>
        public Bitmap BitmapSelecionado { get; private set; }

        public string AnotacaoStatus
        {
            get { return _anotacaoStatus; }
            private set
            {
                if (string.Equals(_anotacaoStatus, value, StringComparison.Ordinal)) { return; }
                _anotacaoStatus = value;
                OnPropertyChanged("AnotacaoStatus");
            }
        }

        /// <summary>
        /// Raised after every change to Tracos, including a new selection, so the view can redraw
        /// the overlay.
        /// </summary>
        public event Action TracosMudaram;

        /// <summary>
        /// Makes imagem the current image: drops the strokes and the previous bitmap, then tries to
        /// load the file named by imagem.Nome from disk.
        /// </summary>
        public void SelecionarImagem(ProcedimentoImagem imagem)
        {
            _imagemSelecionada = imagem;
            // Strokes belong to the image they were drawn on, so they are discarded before the new
            // image is shown.
            Tracos.Clear();
            // The previous bitmap holds decoded pixel data and is disposed before the reference is
            // replaced.
            BitmapSelecionado?.Dispose();
            BitmapSelecionado = null;
            // Nome is used as a file path; a null selection skips loading and leaves the status
            // text unchanged.
            if (imagem != null && !string.IsNullOrWhiteSpace(imagem.Nome) && File.Exists(imagem.Nome))
            {
                try
                {
                    BitmapSelecionado = new Bitmap(imagem.Nome);
                    AnotacaoStatus = "Imagem " + Path.GetFileName(imagem.Nome) + " pronta para anotar ("
                        + BitmapSelecionado.PixelSize.Width.ToString() + "x" + BitmapSelecionado.PixelSize.Height.ToString() + ").";
                }
                catch (Exception ex) when (ex is IOException || ex is ArgumentException)
                {
                    AnotacaoStatus = "Nao consegui abrir esta imagem: " + ex.Message;
                }
            }
            else if (imagem != null)
            {
                AnotacaoStatus = "O arquivo desta imagem nao esta mais no disco: " + (imagem.Nome ?? "(sem caminho)");
            }
            // Raised by name because the field was set directly and BitmapSelecionado has a
            // private auto-setter that raises nothing.
            OnPropertyChanged("ImagemSelecionada");
            OnPropertyChanged("BitmapSelecionado");
            OnPropertyChanged("AnotacaoStatus");
            TracosMudaram?.Invoke();
        }

        /// <summary>
        /// Adds one stroke from (x1, y1) to (x2, y2) using the current tool, colour and text;
        /// nothing is drawn here, the view renders Tracos when TracosMudaram fires.
        /// </summary>
        public void AdicionarTraco(double x1, double y1, double x2, double y2)
        {
            if (ImagemSelecionada == null)
            {
                AnotacaoStatus = "Escolha uma imagem da galeria antes de anotar.";
                return;
            }
            FerramentaDeAnotacao ferramenta;
            // The match is case-sensitive, so "Circulo" with a capital letter falls through to an
            // arrow.
            switch (FerramentaAtual)
            {
                case "circulo":
                    ferramenta = FerramentaDeAnotacao.Circulo;
                    break;
                case "texto":
                    ferramenta = FerramentaDeAnotacao.Texto;
                    break;
                default:
                    ferramenta = FerramentaDeAnotacao.Seta;
                    break;
            }
            // The text is stored with every stroke, whatever the tool; the composer decides which
            // strokes use it.
            Tracos.Add(new TracoDeAnotacao(ferramenta, x1, y1, x2, y2, CorAtual, TextoAnotacao));
            AnotacaoStatus = Tracos.Count.ToString() + " anotacao(oes) nesta imagem. Clique em “Salvar imagem anotada” para gravar no exame.";
            OnPropertyChanged("AnotacaoStatus");
            TracosMudaram?.Invoke();
        }

        /// <summary>
        /// Removes the most recent stroke; on an empty list it removes nothing but still refreshes
        /// the status and the overlay.
        /// </summary>
        public void DesfazerTraco()
        {
            if (Tracos.Count > 0) { Tracos.RemoveAt(Tracos.Count - 1); }
            AnotacaoStatus = Tracos.Count == 0 ? "Nenhuma anotacao nesta imagem." : Tracos.Count.ToString() + " anotacao(oes) nesta imagem.";
            OnPropertyChanged("AnotacaoStatus");
            TracosMudaram?.Invoke();
        }

        /// <summary>
        /// Drops all strokes of the current image while keeping the image selected.
        /// </summary>
        public void LimparTracos()
        {
            Tracos.Clear();
            AnotacaoStatus = "Anotacoes desta imagem descartadas.";
            OnPropertyChanged("AnotacaoStatus");
            TracosMudaram?.Invoke();
        }

        /// <summary>
        /// Composes the strokes onto the selected image as a new PNG inside the exam's folder,
        /// registers it as an extra printable gallery image and reloads the gallery; the original
        /// file and record are left as they were.
        /// </summary>
        public async Task SalvarImagemAnotadaAsync(CancellationToken cancellationToken = default)
        {
            if (ImagemSelecionada == null || string.IsNullOrWhiteSpace(ImagemSelecionada.Nome))
            {
                AnotacaoStatus = "Escolha uma imagem da galeria antes de salvar.";
                return;
            }
            if (Tracos.Count == 0)
            {
                AnotacaoStatus = "Faca pelo menos uma anotacao antes de salvar.";
                return;
            }
            // The loaded gallery's exam wins over the image's own field, for example 17 when exam
            // 17 is loaded; with no gallery and no exam id on the image the result is 0 and saving
            // stops.
            long id = GaleriaIdProcedimento > 0 ? GaleriaIdProcedimento : ImagemSelecionada.IdProcedimento.GetValueOrDefault();
            if (id <= 0)
            {
                AnotacaoStatus = "Nao sei a qual exame esta imagem pertence.";
                return;
            }
            try
            {
                OblaVoPaths caminhos = DadosDoAplicativo.Resolver();
                // The name carries a timestamp to the second in invariant format, so each save in
                // a different second gets its own file.
                string destino = Path.Combine(caminhos.GetProcedureDirectory(id), "anotada-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".png");
                var resultado = await AnotacaoDeImagemMac.ComporAsync(ImagemSelecionada.Nome, Tracos, destino, cancellationToken).ConfigureAwait(true);
                if (!resultado.Sucesso)
                {
                    AnotacaoStatus = resultado.Mensagem;
                    return;
                }
                // A separate repository is built here with the same paths that were used to choose
                // the destination folder.
                OblaVoRepository repositorio = new OblaVoRepository(new OblaVoDatabase(caminhos));
                // OrdemImpressao places the new image after the ones already listed, for example 4
                // when the gallery holds 3; a caption "Piloro" becomes "Piloro (anotada)" and a
                // blank one becomes "Imagem anotada".
                ProcedimentoImagem nova = new ProcedimentoImagem
                {
                    IdProcedimento = id,
                    CRM = ImagemSelecionada.CRM,
                    Nome = resultado.Caminho,
                    Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.GetCultureInfo("pt-BR")),
                    Deletado = 0,
                    Upload = 0,
                    Imprimir = 1,
                    OrdemImpressao = Galeria.Count + 1,
                    Legenda = string.IsNullOrWhiteSpace(ImagemSelecionada.Legenda) ? "Imagem anotada" : ImagemSelecionada.Legenda + " (anotada)",
                    TipoStream = 0
                };
                // The database is initialised before the insert, as the other direct repository
                // users in this class also do.
                await repositorio.InitializeAsync(cancellationToken).ConfigureAwait(true);
                long registro = await repositorio.CreateImageAsync(nova, cancellationToken).ConfigureAwait(true);
                AnotacaoStatus = registro > 0
                    ? "Imagem anotada gravada no exame " + id.ToString() + " (registro " + registro.ToString() + "): " + resultado.Mensagem
                    : "O banco nao devolveu o registro da imagem anotada.";
                // Audit and reload run only when the database returned a record number; the PNG
                // stays on disk either way.
                if (registro > 0)
                {
                    await RegistrarAuditoriaAsync("imagem", "imagem_anotada", "Imagem anotada gravada (registro " + registro.ToString() + ").", id, null).ConfigureAwait(true);
                    // Refreshes the gallery from the exam UltimoExameAsync returns, so the new
                    // image appears when the gallery was showing that exam.
                    await CarregarGaleriaAsync(cancellationToken).ConfigureAwait(true);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException || ex is SqliteException)
            {
                AnotacaoStatus = "Falha ao gravar a imagem anotada: " + ex.Message;
            }
            // Raised even when the status text did not change, so every attempt refreshes the
            // view.
            OnPropertyChanged("AnotacaoStatus");
        }

        public string GaleriaStatus
        {
            get { return _galeriaStatus; }
            private set
            {
                if (string.Equals(_galeriaStatus, value, StringComparison.Ordinal)) { return; }
                _galeriaStatus = value;
                OnPropertyChanged("GaleriaStatus");
            }
        }

        /// <summary>
        /// Loads the images of the exam that UltimoExameAsync returns, the same exam the report
        /// screen loads.
        /// </summary>
        public async Task CarregarGaleriaAsync(CancellationToken cancellationToken = default)
        {
            Procedimento exame = await _laudoService.UltimoExameAsync(cancellationToken).ConfigureAwait(true);
            // With no exam the id goes back to 0 and the list is emptied, so later saves are
            // refused instead of writing to a stale exam.
            if (exame == null)
            {
                GaleriaIdProcedimento = 0;
                Galeria.Clear();
                GaleriaStatus = "Não há exame no acervo deste computador.";
                return;
            }
            // The id is recorded before the image query, so it is already set when that query
            // fails and leaves the old images listed.
            GaleriaIdProcedimento = exame.IdProcedimento;
            IReadOnlyList<ProcedimentoImagem> imagens = await _galeria.ListarAsync(exame.IdProcedimento, cancellationToken).ConfigureAwait(true);
            Galeria.Clear();
            foreach (ProcedimentoImagem imagem in imagens) { Galeria.Add(imagem); }
            GaleriaStatus = "Exame " + exame.IdProcedimento.ToString() + " (" + (exame.Nome ?? "sem nome") + ") · " + Galeria.Count.ToString() + " imagem(ns) na galeria.";
        }

        /// <summary>
        /// Writes each listed image's caption and order back to the loaded exam and reports how
        /// many saves succeeded.
        /// </summary>
        public async Task SalvarGaleriaAsync(CancellationToken cancellationToken = default)
        {
            if (GaleriaIdProcedimento <= 0 || Galeria.Count == 0)
            {
                GaleriaStatus = "Carregue um exame com imagens antes de salvar.";
                return;
            }
            int ok = 0;
            // Images are saved one at a time in list order; a false result is only left out of the
            // count, while an exception stops the loop.
            foreach (ProcedimentoImagem imagem in Galeria)
            {
                if (await _galeria.SalvarApresentacaoAsync(GaleriaIdProcedimento, imagem, cancellationToken).ConfigureAwait(true)) { ok++; }
            }
            // For example, four images with three successful saves give "3 de 4 imagem(ns) ...".
            GaleriaStatus = ok.ToString() + " de " + Galeria.Count.ToString() + " imagem(ns) com legenda e ordem gravadas no exame " + GaleriaIdProcedimento.ToString() + ".";
        }

        public bool MostrarRelatorio
        {
            get { return string.Equals(Selecionada.Nome, "Relatórios", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Computes the report for a period and refills both rankings.
        /// </summary>
        public async Task CarregarRelatorioAsync(DateTime? de = null, DateTime? ate = null, CancellationToken cancellationToken = default)
        {
            DateTime hoje = DateTime.Today;
            // Missing bounds default to the current month so far: called on day 15 with no
            // arguments, the period runs from day 1 of that month to day 15.
            DateTime inicio = de ?? new DateTime(hoje.Year, hoje.Month, 1);
            DateTime fim = ate ?? hoje;
            RelatorioMacResumo resumo = await _relatorio.CarregarAsync(inicio, fim, cancellationToken).ConfigureAwait(true);
            RelatorioResumo = "Período " + resumo.Periodo + " — " + resumo.Texto;
            RelatorioPorTipo.Clear();
            foreach (RankingMac item in resumo.PorTipo) { RelatorioPorTipo.Add(item); }
            RelatorioPorCrm.Clear();
            foreach (RankingMac item in resumo.PorCrm) { RelatorioPorCrm.Add(item); }
        }

        /// <summary>
        /// Lists the cameras through the capture backend; a backend that is unsupported or in a
        /// wrong state puts its message in CapturaStatus.
        /// </summary>
        public async Task CarregarCamerasAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // The list is replaced only after a successful query, so a failure keeps the
                // cameras found earlier.
                IReadOnlyList<CameraDeVideo> cameras = await _captura.ListarCamerasAsync(cancellationToken).ConfigureAwait(true);
                Cameras.Clear();
                foreach (CameraDeVideo camera in cameras) { Cameras.Add(camera); }
                CapturaStatus = _captura.Plataforma + " · " + Cameras.Count.ToString() + " câmera(s) encontrada(s).";
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is InvalidOperationException)
            {
                CapturaStatus = ex.Message;
            }
        }

        public async Task IniciarPreviaAsync(CancellationToken cancellationToken = default)
        {
            // Loads the camera list on demand when the capture screen has not filled it yet.
            if (Cameras.Count == 0)
            {
                await CarregarCamerasAsync(cancellationToken).ConfigureAwait(true);
            }
            // Checked again after loading, so a machine with no camera gets a message instead of
            // an index error.
            if (Cameras.Count == 0)
            {
                CapturaStatus = "Nenhuma câmera disponível.";
                return;
            }
            // The preview always uses the first camera in the list.
            EstadoDaCaptura estado = await _captura.IniciarPreviaAsync(Cameras[0].Id, cancellationToken).ConfigureAwait(true);
            CapturaStatus = estado.Mensagem + " Câmera: " + Cameras[0].Nome + ".";
        }

        /// <summary>
        /// Sends the typed code together with this machine's name and returns the service's
        /// message, which is also kept in LicencaMensagem.
        /// </summary>
        public async Task<string> AtivarLicencaAsync(CancellationToken cancellationToken = default)
        {
            AtivacaoMacResultado resultado = await _licencaService.AtivarAsync(CodigoLicenca, Environment.MachineName, cancellationToken).ConfigureAwait(true);
            // Only an active result replaces the stored licence.
            if (resultado.Licenca.Ativa)
            {
                _licenca = resultado.Licenca;
                OnPropertyChanged("LicencaStatus");
            }
            LicencaMensagem = resultado.Mensagem;
            return resultado.Mensagem;
        }

        public string LicencaMensagem
        {
            get { return _licencaMensagem; }
            private set
            {
                if (string.Equals(_licencaMensagem, value, StringComparison.Ordinal)) { return; }
                _licencaMensagem = value;
                OnPropertyChanged("LicencaMensagem");
            }
        }

        /// <summary>
        /// Loads, or starts, the report of the latest exam in the archive.
        /// </summary>
        public async Task CarregarLaudoAsync(CancellationToken cancellationToken = default)
        {
            Procedimento exame = await _laudoService.UltimoExameAsync(cancellationToken).ConfigureAwait(true);
            if (exame == null)
            {
                LaudoStatus = "Não há exame no acervo deste computador para receber o laudo.";
                return;
            }
            try
            {
                // If the service throws InvalidOperationException, Laudo keeps the report that was
                // loaded before and only the status changes.
                Laudo = await _laudoService.ObterAsync(exame.IdProcedimento, cancellationToken).ConfigureAwait(true);
            }
            catch (InvalidOperationException ex)
            {
                LaudoStatus = ex.Message;
                return;
            }
            // Needed because the Laudo setter raises nothing.
            OnPropertyChanged("Laudo");
            // A positive Id means the report already exists in the database and is being edited;
            // otherwise it is a new draft.
            LaudoStatus = "Laudo do exame " + exame.IdProcedimento.ToString() + " (" + (exame.Nome ?? "sem nome") + ") — " + (Laudo.Id > 0 ? "já gravado, versão em edição" : "novo rascunho");
        }

        /// <summary>
        /// Saves the report being edited and audits the save only when the service returns a
        /// positive record number.
        /// </summary>
        public async Task SalvarLaudoAsync(CancellationToken cancellationToken = default)
        {
            // Refuses to save before CarregarLaudoAsync has filled a report linked to an exam.
            if (Laudo.IdProcedimento <= 0)
            {
                LaudoStatus = "Carregue um exame antes de gravar o laudo.";
                return;
            }
            long registro = await _laudoService.SalvarAsync(Laudo, cancellationToken).ConfigureAwait(true);
            LaudoStatus = registro > 0
                ? "Laudo gravado (registro " + registro.ToString() + ") para o exame " + Laudo.IdProcedimento.ToString() + "."
                : "Não foi possível gravar o laudo.";
            if (registro > 0)
            {
                await RegistrarAuditoriaAsync("clinico", "laudo_gravado", "Laudo gravado (registro " + registro.ToString() + ").", Laudo.IdProcedimento, null).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// This and GerarWordDoLaudoAsync are thin entry points over GerarDocumentoAsync; they
        /// return the file path, or an empty string on failure.
        /// </summary>
        public Task<string> GerarPdfDoLaudoAsync(CancellationToken cancellationToken = default)
        {
            return GerarDocumentoAsync(true, cancellationToken);
        }

        public Task<string> GerarWordDoLaudoAsync(CancellationToken cancellationToken = default)
        {
            return GerarDocumentoAsync(false, cancellationToken);
        }

        /// <summary>
        /// Collects the printable images of an exam for the PDF in print order and turns any read
        /// failure into InvalidOperationException.
        /// </summary>
        private async Task<IReadOnlyList<LaudoDocumentoMac.ImagemDoLaudo>> CarregarImagensDoLaudoAsync(long idProcedimento, CancellationToken cancellationToken)
        {
            List<LaudoDocumentoMac.ImagemDoLaudo> imagens = new List<LaudoDocumentoMac.ImagemDoLaudo>();
            try
            {
                OblaVoRepository repositorio = new OblaVoRepository(new OblaVoDatabase(DadosDoAplicativo.Resolver()));
                await repositorio.InitializeAsync(cancellationToken).ConfigureAwait(true);
                IReadOnlyList<ProcedimentoImagem> todas = await repositorio.GetImagesAsync(idProcedimento, false, cancellationToken).ConfigureAwait(true);
                // A null Imprimir counts as 0 and leaves the image out, while a null Deletado
                // counts as 0 and keeps it; a null order sorts last, so orders 2, null and 1 come
                // out as 1, 2 and then the unordered one, ties broken by image id.
                IEnumerable<ProcedimentoImagem> paraImprimir = todas
                    .Where(item => item.Imprimir.GetValueOrDefault() != 0 && item.Deletado.GetValueOrDefault() == 0)
                    .OrderBy(item => item.OrdemImpressao.GetValueOrDefault(long.MaxValue))
                    .ThenBy(item => item.IdProcedimentoImagem);
                // Images without a file path are skipped rather than passed to the PDF builder.
                foreach (ProcedimentoImagem imagem in paraImprimir)
                {
                    if (!string.IsNullOrWhiteSpace(imagem.Nome))
                    {
                        imagens.Add(new LaudoDocumentoMac.ImagemDoLaudo(imagem.Nome, imagem.Legenda ?? string.Empty));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is SqliteException)
            {
                // On a read error no PDF is built without the exam's images: the caller reports it.
                throw new InvalidOperationException("Nao consegui ler as imagens do exame: " + ex.Message, ex);
            }
            // May be empty when the exam has no printable images; the PDF is then built with text
            // only.
            return imagens;
        }

        /// <summary>
        /// Builds the report as PDF or Word in the report folder and returns the file path, or an
        /// empty string when the report has no exam or the build fails.
        /// </summary>
        private async Task<string> GerarDocumentoAsync(bool pdf, CancellationToken cancellationToken)
        {
            if (Laudo.IdProcedimento <= 0)
            {
                LaudoStatus = "Carregue um exame antes de gerar o documento.";
                return string.Empty;
            }
            try
            {
                OblaVoPaths caminhos = DadosDoAplicativo.Resolver();
                // The report folder is created on demand so the first document can be written into
                // it.
                Directory.CreateDirectory(caminhos.ReportDirectory);
                // May return null; the text lines are built with that result and the file name
                // then falls back to "Procedimento".
                Procedimento exame = await new OblaVoRepository(new OblaVoDatabase(caminhos)).GetProcedureAsync(Laudo.IdProcedimento, false, cancellationToken).ConfigureAwait(true);
                List<string> linhas = LaudoDocumentoMac.MontarLinhas(Laudo.Titulo, exame, Laudo, Laudo.ProfissionalNome, Laudo.ProfissionalCRM);
                // Exam 42 with a patient name gives "Mac-000042-" followed by the NomeSeguro form
                // of the name and ".pdf" or ".docx".
                string arquivo = "Mac-" + Laudo.IdProcedimento.ToString("D6") + "-" + LaudoDocumentoMac.NomeSeguro(exame?.Nome ?? "Procedimento") + (pdf ? ".pdf" : ".docx");
                string caminho = Path.Combine(caminhos.ReportDirectory, arquivo);
                // Only the PDF path loads the images and writes an audit entry; the Word file is
                // built from the text lines alone.
                if (pdf)
                {
                    IReadOnlyList<LaudoDocumentoMac.ImagemDoLaudo> imagens = await CarregarImagensDoLaudoAsync(Laudo.IdProcedimento, cancellationToken).ConfigureAwait(true);
                    var resultado = await LaudoDocumentoMac.GerarPdfComImagensAsync(linhas, imagens, caminho, cancellationToken).ConfigureAwait(true);
                    LaudoStatus = resultado.Mensagem + " Arquivo: " + caminho;
                    await RegistrarAuditoriaAsync("laudo", "pdf_gerado", resultado.Mensagem, Laudo.IdProcedimento, null).ConfigureAwait(true);
                    return caminho;
                }
                await LaudoDocumentoMac.GerarWordAsync(linhas, caminho, cancellationToken).ConfigureAwait(true);
                LaudoStatus = (pdf ? "PDF" : "Word") + " gerado em " + caminho;
                return caminho;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
            {
                LaudoStatus = "Não foi possível gerar o documento: " + ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// General data and error line; IniciarAsync fills it with the data folder report and
        /// AbrirTelaAsync writes screen loading failures here.
        /// </summary>
        public string Dados
        {
            get { return _dados; }
            private set
            {
                if (string.Equals(_dados, value, StringComparison.Ordinal)) { return; }
                _dados = value;
                OnPropertyChanged("Dados");
            }
        }

        /// <summary>
        /// Prepares the data folder and database, shows where they are, loads the archive counters
        /// and then loads the selected screen; it is the step after the constructor that fills the
        /// first screen.
        /// </summary>
        public async Task IniciarAsync(CancellationToken cancellationToken = default)
        {
            DadosDoAplicativoResumo preparo = await DadosDoAplicativo.PrepararAsync(cancellationToken).ConfigureAwait(true);
            // The folder and database lines are added only when preparation reported a folder;
            // otherwise only the message is shown.
            Dados = string.IsNullOrWhiteSpace(preparo.Pasta)
                ? preparo.Mensagem
                : preparo.Mensagem + Environment.NewLine + "Pasta: " + preparo.Pasta + Environment.NewLine + "Banco: " + preparo.Banco;
            // Created after PrepararAsync has run, so the panel reads a prepared database.
            PainelDoAcervoService painel = new PainelDoAcervoService(new OblaVoRepository(new OblaVoDatabase(DadosDoAplicativo.Resolver())));
            AcervoResumo acervo = await painel.CarregarAsync(cancellationToken).ConfigureAwait(true);
            Acervo = acervo.Texto;
            // Awaited here, unlike the call in the Selecionada setter, so startup ends only when
            // the first screen has loaded.
            await AbrirTelaAsync(cancellationToken).ConfigureAwait(true);
        }

        public string Acervo
        {
            get { return _acervo; }
            private set
            {
                if (string.Equals(_acervo, value, StringComparison.Ordinal)) { return; }
                _acervo = value;
                OnPropertyChanged("Acervo");
            }
        }

        public InicioMacViewModel Inicio { get; }
        public ConfiguracoesMacViewModel Configuracoes { get; }
        public AgendaMacViewModel Agenda { get; }
        public WhatsAppMacViewModel WhatsApp { get; }
        public EditorMacViewModel Editor { get; }
        public NuvemMacViewModel Nuvem { get; }
        public AuditoriaMacViewModel Auditoria { get; }

        /// <summary>
        /// Writes one "informativo" entry to the audit trail for the given category, action and
        /// optional exam and patient.
        /// </summary>
        public async Task RegistrarAuditoriaAsync(string categoria, string acao, string descricao, long? idProcedimento = null, string paciente = null)
        {
            if (_trilhaDeAuditoria == null)
            {
                _trilhaDeAuditoria = new AuditoriaMacService(new OblaVoRepository(new OblaVoDatabase(DadosDoAplicativo.Resolver())));
            }
            // Runs with an empty cancellation token, so cancelling the action that was audited
            // does not cancel the audit write.
            await _trilhaDeAuditoria.RegistrarAsync(categoria, acao, descricao, idProcedimento, paciente, "informativo", default(CancellationToken)).ConfigureAwait(true);
        }

        /// <summary>
        /// This flag and the remaining ones below compare the screen key, mostly by ordinal prefix,
        /// instead of the display name.
        /// </summary>
        public bool MostrarNuvem
        {
            get { return Selecionada.Chave.StartsWith("envio", StringComparison.Ordinal); }
        }

        public bool MostrarAuditoria
        {
            get { return Selecionada.Chave.StartsWith("auditoria", StringComparison.Ordinal); }
        }

        public bool MostrarInicio
        {
            get { return string.Equals(Selecionada.Chave, "inicio", StringComparison.Ordinal); }
        }

        public bool MostrarConfiguracoes
        {
            get { return Selecionada.Chave.StartsWith("configura", StringComparison.Ordinal); }
        }

        public bool MostrarAgenda
        {
            get { return string.Equals(Selecionada.Chave, "agenda", StringComparison.Ordinal); }
        }

        public bool MostrarWhatsApp
        {
            get { return string.Equals(Selecionada.Chave, "whatsapp", StringComparison.Ordinal); }
        }

        public bool MostrarEditor
        {
            get { return Selecionada.Chave.StartsWith("editor", StringComparison.Ordinal); }
        }

        /// <summary>
        /// Loads the data of the screen that is selected now; the first matching flag wins and only
        /// that screen is loaded.
        /// </summary>
        public async Task AbrirTelaAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Screens whose flags all stay false, such as Novo procedimento, Laudo and
                // Licença, load nothing here.
                if (MostrarInicio) { await Inicio.AtualizarAsync(cancellationToken).ConfigureAwait(true); return; }
                if (MostrarConfiguracoes) { await Configuracoes.CarregarAsync(cancellationToken).ConfigureAwait(true); return; }
                if (MostrarAgenda) { await Agenda.CarregarSemanaAsync(cancellationToken).ConfigureAwait(true); return; }
                if (MostrarWhatsApp) { await WhatsApp.CarregarAsync(cancellationToken).ConfigureAwait(true); return; }
                if (MostrarEditor) { await Editor.CarregarAsync(cancellationToken).ConfigureAwait(true); return; }
                if (MostrarCaptura) { await CarregarCamerasAsync(cancellationToken).ConfigureAwait(true); return; }
                if (MostrarHistorico) { await CarregarHistoricoAsync(cancellationToken).ConfigureAwait(true); return; }
                if (MostrarRelatorio) { await CarregarRelatorioAsync(null, null, cancellationToken).ConfigureAwait(true); return; }
                if (MostrarGaleria) { await CarregarGaleriaAsync(cancellationToken).ConfigureAwait(true); return; }
                if (MostrarNuvem) { await Nuvem.CarregarAsync(cancellationToken).ConfigureAwait(true); return; }
                if (MostrarAuditoria) { await Auditoria.CarregarAsync(cancellationToken).ConfigureAwait(true); }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException || ex is SqliteException)
            {
                // Errors from any screen end up in Dados, not in that screen's own status text.
                Dados = "Falha ao abrir a tela: " + ex.Message;
            }
        }

        /// <summary>
        /// Fills the new-procedure form from an appointment and switches to that screen.
        /// </summary>
        public void IniciarExameDoAgendamento(CompromissoMac compromisso)
        {
            if (compromisso == null) { return; }
            // The appointment time is passed as pt-BR text "dd/MM/yyyy HH:mm", for example
            // "05/03/2025 14:30".
            NovoProcedimento.Aplicar(compromisso.Paciente, compromisso.Tipo, compromisso.Convenio, compromisso.Profissional, compromisso.Telefone,
                compromisso.Quando.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")));
            // The form is filled before the switch, so the screen already holds the appointment
            // data when it becomes visible.
            Selecionada = Telas.First(tela => tela.Chave.StartsWith("novo", StringComparison.Ordinal));
        }

        /// <summary>
        /// Queues a notice for the appointment's patient and then opens the WhatsApp screen.
        /// </summary>
        public async Task AvisarAgendamentoPeloWhatsAppAsync(CompromissoMac compromisso)
        {
            if (compromisso == null) { return; }
            WhatsApp.PrepararAviso(compromisso.Telefone, compromisso.Paciente, compromisso.Tipo, compromisso.Quando);
            // The notice is queued before the screen change, so the reload started by the switch
            // already includes it.
            await WhatsApp.EnfileirarAsync(default(CancellationToken)).ConfigureAwait(true);
            Selecionada = Telas.First(tela => tela.Chave == "whatsapp");
        }

        /// <summary>
        /// Last capture result, either the saved file or the error; capture methods raise it by
        /// name after they finish.
        /// </summary>
        public string CapturaMidia
        {
            get { return _capturaMidia; }
        }

        /// <summary>
        /// Saves one photo into the "capturas" subfolder of the media folder under a timestamped
        /// .jpg name and audits it.
        /// </summary>
        public async Task CapturarFotoAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // The folder is created on each call, so the first capture works on a new data
                // folder.
                string pasta = Path.Combine(_caminhosMac.MediaDirectory, "capturas");
                Directory.CreateDirectory(pasta);
                string destino = Path.Combine(pasta, "foto-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".jpg");
                await _captura.CapturarFotoAsync(destino, cancellationToken).ConfigureAwait(true);
                // Written to the field because CapturaMidia has no setter; the property is raised
                // at the end of the method.
                _capturaMidia = "Foto gravada em " + destino;
                CapturaStatus = "Foto gravada: " + Path.GetFileName(destino);
                await RegistrarAuditoriaAsync("captura", "foto_gravada", "Foto gravada em " + Path.GetFileName(destino) + ".", null, null).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException)
            {
                _capturaMidia = "Nao foi possivel tirar a foto: " + ex.Message;
                CapturaStatus = _capturaMidia;
            }
            OnPropertyChanged("CapturaMidia");
        }

        /// <summary>
        /// Records a video into the "capturas" folder and audits it when the file exists
        /// afterwards.
        /// </summary>
        public async Task GravarVideoAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                string pasta = Path.Combine(_caminhosMac.MediaDirectory, "capturas");
                Directory.CreateDirectory(pasta);
                string destino = Path.Combine(pasta, "video-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".mp4");
                CapturaStatus = "Gravando 5 segundos...";
                // The recording call returns a state whose message becomes both the media line and
                // the status.
                EstadoDaCaptura estado = await _captura.IniciarGravacaoAsync(destino, cancellationToken).ConfigureAwait(true);
                _capturaMidia = estado.Mensagem;
                CapturaStatus = estado.Mensagem;
                // The audit checks the file on disk instead of the returned state, so only a
                // recording that left a file is audited.
                if (File.Exists(destino))
                {
                    await RegistrarAuditoriaAsync("captura", "video_gravado", "Video gravado em " + Path.GetFileName(destino) + ".", null, null).ConfigureAwait(true);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException)
            {
                _capturaMidia = "Nao foi possivel gravar o video: " + ex.Message;
                CapturaStatus = _capturaMidia;
            }
            OnPropertyChanged("CapturaMidia");
        }

        /// <summary>
        /// Finds or generates the report PDF, loads the e-mail settings and sends the PDF as an
        /// attachment, returning the final status text.
        /// </summary>
        public async Task<string> EnviarLaudoPorEmailAsync(CancellationToken cancellationToken = default)
        {
            if (Laudo.IdProcedimento <= 0)
            {
                LaudoStatus = "Carregue um exame antes de enviar o laudo por e-mail.";
                return LaudoStatus;
            }
            // The files are searched in the report folder that GerarDocumentoAsync writes to.
            string pasta = DadosDoAplicativo.Resolver().ReportDirectory;
            Directory.CreateDirectory(pasta);
            // Exam 42 gives the prefix "Mac-000042"; generated files add the exam name after it,
            // so the exact "Mac-000042.pdf" is looked up first.
            string prefixo = "Mac-" + Laudo.IdProcedimento.ToString("D6", CultureInfo.InvariantCulture);
            string caminho = Path.Combine(pasta, prefixo + ".pdf");
            // Without that exact file a PDF is generated and the newest "Mac-000042*.pdf" by write
            // time is used instead.
            if (!File.Exists(caminho))
            {
                await GerarPdfDoLaudoAsync(cancellationToken).ConfigureAwait(true);
                string maisRecente = Directory.EnumerateFiles(pasta, prefixo + "*.pdf")
                    .OrderByDescending(arquivo => File.GetLastWriteTimeUtc(arquivo))
                    .FirstOrDefault();
                if (maisRecente != null) { caminho = maisRecente; }
            }
            // Settings are read from disk on each send, so changes made on the settings screen
            // apply without restarting.
            ParametrosDeEmail parametros = await EmailMacService.ParametrosAsync(
                await _configuracoesMacService.CarregarAsync(cancellationToken).ConfigureAwait(true), cancellationToken).ConfigureAwait(true);
            // A missing recipient stops before any sending, even after a PDF has been generated.
            if (string.IsNullOrWhiteSpace(parametros.Destinatario))
            {
                LaudoStatus = "Informe o destinatario padrao do laudo na tela de Configuracoes.";
                return LaudoStatus;
            }
            // Without the PDF nothing is sent; the status keeps the reason it was not generated.
            if (!File.Exists(caminho)) { return LaudoStatus; }
            string[] anexos = new string[] { caminho };
            // The message body comes from EmailMacService.MensagemDoLaudo for this exam; the PDF
            // is the only attachment.
            ResultadoDoEmail resultado = await new EmailMacService().EnviarAsync(parametros, anexos, EmailMacService.MensagemDoLaudo(null, Laudo.IdProcedimento), null, null, cancellationToken).ConfigureAwait(true);
            LaudoStatus = resultado.Ok
                ? "Laudo do exame " + Laudo.IdProcedimento.ToString() + " enviado para " + resultado.Para + "."
                : "Falha no envio do laudo: " + resultado.Mensagem;
            if (resultado.Ok)
            {
                await RegistrarAuditoriaAsync("laudo", "laudo_enviado_email", "Laudo enviado para " + resultado.Para + ".", Laudo.IdProcedimento, null).ConfigureAwait(true);
            }
            // Raised again so the view refreshes even when this status text matches the previous
            // one.
            OnPropertyChanged("LaudoStatus");
            return LaudoStatus;
        }

        /// <summary>
        /// Asks the backend to stop the current recording and shows the returned message.
        /// </summary>
        public async Task PararGravacaoAsync(CancellationToken cancellationToken = default)
        {
            EstadoDaCaptura estado = await _captura.PararGravacaoAsync(cancellationToken).ConfigureAwait(true);
            CapturaStatus = estado.Mensagem;
        }

        /// <summary>
        /// Raised with explicit property names throughout this class, including the names of
        /// computed properties.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the caller's name when no argument is given, but every call
        /// here passes a name.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string nome = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
        }

    }
}
