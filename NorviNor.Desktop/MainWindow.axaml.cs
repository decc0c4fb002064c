/*
 * This is the code-behind for the main window. It creates a ShellViewModel and sets it as the
 * DataContext, and it applies the command-line options "--tela", "--rolar" and
 * "--conectar-whatsapp" while the window is being built. Most click handlers just await one
 * view-model method, reading DataContext again on every click. An 8-second dispatcher timer polls
 * the WhatsApp engine while that panel is shown and redraws its QR code. Annotation is split in
 * two: the pointer handlers here keep a stroke's start point and the live drag position, while the
 * view model owns the strokes and raises TracosMudaram so the canvas gets redrawn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using NorviNor.Desktop.Models;
using NorviNor.Desktop.Plataforma;
using NorviNor.Desktop.ViewModels;

namespace NorviNor.Desktop;

public partial class MainWindow : Window
{
    // O desenho do que se escreve por cima da imagem vem do code-behind, que
    // trata o toque e o arrasto. O MVVM mantém os traços, o desfazer e o exportar.
    private bool _anotando;
    /// <summary>
    /// The point where the current stroke started, in CanvasAnotacao pixels rather than normalized
    /// units. It is set on press and kept while _anotando is true, and OnAnotacaoMover does nothing
    /// unless _anotando is true.
    /// </summary>
    private Point _inicioDoTraco;

    public MainWindow()
    {
        // InitializeComponent must run first, because it loads the XAML that LigarModelosDasListas
        // and the handlers below depend on.
        InitializeComponent();
        LigarModelosDasListas();
        ShellViewModel modelo = new();
        DataContext = modelo;

        // "--tela" é como a pessoa escolhe a tela que abre.
        string[] argumentos = Environment.GetCommandLineArgs();
        // The loop stops one short of the end, so argumentos[i + 1] always exists, and a trailing
        // "--tela" with no value is ignored. The outer loop does not stop after a match, so with
        // "--tela a --tela b" the last value that matches a screen decides the selection.
        for (int i = 0; i < argumentos.Length - 1; i++)
        {
            if (!string.Equals(argumentos[i], "--tela", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string pedida = argumentos[i + 1];
            foreach (TelaDoPorte tela in modelo.Telas)
            {
                // This is an ordinal prefix match on Chave, checked in the order of Telas. The
                // first screen whose key starts with the accent-stripped request wins, so a short
                // value such as the first letters of a key is enough when no earlier key shares
                // that prefix.
                if (tela.Chave.StartsWith(TelaDoPorte.SemAcento(pedida), StringComparison.Ordinal))
                {
                    modelo.Selecionada = tela;
                    break;
                }
            }
        }

        // "--rolar N" rola a tela N pontos para baixo assim que ela aparece, o
        // que deixa fácil de ver uma tela comprida sem precisar apontar o mouse.
        double rolagem = LerRolagem(argumentos);
        // Zero or a negative value means no scroll. LerRolagem also returns zero when "--rolar" is
        // absent or its value does not parse.
        if (rolagem > 0)
        {
            // RunOnce fires a single time, 2500 ms after the window opens, and sets the vertical
            // offset of PainelDetalhe directly. For "--rolar 400" the panel ends at offset (0,
            // 400).
            Opened += (_, _) => Avalonia.Threading.DispatcherTimer.RunOnce(
                () => PainelDetalhe.Offset = new Vector(0, rolagem),
                TimeSpan.FromMilliseconds(2500));
        }

        // Opened handlers run in the order they were added. Each one is an async lambda, so it
        // returns at its first await, and the WhatsApp connection subscribed below can start
        // before IniciarAsync has finished.
        Opened += async (_, _) => await modelo.IniciarAsync();
        // The polling timer starts here in the constructor, before the window has even opened. Its
        // tick checks MostrarWhatsApp, so it does nothing while the WhatsApp panel is hidden.
        LigarAtualizacaoDoMotor(modelo);

        // Passing null redraws only the stored strokes, with no drag preview. This keeps the
        // canvas in step with any stroke change the view model announces.
        modelo.TracosMudaram += () => DesenharAnotacoes(null);

        // "--conectar-whatsapp" liga o WhatsApp assim que a janela abre.
        if (argumentos.Any(a =>
                string.Equals(a, "--conectar-whatsapp", StringComparison.OrdinalIgnoreCase)))
        {
            // This is registered only when the flag is present anywhere on the command line, since
            // it takes no value.
            Opened += async (_, _) =>
            {
                await modelo.WhatsApp.ConectarMotorAsync();
                // The QR code is drawn only after the connection attempt has completed, so the
                // first drawing reflects whatever state the engine reached.
                DesenharQrDoWhatsApp();
            };
        }
    }

    /// <summary>Entrega a cada lista o modelo de item que mostra as propriedades dos seus itens.</summary>
    private void LigarModelosDasListas()
    {
        // Each list gets a different template from the window's resources. Swapping two of these
        // changes which item properties that list displays.
        ListaDeTelas.ItemTemplate = StatusItemTemplate;
        ListaDoHistorico.ItemTemplate = DatedItemTemplate;
        ListaDeCameras.ItemTemplate = TypedItemTemplate;
        ListaDaGaleria.ItemTemplate = CaptionItemTemplate;
        ListaPorTipo.ItemTemplate = TextItemTemplate;
        ListaPorCrm.ItemTemplate = SecondTextItemTemplate;
        ListaDaAgenda.ItemTemplate = TemplateLinhaComDetalhe;
        ListaDeVideos.ItemTemplate = TemplateValor;
        ListaParaJuntar.ItemTemplate = TemplateValorSecundario;
        ListaDoWhatsApp.ItemTemplate = TemplateLinha;
        ListaDaNuvem.ItemTemplate = TemplateLinhaQuebrada;
        ListaDeEventos.ItemTemplate = TemplateLinhaComDescricao;
        ListaDaLixeira.ItemTemplate = TemplateLinhaQuebradaSecundaria;
    }

    /// <summary>
    /// "--rolar N" rola a tela N pontos para baixo assim que ela aparece.
    /// </summary>
    private static double LerRolagem(string[] argumentos)
    {
        // The first "--rolar" whose next argument parses wins. An unparsable value is skipped and
        // the search continues, so "--rolar abc --rolar 300" returns 300.
        for (int i = 0; i < argumentos.Length - 1; i++)
        {
            // Parsing uses the invariant culture with NumberStyles.Float, so "250.5" reads as
            // 250.5 even under a locale that uses a comma as the decimal mark. A value such as
            // "1,200" fails to parse and is skipped.
            if (string.Equals(argumentos[i], "--rolar", StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(argumentos[i + 1],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double valor))
            {
                return valor;
            }
        }

        return 0;
    }

    private void LigarAtualizacaoDoMotor(ShellViewModel modelo)
    {
        // DispatcherTimer ticks on the UI thread, which lets DesenharQrDoWhatsApp touch controls
        // directly.
        Avalonia.Threading.DispatcherTimer relogio = new()
        {
            Interval = TimeSpan.FromSeconds(8)
        };

        // The timer does not wait for one tick's awaited update to finish before the next tick
        // fires. An update that takes longer than 8 seconds can therefore overlap the following
        // one.
        relogio.Tick += async (_, _) =>
        {
            if (!modelo.MostrarWhatsApp)
            {
                return;
            }

            await modelo.WhatsApp.AtualizarMotorAsync();
            DesenharQrDoWhatsApp();
        };

        relogio.Start();
    }

    // Cada ação lê a tela pelo DataContext em vez de guardar uma referência a
    // ela; assim o que aparece na tela sempre é o estado atual da tela.

    private async void OnAtualizarHistorico(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.CarregarHistoricoAsync();
        }
    }

    private async void OnCarregarLaudo(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.CarregarLaudoAsync();
        }
    }

    private async void OnSalvarLaudo(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.SalvarLaudoAsync();
        }
    }

    private async void OnGerarPdfDoLaudo(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.GerarPdfDoLaudoAsync();
        }
    }

    private async void OnGerarWordDoLaudo(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.GerarWordDoLaudoAsync();
        }
    }

    private async void OnAtivarLicenca(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.AtivarLicencaAsync();
        }
    }

    private async void OnBuscarCameras(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.CarregarCamerasAsync();
        }
    }

    private async void OnIniciarPrevia(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.IniciarPreviaAsync();
        }
    }

    private async void OnRelatorioHoje(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            // The same day is passed as both the start and the end of the range.
            await modelo.CarregarRelatorioAsync(DateTime.Today, DateTime.Today);
        }
    }

    private async void OnRelatorioMes(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            // No bounds are passed; which period the report covers is left to
            // CarregarRelatorioAsync.
            await modelo.CarregarRelatorioAsync(null, null);
        }
    }

    private async void OnRelatorioAno(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            // The range runs from 1 January of the current year up to today. On any day in year Y,
            // that is 1 January Y through that day.
            await modelo.CarregarRelatorioAsync(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today);
        }
    }

    private async void OnCarregarGaleria(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.CarregarGaleriaAsync();
        }
    }

    private async void OnSalvarGaleria(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.SalvarGaleriaAsync();
        }
    }

    private async void OnSalvarNovoProcedimento(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is not ShellViewModel modelo)
        {
            return;
        }

        // The patient is read before the save, which clears it for the next patient, so the audit
        // records the name that was saved.
        string paciente = modelo.NovoProcedimento.Paciente.Trim();

        // SalvarAsync returns the id of the new exam. A value of zero or less skips both the audit
        // entry and the reload below.
        long id = await modelo.NovoProcedimento.SalvarAsync();

        // Só registra e atualiza quando o exame foi de fato criado.
        if (id > 0)
        {
            // The audit is written before IniciarAsync reloads the screens.
            await modelo.RegistrarAuditoriaAsync(
                "clinico",
                "exame_criado",
                $"Exame {id} criado no acervo local.",
                id,
                paciente);

            // Reloading only after the audit write has been awaited means the refreshed screens
            // can already show the audit entry.
            await modelo.IniciarAsync();
        }
    }

    private async void OnAtualizarPainel(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Inicio.AtualizarAsync();
        }
    }

    private async void OnSalvarConfiguracoes(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Configuracoes.SalvarAsync();
        }
    }

    private async void OnCarregarConfiguracoes(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Configuracoes.CarregarAsync();
        }
    }

    private async void OnRegistrarLimpeza(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Configuracoes.RegistrarLimpezaAsync();
        }
    }

    private async void OnTestarEmail(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Configuracoes.TestarEmailAsync();
        }
    }

    private async void OnAbrirPastaMidia(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Configuracoes.AbrirPastaMidiaAsync();
        }
    }

    private async void OnAbrirPastaLaudos(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Configuracoes.AbrirPastaLaudosAsync();
        }
    }

    private async void OnEnviarEmailDeTeste(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Configuracoes.TestarEnvioAsync();
        }
    }

    private async void OnEnviarLaudoPorEmail(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.EnviarLaudoPorEmailAsync();
        }
    }

    private async void OnVerificarAtualizacao(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Configuracoes.VerificarAtualizacaoAsync();
        }
    }

    private async void OnBaixarAtualizacao(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Configuracoes.BaixarAtualizacaoAsync();
        }
    }

    private async void OnAbrirInstalador(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Configuracoes.AbrirInstaladorAsync();
        }
    }

    private async void OnAgendar(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Agenda.AgendarAsync();
        }
    }

    private async void OnAgendaHoje(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Agenda.CarregarHojeAsync();
        }
    }

    private async void OnAgendaSemana(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Agenda.CarregarSemanaAsync();
        }
    }

    private async void OnAgendaTudo(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Agenda.CarregarTudoAsync();
        }
    }

    /// <summary>
    /// The null-conditional makes this a no-op when DataContext is not a ShellViewModel. It is
    /// synchronous, so nothing is awaited.
    /// </summary>
    private void OnAgendaIniciarExame(object? sender, RoutedEventArgs eventArgs) =>
        (DataContext as ShellViewModel)?.Agenda.IniciarExame();

    private async void OnAgendaConfirmado(object? sender, RoutedEventArgs eventArgs) =>
        await MarcarAgendamentoAsync("confirmado");

    private async void OnAgendaAtendido(object? sender, RoutedEventArgs eventArgs) =>
        await MarcarAgendamentoAsync("atendido");

    private async void OnAgendaFaltou(object? sender, RoutedEventArgs eventArgs) =>
        await MarcarAgendamentoAsync("faltou");

    private async void OnAgendaCancelar(object? sender, RoutedEventArgs eventArgs) =>
        await MarcarAgendamentoAsync("cancelado");

    /// <summary>
    /// This is shared by the four status buttons. The status text is passed verbatim to
    /// MarcarStatusAsync, so its spelling must match what the agenda view model expects. It returns
    /// a Task so the async void handlers can await it.
    /// </summary>
    private async System.Threading.Tasks.Task MarcarAgendamentoAsync(string status)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Agenda.MarcarStatusAsync(status);
        }
    }

    private async void OnAgendaAvisar(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Agenda.AvisarAsync();
        }
    }

    private async void OnAgendaExcluir(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Agenda.ExcluirSelecionadoAsync();
        }
    }

    private async void OnWhatsAppEnfileirar(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.WhatsApp.EnfileirarAsync();
        }
    }

    private async void OnWhatsAppAbrir(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.WhatsApp.AbrirConversaAsync();
        }
    }

    private async void OnWhatsAppEnviada(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.WhatsApp.MarcarEnviadaAsync();
        }
    }

    private async void OnWhatsAppExcluir(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.WhatsApp.ExcluirSelecionadaAsync();
        }
    }

    private async void OnEditorAnalisar(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Editor.AnalisarAsync();
        }
    }

    /// <summary>
    /// Adding to and clearing the join list are synchronous. Only JuntarAsync does the actual
    /// joining.
    /// </summary>
    private void OnEditorAdicionarJuncao(object? sender, RoutedEventArgs eventArgs) =>
        (DataContext as ShellViewModel)?.Editor.AdicionarParaJuntar();

    private void OnEditorLimparJuncao(object? sender, RoutedEventArgs eventArgs) =>
        (DataContext as ShellViewModel)?.Editor.LimparJuncao();

    private async void OnEditorJuntar(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Editor.JuntarAsync();
        }
    }

    private async void OnEditorCortar(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Editor.CortarAsync();
        }
    }

    private async void OnEditorRedimensionar(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Editor.RedimensionarAsync();
        }
    }

    private async void OnEditorExtrairQuadro(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Editor.ExtrairQuadroAsync();
        }
    }

    private async void OnEditorAbrirPasta(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Editor.AbrirPastaDeSaidaAsync();
        }
    }

    // Abre a janela de captura.
    private void OnEditorAbrirCaptura(object? sender, RoutedEventArgs eventArgs) =>
        (DataContext as ShellViewModel)?.Editor.AbrirCaptura();

    private async void OnCapturarFoto(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.CapturarFotoAsync();
        }
    }

    private async void OnGravarVideo(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.GravarVideoAsync();
        }
    }

    private async void OnPararGravacao(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.PararGravacaoAsync();
        }
    }

    private async void OnNuvemAtualizar(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Nuvem.CarregarAsync();
        }
    }

    private async void OnAuditoriaAtualizar(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.Auditoria.CarregarAsync();
        }
    }

    private async void OnDitar(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.DitarAsync();
        }
    }

    private void OnDitadoParaAchados(object? sender, RoutedEventArgs eventArgs) =>
        (DataContext as ShellViewModel)?.InserirDitadoNoAchados();

    private void OnDitadoParaConclusao(object? sender, RoutedEventArgs eventArgs) =>
        (DataContext as ShellViewModel)?.InserirDitadoNaConclusao();

    private void OnAnotacaoSeta(object? sender, RoutedEventArgs eventArgs) => DefinirFerramenta("seta");

    private void OnAnotacaoCirculo(object? sender, RoutedEventArgs eventArgs) => DefinirFerramenta("circulo");

    private void OnAnotacaoTexto(object? sender, RoutedEventArgs eventArgs) => DefinirFerramenta("texto");

    /// <summary>
    /// Tool names are plain strings. OnAnotacaoPressionar compares against "texto" ignoring case,
    /// while "seta" and "circulo" are only stored here for the drawing code to interpret.
    /// </summary>
    private void DefinirFerramenta(string ferramenta)
    {
        if (DataContext is ShellViewModel modelo)
        {
            modelo.FerramentaAtual = ferramenta;
        }
    }

    private void OnAnotacaoVermelho(object? sender, RoutedEventArgs eventArgs) => DefinirCor("vermelho");

    private void OnAnotacaoAmarelo(object? sender, RoutedEventArgs eventArgs) => DefinirCor("amarelo");

    private void OnAnotacaoAzul(object? sender, RoutedEventArgs eventArgs) => DefinirCor("azul");

    /// <summary>
    /// Colours are stored by name, not as brushes. Turning a name into a colour happens in the
    /// drawing code.
    /// </summary>
    private void DefinirCor(string cor)
    {
        if (DataContext is ShellViewModel modelo)
        {
            modelo.CorAtual = cor;
        }
    }

    private void OnAnotacaoDesfazer(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            // The canvas is redrawn right after the undo, with no drag preview, so the removed
            // stroke disappears at once.
            modelo.DesfazerTraco();
            DesenharAnotacoes(null);
        }
    }

    private void OnAnotacaoLimpar(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            // This has the same pattern as undo: the model changes first, then the canvas is
            // redrawn.
            modelo.LimparTracos();
            DesenharAnotacoes(null);
        }
    }

    private async void OnAnotacaoSalvar(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is ShellViewModel modelo)
        {
            await modelo.SalvarImagemAnotadaAsync();
            // The canvas is redrawn after the save is awaited, so whatever state the save leaves
            // the strokes in is what gets shown.
            DesenharAnotacoes(null);
        }
    }

    private async void OnAnotacaoAbrirPasta(object? sender, RoutedEventArgs eventArgs)
    {
        // An id of zero or less returns without opening anything, so there is no procedure folder
        // lookup without a positive id.
        if (DataContext is not ShellViewModel modelo || modelo.GaleriaIdProcedimento <= 0)
        {
            return;
        }

        // Abre no Finder a pasta do procedimento.
        await MacSistema.AbrirNoFinderAsync(
            DadosDoAplicativo.Resolver().GetProcedureDirectory(modelo.GaleriaIdProcedimento));
    }

    // O code-behind só captura o toque e o arrasto para desenhar os traços; o
    // salvar, o desfazer e o limpar ficam no ViewModel.
    private void OnAnotacaoPressionar(object? sender, PointerPressedEventArgs eventArgs)
    {
        // A press is ignored while no image is selected, and _anotando stays false, so later moves
        // are ignored too.
        if (DataContext is not ShellViewModel modelo || modelo.ImagemSelecionada == null)
        {
            return;
        }

        // The position is taken relative to CanvasAnotacao, not to the sender, so it lines up with
        // where strokes are drawn.
        _inicioDoTraco = eventArgs.GetPosition(CanvasAnotacao);
        _anotando = true;

        // O texto não precisa de arrasto: basta o toque, que vale como ponto
        // único.
        if (string.Equals(modelo.FerramentaAtual, "texto", StringComparison.OrdinalIgnoreCase))
        {
            // Coordinates are normalized to 0–1 by the canvas size. A tap at (200, 150) on an
            // 800×600 canvas stores (0.25, 0.25) as both the start and the end point. The size
            // check avoids dividing by zero before layout has given the canvas a size.
            Size tamanho = CanvasAnotacao.Bounds.Size;
            if (tamanho.Width > 0 && tamanho.Height > 0)
            {
                modelo.AdicionarTraco(
                    _inicioDoTraco.X / tamanho.Width,
                    _inicioDoTraco.Y / tamanho.Height,
                    _inicioDoTraco.X / tamanho.Width,
                    _inicioDoTraco.Y / tamanho.Height);
                DesenharAnotacoes(null);
            }

            // Clearing the flag makes the following pointer moves do nothing, because a text mark
            // needs no drag preview.
            _anotando = false;
        }
    }

    private void OnAnotacaoMover(object? sender, PointerEventArgs eventArgs)
    {
        // A move without a prior press, or after a text tap, does nothing.
        if (!_anotando)
        {
            return;
        }

        Point atual = eventArgs.GetPosition(CanvasAnotacao);
        // Only a redraw happens here, passing the current pointer point along with the stored
        // strokes. No stroke is added to the model on a move, unlike the text case on press.
        DesenharAnotacoes(atual);
    }
}
