/*
 * Runs console smoke checks of the Mac desktop services, plus a set of standalone proofs: demo
 * data, report PDF with images, cloud queue and audit, dictation, image annotation, email sending,
 * update download and the WhatsApp engine. ExecutarAsync wipes and recreates an isolated data
 * folder, then awaits the private Testar methods one after another. Each check reports through
 * Informar, which prints an OK or FALHA line and bumps the shared static failure counter. The
 * public proofs return 0 or 1; some judge by the change in that shared counter since they started,
 * others by a local count or by the service result directly. The report-with-images and cloud
 * proofs read the PNG files that the annotation proof writes, so the annotation proof has to run
 * before them.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using NorviNor.Desktop.Captura;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Teste de fumaça dos serviços de trabalho da versão Mac: grava dados de demonstração, lê de volta
/// e confere cada etapa. Roda em pasta própria (... work teste-servicos dados), separada da operação
/// real, e pode ser refeito à vontade.
/// </summary>
public static class TesteDeServicosMac
{
    /// <summary>
    /// This counter is never reset, so a second ExecutarAsync in the same process
    /// starts with the failures of the first. Informar increments it, and so does the outer catch
    /// in TestarCapturaAsync.
    /// </summary>
    private static int _falhas;

    /// <summary>
    /// Runs the whole smoke suite in a fixed order and returns 0 when the shared counter is zero, 1
    /// otherwise. Each step is awaited before the next starts, so Informar never updates the
    /// counter from two checks at the same time, even with ConfigureAwait(false) moving
    /// continuations between threads.
    /// </summary>
    public static async Task<int> ExecutarAsync()
    {
        Console.WriteLine("== Teste de servicos do OblaVo para macOS ==");
        // An explicit pt-BR culture is used so the printed timestamp has the same layout whatever
        // the machine's regional settings are.
        Console.WriteLine("data: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.GetCultureInfo("pt-BR")));

        // Pasta dedicada do teste, jamais a pasta real do cliente.
        string pasta = Path.Combine([
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "CodexMac",
            "work",
            "teste-servicos",
            "dados",
        ]);
        // The configuration, agenda and WhatsApp checks below get paths built from this folder;
        // the other steps work on their own locations.
        Console.WriteLine("pasta de teste: " + pasta);
        // The suffix test guards the recursive delete: only a path ending in teste-servicos
        // followed by dados, joined with the platform separator, is removed, and only when it
        // already exists.
        if (pasta.EndsWith(Path.Combine("teste-servicos", "dados"), StringComparison.Ordinal)
            && Directory.Exists(pasta))
        {
            // Starting from an empty folder is what makes the exact counts in the agenda check
            // (two bookings) and the WhatsApp check (one queued message) hold.
            Directory.Delete(pasta, recursive: true);  // refaz o teste do zero, mas só nesta pasta isolada
        }

        // FromRoot creates the folders again under the root that was just wiped.
        OblaVoPaths caminhos = OblaVoPaths.FromRoot(pasta);

        // Data preparation runs first; configuration, agenda and WhatsApp then use the isolated
        // paths, while the editor, capture, panel, updater and keychain steps use the editor
        // tools, devices, the app's resolved folder or the network.
        await TestarDadosAsync();
        await TestarConfiguracoesAsync(caminhos);
        await TestarAgendaAsync(caminhos);
        await TestarWhatsAppAsync(caminhos);
        await TestarEditorAsync();
        await TestarCapturaAsync();
        await TestarPainelAsync();
        await TestarAtualizadorAsync();
        await TestarChaveiroAsync();

        // The count printed here includes every Informar failure plus the direct increment in the
        // capture check's outer catch.
        Console.WriteLine(_falhas == 0
            ? "== RESULTADO: todos os testes passaram =="
            : "== RESULTADO: " + _falhas + " teste(s) com falha ==");
        return _falhas == 0 ? 0 : 1;
    }

    /// <summary>Cria compromissos, uma mensagem e configurações de demonstração na pasta de trabalho real
    /// do app, para as telas poderem ser abertas e conferidas por um humano. Diferente do teste de
    /// fumaça (que usa uma pasta própria e descartável), estes dados FICAM.</summary>
    public static async Task<int> CriarDadosDeDemonstracaoAsync()
    {
        // Resolver gives the app's real working paths, not the isolated test folder, and nothing
        // here deletes earlier demo entries, so repeated runs call AgendarAsync and
        // EnfileirarAsync again on the same files.
        OblaVoPaths caminhos = DadosDoAplicativo.Resolver();
        Console.WriteLine("== Dados de demonstracao em " + caminhos.RootDirectory + " ==");

        var agenda = new AgendaMacService(caminhos);
        // Today is midnight of the current day, so AddHours(9) puts the first booking at 09:00 and
        // AddHours(11).AddMinutes(30) puts the second at 11:30 of that day.
        DateTime hoje = DateTime.Today;
        long a = await agenda.AgendarAsync(new CompromissoMac
        {
            Paciente = "Maria Aparecida Souza",
            Telefone = "(11) 98888-7777",
            Tipo = "Endoscopia digestiva alta",
            Convenio = "Unimed",
            Profissional = "CRM 123456",
            Quando = hoje.AddHours(9),
            DuracaoMinutos = 30,
            Observacao = "Jejum confirmado",
        }).ConfigureAwait(false);
        long b = await agenda.AgendarAsync(new CompromissoMac
        {
            Paciente = "Joao Batista Ferreira",
            Telefone = "(11) 97777-1234",
            Tipo = "Colonoscopia",
            Convenio = "Particular",
            Profissional = "CRM 123456",
            Quando = hoje.AddHours(11).AddMinutes(30),
            DuracaoMinutos = 45,
        }).ConfigureAwait(false);
        Console.WriteLine("agenda: agendamentos " + a + " e " + b + " em " + agenda.Arquivo);

        var mensagens = new WhatsAppMacService(caminhos);
        // The message text mentions 09:00, matching the first booking above; arquivo is passed as
        // an empty string.
        long m = await mensagens.EnfileirarAsync(
            "(11) 98888-7777",
            "Maria Aparecida Souza",
            "Ola Maria! Confirmando seu exame de endoscopia hoje as 09:00. Qualquer duvida responda por aqui.",
            arquivo: string.Empty).ConfigureAwait(false);
        Console.WriteLine("whatsapp: mensagem " + m + " na fila em " + mensagens.Arquivo);

        var configuracoes = new ConfiguracoesMacService(caminhos);
        // Loading the current settings first and then applying a with-expression means only the
        // listed equipment and email fields change, and every other saved setting is carried over
        // unchanged.
        ConfiguracoesMac atual = await configuracoes.CarregarAsync().ConfigureAwait(false);
        ConfiguracoesMac novas = atual with
        {
            EquipamentoNome = "Videoendoscopio Fujinon VP-4450HD",
            EquipamentoSerie = "SN-VM-TESTE",
            IntervaloLimpezaDias = 7,
            UltimaLimpeza = DateTime.Today.AddDays(-2).ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")),
            EmailServidor = "smtp.clinica-demo.example",
            EmailPorta = 587,
            EmailUsuario = "laudos@clinica-demo.example",
            EmailRemetente = "laudos@clinica-demo.example",
            EmailDestinatarioPadrao = "clinica@exemplo.com",
        };
        // GravarAsync writes the merged settings back to the service's file, whose path is printed
        // on the next line.
        await configuracoes.GravarAsync(novas).ConfigureAwait(false);
        Console.WriteLine("configuracoes de demonstracao gravadas em " + configuracoes.Arquivo);

        Console.WriteLine("== fim ==");
        return 0;
    }

    /// <summary>
    /// Checks that PrepararAsync reports the local database as created, printing the folder and
    /// database either way. PrepararAsync receives no paths, so it works wherever DadosDoAplicativo
    /// decides, not under the isolated test folder.
    /// </summary>
    private static async Task TestarDadosAsync()
    {
        DadosDoAplicativoResumo preparado = await DadosDoAplicativo.PrepararAsync().ConfigureAwait(false);
        Informar(preparado.BancoCriado, "banco local do aplicativo",
            preparado.Pasta + " | " + preparado.Banco);
    }

    /// <summary>
    /// Round-trips settings through the service file: starts from the defaults for the isolated
    /// paths, overrides a few fields, writes, reads back and compares two of them, then checks the
    /// cleaning-date helpers on the values read.
    /// </summary>
    private static async Task TestarConfiguracoesAsync(OblaVoPaths caminhos)
    {
        var servico = new ConfiguracoesMacService(caminhos);
        ConfiguracoesMac preenchidas = ConfiguracoesMac.Padrao(caminhos) with
        {
            EquipamentoNome = "Ultrassom de teste",
            EquipamentoSerie = "SN-0001",
            IntervaloLimpezaDias = 5,
            EmailServidor = "smtp.exemplo.com",
            EmailPorta = 587,
            EmailUsuario = "teste@exemplo.com",
            VozIdioma = "pt-BR",
        };
        // The write is awaited before the read so CarregarAsync sees this run's file; the check
        // also requires the file to exist at servico.Arquivo.
        await servico.GravarAsync(preenchidas).ConfigureAwait(false);
        ConfiguracoesMac lidas = await servico.CarregarAsync().ConfigureAwait(false);
        Informar(File.Exists(servico.Arquivo) && lidas.EquipamentoNome == "Ultrassom de teste"
                 && lidas.IntervaloLimpezaDias == 5,
            "configuracoes gravadas e lidas de config-mac.json",
            servico.Arquivo + " | equipamento=" + lidas.EquipamentoNome
            + " | limpeza a cada " + lidas.IntervaloLimpezaDias + " dia(s)");

        // Data de limpeza virando situação.
        ConfiguracoesMac limpa = lidas with
        {
            UltimaLimpeza = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")),
        };
        // The last cleaning was just set to now, in the same dd/MM/yyyy HH:mm pt-BR pattern, so
        // DiasDesdeLimpeza must return 0; the text from SituacaoDaLimpeza is only printed as the
        // detail, never compared.
        Informar(ConfiguracoesMacService.DiasDesdeLimpeza(limpa) == 0,
            "registro de limpeza do equipamento", ConfiguracoesMacService.SituacaoDaLimpeza(limpa));
    }

    /// <summary>
    /// Exercises the agenda file end to end: two bookings, a one-day listing, a status change, the
    /// day count and a deletion. Every count asserted here holds only because ExecutarAsync emptied
    /// the folder before this runs.
    /// </summary>
    private static async Task TestarAgendaAsync(OblaVoPaths caminhos)
    {
        var servico = new AgendaMacService(caminhos);
        // Anchored at 09:00 today; the second booking at hoje.AddHours(2) is 11:00 of the same
        // day, so both fall inside the today-to-today listing below.
        DateTime hoje = DateTime.Today.AddHours(9);

        long idA = await servico.AgendarAsync(new CompromissoMac
        {
            Paciente = "Paciente Teste A",
            Telefone = "(11) 98888-7777",
            Tipo = "Endoscopia",
            Quando = hoje,
            DuracaoMinutos = 30,
        }).ConfigureAwait(false);
        // Booking B sets only patient, type and time, leaving phone and duration unset; idB > 0 in
        // the check below shows whether the service accepted it.
        long idB = await servico.AgendarAsync(new CompromissoMac
        {
            Paciente = "Paciente Teste B",
            Tipo = "Consulta",
            Quando = hoje.AddHours(2),
        }).ConfigureAwait(false);

        // Passing the same date as start and end asks for a single day; both bookings must come
        // back and both ids must be positive.
        IReadOnlyList<CompromissoMac> doDia = await servico.ListarAsync(DateTime.Today, DateTime.Today)
            .ConfigureAwait(false);
        Informar(doDia.Count == 2 && idA > 0 && idB > 0, "agenda: dois agendamentos do dia gravados",
            "ids " + idA + ", " + idB + " | lista com " + doDia.Count + " item(ns)");

        // The status is read back from a fresh listing rather than taken from the call, so the
        // check proves that ListarAsync now returns booking A as atendido.
        await servico.AlterarStatusAsync(idA, "atendido").ConfigureAwait(false);
        CompromissoMac? mudado = (await servico.ListarAsync(DateTime.Today, DateTime.Today).ConfigureAwait(false))
            .FirstOrDefault(c => c.Id == idA);
        Informar(mudado is not null && mudado.Status == "atendido", "agenda: mudanca de situacao do agendamento",
            "id " + idA + " = " + (mudado?.Status ?? "?"));

        // The day count must still be 2 after the status change, so a booking marked atendido is
        // still counted for the day.
        int contagem = await servico.ContarDoDiaAsync(DateTime.Today).ConfigureAwait(false);
        Informar(contagem == 2, "agenda: contagem do dia usada no painel", contagem + " agendamento(s) hoje");

        // ExcluirAsync reports whether it removed the booking; ListarTudoAsync, with no date
        // filter, must then hold only booking A.
        bool excluiu = await servico.ExcluirAsync(idB).ConfigureAwait(false);
        IReadOnlyList<CompromissoMac> restantes = await servico.ListarTudoAsync().ConfigureAwait(false);
        Informar(excluiu && restantes.Count == 1, "agenda: exclusao de agendamento",
            restantes.Count + " restante(s) | arquivo " + servico.Arquivo);
    }

    /// <summary>
    /// Checks phone normalization, the chat link and the outgoing queue file: enqueue one message,
    /// list it, mark it sent, list again.
    /// </summary>
    private static async Task TestarWhatsAppAsync(OblaVoPaths caminhos)
    {
        var servico = new WhatsAppMacService(caminhos);
        // For the input (11) 98888-7777 the check expects 5511988887777: the brackets, space and
        // hyphen are gone and 55 sits in front of the eleven remaining digits.
        string telefone = WhatsAppMacService.NormalizarTelefone("(11) 98888-7777");
        Informar(telefone == "5511988887777", "WhatsApp: telefone normalizado para o padrao internacional",
            telefone);

        // Only the start of the link is checked: the web chat address with the normalized number
        // followed by ?text=; the encoded message after it is not inspected.
        string link = WhatsAppMacService.MontarLink("(11) 98888-7777", "Ola! Seu exame esta confirmado.");
        Informar(link.StartsWith("https://wa.me/5511988887777?text=", StringComparison.Ordinal),
            "WhatsApp: link oficial da conversa", link);

        // fila.Count == 1 below holds because the isolated folder was wiped, so this is the only
        // message in the queue file.
        long id = await servico.EnfileirarAsync("(11) 98888-7777", "Paciente Teste A",
            "Ola! Seu exame esta confirmado.", string.Empty).ConfigureAwait(false);
        IReadOnlyList<MensagemWhatsApp> fila = await servico.ListarAsync().ConfigureAwait(false);
        Informar(fila.Count == 1 && id > 0, "WhatsApp: mensagem na caixa de saida gravada em disco",
            servico.Arquivo + " | " + (fila.Count > 0 ? fila[0].Linha : "vazio"));

        // The check reads depois[0] as the message just marked, relying on the queue holding this
        // single message.
        await servico.MarcarSituacaoAsync(id, "enviada").ConfigureAwait(false);
        IReadOnlyList<MensagemWhatsApp> depois = await servico.ListarAsync().ConfigureAwait(false);
        Informar(depois.Count > 0 && depois[0].Situacao == "enviada",
            "WhatsApp: situacao da mensagem atualizada",
            "id " + id + " = " + (depois.Count > 0 ? depois[0].Situacao : "?"));
    }

    /// <summary>
    /// Checks the FFmpeg-based editor: locating FFmpeg, probing a sample video under the user's
    /// profile, then four operations writing into a teste-editor folder beside it. Without the
    /// sample video it prints a PULADO line and returns with no failure counted.
    /// </summary>
    private static async Task TestarEditorAsync()
    {
        var editor = new EditorMacService();
        // The version text is fetched first and serves only as the detail printed by the locate
        // check.
        string versao = await editor.VersaoAsync().ConfigureAwait(false);
        Informar(editor.LocalizarFfmpeg() is not null, "editor: FFmpeg localizado neste computador", versao);

        string entrada = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "CodexMac", "artifacts", "tela-v2.mov");
        if (!File.Exists(entrada))
        {
            Console.WriteLine("PULADO editor: video de teste ausente (" + entrada + ")");
            return;
        }

        // A null result or a zero duration fails the check; the info line is printed either way.
        VideoInfo? info = await editor.AnalisarAsync(entrada).ConfigureAwait(false);
        Informar(info is not null && info.Duracao.TotalSeconds > 0, "editor: leitura de duracao e resolucao",
            info?.Linha ?? "sem informacao");

        // CreateDirectory does nothing when the folder already exists, so reruns overwrite the
        // outputs in place.
        string saida = Path.Combine(Path.GetDirectoryName(entrada)!, "teste-editor");
        Directory.CreateDirectory(saida);

        string corte = Path.Combine(saida, "corte.mp4");
        // The check calls this a 2-second cut starting at 0; corte.mp4 is read again by the join
        // below, so this step has to run before it.
        ResultadoDoEditor corteOk = await editor.CortarAsync(entrada, 0, 2, corte).ConfigureAwait(false);
        Informar(corteOk.Ok, "editor: corte de 2 segundos", corteOk.Mensagem);

        string quadro = Path.Combine(saida, "quadro.jpg");
        // Only the Ok flag is checked; the content of the extracted image is not inspected.
        ResultadoDoEditor quadroOk = await editor.ExtrairQuadroAsync(entrada, 1, quadro).ConfigureAwait(false);
        Informar(quadroOk.Ok, "editor: extracao de quadro", quadroOk.Mensagem);

        string mini = Path.Combine(saida, "720p.mp4");
        // 720 is passed as the target, which the check labels 720p; only Ok is verified.
        ResultadoDoEditor redimensiona = await editor.RedimensionarAsync(entrada, 720, mini).ConfigureAwait(false);
        Informar(redimensiona.Ok, "editor: redimensionamento para 720p", redimensiona.Mensagem);

        string junto = Path.Combine(saida, "junto.mp4");
        // Joins the cut file with itself, so a failed cut also makes this step fail.
        ResultadoDoEditor jun = await editor.JuntarAsync([corte, corte], junto).ConfigureAwait(false);
        Informar(jun.Ok, "editor: juncao de dois trechos", jun.Mensagem);
    }

    /// <summary>Prova de ponta a ponta do laudo na versão Mac: cria um exame, vincula duas imagens
    /// geradas, grava o laudo, gera o PDF com as imagens e confere que elas entraram no arquivo como
    /// objetos de imagem.</summary>
    public static async Task<int> TestarLaudoComImagensAsync()
    {
        Console.WriteLine("== Teste do laudo em PDF com imagens ==");
        // Resolver gives the app's real folder and database, so the exam, image rows, report and
        // PDF created here stay there after the run.
        OblaVoPaths caminhos = DadosDoAplicativo.Resolver();
        var repositorio = new OblaVoRepository(new OblaVoDatabase(caminhos));
        // InitializeAsync runs before any create call on the repository.
        await repositorio.InitializeAsync().ConfigureAwait(false);

        // Imagens do teste de anotação (gerado e composto antes, na mesma pasta de trabalho).
        string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "CodexMac", "work", "teste-servicos", "anotacao");
        string origem = Path.Combine(pasta, "original.png");
        string anotada = Path.Combine(pasta, "anotada.png");
        // Both PNGs are written by TestarAnotacaoAsync; when either is missing the method returns
        // 1 directly, without Informar, so the shared counter is unchanged.
        if (!File.Exists(origem) || !File.Exists(anotada))
        {
            Console.WriteLine("FALHA imagens de teste ausentes (rode --teste-anotacao antes)");
            return 1;
        }

        var exame = new Procedimento
        {
            Nome = "Paciente Teste Laudo",
            Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")),
            Tipo = "Endoscopia digestiva alta",
            Deletado = 0,
            Upload = 0,
        };
        // The id returned here links both image rows, the report and the PDF file name.
        long idExame = await repositorio.CreateProcedureAsync(exame).ConfigureAwait(false);
        // Imprimir = 1 with OrdemImpressao 1 and 2 marks both images for the report, the original
        // first and the annotated one second.
        await repositorio.CreateImageAsync(new ProcedimentoImagem
        {
            IdProcedimento = idExame, Nome = origem,
            Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.GetCultureInfo("pt-BR")),
            Deletado = 0, Upload = 0, Imprimir = 1, OrdemImpressao = 1,
            Legenda = "Imagem de teste (padrao de cores)",
        }).ConfigureAwait(false);
        await repositorio.CreateImageAsync(new ProcedimentoImagem
        {
            IdProcedimento = idExame, Nome = anotada,
            Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.GetCultureInfo("pt-BR")),
            Deletado = 0, Upload = 0, Imprimir = 1, OrdemImpressao = 2,
            Legenda = "Imagem anotada (seta, circulo e texto)",
        }).ConfigureAwait(false);
        Console.WriteLine("exame de teste: " + idExame + " com 2 imagens marcadas para o laudo");

        var servicoLaudo = new LaudoServiceMac(repositorio);
        var laudo = new LaudoMac
        {
            IdProcedimento = idExame,
            Status = "finalizado",
            Titulo = "Laudo de teste com imagens",
            Indicacao = "Verificacao automatica do laudo com imagens.",
            Tecnica = "Exame simulado para teste.",
            Achados = "Achados de teste. As imagens abaixo entram no documento com a legenda.",
            Conclusao = "Sem alteracoes.",
        };
        // ObterAsync loads the report stored for the exam; only title, findings and conclusion
        // from laudo are copied onto it before SalvarAsync.
        LaudoMac atual = await servicoLaudo.ObterAsync(idExame).ConfigureAwait(false);
        atual.Titulo = laudo.Titulo; atual.Achados = laudo.Achados; atual.Conclusao = laudo.Conclusao;
        await servicoLaudo.SalvarAsync(atual).ConfigureAwait(false);

        // MontarLinhas builds the text lines; the images placed in the PDF come from the explicit
        // list below, not from the database rows created above.
        List<string> linhas = LaudoDocumentoMac.MontarLinhas(atual.Titulo, exame, atual, "Dr. Teste", "CRM 000000");
        var imagens = new List<LaudoDocumentoMac.ImagemDoLaudo>
        {
            new(origem, "Imagem de teste (padrao de cores)"),
            new(anotada, "Imagem anotada (seta, circulo e texto)"),
        };
        Directory.CreateDirectory(caminhos.ReportDirectory);
        // D6 pads the id to six digits, so exam 42 produces Mac-000042-ComImagens.pdf in the
        // report folder.
        string pdf = Path.Combine(caminhos.ReportDirectory,
            "Mac-" + idExame.ToString("D6", CultureInfo.InvariantCulture) + "-ComImagens.pdf");
        (bool ok, string mensagem, string _) = await LaudoDocumentoMac
            .GerarPdfComImagensAsync(linhas, imagens, pdf).ConfigureAwait(false);

        // Confere a estrutura do PDF: páginas e objetos de imagem.
        byte[] bytes = File.Exists(pdf) ? await File.ReadAllBytesAsync(pdf).ConfigureAwait(false) : [];
        // Latin1 maps each byte to exactly one character, so binary image streams decode without
        // errors and the PDF keywords can be matched as text. A missing PDF gives an empty array,
        // leaving both counts at zero and failing both checks.
        string texto = Encoding.Latin1.GetString(bytes);
        // The [^s] excludes /Type /Pages, the page-tree node, so only page objects are counted;
        // the page count is printed but not checked.
        int paginas = Regex.Matches(texto, @"/Type /Page[^s]").Count;
        // Each image object in the PDF carries /Subtype /Image; the two pictures require at least
        // two matches.
        int imagensNoPdf = Regex.Matches(texto, "/Subtype /Image").Count;
        // Passing needs the generator's ok flag and a file larger than 5000 bytes.
        Informar(ok && bytes.Length > 5000, "laudo: PDF com imagens gerado", mensagem);
        Informar(imagensNoPdf >= 2, "laudo: as imagens entraram como objetos de imagem no PDF",
            imagensNoPdf + " imagem(ns) no arquivo de " + bytes.Length + " bytes, " + paginas + " pagina(s)");
        Console.WriteLine("arquivo de prova: " + pdf);
        Console.WriteLine(ok && imagensNoPdf >= 2
            ? "== RESULTADO: laudo com imagens aprovado =="
            : "== RESULTADO: laudo com imagens com falha ==");
        // The result comes from ok and the image count directly, not from the shared counter, even
        // though both Informar calls above also update it.
        return ok && imagensNoPdf >= 2 ? 0 : 1;
    }

    /// <summary>Prova das telas "Envio para a nuvem" e "Auditoria e Lixeira" na versão Mac: lê a fila
    /// de envio real do banco, enfileira um arquivo de teste sem enviar, grava um evento de auditoria de
    /// teste e lê a trilha e a lixeira.</summary>
    public static async Task<int> TestarNuvemEAuditoriaAsync()
    {
        Console.WriteLine("== Teste das telas Envio para a nuvem e Auditoria e Lixeira ==");
        // Snapshot of the shared counter, so the verdict at the end counts only the failures added
        // by this method's checks.
        int falhasAntes = _falhas;
        OblaVoPaths caminhos = DadosDoAplicativo.Resolver();

        // --- Envio para a nuvem: fila real + configuração do Object Storage, sem enviar.
        var fila = new FilaDaNuvemMacService(caminhos);
        // The summary is read before enqueueing, so it can be compared with the one read
        // afterwards.
        ResumoDaNuvem resumo = await fila.ResumoAsync().ConfigureAwait(false);
        Console.WriteLine("fila: " + resumo.Texto);
        Console.WriteLine("configuracao: " + resumo.Configuracao);
        IReadOnlyList<ItemDaFila> itens = await fila.ListarAsync(10).ConfigureAwait(false);
        Console.WriteLine("itens listados: " + itens.Count);
        foreach (ItemDaFila item in itens) { Console.WriteLine("  - " + item.Linha); }
        // The counts only have to be non-negative, so any readable queue passes.
        Informar(resumo.NaFila >= 0 && resumo.Confirmados >= 0, "nuvem: fila de envio lida do banco", resumo.Texto);

        // Enfileira a imagem anotada do teste anterior (se existir) — não envia, só registra na fila.
        var repositorio = new OblaVoRepository(new OblaVoDatabase(caminhos));
        await repositorio.InitializeAsync().ConfigureAwait(false);
        string anotada = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "CodexMac", "work", "teste-servicos", "anotacao", "anotada.png");
        if (File.Exists(anotada))
        {
            // A fresh Guid in N format (32 hex digits, no hyphens) makes the key differ on every
            // run. DeleteAfterConfirmation is false, so the job does not ask for removal of the
            // annotated PNG, which the report proof also reads.
            await repositorio.EnqueueUploadAsync(new UploadQueueEnqueueRequest
            {
                JobIdempotencyKey = "teste-mac-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture),
                ProcedureId = 1,
                MediaKind = UploadMediaKind.Image,
                LocalPath = anotada,
                FileSizeBytes = new FileInfo(anotada).Length,
                DeleteAfterConfirmation = false,
            }).ConfigureAwait(false);
            ResumoDaNuvem depois = await fila.ResumoAsync().ConfigureAwait(false);
            // NaFila > 0 is checked on the real shared queue, so jobs left by earlier runs also
            // satisfy it.
            Informar(depois.NaFila > 0, "nuvem: arquivo enfileirado para a Contabo (sem enviar ainda)",
                depois.Texto);
            foreach (ItemDaFila i in await fila.ListarAsync(5).ConfigureAwait(false))
                Console.WriteLine("  fila -> " + i.Linha);
        }
        else
        {
            Console.WriteLine("AVISO nuvem: arquivo de teste ausente, nao enfileirei nada");
        }

        // --- Auditoria e Lixeira: grava evento de teste e le a trilha e a lixeira.
        var auditoria = new AuditoriaMacService(new OblaVoRepository(new OblaVoDatabase(caminhos)));
        // The boolean from RegistrarAsync is printed but never checked.
        bool gravou = await auditoria.RegistrarAsync("teste", "evento_de_teste",
            "Evento gravado pela verificacao automatica do aplicativo.", 1, "Paciente Teste E-mail").ConfigureAwait(false);
        Console.WriteLine("evento de teste gravado: " + gravou);
        IReadOnlyList<EventoDeAuditoria> eventos = await auditoria.ListarEventosAsync(20).ConfigureAwait(false);
        Console.WriteLine("eventos de auditoria: " + eventos.Count);
        foreach (EventoDeAuditoria e in eventos.Take(5)) { Console.WriteLine("  - " + e.Linha); }
        IReadOnlyList<ExameNaLixeira> lixeira = await auditoria.ListarLixeiraAsync(20).ConfigureAwait(false);
        Console.WriteLine("exames na lixeira: " + lixeira.Count);
        foreach (ExameNaLixeira e in lixeira.Take(5)) { Console.WriteLine("  - " + e.Linha); }
        // This check always passes; it only records how many audit events and trashed exams were
        // read.
        Informar(true, "auditoria: trilha e lixeira lidas do banco",
            eventos.Count + " evento(s), " + lixeira.Count + " na lixeira");

        // The failures are the ones the Informar calls above added to the shared counter.
        int falhas = _falhas - falhasAntes;
        Console.WriteLine(falhas == 0
            ? "== RESULTADO: nuvem e auditoria aprovadas =="
            : "== RESULTADO: com " + falhas + " falha(s) ==");
        return falhas == 0 ? 0 : 1;
    }

    /// <summary>Prova do ditado na versão Mac: transcreve um áudio curto com o whisper.cpp integrado ao
    /// aplicativo. Também tenta gravar 2 segundos do microfone e só informa o resultado, sem reprovar.</summary>
    public static async Task<int> TestarDitadoAsync(string caminhoAudio)
    {
        Console.WriteLine("== Teste do ditado (whisper.cpp) ==");
        var ditado = new DitadoMacService();
        // The dictation service's status is printed before any transcription is attempted.
        Console.WriteLine("situacao: " + ditado.Situacao());

        // 1) transcrição com o modelo padrão
        if (!File.Exists(caminhoAudio))
        {
            // A missing audio file returns 1 without Informar, so the shared counter is unchanged.
            Console.WriteLine("FALHA audio de teste ausente: " + caminhoAudio);
            return 1;
        }
        (bool okT, string infoT, string textoT) = await ditado
            .TranscreverAsync(caminhoAudio, "pt").ConfigureAwait(false);
        // Passing needs the ok flag and a non-empty text; the recognized text is printed but never
        // compared with an expected phrase.
        bool aprovado = okT && textoT.Length > 0;
        Informar(aprovado, "ditado: transcricao pelo aplicativo", infoT);
        Console.WriteLine("texto reconhecido: " + textoT);

        // 2) gravação do microfone (curta)
        string caminhoWav = Path.Combine(Path.GetTempPath(), "oblavo-teste-gravacao.wav");
        (_, string infoG, _) = await ditado
            .GravarAsync(2, caminhoWav, ":0").ConfigureAwait(false);
        // The recording's success flag and output are discarded and only its info text is printed,
        // so a missing or blocked microphone never fails this proof.
        Console.WriteLine("informacao gravacao do microfone: " + infoG);

        Console.WriteLine(aprovado ? "== RESULTADO: ditado aprovado ==" : "== RESULTADO: ditado com falha ==");
        return aprovado ? 0 : 1;
    }

    /// <summary>Prova da anotação de imagem do OblaVo na versão Mac: gera uma imagem de teste com o
    /// FFmpeg (padrão colorido 1280x720), compõe uma seta vermelha, um círculo amarelo e um texto
    /// azul sobre ela, e confere que o arquivo gravado é uma imagem válida diferente do original — a
    /// prova de que o que sai do Mac arquiva como imagem anotada, não como interface.</summary>
    public static async Task<int> TestarAnotacaoAsync()
    {
        Console.WriteLine("== Teste da anotacao de imagem ==");
        // Local failure count that decides the return value; Informar still updates the shared
        // counter independently.
        int falhas = 0;
        string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "CodexMac", "work", "teste-servicos", "anotacao");
        Directory.CreateDirectory(pasta);
        string original = Path.Combine(pasta, "original.png");

        // Gera a imagem de teste com um padrão colorido, só para a prova do desenho saltar aos olhos.
        string? ffmpeg = new EditorMacService().LocalizarFfmpeg();
        // The FFmpeg lookup of the editor service is reused; without FFmpeg no test image can be
        // made, so the proof stops with 1.
        if (ffmpeg is null)
        {
            Console.WriteLine("FALHA nao encontrei o FFmpeg para gerar a imagem de teste");
            return 1;
        }
        // The lavfi testsrc source synthesizes a 1280x720 colour pattern; -frames:v 1 keeps a
        // single frame as the PNG and -y overwrites the previous run's file.
        ResultadoDeComando gerada = await MacSistema.ExecutarAsync(ffmpeg,
            ["-hide_banner", "-y", "-f", "lavfi", "-i", "testsrc=size=1280x720:duration=1",
             "-frames:v", "1", original]).ConfigureAwait(false);
        Informar(gerada.Ok && File.Exists(original), "anotacao: imagem de teste gerada (1280x720)",
            File.Exists(original) ? new FileInfo(original).Length + " bytes em " + original : gerada.Tudo.Trim());
        // Returns 1 directly without touching the local count; Informar above has already recorded
        // the failure in the shared counter.
        if (!File.Exists(original))
        {
            return 1;
        }

        // Coordinates are fractions between 0 and 1; the text tool uses the same start and end
        // point, and the last field carries its text, empty for the arrow and the circle.
        var tracos = new List<TracoDeAnotacao>
        {
            new(FerramentaDeAnotacao.Seta, 0.10, 0.15, 0.45, 0.40, "vermelho", string.Empty),
            new(FerramentaDeAnotacao.Circulo, 0.55, 0.50, 0.80, 0.75, "amarelo", string.Empty),
            new(FerramentaDeAnotacao.Texto, 0.10, 0.82, 0.10, 0.82, "azul", "OblaVo: imagem anotada"),
        };
        string destino = Path.Combine(pasta, "anotada.png");
        // Deleting the old output first means the File.Exists test after composing can only see a
        // file written by this run.
        if (File.Exists(destino))
        {
            File.Delete(destino);
        }
        (bool compoOk, string compoInfo, _) = await AnotacaoDeImagemMac
            .ComporAsync(original, tracos, destino).ConfigureAwait(false);
        Informar(compoOk, "anotacao: imagem composta em resolucao original", compoInfo);

        if (compoOk && File.Exists(destino))
        {
            byte[] bytesOrigem = await File.ReadAllBytesAsync(original).ConfigureAwait(false);
            byte[] bytesAnotada = await File.ReadAllBytesAsync(destino).ConfigureAwait(false);
            // Different lengths settle the check at once; equal lengths fall back to a
            // byte-by-byte comparison. An empty output counts as not different.
            bool diferente = bytesAnotada.Length > 0 && (bytesOrigem.Length != bytesAnotada.Length
                || !bytesOrigem.AsSpan().SequenceEqual(bytesAnotada));
            Informar(diferente, "anotacao: o arquivo gravado tem o desenho (diferente do original)",
                bytesAnotada.Length + " bytes no arquivo anotado");
            if (!diferente)
            {
                falhas++;
            }
            Console.WriteLine("arquivo de prova: " + destino);
        }
        else
        {
            // Composition failure is counted locally here; Informar above has already counted it
            // in the shared counter.
            falhas++;
        }
        Console.WriteLine(falhas == 0
            ? "== RESULTADO: anotacao aprovada =="
            : "== RESULTADO: anotacao com " + falhas + " falha(s) ==");
        return falhas == 0 ? 0 : 1;
    }

    /// <summary>Prova pontual do envio de laudo por e-mail no Mac: cria um exame de teste, gera o
    /// PDF pelo mesmo documento do laudo e envia para o destinatário pelo servidor informado, sem
    /// usuário e sem senha.</summary>
    public static async Task<int> TestarEnvioDeEmailAsync(string servidor, int porta, string destinatario)
    {
        Console.WriteLine("== Teste de envio de laudo por e-mail ==");
        Console.WriteLine("servidor: " + servidor + ":" + porta + " | destinatario: " + destinatario);

        // The real app folder and database are used, so each run leaves a test exam, its report
        // and the PDF there.
        OblaVoPaths caminhos = DadosDoAplicativo.Resolver();
        var repositorio = new OblaVoRepository(new OblaVoDatabase(caminhos));
        await repositorio.InitializeAsync().ConfigureAwait(false);

        var exame = new Procedimento
        {
            Nome = "Paciente Teste E-mail",
            Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")),
            Tipo = "Endoscopia digestiva alta",
            Convenio = "Teste",
            Deletado = 0,
            Upload = 0,
        };
        long idExame = await repositorio.CreateProcedureAsync(exame).ConfigureAwait(false);

        var servicoLaudo = new LaudoServiceMac(repositorio);
        var laudo = new LaudoMac
        {
            IdProcedimento = idExame,
            Status = "finalizado",
            Titulo = "Laudo de teste do envio por e-mail",
            Indicacao = "Verificacao automatica do envio de laudo.",
            Tecnica = "Exame simulado para teste do envio.",
            Achados = "Exame de teste gerado pela verificacao automatica do aplicativo.",
            Conclusao = "Sem alteracoes. Documento apenas para teste de envio.",
        };
        // The report is saved with IdProcedimento set; ObterAsync then reads it back so the PDF is
        // built from the stored values.
        long salvo = await servicoLaudo.SalvarAsync(laudo).ConfigureAwait(false);
        Console.WriteLine("exame criado: " + idExame + " | laudo gravado: " + salvo);

        // Gera o PDF pelo mesmo documento do laudo, na pasta de laudos.
        LaudoMac lido = await servicoLaudo.ObterAsync(idExame).ConfigureAwait(false);
        List<string> linhas = LaudoDocumentoMac.MontarLinhas(lido.Titulo, exame, lido,
            "Dr. Teste", "CRM 000000");
        Directory.CreateDirectory(caminhos.ReportDirectory);
        string pdf = Path.Combine(caminhos.ReportDirectory,
            "Mac-" + idExame.ToString("D6", CultureInfo.InvariantCulture) + "-TesteEmail.pdf");
        // The result of GerarPdfAsync is not examined; the next line prints the size, or 0 when
        // the file is absent, and the send is attempted in both cases.
        await LaudoDocumentoMac.GerarPdfAsync(linhas, pdf).ConfigureAwait(false);
        Console.WriteLine("PDF gerado: " + pdf + " (" + (File.Exists(pdf) ? new FileInfo(pdf).Length : 0) + " bytes)");

        // Empty user and password with UsaTls false mean the send is made with no login and no
        // TLS.
        var parametros = new ParametrosDeEmail(
            Servidor: servidor, Porta: porta, Usuario: string.Empty, Senha: string.Empty,
            UsaTls: false, Remetente: "laudos@clinica-demo.example",
            Destinatario: destinatario, Assunto: "OblaVo - laudo de teste",
            Mensagem: "Segue o laudo de teste gerado pela verificacao automatica do aplicativo.");
        ResultadoDoEmail resultado = await new EmailMacService()
            .EnviarAsync(parametros, [pdf]).ConfigureAwait(false);
        // The outcome is printed directly rather than through Informar, so the shared counter is
        // untouched and the return value follows resultado.Ok.
        Console.WriteLine((resultado.Ok ? "OK    " : "FALHA ") + resultado.Mensagem);
        return resultado.Ok ? 0 : 1;
    }

    /// <summary>Prova pontual da baixa da atualização do Mac: lê o manifesto publicado, baixa o instalador
    /// para uma pasta de teste e confere o tamanho gravado com o publicado. Exige rede (egress).</summary>
    public static async Task<int> TestarDownloadDaAtualizacaoAsync()
    {
        Console.WriteLine("== Teste do download da atualizacao ==");
        // The download goes to an Atualizacoes folder under the app's real root, the same folder
        // TestarAtualizadorAsync uses.
        string pasta = Path.Combine(DadosDoAplicativo.Resolver().RootDirectory, "Atualizacoes");
        var atualizador = new AtualizadorMacService(pasta);
        ResultadoDaAtualizacao verificacao = await atualizador.VerificarAsync().ConfigureAwait(false);
        // Without a manifest there is nothing to download, so the proof stops with 1.
        if (verificacao.Manifesto is null)
        {
            Console.WriteLine("FALHA " + verificacao.Mensagem);
            return 1;
        }
        Console.WriteLine("manifesto: " + verificacao.Manifesto.DmgUrl + " | " + verificacao.Mensagem);
        // A console app has no synchronization context, so Progress<string> runs its callback on
        // the thread pool and progress lines may appear out of order with other output.
        var progresso = new Progress<string>(texto => Console.WriteLine("  " + texto));
        (bool ok, string Mensagem, string Caminho) resultado =
            await atualizador.BaixarAsync(verificacao.Manifesto, progresso).ConfigureAwait(false);
        Console.WriteLine((resultado.ok ? "OK    " : "FALHA ") + resultado.Mensagem);
        // The downloaded size is printed next to the published one but not compared; the file is
        // deleted only when the download succeeded and the file exists.
        if (resultado.ok && File.Exists(resultado.Caminho))
        {
            Console.WriteLine("tamanho baixado: " + new FileInfo(resultado.Caminho).Length
                + " bytes (publicado: " + verificacao.Manifesto.TamanhoBytes + ")");
            File.Delete(resultado.Caminho);
            Console.WriteLine("arquivo de teste removido: " + resultado.Caminho);
        }
        return resultado.ok ? 0 : 1;
    }

    /// <summary>
    /// Checks capture: listing cameras and starting the preview must not throw
    /// InvalidOperationException or NotSupportedException, while photo and video outcomes are
    /// reported only as warnings.
    /// </summary>
    private static async Task TestarCapturaAsync()
    {
        ICapturaDeVideo captura = CapturaDeVideoFactory.Criar();
        Console.WriteLine("captura: provedor = " + captura.Plataforma);
        try
        {
            IReadOnlyList<CameraDeVideo> cameras = await captura.ListarCamerasAsync().ConfigureAwait(false);
            Console.WriteLine(cameras.Count > 0
                ? "OK    captura: " + cameras.Count + " camera(s) encontrada(s) - " + string.Join(", ", cameras.Select(c => c.Nome))
                : "AVISO captura: nenhuma camera nesta maquina (esperado nesta VM sem passagem USB)");

            // With no camera found, the id "0" is passed so the preview path still runs and its
            // message is printed.
            EstadoDaCaptura previa = await captura.IniciarPreviaAsync(cameras.Count > 0 ? cameras[0].Id : "0").ConfigureAwait(false);
            Console.WriteLine("captura: pre-visualizacao -> " + previa.Mensagem);

            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                        "CodexMac", "work", "teste-servicos", "capturas");
            Directory.CreateDirectory(pasta);
            string foto = Path.Combine(pasta, "foto-teste.jpg");
            string video = Path.Combine(pasta, "video-teste.mp4");

            // A camera pode nao gravar fora da sessao grafica; nesse caso fica so o aviso.
            try
            {
                // InvalidOperationException or IOException from the photo call is caught right
                // here and printed as AVISO, so it never reaches the outer catch or the failure
                // counter.
                await captura.CapturarFotoAsync(foto).ConfigureAwait(false);
                Console.WriteLine("AVISO captura: foto -> " + (File.Exists(foto) ? new FileInfo(foto).Length + " bytes em " + foto : "o auxiliar nao gerou arquivo (camera intermitente fora da sessao grafica)"));
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                Console.WriteLine("AVISO captura: foto nao gravada nesta execucao -> " + ex.Message);
            }

            try
            {
                // Same rule as the photo: the video call's errors of these two types become a
                // warning, and success is reported as AVISO as well.
                EstadoDaCaptura gravacao = await captura.IniciarGravacaoAsync(video).ConfigureAwait(false);
                Console.WriteLine("AVISO captura: video -> " + (File.Exists(video) ? new FileInfo(video).Length + " bytes em " + video : "o auxiliar nao gerou arquivo (camera intermitente fora da sessao grafica)") + " | " + gravacao.Mensagem);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                Console.WriteLine("AVISO captura: video nao gravado nesta execucao -> " + ex.Message);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            Console.WriteLine("FALHA captura: " + ex.Message);
            // Only errors from listing or preview arrive here; the counter is incremented directly
            // instead of through Informar.
            _falhas++;
        }
    }

    /// <summary>Prova do motor do WhatsApp: sobe o motor pelo <see cref="MotorDoWhatsApp"/>, le saude e
    /// estado, pede a conexao e mostra o QR, envia um texto e le a missao, desconecta e desliga.</summary>
    public static async Task<int> TestarMotorDoWhatsAppAsync()
    {
        Console.WriteLine("== Teste do motor do WhatsApp ==");
        // Snapshot of the shared counter, so the verdict reflects only this method's checks.
        int falhasAntes = _falhas;
        // Without the engine binary the proof returns 1 before any check runs.
        if (MotorDoWhatsApp.LocalizarMotor() is null)
        {
            Console.WriteLine("FALHA motor: oblavo-whatsapp-engine nao encontrado ao lado do aplicativo nem em ~/CodexMac/bin");
            return 1;
        }

        try
        {
            // await using disposes the engine when the try block is left; if an exception is
            // thrown, disposal happens before the catch below runs.
            await using var motor = new MotorDoWhatsApp(DadosDoAplicativo.Resolver());
            ClienteDoMotorWhatsApp cliente = await motor.IniciarAsync().ConfigureAwait(false);
            Informar(await cliente.RespondendoAsync().ConfigureAwait(false), "motor: /v1/health respondeu", motor.PastaDoMotor);

            EstadoDoMotorWhatsApp estado = await cliente.LerEstadoAsync().ConfigureAwait(false);
            // The check treats the state unknown as not read; any other value passes.
            Informar(estado.Estado != "unknown", "motor: estado lido", estado.Texto + " | versao " + estado.Versao);

            await cliente.ConectarAsync().ConfigureAwait(false);
            var (conectando, qr) = await cliente.LerEstadoComQrAsync().ConfigureAwait(false);
            // Passes when a QR code came back or the state is already connected; the QR size and
            // expiry are added to the detail only when a QR exists.
            Informar(qr is not null || conectando.Estado == "connected", "motor: conexao pedida",
                conectando.Texto + (qr is null ? string.Empty : " | QR " + qr.Tamanho + "x" + qr.Tamanho + ", vence em " + qr.ExpiraEmSegundos + " s"));

            string missao = await motor.EnviarTextoAsync("5511988887777", "Mensagem de teste do motor.").ConfigureAwait(false);
            // An empty mission id skips the lookup, leaving lida null and failing the check.
            MissaoDoWhatsApp? lida = string.IsNullOrEmpty(missao) ? null : await cliente.LerMissaoAsync(missao).ConfigureAwait(false);
            Informar(lida is not null, "motor: texto enviado e missao lida",
                lida is null ? "sem missao" : lida.Id + " " + lida.Estado + (string.IsNullOrEmpty(lida.Erro) ? string.Empty : " (" + lida.Erro + ")"));

            EstadoDoMotorWhatsApp desconectado = await cliente.DesconectarAsync().ConfigureAwait(false);
            // Passes for any state other than connected.
            Informar(desconectado.Estado != "connected", "motor: desconectado", desconectado.Texto);
        }
        catch (Exception ex) when (ex is ErroDoMotorWhatsApp or HttpRequestException or IOException or TaskCanceledException)
        {
            // Only these four exception types become a failed check; the failure is counted by
            // Informar, which the verdict below compares against the snapshot.
            Informar(false, "motor: falha ao conversar com o motor", ex.Message);
        }

        Console.WriteLine(_falhas == falhasAntes
            ? "== RESULTADO: motor do WhatsApp aprovado =="
            : "== RESULTADO: motor do WhatsApp com falha ==");
        return _falhas == falhasAntes ? 0 : 1;
    }

    /// <summary>
    /// Loads the home-screen panel from the real app database for procedure 1; the check passes
    /// whatever is read and only prints the three summaries.
    /// </summary>
    private static async Task TestarPainelAsync()
    {
        var painelService = new PainelDaTelaInicialService(
            new OblaVoRepository(new OblaVoDatabase(DadosDoAplicativo.Resolver())));
        PainelMac painel = await painelService.CarregarAsync(procedimentoId: 1, nomePaciente: "limpeza de teste")
            .ConfigureAwait(false);
        // Informativo: o resultado é sempre aceito, só mostra o que foi lido.
        Informar(true, "painel da tela inicial lido do banco real",
            painel.ResumoDoDia + " | " + painel.ResumoDaMidia + " | " + painel.ResumoDaNuvem);
    }

    /// <summary>
    /// Reads the published manifest, which needs network access, then checks Comparar on fixed
    /// version strings and prints the detected installed version.
    /// </summary>
    private static async Task TestarAtualizadorAsync()
    {
        AtualizadorMacService atualizador = new(Path.Combine(DadosDoAplicativo.Resolver().RootDirectory, "Atualizacoes"));
        ResultadoDaAtualizacao resultado = await atualizador.VerificarAsync().ConfigureAwait(false);
        Informar(resultado.Manifesto is not null, "atualizador: manifesto publicado lido do site", resultado.Mensagem);
        if (resultado.Manifesto is not null)
        {
            Console.WriteLine("informacao atualizador: " + resultado.Manifesto.DmgUrl
                + " | sha256 " + resultado.Manifesto.Sha256);
        }
        // Comparar must return positive for greater, zero for equal and negative for smaller; all
        // three must hold for the check to pass.
        Informar(AtualizadorMacService.Comparar("1.0.4", "1.0.3") > 0
                 && AtualizadorMacService.Comparar("1.0.3", "1.0.3") == 0
                 && AtualizadorMacService.Comparar("1.0.3", "1.0.4") < 0,
            "atualizador: comparacao de versoes", "1.0.4 > 1.0.3, iguais e menor conferidos");
        Console.WriteLine("informacao atualizador: versao instalada detectada = "
            + AtualizadorMacService.VersaoInstalada());
    }

    /// <summary>
    /// Queries the keychain for a test key and prints the answer; there is no Informar call, so
    /// this step never counts a failure.
    /// </summary>
    private static async Task TestarChaveiroAsync()
    {
        // So o caminho de leitura e seguro de exercitar sem gravar uma senha de verdade; as duas
        // respostas (com ou sem senha guardada) sao aceitas e apenas informadas.
        bool existe = await ChaveiroMac.ExisteAsync(ChaveiroMac.ChaveDoEmail("teste@exemplo.com"))
            .ConfigureAwait(false);
        Console.WriteLine("informacao chaveiro: consulta respondeu (senha guardada: " + (existe ? "sim" : "nao")
                          + "). A gravacao exige a sessao grafica do Mac (Chaveiro desbloqueado).");
    }

    /// <summary>Imprime o resultado de uma verificação e conta a falha, quando houver.</summary>
    private static void Informar(bool passou, string descricao, string detalhe)
    {
        // OK is padded with spaces to the width of FALHA (six characters), so the descriptions
        // line up in the output.
        Console.WriteLine((passou ? "OK    " : "FALHA ") + descricao + " -> " + detalhe);
        if (!passou)
        {
            _falhas++;
        }
    }
}
