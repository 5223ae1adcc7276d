/*
 * Builds a modal message window in code: the constructor fills in the title and message, picks an
 * icon and colour from the MessageBoxImage, optionally tints the chrome red, and then adds one
 * button per choice. _errorChrome is assigned before BuildButtons runs because AddButton reads it
 * to colour the primary button. A footer button stores its MessageBoxResult in Result and closes
 * with DialogResult true; the close button leaves Result as None and closes with false.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MboxToPDF.Views.Dialogs;

public partial class ThemedDialog : Window
{
    /// <summary>
    /// Red styling flag, read both when the chrome is painted and when each button is created.
    /// </summary>
    private readonly bool _errorChrome;

    /// <summary>
    /// Registered as a dependency property that defaults to the information icon; ConfigureIcon
    /// sets it to the same kind it puts on IconMark.
    /// </summary>
    public static readonly DependencyProperty IconKindProperty =
        DependencyProperty.Register(
            nameof(IconKind),
            typeof(PackIconKind),
            typeof(ThemedDialog),
            new PropertyMetadata(PackIconKind.InformationOutline));

    public PackIconKind IconKind
    {
        get => (PackIconKind)GetValue(IconKindProperty);
        set => SetValue(IconKindProperty, value);
    }

    /// <summary>
    /// Stays None unless a footer button is clicked; callers read it after ShowDialog returns.
    /// </summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

    public ThemedDialog(
        string title,
        string message,
        MessageBoxButton buttons,
        MessageBoxImage icon,
        bool redChrome = false)
    {
        InitializeComponent();
        _errorChrome  = redChrome;
        TitleText.Text   = title;
        MessageText.Text = message;
        ConfigureIcon(icon);
        if (_errorChrome)
            ApplyErrorChrome();
        BuildButtons(buttons);
    }

    // Red/crimson tint applied to the title bar and footer.
    private void ApplyErrorChrome()
    {
        // The colours are parsed from hex literals on each call; the null-forgiving casts rely on
        // those literals being valid.
        var bgRed  = (Color)ColorConverter.ConvertFromString("#FEE2E2")!; // red-50
        var border = (Color)ColorConverter.ConvertFromString("#FECACA")!; // red-200
        var footer = (Color)ColorConverter.ConvertFromString("#FEF2F2")!; // red-50 very light
        var redText = (Color)ColorConverter.ConvertFromString("#991B1B")!; // red-800

        TitleBarBorder.Background      = new SolidColorBrush(bgRed);
        TitleText.Foreground           = new SolidColorBrush(redText);
        DialogFooterBorder.Background  = new SolidColorBrush(footer);
        DialogCard.BorderBrush         = new SolidColorBrush(border);
        DialogCard.BorderThickness     = new Thickness(1.5);
    }

    private void ConfigureIcon(MessageBoxImage icon)
    {
        // Error, Warning and Question each get their own glyph and colour, and Stop and Hand share
        // Error's value so they match that case too. Every other value, including None and
        // Information, falls to the blue information outline, the same blue Question uses.
        switch (icon)
        {
            case MessageBoxImage.Error:
                IconKind      = PackIconKind.CloseCircleOutline;
                IconMark.Kind = PackIconKind.CloseCircleOutline;
                IconMark.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#EF4444")!);
                break;
            case MessageBoxImage.Warning:
                IconKind      = PackIconKind.Alert;
                IconMark.Kind = PackIconKind.Alert;
                IconMark.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#F59E0B")!);
                break;
            case MessageBoxImage.Question:
                IconKind      = PackIconKind.HelpCircleOutline;
                IconMark.Kind = PackIconKind.HelpCircleOutline;
                IconMark.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#2563EB")!);
                break;
            default:
                IconKind      = PackIconKind.InformationOutline;
                IconMark.Kind = PackIconKind.InformationOutline;
                IconMark.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#2563EB")!);
                break;
        }
    }

    private void BuildButtons(MessageBoxButton buttons)
    {
        // Buttons are added in this order, so the primary Yes or OK comes last; YesNoCancel, for
        // example, gives Cancel, No, Yes. OK and any unlisted value give a single OK.
        switch (buttons)
        {
            case MessageBoxButton.YesNo:
                AddButton("No",  MessageBoxResult.No,  isPrimary: false);
                AddButton("Yes", MessageBoxResult.Yes, isPrimary: true);
                break;
            case MessageBoxButton.YesNoCancel:
                AddButton("Cancel", MessageBoxResult.Cancel, isPrimary: false);
                AddButton("No",     MessageBoxResult.No,     isPrimary: false);
                AddButton("Yes",    MessageBoxResult.Yes,    isPrimary: true);
                break;
            case MessageBoxButton.OKCancel:
                AddButton("Cancel", MessageBoxResult.Cancel, isPrimary: false);
                AddButton("OK",     MessageBoxResult.OK,     isPrimary: true);
                break;
            default:
                AddButton("OK", MessageBoxResult.OK, isPrimary: true);
                break;
        }
    }

    private void AddButton(string label, MessageBoxResult result, bool isPrimary)
    {
        // Primary button uses dark red/crimson for error dialogs.
        Brush bg, border;
        // A primary button on a red dialog gets a solid red fill, any other primary button takes
        // the PrimaryBlueDarkBrush resource, and secondary buttons are transparent with the shared
        // BorderBrush outline.
        if (isPrimary && _errorChrome)
        {
            bg     = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626")!); // red-600
            border = bg;
        }
        else if (isPrimary)
        {
            bg     = (Brush)Application.Current.Resources["PrimaryBlueDarkBrush"];
            border = bg;
        }
        else
        {
            bg     = Brushes.Transparent;
            border = (Brush)Application.Current.Resources["BorderBrush"];
        }

        // Secondary buttons end up with a transparent fill and the BorderBrush outline, and only
        // primary buttons get white text. FindResource throws if DialogButtonStyle cannot be
        // found.
        var btn = new Button
        {
            Content    = label,
            Margin     = new Thickness(8, 0, 0, 0),
            Style      = (Style)FindResource("DialogButtonStyle"),
            Background = isPrimary ? bg : Brushes.Transparent,
            Foreground = isPrimary
                            ? Brushes.White
                            : (Brush)Application.Current.Resources["TextPrimaryBrush"],
            BorderBrush = isPrimary
                            ? border
                            : (Brush)Application.Current.Resources["BorderBrush"],
        };

        // The closure captures this button's result, and setting DialogResult to true is what
        // makes ShowDialog return true.
        btn.Click += (_, __) =>
        {
            Result       = result;
            DialogResult = true;
            Close();
        };

        ButtonPanel.Children.Add(btn);
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a left press starts DragMove, which needs the left button to be down.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // An explicit close reads as None, and DialogResult false makes ShowDialog return false.
        Result       = MessageBoxResult.None;
        DialogResult = false;
        Close();
    }
}
