/*
 * Tests for the update flow and for dictation. Update tests start the oblavo-update-server program
 * from the stubs folder. They read its address and put it in the manifest variable, so the
 * settings screen and AtualizadorMacService check, download and verify an installer against it.
 * Dictation tests make a spoken WAV once with espeak-ng and give it to DitadoMacService directly,
 * or to the shell as the microphone through OBLAVO_MICROPHONE_FILE. Environment variables and
 * installed files are shared by the whole process, so each test restores them in Dispose or
 * finally, and the assembly turns off test parallelization.
 */
using System.Diagnostics;
using NorviNor.Desktop.Plataforma;
using NorviNor.Desktop.ViewModels;

namespace NorviNor.Desktop.Tests;

/// <summary>Update check and download against the update server stand-in; dictation through the whisper and microphone stand-ins.</summary>
public class AtualizacaoEDitadoTests
{
    /// <summary>
    /// Runs the update server for one test and points the manifest variable at it. Dispose clears
    /// the variable before it kills the process, so no later test reads a server that is gone.
    /// </summary>
    private sealed class ServidorDeAtualizacao : IDisposable
    {
        private readonly Process _processo;

        public ServidorDeAtualizacao(string instalador)
        {
            var inicio = new ProcessStartInfo(Path.Combine(Ambiente.Stubs, "oblavo-update-server")) { RedirectStandardOutput = true, RedirectStandardError = true };
            // The settings test below expects exactly this version, 1.0.1, and these notes.
            foreach (var argumento in new[] { "--installer", instalador, "--version", "1.0.1", "--notes", "Notas da 1.0.1" }) inicio.ArgumentList.Add(argumento);
            _processo = Process.Start(inicio)!;
            // The first line the server prints is its address, and ReadLine blocks until that line
            // arrives.
            Endereco = _processo.StandardOutput.ReadLine()!;
            Environment.SetEnvironmentVariable(AtualizadorMacService.VariavelDoManifesto, Endereco);
        }

        public string Endereco { get; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(AtualizadorMacService.VariavelDoManifesto, null);
            _processo.Kill();
            _processo.Dispose();
        }
    }

    [Fact]
    public Task Configuracoes_verificam_baixam_conferem_e_abrem_o_instalador_do_servidor_local() => Ambiente.NaInterfaceAsync(async () =>
    {
        var instalador = Path.Combine(Ambiente.Raiz, "NorviNor-1.0.1.dmg");
        // Writes 70000 bytes with the pattern (byte)(i * 7), so for i = 37 the byte is 259 - 256 =
        // 3. The byte-for-byte comparison after the download therefore checks varied content.
        await File.WriteAllBytesAsync(instalador, Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray());
        using var servidor = new ServidorDeAtualizacao(instalador);
        var configuracoes = new ShellViewModel().Configuracoes;

        // Opening before any download must be refused with a message.
        await configuracoes.AbrirInstaladorAsync();
        Assert.Equal("Baixe o instalador antes de abrir.", configuracoes.AtualizacaoStatus);
        await configuracoes.VerificarAtualizacaoAsync();
        // The installed version shows as "desconhecida"; the theory below shows 2.0 ranks above
        // that value.
        Assert.Equal("Existe versao nova: 1.0.1 (instalada: desconhecida).", configuracoes.AtualizacaoStatus);
        Assert.Contains("Notas da 1.0.1", configuracoes.AtualizacaoDetalhe);

        await configuracoes.BaixarAtualizacaoAsync();
        // The download lands in Atualizacoes under the data root that Ambiente set through
        // OBLAVO_DATA_ROOT.
        var baixado = Path.Combine(DadosDoAplicativo.Resolver().RootDirectory, "Atualizacoes", "NorviNor-1.0.1.dmg");
        Assert.Equal("Instalador baixado e conferido: " + baixado, configuracoes.AtualizacaoStatus);
        Assert.Equal(await File.ReadAllBytesAsync(instalador), await File.ReadAllBytesAsync(baixado));
        await configuracoes.AbrirInstaladorAsync();
        // After a download, opening only reports the path and asks the operator to open the file
        // in Finder.
        Assert.Equal("Instalador em " + baixado + " (abra manualmente pelo Finder).", configuracoes.AtualizacaoStatus);
    });

    [Fact]
    public async Task Download_sem_sha256_ou_com_sha256_diferente_e_recusado_e_servidor_fora_do_ar_e_informado()
    {
        var instalador = Path.Combine(Ambiente.Raiz, "Outro-2.0.0.dmg");
        await File.WriteAllTextAsync(instalador, "instalador");
        var pasta = Path.Combine(Ambiente.Raiz, "AtualizacoesDoTeste");
        // Gives the service its own folder, so these refused downloads are kept apart from the
        // settings test's Atualizacoes folder.
        var atualizador = new AtualizadorMacService(pasta);
        using (var servidor = new ServidorDeAtualizacao(instalador))
        {
            var manifesto = (await atualizador.VerificarAsync()).Manifesto!;
            // Takes the real manifest from the check and makes a copy with a SHA-256 that differs
            // from the file's, so the downloaded file must be discarded.
            var (ok, mensagem, _) = await atualizador.BaixarAsync(manifesto with { Sha256 = new string('0', 64) });
            Assert.False(ok);
            Assert.Equal("O arquivo baixado NAO confere com o SHA-256 publicado e foi descartado.", mensagem);
            // A manifest with no SHA-256 is refused with its own message; after both attempts, no
            // installer may be left in the folder.
            var (semHash, mensagemSemHash, _) = await atualizador.BaixarAsync(manifesto with { Sha256 = string.Empty });
            Assert.Equal((false, "O manifesto nao informa o SHA-256 do instalador."), (semHash, mensagemSemHash));
            Assert.False(File.Exists(Path.Combine(pasta, "Outro-2.0.0.dmg")));
        }

        // PortaLivre returns a port that was free and has been released, so the check is expected
        // to fail to connect. The finally clears the variable for the other tests.
        Environment.SetEnvironmentVariable(AtualizadorMacService.VariavelDoManifesto, "http://127.0.0.1:" + Ambiente.PortaLivre() + "/oblavo-mac.json");
        try
        {
            var semServidor = await atualizador.VerificarAsync();
            Assert.Null(semServidor.Manifesto);
            Assert.StartsWith("Nao consegui falar com o servidor de atualizacao", semServidor.Mensagem);
        }
        finally
        {
            Environment.SetEnvironmentVariable(AtualizadorMacService.VariavelDoManifesto, null);
        }
    }

    [Theory]
    [InlineData("1.0.4", "1.0.3", 1)]
    [InlineData("1.0.3", "1.0.3.0", 0)]
    [InlineData("1.2", "1.10", -1)]
    [InlineData("2.0", "desconhecida", 1)]
    public void Comparar_versoes_numericamente(string a, string b, int esperado) =>
        Assert.Equal(esperado, AtualizadorMacService.Comparar(a, b));

    private static string Fala()
    {
        var arquivo = Path.Combine(Ambiente.Raiz, "fala.wav");
        // The speech file is made once per run in the shared root and reused later; Executar fails
        // the test if espeak-ng exits with an error.
        if (!File.Exists(arquivo)) Ambiente.Executar("espeak-ng", "-v", "en-us", "-s", "120", "-w", arquivo, "one two three four five");
        return arquivo;
    }

    [Fact]
    public async Task Ditado_transcreve_um_arquivo_falado_e_a_verificacao_reprova_o_silencio()
    {
        // Transcribes through the whisper files that Ambiente installed beside the test binary;
        // only the word "three" is checked.
        var (ok, mensagem, texto) = await new DitadoMacService().TranscreverAsync(Fala(), "pt");
        Assert.True(ok, mensagem);
        Assert.Contains("three", texto);

        var silencio = Path.Combine(Ambiente.Raiz, "silencio.wav");
        // ffmpeg writes two seconds of 16 kHz mono silence; the self-test must return 1, the
        // rejection the test name describes.
        Ambiente.Executar("ffmpeg", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "anullsrc=r=16000:cl=mono", "-t", "2", silencio);
        Assert.Equal(1, await TesteDeServicosMac.TestarDitadoAsync(silencio));
    }

    [Fact]
    public Task Laudo_dita_pelo_microfone_e_insere_em_achados_e_conclusao() => Ambiente.NaInterfaceAsync(async () =>
    {
        // Runs on the UI thread because it builds MainWindow and clicks its buttons.
        var janela = new MainWindow();
        var shell = (ShellViewModel)janela.DataContext!;
        shell.DitadoSegundos = "3";
        shell.InserirDitadoNoAchados();
        // Inserting before any dictation only reports that there is nothing to insert.
        Assert.Equal("Nada para inserir: dite o texto primeiro.", shell.DitadoStatus);

        // While this variable is set, the recording comes from this file; the finally clears it so
        // the next test finds no microphone.
        Environment.SetEnvironmentVariable("OBLAVO_MICROPHONE_FILE", Fala());
        try
        {
            await shell.DitarAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBLAVO_MICROPHONE_FILE", null);
        }
        // The status repeats the 3 seconds set in DitadoSegundos.
        Assert.StartsWith("Audio gravado (3 s). Texto reconhecido", shell.DitadoStatus);
        Assert.Contains("three", shell.DitadoTexto);

        // The report needs an exam, so the test creates one and loads its report before using the
        // boxes.
        await Ambiente.NovoExameAsync(shell, Ambiente.Nome("Ditado"));
        await shell.CarregarLaudoAsync();
        var achados = Ambiente.Caixa(janela, "Achados");
        achados.Text = "Esofago normal.";
        Ambiente.Clicar(janela, "Inserir em Achados");
        Ambiente.Clicar(janela, "Inserir na Conclusao");
        // Achados gets the dictated text on a new line after its own text; the empty Conclusao box
        // gets only the dictated text.
        Assert.Equal("Esofago normal." + Environment.NewLine + shell.DitadoTexto, achados.Text);
        Assert.Equal(shell.DitadoTexto, Ambiente.Caixa(janela, "Conclusao").Text);

        // An edit typed after the insertion must appear in the report that a new ShellViewModel
        // loads back.
        achados.Text += " Sem lesoes.";
        await shell.SalvarLaudoAsync();
        var relido = new ShellViewModel();
        await relido.CarregarLaudoAsync();
        Assert.Equal("Esofago normal." + Environment.NewLine + shell.DitadoTexto + " Sem lesoes.", relido.Laudo.Achados);
    });

    [Fact]
    public async Task Sem_whisper_e_sem_microfone_o_ditado_diz_que_esta_indisponivel()
    {
        var shell = new ShellViewModel { DitadoSegundos = "2" };
        // With no microphone file set, recording fails before transcription starts.
        await shell.DitarAsync();
        Assert.StartsWith("Nao consegui gravar o audio do microfone", shell.DitadoStatus);

        var whisper = Path.Combine(AppContext.BaseDirectory, "whisper");
        // Deleting the whisper folder makes dictation unavailable. The finally reinstalls both
        // whisper files for later tests.
        Directory.Delete(whisper, true);
        Environment.SetEnvironmentVariable("OBLAVO_MICROPHONE_FILE", Fala());
        try
        {
            Assert.StartsWith("Ditado indisponivel", new DitadoMacService().Situacao());
            await shell.DitarAsync();
            Assert.Equal("O ditado nao esta disponivel neste computador.", shell.DitadoStatus);
            Assert.Equal(string.Empty, shell.DitadoTexto);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBLAVO_MICROPHONE_FILE", null);
            Ambiente.Instalar(Path.Combine("whisper", "whisper-cli"));
            Ambiente.Instalar(Path.Combine("whisper", "models", "ggml-standin.bin"));
        }
    }
}
