/*
 * Shows a code snippet with an optional language label and copies it to the clipboard. The
 * write-only CodeLanguage and Code setters push straight into the text blocks. _code keeps the
 * last text so the copy handler sends exactly what is shown.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace TorraRen.Controls;

public sealed partial class CodeBlockView : UserControl
{
    private string _code = "";
    public CodeBlockView() { InitializeComponent(); }

    public string CodeLanguage { set => ShowLang(value); }
    public string Code { set => ShowCode(value); }

    private void ShowLang(string? lang)
    {
        LangText.Text = lang ?? "";
        LangText.Visibility = string.IsNullOrWhiteSpace(lang) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowCode(string? code)
    {
        _code = code ?? "";
        CodeText.Text = _code;
        // An empty snippet counts as zero lines, not the one element Split would return. For
        // example, 16 lines or 501 characters reveals the bottom copy button.
        var lines = _code.Length == 0 ? 0 : _code.Split('\n').Length;
        var tallEnough = lines > 15 || _code.Length > 500;
        BottomCopyBtn.Visibility = tallEnough ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        var pkg = new DataPackage();
        pkg.SetText(_code);
        Clipboard.SetContent(pkg);
        if (sender is Button b) { b.Content = "\uE73E"; await Task.Delay(1500); b.Content = "\uE8C8"; }
    }
}
