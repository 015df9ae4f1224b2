/*
 * Displays markdown. Setting Text, whether in code or through a binding, calls OnTextChanged,
 * which hands the whole string and the Host element to MarkdownRenderer.Render.
 */
using TorraRen.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TorraRen.Controls;

public sealed partial class MarkdownView : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(MarkdownView),
            new PropertyMetadata(string.Empty, OnTextChanged));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public MarkdownView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs only when the value actually changes, so the initial empty default is never rendered.
    /// </summary>
    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((MarkdownView)d).Render();
    }

    private void Render()
    {
        MarkdownRenderer.Render(Host, Text);
    }
}
