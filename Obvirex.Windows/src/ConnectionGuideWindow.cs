/*
 * Shows a paged guide owned by the main window, with each page's text read from
 * ConnectionGuide.Pages at index Step. The constructor builds a header, a footer and a scrollable
 * content area in code, then calls Refresh. Refresh copies the current page into the text blocks
 * and updates the counter, progress bar and buttons. The back button and Advance change Step
 * before calling Refresh, and Advance closes the window on the last page.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Obvirex.Core;

namespace Obvirex.Windows;

internal sealed class ConnectionGuideWindow : Window
{
    private readonly TextBlock heading;
    private readonly TextBlock message;
    private readonly TextBlock note;
    private readonly TextBlock counter;
    private readonly Button previous;
    private readonly Button next;
    private readonly ProgressBar progress;
    private readonly ScrollViewer scroll;

    /// <summary>
    /// Zero-based index into ConnectionGuide.Pages. The back handler and Advance keep it within 0
    /// to Count-1, and because Refresh reads Pages[0] during construction, the list must not be
    /// empty.
    /// </summary>
    internal int Step { get; private set; }

    internal ConnectionGuideWindow(MainWindow owner)
    {
        Owner = owner;
        Title = "¿Cómo funciona? · Obvirex-i";
        // The size is capped to fit the work area with a margin; for example, a 1024x600 work area
        // gives 480 by 552.
        Width = System.Math.Min(480, SystemParameters.WorkArea.Width - 32);
        Height = System.Math.Min(650, SystemParameters.WorkArea.Height - 48);
        MinWidth = 320;
        MinHeight = 340;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Takes its colours and font from the owner so the guide matches the main window.
        Background = owner.Background;
        Foreground = owner.Foreground;
        FontFamily = owner.FontFamily;

        var layout = new DockPanel { Margin = new Thickness(26) };
        var header = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 22) };
        var eyebrow = new TextBlock
        {
            Text = "OBVIREX-I / TU CONEXIÓN",
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("Blue")
        };
        DockPanel.SetDock(eyebrow, Dock.Left);
        header.Children.Add(eyebrow);
        var skip = new Button { Content = "Omitir", Style = (Style)FindResource("LinkButton") };
        AutomationProperties.SetName(skip, "Cerrar la guía y volver al inicio");
        // Omitir closes the guide from any step.
        skip.Click += (_, _) => Close();
        DockPanel.SetDock(skip, Dock.Right);
        header.Children.Add(skip);
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);

        var footer = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        counter = Text("", 12);
        counter.Margin = new Thickness(0, 0, 0, 8);
        counter.Foreground = (Brush)FindResource("Muted");
        footer.Children.Add(counter);
        // Maximum is the page count and Refresh sets Value to Step+1, so with 5 pages the third
        // step shows the bar at 3 of 5, and the last step fills it.
        progress = new ProgressBar { Minimum = 0, Maximum = ConnectionGuide.Pages.Count, Height = 4, Foreground = (Brush)FindResource("Blue") };
        footer.Children.Add(progress);
        var navigation = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 16, 0, 12) };
        previous = new Button { Content = "Atrás", Style = (Style)FindResource("LinkButton") };
        // The guard keeps Step from going below zero, even though Refresh also disables the button
        // on the first page.
        previous.Click += (_, _) => { if (Step > 0) { Step--; Refresh(); } };
        DockPanel.SetDock(previous, Dock.Left);
        navigation.Children.Add(previous);
        // IsDefault lets Enter advance the guide.
        next = new Button { Content = "Siguiente", IsDefault = true };
        next.Click += (_, _) => Advance();
        DockPanel.SetDock(next, Dock.Right);
        navigation.Children.Add(next);
        footer.Children.Add(navigation);
        var warning = Text("Esta guía no activa la VPN ni acepta riesgos por ti.", 11);
        warning.Foreground = (Brush)FindResource("Muted");
        footer.Children.Add(warning);
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(footer);

        var content = new StackPanel();
        var icon = new TextBlock
        {
            Text = "\uE83D",
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 48,
            Foreground = (Brush)FindResource("Blue"),
            Margin = new Thickness(0, 0, 0, 24)
        };
        content.Children.Add(icon);
        heading = Text("", 28);
        heading.FontWeight = FontWeights.Bold;
        content.Children.Add(heading);
        message = Text("", 15);
        message.LineHeight = 24;
        message.Margin = new Thickness(0, 18, 0, 22);
        content.Children.Add(message);
        note = Text("", 13);
        note.LineHeight = 21;
        content.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x0F, 0x07, 0x5B, 0xE8)),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
            Child = note
        });

        // Disabling horizontal scrolling constrains content to the window width so the wrapping
        // text blocks actually wrap.
        scroll = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        layout.Children.Add(scroll);
        Content = layout;
        Refresh();
    }

    /// <summary>
    /// Every text block built here wraps, which the horizontal-scroll setting relies on.
    /// </summary>
    private static TextBlock Text(string text, double size) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap
    };

    internal void Advance()
    {
        // On the last page the window closes instead of incrementing, so Step never passes
        // Count-1; with 4 pages, calling this at Step 3 closes.
        if (Step == ConnectionGuide.Pages.Count - 1)
            Close();
        else
        {
            Step++;
            Refresh();
        }
    }

    private void Refresh()
    {
        var page = ConnectionGuide.Pages[Step];
        heading.Text = page.Title;
        message.Text = page.Message;
        note.Text = page.Note;
        // Shown one-based, so Step 0 reads "Paso 1 de N".
        counter.Text = $"Paso {Step + 1} de {ConnectionGuide.Pages.Count}";
        progress.Value = Step + 1;
        previous.IsEnabled = Step > 0;
        next.Content = Step == ConnectionGuide.Pages.Count - 1 ? "Entendido, ir al inicio" : "Siguiente";
        // Returns to the top so a long previous page doesn't leave the new one scrolled partway
        // down.
        scroll.ScrollToTop();
    }
}
