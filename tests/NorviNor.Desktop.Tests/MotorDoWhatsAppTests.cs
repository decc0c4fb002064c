/*
 * Tests the WhatsApp engine, the program that Ambiente copies beside the test binary. The engine
 * is driven in three ways: through the WhatsApp view model (connect, QR, send, disconnect),
 * through MotorDoWhatsApp directly, and through a raw ClienteDoMotorWhatsApp that uses the port
 * the engine writes to motor.json. Session files under the shared data root let a test move the
 * engine forward, as with qr-scanned, and read what it sent in sent/sent.jsonl.
 */
using NorviNor.Desktop.Plataforma;
using NorviNor.Desktop.ViewModels;

namespace NorviNor.Desktop.Tests;

/// <summary>The WhatsApp screen's engine buttons against the engine stand-in of stubs/.</summary>
public class MotorDoWhatsAppTests
{
    /// <summary>
    /// Sits under the run's shared data root, so every ShellViewModel in the run uses this folder.
    /// </summary>
    private static string PastaDaSessao => Path.Combine(DadosDoAplicativo.Resolver().RootDirectory, "whatsapp", "sessao");

    [Fact]
    public async Task Motor_mostra_o_qr_conecta_envia_marca_a_mensagem_e_desconecta()
    {
        var whatsApp = new ShellViewModel().WhatsApp;
        // With no saved session, connecting must show a QR code; File.Delete raises no error if
        // the file is already gone.
        File.Delete(Path.Combine(PastaDaSessao, "session.json"));
        var conectando = whatsApp.ConectarMotorAsync();
        // The refresh runs while the connect call is still in progress.
        await whatsApp.AtualizarMotorAsync(); // the window's 8-second refresh, while the engine starts
        await conectando;
        Assert.StartsWith("Motor: Aguardando leitura do QR code", whatsApp.MotorStatus);
        var qr = whatsApp.QrAtual!;
        // The QR code is square, so Modulos holds Tamanho * Tamanho entries. Dark (0,0) and (6,6)
        // with light (1,1) matches the corner finder pattern of a QR code.
        Assert.Equal(qr.Tamanho * qr.Tamanho, qr.Modulos.Length);
        Assert.True(qr.Escuro(0, 0) && qr.Escuro(6, 6) && !qr.Escuro(1, 1));

        // Writing the number into qr-scanned lets the next refresh show the engine connected, with
        // the QR code cleared.
        await File.WriteAllTextAsync(Path.Combine(PastaDaSessao, "qr-scanned"), "5511912345678");
        await whatsApp.AtualizarMotorAsync();
        Assert.StartsWith("Motor: Conectado como Clinica (simulada) (5511912345678).", whatsApp.MotorStatus);
        Assert.Null(whatsApp.QrAtual);

        whatsApp.Destino = "(11) 95555-4444";
        whatsApp.Texto = Ambiente.Nome("Pelo motor");
        await whatsApp.EnfileirarAsync();
        whatsApp.Selecionado = whatsApp.Itens.First();
        whatsApp.Texto = "Outro texto";
        // While the box holds text, sending leaves the item "na fila"; the selected item goes out
        // only after the text is cleared.
        await whatsApp.EnviarPeloMotorAsync();
        Assert.Equal("na fila", whatsApp.Itens.First().Situacao);
        whatsApp.Texto = string.Empty;
        await whatsApp.EnviarPeloMotorAsync();
        Assert.Contains("Situacao: sent delivered (100%)", whatsApp.MotorStatus);
        Assert.Equal("enviada pelo motor", whatsApp.Itens.First().Situacao);
        // The number reaches the engine as digits only: "(11) 95555-4444" becomes 11955554444.
        Assert.Contains("\"phone\": \"11955554444\"", await File.ReadAllTextAsync(Path.Combine(PastaDaSessao, "sent", "sent.jsonl")));

        await whatsApp.DesconectarMotorAsync();
        Assert.Equal("Sessao desconectada: Motor parado.", whatsApp.MotorStatus);
        await whatsApp.GuardarSessaoNoCofreAsync();
        // The Keychain is not reachable here, so storing the session fails with a message and
        // session.json stays in place.
        Assert.StartsWith("O Chaveiro do macOS nao esta acessivel", whatsApp.MotorStatus);
        Assert.True(File.Exists(Path.Combine(PastaDaSessao, "session.json")));
    }

    [Fact]
    public async Task Motor_recusa_missao_desconhecida_arquivo_ausente_e_pedido_sem_token()
    {
        await using var motor = new MotorDoWhatsApp(DadosDoAplicativo.Resolver());
        var cliente = await motor.IniciarAsync();
        Assert.Null(await cliente.LerMissaoAsync("nao-existe"));
        var erro = await Assert.ThrowsAsync<ErroDoMotorWhatsApp>(() => cliente.EnviarArquivoAsync("5511900000000", "/nao/existe.pdf", "", "document"));
        Assert.Equal("file_not_found", erro.Codigo);

        // Reads the port from motor.json. A client with a different token must get false from
        // RespondendoAsync and "unauthorized" from LerEstadoAsync.
        var porta = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(motor.PastaDoMotor, "motor.json")))
            .RootElement.GetProperty("port").GetInt32();
        using var semToken = new ClienteDoMotorWhatsApp(new Uri("http://127.0.0.1:" + porta), "outro");
        Assert.False(await semToken.RespondendoAsync());
        Assert.Equal("unauthorized", (await Assert.ThrowsAsync<ErroDoMotorWhatsApp>(() => semToken.LerEstadoAsync())).Codigo);
    }

    [Fact]
    public async Task Motor_cancelado_ao_subir_nao_fica_rodando_e_textos_do_mesmo_segundo_nao_se_sobrepoem()
    {
        // Uses a separate root, so the /proc scan below matches only this engine.
        var caminhos = OblaVo.Core.Storage.OblaVoPaths.FromRoot(Path.Combine(Ambiente.Raiz, Ambiente.Nome("motor")));
        await using var motor = new MotorDoWhatsApp(caminhos);
        // An already cancelled token must make the start throw. After a normal start, exactly one
        // process whose command line holds this root may exist; the IOException case covers
        // processes that exit during the scan.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => motor.IniciarAsync(new CancellationToken(true)));
        await motor.IniciarAsync();
        Assert.Single(Directory.GetDirectories("/proc"), processo =>
        {
            try { return File.ReadAllText(Path.Combine(processo, "cmdline")).Contains(caminhos.RootDirectory); }
            catch (IOException) { return false; }
        });

        await motor.EnviarTextoAsync("5511900000000", "primeiro");
        await motor.EnviarTextoAsync("5511900000000", "segundo");
        // Two texts sent back to back must become two files in saida. Order sorts their contents,
        // so the file names do not affect the check.
        Assert.Equal(new[] { "primeiro", "segundo" }, Directory.GetFiles(Path.Combine(motor.PastaDoMotor, "saida")).Select(File.ReadAllText).Order());
    }

    [Fact]
    public async Task Sem_o_motor_instalado_a_tela_avisa_e_nao_conecta()
    {
        var instalado = Path.Combine(AppContext.BaseDirectory, "oblavo-whatsapp-engine");
        // Removes the installed engine; the finally copies it back for later tests.
        File.Delete(instalado);
        try
        {
            var whatsApp = new ShellViewModel().WhatsApp;
            // The warning appears as soon as the view model is built, before any connect.
            Assert.StartsWith("O motor proprio do WhatsApp nao esta instalado", whatsApp.MotorStatus);
            await whatsApp.ConectarMotorAsync();
            Assert.Equal("Falha ao ligar o motor: O motor do WhatsApp nao esta instalado neste computador.", whatsApp.MotorStatus);
        }
        finally
        {
            Ambiente.Instalar("oblavo-whatsapp-engine");
        }
    }
}
