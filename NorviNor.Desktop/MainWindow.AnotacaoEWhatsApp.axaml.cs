/*
 * Handles the end of a pointer drag on the annotation canvas and redraws its strokes, turning
 * pixel points into fractions of the canvas size before handing them to the ShellViewModel. It
 * also sends the WhatsApp engine buttons to the view model's WhatsApp object and repaints its QR
 * code afterward. The release handler and the redraw share the `_anotando` flag and the
 * `_inicioDoTraco` start point with the rest of the class. Every handler returns silently when
 * DataContext is not a ShellViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using NorviNor.Desktop.Plataforma;
using NorviNor.Desktop.ViewModels;

namespace NorviNor.Desktop;

/// <summary>
/// A janela principal: uma <see cref="ShellViewModel"/> em `DataContext` e o canvas de anotação
/// desenhado em código. Todo o estado (traços, ferramenta, cor) vive no `ShellViewModel`; aqui
/// só recebem-se os cliques/arrastos do ponteiro, traduz-se cada um para coordenadas
/// proporcionais ao canvas e delega-se.
/// </summary>
public partial class MainWindow : Window
{
    private void OnAnotacaoSoltar(object? sender, PointerReleasedEventArgs eventArgs)
    {
        // The flag is cleared before the size check, so a release on a zero-size canvas ends the
        // drag without storing a stroke.
        if (!_anotando || DataContext is not ShellViewModel vm) return;
        _anotando = false;

        var fim = eventArgs.GetPosition(CanvasAnotacao);
        var tamanho = CanvasAnotacao.Bounds.Size;
        // Guards the divisions below against a zero width or height.
        if (tamanho.Width <= 0 || tamanho.Height <= 0) return;

        // Points are stored as fractions of the canvas size: a start at (105, 65) on a 420×260
        // canvas becomes (0.25, 0.25).
        vm.AdicionarTraco(
            _inicioDoTraco.X / tamanho.Width, _inicioDoTraco.Y / tamanho.Height,
            fim.X / tamanho.Width, fim.Y / tamanho.Height);
        DesenharAnotacoes();
    }

    private void DesenharAnotacoes(Point? emAndamento = null)
    {
        if (CanvasAnotacao is null || DataContext is not ShellViewModel vm) return;
        // Clearing first means each call rebuilds the whole canvas from vm.Tracos instead of
        // adding to it.
        CanvasAnotacao.Children.Clear();

        var tamanho = CanvasAnotacao.Bounds.Size;
        // Fallback size for a canvas with no laid-out bounds yet, so the fractions still map to
        // pixels.
        if (tamanho.Width <= 0 || tamanho.Height <= 0) tamanho = new Size(420, 260);

        AnotacaoDeImagemMac.Desenhar(CanvasAnotacao, vm.Tracos, tamanho.Width, tamanho.Height);
        // The preview stroke is drawn only while a drag is active and is never added to the view
        // model.
        if (emAndamento is { } fim && _anotando)
        {
            // Any tool name other than "circulo" or "texto" is drawn as an arrow.
            var ferramenta = vm.FerramentaAtual switch
            {
                "circulo" => FerramentaDeAnotacao.Circulo,
                "texto" => FerramentaDeAnotacao.Texto,
                _ => FerramentaDeAnotacao.Seta,
            };
            var emAndamentoTraco = new TracoDeAnotacao(
                ferramenta,
                _inicioDoTraco.X / tamanho.Width, _inicioDoTraco.Y / tamanho.Height,
                fim.X / tamanho.Width, fim.Y / tamanho.Height,
                vm.CorAtual, vm.TextoAnotacao);
            AnotacaoDeImagemMac.DesenharTraco(CanvasAnotacao, emAndamentoTraco, tamanho.Width, tamanho.Height);
        }
    }

    // --- Motor de WhatsApp ---

    private async void OnWhatsAppConectarMotor(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is not ShellViewModel vm) return;
        await vm.WhatsApp.ConectarMotorAsync();
        // Redraws so that any QR code the engine now exposes appears.
        DesenharQrDoWhatsApp();
    }

    private async void OnWhatsAppAtualizarMotor(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is not ShellViewModel vm) return;
        await vm.WhatsApp.AtualizarMotorAsync();
        DesenharQrDoWhatsApp();
    }

    private async void OnWhatsAppEnviarPeloMotor(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is not ShellViewModel vm) return;
        await vm.WhatsApp.EnviarPeloMotorAsync();
    }

    private async void OnWhatsAppDesconectarMotor(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is not ShellViewModel vm) return;
        await vm.WhatsApp.DesconectarMotorAsync();
        // If QrAtual is null after disconnecting, the redraw just leaves the canvas empty.
        DesenharQrDoWhatsApp();
    }

    private async void OnWhatsAppGuardarSessao(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is not ShellViewModel vm) return;
        await vm.WhatsApp.GuardarSessaoNoCofreAsync();
    }

    /// <summary>
    /// Desenha a imagem do QR num canvas chamado `QrDoWhatsApp` na janela: um quadrado por
    /// módulo escuro, com o lado tirado de 264 a dividir pelo `Tamanho` do QR.
    /// </summary>
    private void DesenharQrDoWhatsApp()
    {
        if (this.FindControl<Canvas>("QrDoWhatsApp") is not { } canvas) return;
        // The canvas is cleared before the DataContext and QR checks, so a missing QR leaves it
        // empty rather than showing an old code.
        canvas.Children.Clear();

        if (DataContext is not ShellViewModel vm) return;
        if (vm.WhatsApp.QrAtual is not { } qr) return;

        // With Tamanho 33 the side is floor(264/33) = 8 px, filling all 264 px; with Tamanho 25 it
        // is floor(10.56) = 10, so the code spans only 250 px.
        var quadrado = Math.Floor(264.0 / qr.Tamanho);
        var pincel = new SolidColorBrush(Color.Parse("#0d2733"));

        for (var linha = 0; linha < qr.Tamanho; linha++)
        {
            for (var coluna = 0; coluna < qr.Tamanho; coluna++)
            {
                // Light modules get no rectangle and show the canvas background.
                if (!qr.Escuro(linha, coluna)) continue;
                var rect = new Rectangle { Width = quadrado, Height = quadrado, Fill = pincel };
                Canvas.SetLeft(rect, coluna * quadrado);
                Canvas.SetTop(rect, linha * quadrado);
                canvas.Children.Add(rect);
            }
        }
    }
}
