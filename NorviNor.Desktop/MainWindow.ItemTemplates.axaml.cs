/*
 * Builds the list item templates in code instead of markup. Each FuncDataTemplate ignores its item
 * and namescope arguments and calls a Build method that creates new controls, so every realized
 * item gets its own control tree. BoundText is the shared helper: it styles a TextBlock and binds
 * its text by property path, and the path is resolved against the DataContext the list assigns to
 * the generated control. The static brushes are immutable and are reused by every template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorviNor.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Immutable brushes can be shared by all generated controls, and Color.Parse runs only once,
    /// when the class is initialized.
    /// </summary>
    private static readonly IBrush LightTitleBrush = new ImmutableSolidColorBrush(Color.Parse("#E8F4F8"));
    private static readonly IBrush LightDetailBrush = new ImmutableSolidColorBrush(Color.Parse("#A9C4CF"));
    private static readonly IBrush DarkTitleBrush = new ImmutableSolidColorBrush(Color.Parse("#132B35"));
    private static readonly IBrush DetailBrush = new ImmutableSolidColorBrush(Color.Parse("#5C7885"));
    private static readonly IBrush TextLineBrush = new ImmutableSolidColorBrush(Color.Parse("#31505D"));

    // Item templates for the window's lists.
    private static readonly FuncDataTemplate<object> StatusItemTemplate = new((_, _) => BuildStatusItem());
    private static readonly FuncDataTemplate<object> CaptionItemTemplate = new((_, _) => BuildCaptionItem());
    private static readonly FuncDataTemplate<object> TextItemTemplate = new((_, _) => BuildTextItem());
    /// <summary>
    /// Uses the same builder as TextItemTemplate but is a separate template instance.
    /// </summary>
    private static readonly FuncDataTemplate<object> SecondTextItemTemplate = new((_, _) => BuildTextItem());
    private static readonly FuncDataTemplate<object> TypedItemTemplate = new((_, _) => BuildTypedItem());
    private static readonly FuncDataTemplate<object> DatedItemTemplate = new((_, _) => BuildDatedItem());

    /// <summary>
    /// The path is relative to the control's DataContext, so the text follows whichever item the
    /// template is applied to. The weight is Normal when the caller omits it.
    /// </summary>
    private static TextBlock BoundText(string path, double fontSize, IBrush foreground, FontWeight fontWeight = FontWeight.Normal)
    {
        var text = new TextBlock
        {
            FontSize = fontSize,
            FontWeight = fontWeight,
            Foreground = foreground
        };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static Control BuildStatusItem()
    {
        // The 4-unit top and bottom margin separates stacked items. BuildTypedItem and
        // BuildDatedItem repeat this margin.
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        panel.Children.Add(BoundText("Nome", 14, LightTitleBrush, FontWeight.SemiBold));
        panel.Children.Add(BoundText("SituacaoRotulo", 11, LightDetailBrush));
        return panel;
    }

    private static Control BuildCaptionItem()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        panel.Children.Add(BoundText("Nome", 12, DarkTitleBrush, FontWeight.SemiBold));

        var caption = new TextBox
        {
            PlaceholderText = "Legenda da imagem",
            Margin = new Thickness(0, 4, 0, 0)
        };
        // With TwoWay, text typed into the box is written back to Legenda on the bound item, and
        // changes from the item refresh the box.
        caption.Bind(TextBox.TextProperty, new Binding("Legenda") { Mode = BindingMode.TwoWay });
        panel.Children.Add(caption);

        var orderRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0)
        };
        orderRow.Children.Add(new TextBlock
        {
            Text = "Ordem:",
            FontSize = 12,
            Foreground = DetailBrush,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The fixed width of 70 keeps this box narrow beside its "Ordem:" label in the horizontal
        // row.
        var order = new TextBox
        {
            Width = 70,
            Margin = new Thickness(6, 0, 0, 0)
        };
        // Text typed here is written back to OrdemImpressao on the bound item, and the item's
        // value is shown as text.
        order.Bind(TextBox.TextProperty, new Binding("OrdemImpressao") { Mode = BindingMode.TwoWay });
        orderRow.Children.Add(order);
        panel.Children.Add(orderRow);

        return panel;
    }

    private static Control BuildTextItem()
    {
        // Returns a bare TextBlock without the panel and vertical margin that the other builders
        // add.
        return BoundText("Texto", 12, TextLineBrush);
    }

    private static Control BuildTypedItem()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        panel.Children.Add(BoundText("Nome", 13, DarkTitleBrush, FontWeight.SemiBold));
        panel.Children.Add(BoundText("Tipo", 12, DetailBrush));
        return panel;
    }

    private static Control BuildDatedItem()
    {
        // Stacks three lines: Nome in semibold, then Data, then Tipo, with the last two in the
        // detail brush.
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        panel.Children.Add(BoundText("Nome", 13, DarkTitleBrush, FontWeight.SemiBold));
        panel.Children.Add(BoundText("Data", 12, DetailBrush));
        panel.Children.Add(BoundText("Tipo", 12, DetailBrush));
        return panel;
    }
}
