/*
 * Drives each desktop screen end to end through ShellViewModel and its sub view models, against
 * the real local archive that DadosDoAplicativo resolves. Data from earlier runs stays there, so
 * each test finds its own rows by names built with Ambiente.Nome, and the Single lookups rely on
 * those names being unique. Assertions read the status strings, which are the screens' only
 * feedback, so changing that wording breaks these tests. Repositorio opens a second repository
 * over the same data area to check what actually reached the database. Image generation calls
 * ffmpeg directly, e-mail goes to a local SMTP server from Ambiente, and the test that overwrites
 * settings.json puts it back in a finally block.
 */
using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using NorviNor.Desktop.Models;
using NorviNor.Desktop.Plataforma;
using NorviNor.Desktop.ViewModels;

namespace NorviNor.Desktop.Tests;

/// <summary>Each screen's job through ShellViewModel and its sub view models, called as the handlers call them.</summary>
public class TelasTests
{
    /// <summary>
    /// Builds a separate repository over the same data folder the app resolves, so a read here sees
    /// only what the view models actually stored, not their in-memory state.
    /// </summary>
    private static OblaVoRepository Repositorio() => new(new OblaVoDatabase(DadosDoAplicativo.Resolver()));

    [Fact]
    public async Task Inicio_mostra_os_contadores_do_acervo_e_o_ultimo_exame()
    {
        var shell = new ShellViewModel();
        var paciente = Ambiente.Nome("Inicio");
        // The exam is created before IniciarAsync so that the counter read on the next lines is at
        // least one, which the [1-9] in the pattern requires.
        await Ambiente.NovoExameAsync(shell, paciente);
        await shell.IniciarAsync();
        Assert.Contains("Banco local pronto", shell.Dados);
        Assert.Matches(@"^Acervo local: [1-9]\d* exame", shell.Acervo);

        // The home panel keeps its own data and is only filled by AtualizarAsync, not by the
        // shell's IniciarAsync.
        await shell.Inicio.AtualizarAsync();
        Assert.Contains(paciente, shell.Inicio.UltimoExame);
        Assert.Matches(@"^Hoje: [1-9]\d* exame\(s\) no acervo", shell.Inicio.ResumoDoDia);
        Assert.StartsWith("Painel atualizado", shell.Inicio.Status);
    }

    [Fact]
    public Task Novo_procedimento_exige_o_paciente_e_grava_o_exame() => Ambiente.NaInterfaceAsync(async () =>
    {
        // Uses the real window so the save goes through the button's click handler; the window's
        // DataContext is the ShellViewModel that the handler works on.
        var janela = new MainWindow();
        var shell = (ShellViewModel)janela.DataContext!;
        // A name of only spaces counts as empty: the helper returns 0, meaning no exam was
        // created, and the screen explains why.
        Assert.Equal(0, await Ambiente.NovoExameAsync(shell, "  "));
        Assert.Equal("O nome do paciente é obrigatório.", shell.NovoProcedimento.Status);

        var paciente = Ambiente.Nome("Novo");
        shell.NovoProcedimento.Paciente = paciente;
        shell.NovoProcedimento.Telefone = "(11) 98888-7777";
        // The button is found by its caption, so renaming "Salvar exame" breaks this test.
        Ambiente.Clicar(janela, "Salvar exame");
        // The button's handler saves, writes the audit event, then reloads the screens (Dados).
        for (var vez = 0; vez < 100 && shell.Dados == string.Empty; vez++)
        {
            // Polls for at most 100 × 100 ms, about ten seconds, because the click handler runs
            // asynchronously and Dados stays empty until its reload finishes.
            await Task.Delay(100);
        }
        // The test expects the new exam id as the second space-separated word of the status
        // message.
        var id = long.Parse(shell.NovoProcedimento.Status.Split(' ')[1]);
        // After a successful save the form is cleared, ready for the next patient.
        Assert.Equal(string.Empty, shell.NovoProcedimento.Paciente);
        var gravado = await Repositorio().GetProcedureAsync(id, false);
        Assert.Equal((paciente, "(11) 98888-7777"), (gravado!.Nome, gravado.Telefone));
        await shell.CarregarHistoricoAsync();
        // History lists the newest exam first, so the one just saved is at index 0.
        Assert.Equal(id, shell.Historico[0].IdProcedimento);
        Assert.StartsWith(shell.Historico.Count + " exame(s)", shell.HistoricoResumo);

        await shell.Auditoria.CarregarAsync();
        // The audit description embeds the exam id, and Single requires exactly one such event for
        // this exam.
        Assert.Equal(paciente, shell.Auditoria.Eventos.Single(e => e.Descricao == $"Exame {id} criado no acervo local.").Paciente);
    });

    [Fact]
    public async Task Captura_simulada_grava_foto_e_video_de_verdade()
    {
        var shell = new ShellViewModel();
        await shell.CarregarCamerasAsync();
        // In the test environment the only camera listed is the simulated one, and the capture
        // steps below use it.
        Assert.Equal("Simulada", Assert.Single(shell.Cameras).Tipo);
        await shell.IniciarPreviaAsync();
        Assert.StartsWith("Camera pronta", shell.CapturaStatus);

        await shell.CapturarFotoAsync();
        // CapturaMidia holds "Foto gravada em " followed by the file path; slicing off the prefix
        // leaves the path.
        var foto = shell.CapturaMidia["Foto gravada em ".Length..];
        // More than 1000 bytes shows that a real image was written and not an empty placeholder;
        // the message is passed along so a failure shows the status text.
        Assert.True(new FileInfo(foto).Length > 1000, shell.CapturaMidia);
        await shell.GravarVideoAsync();
        Assert.StartsWith("Video gravado em ", shell.CapturaStatus);
        Assert.True(File.Exists(shell.CapturaStatus["Video gravado em ".Length..]));
        await shell.PararGravacaoAsync();
        Assert.Equal("Gravacao finalizada.", shell.CapturaStatus);
    }

    [Fact]
    public async Task Laudo_exige_exame_carregado_e_grava_gera_pdf_word_e_envia_por_email()
    {
        var shell = new ShellViewModel();
        // With no exam loaded, saving is refused and PDF generation returns an empty string
        // instead of a path.
        await shell.SalvarLaudoAsync();
        Assert.Equal("Carregue um exame antes de gravar o laudo.", shell.LaudoStatus);
        Assert.Equal(string.Empty, await shell.GerarPdfDoLaudoAsync());

        var id = await Ambiente.NovoExameAsync(shell, Ambiente.Nome("Laudo"));
        // CarregarLaudoAsync is expected to pick the exam created just above, as the id check
        // confirms.
        await shell.CarregarLaudoAsync();
        Assert.Equal(id, shell.Laudo.IdProcedimento);
        shell.Laudo.Achados = "Mucosa gastrica sem alteracoes.";
        await shell.SalvarLaudoAsync();
        Assert.StartsWith("Laudo gravado", shell.LaudoStatus);

        // A second shell has none of the first shell's state, so finding the findings here proves
        // the report was stored, not just kept in memory.
        var outro = new ShellViewModel();
        await outro.CarregarLaudoAsync();
        Assert.Equal("Mucosa gastrica sem alteracoes.", outro.Laudo.Achados);
        var pdf = await outro.GerarPdfDoLaudoAsync();
        // Every PDF starts with the "%PDF" header, so reading its first four characters shows the
        // file is a real PDF.
        Assert.StartsWith("%PDF", File.ReadAllText(pdf)[..4]);
        Assert.True(File.Exists(await outro.GerarWordDoLaudoAsync()));

        using var smtp = new Ambiente.ServidorSmtp();
        // Sending first with an empty recipient checks that the address is required before
        // anything is sent.
        await ConfigurarEmailAsync(outro, smtp.Porta, string.Empty);
        Assert.StartsWith("Informe o destinatario", await outro.EnviarLaudoPorEmailAsync());
        await ConfigurarEmailAsync(outro, smtp.Porta, "laudos@exemplo.com");
        Assert.StartsWith("Laudo do exame " + id + " enviado para laudos@exemplo.com", await outro.EnviarLaudoPorEmailAsync());
        // The message reaching the local SMTP server must name the PDF file, which shows the
        // report went as an attachment.
        Assert.Contains(Path.GetFileName(pdf), smtp.Recebido(Path.GetFileName(pdf)));
    }

    /// <summary>
    /// Loads the settings first so that SalvarAsync writes the current values back along with these
    /// mail fields. It points mail at the local test server on the given port with TLS off; the
    /// recipient may be empty.
    /// </summary>
    private static async Task ConfigurarEmailAsync(ShellViewModel shell, int porta, string destinatario)
    {
        await shell.Configuracoes.CarregarAsync();
        shell.Configuracoes.EmailServidor = "127.0.0.1";
        shell.Configuracoes.EmailPorta = porta.ToString();
        shell.Configuracoes.EmailUsaTls = false;
        shell.Configuracoes.EmailRemetente = "clinica@exemplo.com";
        shell.Configuracoes.EmailDestinatario = destinatario;
        await shell.Configuracoes.SalvarAsync();
    }

    [Fact]
    public Task Galeria_anota_a_imagem_selecionada_e_grava_legenda_e_ordem() => Ambiente.NaInterfaceAsync(async () =>
    {
        var shell = new ShellViewModel();
        var id = await Ambiente.NovoExameAsync(shell, Ambiente.Nome("Galeria"));
        // The image goes into the exam's own media folder, created here because the exam may not
        // have one yet.
        var original = Path.Combine(DadosDoAplicativo.Resolver().GetProcedureDirectory(id), "original.png");
        Directory.CreateDirectory(Path.GetDirectoryName(original)!);
        // Needs ffmpeg on the PATH; lavfi's testsrc2 draws a single 320×240 frame, and the next
        // assertions check that width.
        Ambiente.Executar("ffmpeg", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "testsrc2=size=320x240", "-frames:v", "1", original);
        // Registers the file directly in the database so that the gallery has exactly one image to
        // load.
        await Repositorio().CreateImageAsync(new ProcedimentoImagem { IdProcedimento = id, Nome = original, Imprimir = 1, OrdemImpressao = 1 });

        await shell.CarregarGaleriaAsync();
        Assert.Equal(id, shell.GaleriaIdProcedimento);
        shell.ImagemSelecionada = Assert.Single(shell.Galeria);
        Assert.Equal(320, shell.BitmapSelecionado.PixelSize.Width);
        await shell.SalvarImagemAnotadaAsync();
        // Saving with no strokes is refused before any file is written.
        Assert.Equal("Faca pelo menos uma anotacao antes de salvar.", shell.AnotacaoStatus);

        shell.CorAtual = "amarelo";
        // Coordinates are fractions of the image size, from 0.1 to 0.6 on both axes, so the stroke
        // does not depend on the pixel size.
        shell.AdicionarTraco(0.1, 0.1, 0.6, 0.6);
        await shell.SalvarImagemAnotadaAsync();
        Assert.StartsWith("Imagem anotada gravada no exame " + id, shell.AnotacaoStatus);
        // The annotated picture is added as a new, second image; the original entry stays in
        // place.
        Assert.Equal(2, shell.Galeria.Count);
        // The bytes must differ from the original, so the stroke was actually drawn into the new
        // file.
        Assert.NotEqual(File.ReadAllBytes(original), File.ReadAllBytes(shell.Galeria[1].Nome!));
        var tela = new Avalonia.Controls.Canvas();
        AnotacaoDeImagemMac.DesenharTraco(tela, new TracoDeAnotacao(FerramentaDeAnotacao.Retangulo, 0.6, 0.6, 0.2, 0.3, "azul", string.Empty), 100, 100);
        var caixa = Assert.IsType<Avalonia.Controls.Shapes.Rectangle>(Assert.Single(tela.Children));
        // Coordinates are scaled by the 100×100 canvas: the corner takes the smaller value of each
        // pair (0.2→20, 0.3→30) and the size is the gap, |0.6−0.2|×100=40 and |0.6−0.3|×100=30. A
        // box dragged up and to the left still comes out with a positive size.
        Assert.Equal((20d, 30d, 40d, 30d), (Avalonia.Controls.Canvas.GetLeft(caixa), Avalonia.Controls.Canvas.GetTop(caixa), caixa.Width, caixa.Height));

        shell.Galeria[0].Legenda = "Antro";
        shell.Galeria[0].OrdemImpressao = 3;
        await shell.SalvarGaleriaAsync();
        // Both gallery rows are written, so the status reports 2 of 2.
        Assert.StartsWith("2 de 2", shell.GaleriaStatus);
        var imagens = await Repositorio().GetImagesAsync(id);
        // With its print order raised to 3, the edited image is expected last in the list read
        // back, with the caption and order as set.
        Assert.Equal(("Antro", 3L), (imagens[^1].Legenda, imagens[^1].OrdemImpressao));
    });

    [Fact]
    public async Task Editor_analisa_corta_junta_redimensiona_e_extrai_quadro()
    {
        var shell = new ShellViewModel();
        // Records a video first so that the editor has at least one file to list.
        await shell.GravarVideoAsync();
        var video = shell.CapturaStatus["Video gravado em ".Length..];
        var editor = shell.Editor;
        await editor.CarregarAsync();
        Assert.Contains(video, editor.Videos);
        Assert.StartsWith("Pronto para editar", editor.Status);

        editor.Selecionado = video;
        await editor.AnalisarAsync();
        // The recorded clip is expected at 1280×720, the size that the probe reports.
        Assert.Contains("1280x720", editor.Info);
        // Duration is text typed by the user; "1" cuts a one-second clip named after the "corte"
        // prefix.
        editor.Duracao = "1";
        editor.NomeDoArquivo = "corte";
        await editor.CortarAsync();
        Assert.StartsWith("corte do video concluida: corte-", editor.Status);
        var corte = editor.Videos.Single(v => Path.GetFileName(v).StartsWith("corte-"));
        editor.Selecionado = corte;
        // Adds the same cut twice, so the join glues the clip to itself and needs only one source
        // file.
        editor.AdicionarParaJuntar();
        editor.AdicionarParaJuntar();
        editor.NomeDoArquivo = "juncao";
        await editor.JuntarAsync();
        Assert.StartsWith("juncao de videos concluida: juncao-", editor.Status);
        Assert.Contains(editor.Videos, v => Path.GetFileName(v).StartsWith("juncao-"));
        editor.Altura = "240";
        editor.NomeDoArquivo = "menor";
        await editor.RedimensionarAsync();
        Assert.StartsWith("redimensionamento concluida: menor-", editor.Status);
        // The resized file's name ends with the target height, here 240p.
        Assert.Contains(editor.Videos, v => v.EndsWith("-240p.mp4"));
        await editor.ExtrairQuadroAsync();
        // The frame is taken from the selected video and saved as a JPEG named with the current
        // "menor" prefix; exactly one is expected.
        Assert.Single(Directory.GetFiles(editor.PastaDeSaida, "menor-*.jpg"));

        editor.Selecionado = null;
        // With no video selected, cutting is refused with a hint to pick one from the list.
        await editor.CortarAsync();
        Assert.StartsWith("Escolha um video da lista", editor.Status);
        editor.AbrirCaptura();
        // AbrirCaptura switches the shell's selected screen, so the editor can send the user back
        // to capture.
        Assert.Equal("captura", shell.Selecionada.Chave);
    }

    [Fact]
    public async Task WhatsApp_enfileira_abre_conversa_marca_e_exclui_da_caixa_de_saida()
    {
        var whatsApp = new ShellViewModel().WhatsApp;
        await whatsApp.EnfileirarAsync();
        // The recipient's phone is checked first, before the file or the text.
        Assert.Equal("Informe o telefone com DDD do destinatario.", whatsApp.Status);
        whatsApp.Destino = "(11) 97777-1234";
        whatsApp.Arquivo = "/nao/existe.pdf";
        whatsApp.Texto = Ambiente.Nome("Ola");
        await whatsApp.EnfileirarAsync();
        // A file path that points nowhere is refused before anything is queued.
        Assert.StartsWith("O arquivo informado nao existe", whatsApp.Status);

        whatsApp.Arquivo = string.Empty;
        var texto = whatsApp.Texto;
        await whatsApp.EnfileirarAsync();
        var mensagem = whatsApp.Itens.Single(m => m.Texto == texto);
        // The typed phone "(11) 97777-1234" is reduced to its digits with 55 in front, giving
        // 5511977771234, the form used in the wa.me link.
        Assert.Equal("5511977771234", mensagem.Destino);

        whatsApp.Selecionado = mensagem;
        await whatsApp.MarcarEnviadaAsync();
        Assert.Equal("enviada", whatsApp.Itens.Single(m => m.Id == mensagem.Id).Situacao);
        whatsApp.Selecionado = mensagem;
        whatsApp.Texto = "Outro assunto";
        await whatsApp.AbrirConversaAsync();
        // With text still in the box, opening a conversation leaves the selected item as it was.
        Assert.Equal("enviada", whatsApp.Itens.Single(m => m.Id == mensagem.Id).Situacao);
        whatsApp.Texto = string.Empty;
        await whatsApp.AbrirConversaAsync();
        // Only with the text box empty does opening act on the selected item: it builds the wa.me
        // link for its number and moves it to "aberta no WhatsApp".
        Assert.StartsWith("https://wa.me/5511977771234?text=", whatsApp.UltimoLink);
        Assert.Equal("aberta no WhatsApp", whatsApp.Itens.Single(m => m.Id == mensagem.Id).Situacao);
        // Reselects from the reloaded list before deleting, because Itens now holds new objects.
        whatsApp.Selecionado = whatsApp.Itens.Single(m => m.Id == mensagem.Id);
        await whatsApp.ExcluirSelecionadaAsync();
        Assert.DoesNotContain(whatsApp.Itens, m => m.Id == mensagem.Id);
    }

    [Fact]
    public async Task Agenda_agenda_marca_inicia_exame_avisa_e_exclui()
    {
        var shell = new ShellViewModel();
        var agenda = shell.Agenda;
        agenda.Paciente = Ambiente.Nome("Agenda");
        // February 31 does not exist, so the dd/MM/yyyy HH:mm text is refused as an invalid date.
        agenda.DataTexto = "31/02/2026 10:00";
        await agenda.AgendarAsync();
        Assert.StartsWith("Data e hora invalidas", agenda.Status);

        var paciente = agenda.Paciente;
        agenda.Telefone = "(11) 96666-5555";
        agenda.Tipo = "Colonoscopia";
        // 23:00 today falls within today's list, which CarregarHojeAsync must show later in this
        // test.
        agenda.DataTexto = DateTime.Today.AddHours(23).ToString("dd/MM/yyyy HH:mm");
        await agenda.AgendarAsync();
        var compromisso = agenda.Itens.Single(c => c.Paciente == paciente);

        agenda.Selecionado = compromisso;
        await agenda.MarcarStatusAsync("confirmado");
        Assert.Equal("confirmado", agenda.Itens.Single(c => c.Id == compromisso.Id).Status);

        agenda.Selecionado = compromisso;
        agenda.IniciarExame();
        // Starting an exam from an appointment opens the new-exam screen with the patient and type
        // already filled in.
        Assert.StartsWith("novo", shell.Selecionada.Chave);
        Assert.Equal((paciente, "Colonoscopia"), (shell.NovoProcedimento.Paciente, shell.NovoProcedimento.Tipo));

        // Sending the notice switches to the WhatsApp screen and queues a message to the patient,
        // with the phone reduced to digits and 55 in front.
        await agenda.AvisarAsync();
        Assert.Equal("whatsapp", shell.Selecionada.Chave);
        Assert.Contains(shell.WhatsApp.Itens, m => m.Destinatario == paciente && m.Destino == "5511966665555");

        var avisados = new List<string>();
        // Records every Status change, so the checks below can read the last message each load
        // set.
        agenda.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(agenda.Status)) avisados.Add(agenda.Status); };
        await agenda.CarregarTudoAsync();
        Assert.StartsWith("Todos os agendamentos do computador", avisados[^1]);
        await agenda.CarregarHojeAsync();
        // The status for today's list is titled with today's date in dd/MM/yyyy.
        Assert.StartsWith("Agendamentos de " + DateTime.Today.ToString("dd/MM/yyyy"), avisados[^1]);

        agenda.Selecionado = compromisso;
        await agenda.ExcluirSelecionadoAsync();
        Assert.DoesNotContain(agenda.Itens, c => c.Id == compromisso.Id);
        agenda.Selecionado = null;
        await agenda.MarcarStatusAsync("atendido");
        // With nothing selected, changing the status is refused with a request to pick an
        // appointment.
        Assert.Equal("Escolha um agendamento na lista primeiro.", agenda.Status);
    }

    [Fact]
    public async Task Relatorio_conta_os_exames_do_periodo_por_tipo()
    {
        var shell = new ShellViewModel();
        // A unique type name means this test's exam is the only one of its type, so the count
        // below must be exactly 1.
        var tipo = Ambiente.Nome("Tipo");
        await Ambiente.NovoExameAsync(shell, Ambiente.Nome("Relatorio"), tipo);
        await shell.CarregarRelatorioAsync(DateTime.Today, DateTime.Today);
        Assert.Matches(@"exame\(s\) · \d+ paciente", shell.RelatorioResumo);
        Assert.Equal(tipo + ": 1 exame(s)", shell.RelatorioPorTipo.Single(r => r.Rotulo == tipo).Texto);

        // A range back in 2001 holds no exams, so the summary says so and the per-type list is
        // empty.
        await shell.CarregarRelatorioAsync(new DateTime(2001, 1, 1), new DateTime(2001, 1, 2));
        Assert.EndsWith("Nenhum exame no período escolhido.", shell.RelatorioResumo);
        Assert.Empty(shell.RelatorioPorTipo);
    }

    [Fact]
    public async Task Configuracoes_gravam_registram_limpeza_e_enviam_email_de_teste()
    {
        var configuracoes = new ShellViewModel().Configuracoes;
        await configuracoes.CarregarAsync();
        configuracoes.EmailServidor = string.Empty;
        // A blank server is refused before any connection is tried.
        await configuracoes.TestarEmailAsync();
        Assert.Equal("Informe o servidor de e-mail antes de testar.", configuracoes.Status);

        configuracoes.EquipamentoNome = "Videoendoscopio 1";
        // Saved as 900 but read back as 7 below, so a value that large is not kept as typed.
        configuracoes.IntervaloLimpezaDias = "900";
        await configuracoes.SalvarAsync();
        await configuracoes.RegistrarLimpezaAsync();
        var relida = new ShellViewModel().Configuracoes;
        await relida.CarregarAsync();
        Assert.Equal(("Videoendoscopio 1", "7"), (relida.EquipamentoNome, relida.IntervaloLimpezaDias));
        // Registering a cleaning stores a time, so the reloaded screen no longer shows "nunca
        // registrada".
        Assert.NotEqual("nunca registrada", relida.UltimaLimpeza);

        using var smtp = new Ambiente.ServidorSmtp();
        relida.EmailServidor = "127.0.0.1";
        relida.EmailPorta = smtp.Porta.ToString();
        await relida.TestarEmailAsync();
        // The connection test needs only the server and port; TLS, sender and recipient are set
        // afterwards, for the real send.
        Assert.StartsWith("Conexao com 127.0.0.1", relida.Status);
        relida.EmailUsaTls = false;
        relida.EmailRemetente = "clinica@exemplo.com";
        relida.EmailDestinatario = "teste@exemplo.com";
        await relida.TestarEnvioAsync();
        Assert.True(relida.EmailStatus.StartsWith("E-mail enviado"), relida.EmailStatus);
        // The local SMTP server must have received a message with this subject.
        Assert.Contains("OblaVo - teste de e-mail", smtp.Recebido("OblaVo - teste de e-mail"));

        await relida.AbrirPastaMidiaAsync();
        // The test expects the notice that this action is only available on macOS, so it assumes a
        // run on another system.
        Assert.EndsWith("(somente no macOS).", relida.Status);
    }

    [Fact]
    public async Task Auditoria_e_nuvem_mostram_a_trilha_e_a_fila_de_envio()
    {
        var shell = new ShellViewModel();
        var paciente = Ambiente.Nome("Auditoria");
        var id = await Ambiente.NovoExameAsync(shell, paciente);
        // Writes an audit event directly through the shell, with actor, action, text, exam id and
        // patient.
        await shell.RegistrarAuditoriaAsync("clinico", "exame_criado", "Exame criado no acervo local.", id, paciente);
        await shell.Auditoria.CarregarAsync();
        Assert.Contains(shell.Auditoria.Eventos, e => e.Paciente == paciente && e.Acao == "exame_criado");

        var arquivo = Path.Combine(DadosDoAplicativo.Resolver().GetProcedureDirectory(id), Ambiente.Nome("foto").Replace(' ', '-') + ".jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
        // Three bytes of text, "jpg", give a real file whose size and hash the second job
        // declares.
        await File.WriteAllTextAsync(arquivo, "jpg");
        var repositorio = Repositorio();
        await repositorio.EnqueueUploadAsync(new UploadQueueEnqueueRequest
        {
            JobIdempotencyKey = "teste-" + id, ProcedureId = id, MediaKind = UploadMediaKind.Image, LocalPath = arquivo
        });
        // The hash of the file's actual content, so that the remote confirmation below matches the
        // declared SHA-256 and size of 3.
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(arquivo)));
        var enviado = await repositorio.EnqueueUploadAsync(new UploadQueueEnqueueRequest
        {
            JobIdempotencyKey = "enviado-" + id, ProcedureId = id, MediaKind = UploadMediaKind.Image, LocalPath = arquivo,
            FileSizeBytes = 3, ContentSha256 = sha
        });
        // Claims a batch of one as worker "teste"; the returned item must be the second job, and
        // its lease token is required to mark that job complete.
        var lease = (await repositorio.ClaimUploadBatchAsync("teste", 1)).Single(i => i.Id == enviado.Id).LeaseToken!;
        await repositorio.CompleteUploadAsync(enviado.Id, lease, new UploadRemoteConfirmation { RemoteObjectId = "o", RemoteSizeBytes = 3, RemoteSha256 = sha });
        var configuracoes = DadosDoAplicativo.Resolver().SettingsPath;
        var salvas = File.Exists(configuracoes) ? await File.ReadAllTextAsync(configuracoes) : null;
        // Replaces the settings with an unknown version so that the cloud screen reports that it
        // cannot read them; the original file, or its absence, is restored in finally.
        await File.WriteAllTextAsync(configuracoes, "{\"Version\":99}");
        try
        {
            await shell.Nuvem.CarregarAsync();
        }
        finally
        {
            if (salvas is null) File.Delete(configuracoes); else await File.WriteAllTextAsync(configuracoes, salvas);
        }
        Assert.StartsWith("Configuracao: nao consegui ler settings.json", shell.Nuvem.Configuracao);
        // The second job was enqueued last, so with the newest first it comes before the first
        // job: confirmed and awaiting local removal, then still waiting.
        Assert.Equal(new[] { "confirmado, aguardando remocao local", "aguardando" },
            shell.Nuvem.Itens.Where(i => i.Arquivo == Path.GetFileName(arquivo)).Select(i => i.Situacao));
        Assert.Matches(@"^Na fila: [1-9]", shell.Nuvem.Resumo);
        Assert.EndsWith("item(ns) na fila (mais recentes primeiro).", shell.Nuvem.Status);
    }

    [Theory]
    [InlineData("", "Código do Mac inválido: use o formato HPXM-AAAA-BBBB-CCCC.")]
    [InlineData("ABCD-AAAA-BBBB-CCCC", "Código do Mac inválido: use o formato HPXM-AAAA-BBBB-CCCC.")]
    [InlineData("HPXM-AAA-BBBB-CCCC", "Cada bloco do código precisa ter 4 caracteres.")]
    [InlineData("HPXM-AA!A-BBBB-CCCC", "O código só aceita letras e números nos blocos.")]
    [InlineData("hpxm-aaaa-bbbb-cccc", "O código do Mac não confere (dígito verificador). Confira se digitou certo.")]
    public async Task Licenca_recusa_codigos_invalidos_e_continua_inativa(string codigo, string mensagem)
    {
        var shell = new ShellViewModel { CodigoLicenca = codigo };
        Assert.Equal(mensagem, await shell.AtivarLicencaAsync());
        Assert.Equal(mensagem, shell.LicencaMensagem);
        // A refused code leaves the license inactive; the returned message and the message on
        // screen are the same text.
        Assert.StartsWith("Licença do Mac: não ativada", shell.LicencaStatus);
    }

    [Fact]
    public void Telas_tem_chaves_sem_acento_que_escolhem_cada_painel()
    {
        var shell = new ShellViewModel();
        // The shell offers 14 screens, one for each of the 14 Mostrar flags checked below.
        Assert.Equal(14, shell.Telas.Count);
        // SemAcento strips accents, so keys can be matched without caring how the user typed them.
        Assert.Equal("Inicio", TelaDoPorte.SemAcento("Início"));
        shell.Selecionada = shell.Telas.First(t => t.Chave.StartsWith(TelaDoPorte.SemAcento("configuraç")));
        Assert.True(shell.MostrarConfiguracoes);
        Assert.Equal("Em andamento", shell.Selecionada.SituacaoRotulo);
        foreach (var tela in shell.Telas)
        {
            shell.Selecionada = tela;
            var visiveis = new[]
            {
                shell.MostrarInicio, shell.MostrarNovoProcedimento, shell.MostrarCaptura, shell.MostrarLaudo, shell.MostrarHistorico,
                shell.MostrarGaleria, shell.MostrarEditor, shell.MostrarWhatsApp, shell.MostrarAgenda, shell.MostrarRelatorio,
                shell.MostrarConfiguracoes, shell.MostrarAuditoria, shell.MostrarNuvem, shell.MostrarLicenca
            };
            // Selecting any screen must turn on exactly one panel flag, otherwise two panels would
            // show at once or none would.
            Assert.Equal(1, visiveis.Count(v => v));
        }
    }
}
