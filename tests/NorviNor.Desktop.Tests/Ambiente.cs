using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using NorviNor.Desktop.ViewModels;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorviNor.Desktop.Tests;

/// <summary>
/// One data folder for the whole run (the program reads OBLAVO_DATA_ROOT), the stand-ins of stubs/
/// placed beside the test binary where the program looks for them, and Avalonia on its headless
/// platform for the bitmaps of the gallery.
/// </summary>
public static class Ambiente
{
    public static string Raiz { get; } = Path.Combine(Path.GetTempPath(), "norvinor-testes-" + Guid.NewGuid().ToString("N"));
    public static string Stubs { get; private set; } = string.Empty;

    [ModuleInitializer]
    public static void Preparar()
    {
        Environment.SetEnvironmentVariable("OBLAVO_DATA_ROOT", Raiz);
        var pasta = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(pasta.FullName, "stubs"))) pasta = pasta.Parent!;
        Stubs = Path.Combine(pasta.FullName, "stubs");
        Instalar("oblavo-whatsapp-engine");
        Instalar("ffmpeg");
        Instalar(Path.Combine("whisper", "whisper-cli"));
        Instalar(Path.Combine("whisper", "models", "ggml-standin.bin"));
        using var pronto = new ManualResetEventSlim();
        new Thread(() =>
        {
            AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
                .SetupWithoutStarting();
            pronto.Set();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true }.Start();
        pronto.Wait();
    }

    /// <summary>Runs a step on Avalonia's UI thread, as the window's handlers run.</summary>
    public static Task NaInterfaceAsync(Func<Task> acao) => Dispatcher.UIThread.InvokeAsync(acao);

    /// <summary>Clicks the window's button that shows this text, as the operator does.</summary>
    public static void Clicar(Window janela, string texto) =>
        janela.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, texto)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The text box that follows this label on the window.</summary>
    public static TextBox Caixa(Window janela, string rotulo)
    {
        var texto = janela.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text == rotulo);
        var painel = (Panel)texto.Parent!;
        return (TextBox)painel.Children[painel.Children.IndexOf(texto) + 1];
    }

    public static void Instalar(string relativo)
    {
        var destino = Path.Combine(AppContext.BaseDirectory, relativo);
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        File.Copy(Path.Combine(Stubs, relativo), destino, true);
    }

    public static string Nome(string prefixo) => prefixo + " " + Guid.NewGuid().ToString("N")[..8];

    /// <summary>A new exam through the Novo procedimento screen, as its save button does.</summary>
    public static async Task<long> NovoExameAsync(ShellViewModel shell, string paciente, string tipo = "Endoscopia")
    {
        shell.NovoProcedimento.Paciente = paciente;
        shell.NovoProcedimento.Tipo = tipo;
        shell.NovoProcedimento.Telefone = "(11) 98888-7777";
        return await shell.NovoProcedimento.SalvarAsync();
    }

    /// <summary>Runs a program from the machine (ffmpeg, espeak-ng) and fails the test if it fails.</summary>
    public static void Executar(string programa, params string[] argumentos)
    {
        var inicio = new ProcessStartInfo(programa) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argumento in argumentos) inicio.ArgumentList.Add(argumento);
        using var processo = Process.Start(inicio)!;
        processo.StandardOutput.ReadToEnd();
        var erro = processo.StandardError.ReadToEnd();
        processo.WaitForExit();
        Assert.True(processo.ExitCode == 0, programa + ": " + erro);
    }

    /// <summary>A local SMTP server (Debian's python3-aiosmtpd) that prints what it receives.</summary>
    public sealed class ServidorSmtp : IDisposable
    {
        private readonly Process _processo;
        private readonly System.Text.StringBuilder _recebido = new();

        public ServidorSmtp()
        {
            Porta = PortaLivre();
            var inicio = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argumento in new[] { "-u", "-m", "aiosmtpd", "-n", "-l", "127.0.0.1:" + Porta }) inicio.ArgumentList.Add(argumento);
            _processo = Process.Start(inicio)!;
            _processo.OutputDataReceived += (_, linha) => { lock (_recebido) _recebido.AppendLine(linha.Data); };
            _processo.BeginOutputReadLine();
            for (var tentativa = 0; tentativa < 100; tentativa++)
            {
                try { using var cliente = new System.Net.Sockets.TcpClient("127.0.0.1", Porta); return; }
                catch (System.Net.Sockets.SocketException) { Thread.Sleep(100); }
            }
        }

        public int Porta { get; }

        /// <summary>What the server printed, once it holds the expected text or after five seconds.</summary>
        public string Recebido(string esperado)
        {
            for (var espera = 0; espera < 50; espera++)
            {
                lock (_recebido)
                {
                    if (_recebido.ToString().Contains(esperado, StringComparison.Ordinal)) break;
                }
                Thread.Sleep(100);
            }
            lock (_recebido) return _recebido.ToString();
        }

        public void Dispose()
        {
            _processo.Kill();
            _processo.Dispose();
        }
    }

    public static int PortaLivre()
    {
        var ouvinte = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        ouvinte.Start();
        var porta = ((System.Net.IPEndPoint)ouvinte.LocalEndpoint).Port;
        ouvinte.Stop();
        return porta;
    }
}
