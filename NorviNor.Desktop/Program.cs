/*
 * Chooses what the process does from its command-line arguments. A known test flag is matched
 * anywhere in args, ignoring case, and runs one TesteDeServicosMac routine whose integer result
 * becomes the exit code. Flags are checked in a fixed order, so when several are given, only the
 * first in that order runs. With no such flag, the Avalonia desktop app starts.
 */
using Avalonia;
using NorviNor.Desktop.Plataforma;

namespace NorviNor.Desktop;

/// <summary>
/// Atalhos de teste para validar servicos do Mac via terminal, sem precisar de UI interativa.
/// </summary>
internal class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Any(argumento => string.Equals(argumento, "--teste-servicos", StringComparison.OrdinalIgnoreCase)))
        {
            // GetAwaiter().GetResult() blocks Main until the task finishes and rethrows its
            // exception directly, not wrapped in an AggregateException.
            return TesteDeServicosMac.ExecutarAsync().GetAwaiter().GetResult();
        }
        if (args.Any(argumento => string.Equals(argumento, "--demo-dados", StringComparison.OrdinalIgnoreCase)))
        {
            return TesteDeServicosMac.CriarDadosDeDemonstracaoAsync().GetAwaiter().GetResult();
        }
        if (args.Any(argumento => string.Equals(argumento, "--teste-download", StringComparison.OrdinalIgnoreCase)))
        {
            return TesteDeServicosMac.TestarDownloadDaAtualizacaoAsync().GetAwaiter().GetResult();
        }
        if (args.Any(argumento => string.Equals(argumento, "--teste-laudo", StringComparison.OrdinalIgnoreCase)))
        {
            return TesteDeServicosMac.TestarLaudoComImagensAsync().GetAwaiter().GetResult();
        }
        if (args.Any(argumento => string.Equals(argumento, "--teste-nuvem", StringComparison.OrdinalIgnoreCase)))
        {
            return TesteDeServicosMac.TestarNuvemEAuditoriaAsync().GetAwaiter().GetResult();
        }
        if (args.Any(argumento => string.Equals(argumento, "--teste-ditado", StringComparison.OrdinalIgnoreCase)))
        {
            var idx = Array.FindIndex(args, a => string.Equals(a, "--teste-ditado", StringComparison.OrdinalIgnoreCase));
            // The argument right after the flag, if present, is used as the audio path. For
            // example, {"--teste-ditado", "a.wav"} gives idx 0 and length 2, so "a.wav" is passed
            // on.
            return TesteDeServicosMac.TestarDitadoAsync(args.Length > idx + 1 ? args[idx + 1] : "/tmp/fala.wav").GetAwaiter().GetResult();
        }
        if (args.Any(argumento => string.Equals(argumento, "--teste-anotacao", StringComparison.OrdinalIgnoreCase)))
        {
            // Unlike the other test flags, this one first sets up Avalonia without starting a
            // lifetime or a window.
            BuildAvaloniaApp().SetupWithoutStarting();
            return TesteDeServicosMac.TestarAnotacaoAsync().GetAwaiter().GetResult();
        }
        if (args.Any(argumento => string.Equals(argumento, "--teste-motor-whatsapp", StringComparison.OrdinalIgnoreCase)))
        {
            return TesteDeServicosMac.TestarMotorDoWhatsAppAsync().GetAwaiter().GetResult();
        }
        if (args.Any(argumento => string.Equals(argumento, "--teste-email", StringComparison.OrdinalIgnoreCase)))
        {
            var idx = Array.FindIndex(args, a => string.Equals(a, "--teste-email", StringComparison.OrdinalIgnoreCase));
            var host = args.Length > idx + 1 ? args[idx + 1] : "127.0.0.1";
            // Host, port and sender each fall back to a default on their own. The port is used
            // only if the second argument after the flag parses as an integer, so "--teste-email h
            // abc" keeps 2525.
            var port = args.Length > idx + 2 && int.TryParse(args[idx + 2], out var pp) ? pp : 2525;
            var from = args.Length > idx + 3 ? args[idx + 3] : "teste@oblavo.local";
            return TesteDeServicosMac.TestarEnvioDeEmailAsync(host, port, from).GetAwaiter().GetResult();
        }

        // Runs the windowed app until its desktop lifetime ends, after which Main returns 0.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
        return 0;
    }

    /// <summary>
    /// Shared by the normal start and the annotation test, so both configure App the same way:
    /// platform detection, the Inter font and trace logging.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
