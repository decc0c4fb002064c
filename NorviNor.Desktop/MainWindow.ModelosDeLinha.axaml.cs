/*
 * Builds the item templates that the main window's lists use to draw their rows. Each template is
 * a static FuncDataTemplate whose factory ignores its arguments and returns a new TextBlock, or a
 * StackPanel of two, made by CriarTexto. Each text is bound by reflection either to a named
 * property of the item, such as Linha, Detalhe or Descricao, or, when no path is given, to the
 * item itself. The two shared brushes colour the first and second lines, and the templates differ
 * in path, font size, weight, wrapping and margin.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorviNor.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static immutable brushes, so every TextBlock the templates create reuses these two
        /// instances instead of allocating a brush per item.
        /// </summary>
        private static readonly IBrush CorTextoPrincipal = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF132B35));
        private static readonly IBrush CorTextoSecundario = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF5C7885));

        /// <summary>Item com linha em destaque e detalhe logo abaixo.</summary>
        private static readonly IDataTemplate TemplateLinhaComDetalhe = new FuncDataTemplate<object>((_, _) =>
            new StackPanel
            {
                Margin = new Thickness(0, 3, 0, 3),
                Children =
                {
                    CriarTexto("Linha", 13, CorTextoPrincipal, FontWeight.SemiBold, TextWrapping.NoWrap),
                    CriarTexto("Detalhe", 12, CorTextoSecundario, FontWeight.Normal, TextWrapping.NoWrap)
                }
            });

        /// <summary>Item de uma linha só.</summary>
        private static readonly IDataTemplate TemplateLinha = new FuncDataTemplate<object>((_, _) =>
            CriarTexto("Linha", 12, CorTextoPrincipal, FontWeight.Normal, TextWrapping.NoWrap));

        /// <summary>Item que mostra o próprio valor como texto.</summary>
        private static readonly IDataTemplate TemplateValor = new FuncDataTemplate<object>((_, _) =>
            CriarTexto(null, 12, CorTextoPrincipal, FontWeight.Normal, TextWrapping.NoWrap));

        /// <summary>Item que mostra o próprio valor como texto (segunda lista).</summary>
        private static readonly IDataTemplate TemplateValorSecundario = new FuncDataTemplate<object>((_, _) =>
            CriarTexto(null, 12, CorTextoPrincipal, FontWeight.Normal, TextWrapping.NoWrap));

        /// <summary>Item de uma linha com quebra de texto.</summary>
        private static readonly IDataTemplate TemplateLinhaQuebrada = new FuncDataTemplate<object>((_, _) =>
            CriarTexto("Linha", 12, CorTextoPrincipal, FontWeight.Normal, TextWrapping.Wrap));

        /// <summary>Item com linha e descrição, ambas com quebra de texto.</summary>
        private static readonly IDataTemplate TemplateLinhaComDescricao = new FuncDataTemplate<object>((_, _) =>
            new StackPanel
            {
                Margin = new Thickness(0, 2, 0, 2),
                Children =
                {
                    CriarTexto("Linha", 12, CorTextoPrincipal, FontWeight.Normal, TextWrapping.Wrap),
                    CriarTexto("Descricao", 11, CorTextoSecundario, FontWeight.Normal, TextWrapping.Wrap)
                }
            });

        /// <summary>Item de uma linha com quebra de texto (segunda lista).</summary>
        private static readonly IDataTemplate TemplateLinhaQuebradaSecundaria = new FuncDataTemplate<object>((_, _) =>
            CriarTexto("Linha", 12, CorTextoPrincipal, FontWeight.Normal, TextWrapping.Wrap));

        /// <summary>
        /// Called once for each text every time a template builds a control, so each item gets its
        /// own TextBlock with the given size, weight, colour and wrapping.
        /// </summary>
        private static TextBlock CriarTexto(string? caminho, double tamanho, IBrush cor, FontWeight peso, TextWrapping quebra)
        {
            var texto = new TextBlock
            {
                FontSize = tamanho,
                FontWeight = peso,
                Foreground = cor,
                TextWrapping = quebra
            };
            // A ReflectionBinding with no path binds to the DataContext itself, which is how
            // TemplateValor and TemplateValorSecundario show the item's own value. With a path,
            // the property is looked up by name at run time, so a misspelled path is not caught at
            // compile time.
            texto.Bind(TextBlock.TextProperty, caminho is null ? new ReflectionBinding() : new ReflectionBinding(caminho));
            return texto;
        }
    }
}
