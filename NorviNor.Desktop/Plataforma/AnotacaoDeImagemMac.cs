/*
 * Draws image annotations as Avalonia shapes on a Canvas, scaling each stroke's relative
 * coordinates by the width and height given. Desenhar hands each stroke to DesenharTraco, which
 * takes its brush from Cor. ComporAsync runs the same drawing on an off-screen canvas sized to the
 * image's pixels and layered over the picture, then saves the render. It turns file, argument and
 * layout errors into a failure tuple instead of throwing.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
namespace NorviNor.Desktop.Plataforma;
// Formas de anotacao sobre imagem (ferramenta, x1/y1/x2/y2, cor, texto),
// desenhadas em controles Avalonia.
public enum FerramentaDeAnotacao
{
    /// <summary>
    /// Texto uses only the first point, as the text's top-left; Seta runs from the first point to a
    /// head at the second.
    /// </summary>
    Retangulo,
    Circulo,
    Seta,
    Texto
}

public sealed record TracoDeAnotacao(
    FerramentaDeAnotacao Ferramenta, double X1, double Y1, double X2, double Y2, string Cor, string Texto);

public static class AnotacaoDeImagemMac
{
    // Desenha os tracos sobre uma area de largura x altura. As coordenadas
    // do traco sao relativas (0..1) e so viram pixels na hora da renderizacao.
    public static void Desenhar(Canvas tela, IReadOnlyList<TracoDeAnotacao> tracos, double largura, double altura)
    {
        ArgumentNullException.ThrowIfNull(tela);
        // Shapes are appended to whatever the canvas already holds; a null list or a non-positive
        // size draws nothing.
        if (tracos is null || largura <= 0 || altura <= 0)
        {
            return;
        }

        foreach (var traco in tracos)
        {
            DesenharTraco(tela, traco, largura, altura);
        }
    }

    public static void DesenharTraco(Canvas tela, TracoDeAnotacao traco, double largura, double altura)
    {
        var pincel = Cor(traco.Cor);
        // Line width scales with the height but has a floor of 2: a height of 1000 gives 6, and a
        // height of 200 gives 1.2 and so 2. For coordinates, an X1 of 0.25 on a width of 800 lands
        // at pixel 200.
        var espessura = Math.Max(2, altura * 0.006);
        var x1 = traco.X1 * largura;
        var y1 = traco.Y1 * altura;
        var x2 = traco.X2 * largura;
        var y2 = traco.Y2 * altura;
        switch (traco.Ferramenta)
        {
            // For the circle and the rectangle the two points are opposite corners of the bounding
            // box, in any order; Min picks the top-left and Abs the size.
            case FerramentaDeAnotacao.Circulo:
            case FerramentaDeAnotacao.Retangulo:
                Avalonia.Controls.Shapes.Shape forma = traco.Ferramenta == FerramentaDeAnotacao.Retangulo
                    ? new Avalonia.Controls.Shapes.Rectangle()
                    : new Avalonia.Controls.Shapes.Ellipse();
                // The ellipse fills the box, so it is a circle only when the two points span a
                // square.
                forma.Width = Math.Abs(x2 - x1);
                forma.Height = Math.Abs(y2 - y1);
                forma.Stroke = pincel;
                forma.StrokeThickness = espessura;
                Canvas.SetLeft(forma, Math.Min(x1, x2));
                Canvas.SetTop(forma, Math.Min(y1, y2));
                tela.Children.Add(forma);
                break;

            case FerramentaDeAnotacao.Texto:
                // Blank text shows a placeholder word so the mark stays visible. The font size
                // follows the height with a floor of 14, for example 35 for a height of 1000.
                var texto = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(traco.Texto) ? "texto" : traco.Texto,
                    Foreground = pincel,
                    FontSize = Math.Max(14, altura * 0.035),
                    FontWeight = FontWeight.SemiBold
                };
                Canvas.SetLeft(texto, x1);
                Canvas.SetTop(texto, y1);
                tela.Children.Add(texto);
                break;

            // The arrow.
            default:
                var linha = new Avalonia.Controls.Shapes.Line
                {
                    StartPoint = new Point(x1, y1), EndPoint = new Point(x2, y2), Stroke = pincel,
                    StrokeThickness = espessura
                };
                tela.Children.Add(linha);
                // Each head line starts at the tip and runs back along the shaft, turned by plus
                // or minus 0.5 radians, for a length of ponta. For a rightward arrow with angle 0
                // and ponta 12, the ends sit about 10.5 left of the tip and 5.75 below and above
                // it.
                var angulo = Math.Atan2(y2 - y1, x2 - x1);
                var ponta = Math.Max(12, altura * 0.03);
                var asaA = new Avalonia.Controls.Shapes.Line
                {
                    StartPoint = new Point(x2, y2),
                    EndPoint = new Point(x2 - (ponta * Math.Cos(angulo - 0.5)), y2 - (ponta * Math.Sin(angulo - 0.5))),
                    Stroke = pincel, StrokeThickness = espessura
                };
                var asaB = new Avalonia.Controls.Shapes.Line
                {
                    StartPoint = new Point(x2, y2),
                    EndPoint = new Point(x2 - (ponta * Math.Cos(angulo + 0.5)), y2 - (ponta * Math.Sin(angulo + 0.5))),
                    Stroke = pincel, StrokeThickness = espessura
                };
                tela.Children.Add(asaA);
                tela.Children.Add(asaB);
                break;
        }
    }

    // Monta a imagem original + anotacoes num controle do tamanho da imagem
    // e o renderiza num PNG. Devolve sucesso, mensagem e caminho do arquivo.
    public static async Task<(bool Sucesso, string Mensagem, string Caminho)> ComporAsync(
        string caminhoOriginal, IReadOnlyList<TracoDeAnotacao> tracos, string caminhoDestino,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(caminhoOriginal))
        {
            return (false, "A imagem original nao existe mais: " + caminhoOriginal, string.Empty);
        }

        try
        {
            using var original = new Bitmap(caminhoOriginal);
            var largura = original.PixelSize.Width;
            var altura = original.PixelSize.Height;
            if (largura <= 0 || altura <= 0)
            {
                return (false, "Nao consegui ler o tamanho da imagem.", string.Empty);
            }

            // The canvas matches the image's pixel size and the bitmap is stretched to fill it, so
            // relative stroke coordinates map straight onto image pixels.
            var tela = new Canvas { Width = largura, Height = altura, Background = Brushes.Transparent };
            tela.Children.Add(new Avalonia.Controls.Image
            {
                Source = original, Width = largura, Height = altura, Stretch = Stretch.Fill
            });
            Desenhar(tela, tracos, largura, altura);
            // The canvas is never attached to a window, so it is measured and arranged by hand;
            // without layout its children would have no size or position when rendered.
            tela.Measure(new Size(largura, altura));
            tela.Arrange(new Rect(0, 0, largura, altura));
            tela.UpdateLayout();

            Directory.CreateDirectory(Path.GetDirectoryName(caminhoDestino)!);
            // Rendering stays inside the using scope of the source bitmap, which must still be
            // alive because the Image control draws from it.
            using (var render = new RenderTargetBitmap(new PixelSize(largura, altura)))
            {
                render.Render(tela);
                render.Save(caminhoDestino);
            }

            // The size is shown in kilobytes with a Brazilian decimal comma, so 1536 bytes reads
            // as 1,5 KB.
            var tamanho = new FileInfo(caminhoDestino).Length;
            await Task.CompletedTask.ConfigureAwait(false);
            return (true,
                "Imagem anotada gravada (" + largura + "x" + altura + ", "
                + (tamanho / 1024.0).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " KB).",
                caminhoDestino);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            return (false, "Falha ao compor a imagem anotada: " + ex.Message, string.Empty);
        }
    }

    /// <summary>
    /// Names must match exactly in lowercase. Any other name, including null, falls back to white,
    /// and each call builds a new brush.
    /// </summary>
    public static IBrush Cor(string nome) => nome switch
    {
        "vermelho" => new SolidColorBrush(Color.Parse("#d81f26")),
        "amarelo" => new SolidColorBrush(Color.Parse("#f5c518")),
        "azul" => new SolidColorBrush(Color.Parse("#1668dc")),
        "verde" => new SolidColorBrush(Color.Parse("#1faa59")),
        _ => new SolidColorBrush(Colors.White)
    };
}
