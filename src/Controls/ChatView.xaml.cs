using System.Collections.ObjectModel;
using System.Diagnostics;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using TorraRen.Models;
using TorraRen.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using WinRT.Interop;

namespace TorraRen.Controls;

/// <summary>
/// The chat screen: the message list, the composer (staged attachments, roundtable switch,
/// send/stop) and the model and capacity pills. Saves through App.Db and streams replies from
/// App.Chat; MainWindow owns navigation, the model picker and the attach sheet.
/// </summary>
public sealed partial class ChatView : UserControl
{
    public ObservableCollection<MessageRecord> Messages { get; } = new();
    public ObservableCollection<StagedAttachment> Staged { get; } = new();

    public event Action? ModelPickerRequested, AttachRequested, BurgerRequested, NewChatRequested, ChatMaterialised, ChatChanged;

    /// <summary>0 while the chat is an unsaved draft; the first send creates the row.</summary>
    private long _chatId;
    private string? _modelId;
    /// <summary>The current model's context size, for the staged chips' oversize warnings.</summary>
    private int _nCtx;
    /// <summary>Non-null while replies stream; the send button is a stop button then.</summary>
    private CancellationTokenSource? _cts;
    /// <summary>Set when a chat opens or a message is sent, so the next layout lands on the newest message.</summary>
    private bool _jumpToEnd;
    private ComposerGlass? _glass;

    public ChatView()
    {
        InitializeComponent();
        // The bubble MaxWidth bindings read this until the first SizeChanged supplies the real width.
        MessagesList.Tag = 0.0;
        Loaded += (_, _) => ApplyGlass();
        ActualThemeChanged += (_, _) => ApplyGlass();
    }

    public string? CurrentModelId => _modelId;
    public long CurrentChatId => _chatId;

    private ModelInfo? CurrentModel => App.Models.FindById(_modelId);

    // ---- Header and model ----

    private void Burger_Click(object sender, RoutedEventArgs e) => BurgerRequested?.Invoke();
    private void NewChat_Click(object sender, RoutedEventArgs e) => NewChatRequested?.Invoke();
    private void ModelPill_Click(object sender, RoutedEventArgs e) => ModelPickerRequested?.Invoke();
    private void Attach_Click(object sender, RoutedEventArgs e) => AttachRequested?.Invoke();

    /// <summary>Called by MainWindow's model picker; a saved chat remembers the model.</summary>
    public void ApplyPickedModel(string id)
    {
        _modelId = id;
        if (_chatId > 0) App.Db.UpdateChatModel(_chatId, id);
        RefreshModelHeader();
        ChatChanged?.Invoke();
    }

    /// <summary>
    /// Re-reads the model pill and the capacity pill, after a rename, an edit or a removal. A model
    /// that no longer exists leaves the chat with no model.
    /// </summary>
    public void RefreshModelHeader()
    {
        var model = CurrentModel;
        if (model is null)
        {
            _modelId = null;
            _nCtx = 0;
            ModelPill.Content = "Choose a model";
            CapacityPill.Visibility = Visibility.Collapsed;
        }
        else
        {
            // The same choice the engine makes: a manual size when the user set one, otherwise the
            // estimate for this model on this machine.
            _nCtx = model.ContextMode == "manual" && model.ContextSizeManual is int manual
                ? manual
                : ContextEstimator.ForModel(App.Models.GetModelPath(model)).ActualCtx;
            // The family comes from the GGUF architecture, as the Models page fills it in.
            bool qwen = model.Architecture.StartsWith("qwen", StringComparison.OrdinalIgnoreCase);
            long words = HardwareEstimator.TokensToWords(_nCtx, HardwareEstimator.DetectUiLanguage(), qwen);
            ModelPill.Content = model.DisplayName;
            CapacityText.Text = ContextEstimator.Short(_nCtx) + " context";
            ToolTipService.SetToolTip(CapacityPill, FormattableString.Invariant(
                $"{_nCtx:N0} tokens of working memory\n≈ {ContextEstimator.Pages(_nCtx)} pages  ·  ≈ {words:N0} words\n≈ {ContextEstimator.Exchanges(_nCtx)} exchanges before older messages are forgotten"));
            CapacityPill.Visibility = Visibility.Visible;
        }
        foreach (var s in Staged) s.NCtx = _nCtx;
    }

    // ---- Opening chats ----

    /// <summary>An empty, unsaved chat with the given model; nothing is written until the first send.</summary>
    public void StartNewDraft(string? modelId)
    {
        _cts?.Cancel();
        _chatId = 0;
        _modelId = modelId;
        Messages.Clear();
        Staged.Clear();
        RoundtableToggle.IsOn = false;
        RefreshModelHeader();
    }

    public async Task OpenChatAsync(long chatId)
    {
        // A reply still streaming for the previous chat stops here and is saved to that chat.
        _cts?.Cancel();
        var chat = App.Db.GetChats().Find(c => c.Id == chatId);
        var messages = await Task.Run(() => App.Db.GetMessages(chatId));
        _chatId = chatId;
        _modelId = chat?.ModelId;
        Messages.Clear();
        foreach (var m in messages) Messages.Add(m);
        Staged.Clear();
        // _chatId is already set, so the Toggled handler writes back the same stored value.
        RoundtableToggle.IsOn = chat?.CouncilOn == true;
        RefreshModelHeader();
        _jumpToEnd = true;
    }

    private void Roundtable_Toggled(object sender, RoutedEventArgs e)
    {
        if (_chatId > 0) App.Db.SetCouncilOn(_chatId, RoundtableToggle.IsOn);
    }

    // ---- Sending ----

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_cts != null) _cts.Cancel();
        else await SendAsync();
    }

    /// <summary>Enter sends; Shift+Enter falls through to the TextBox, which inserts a line break.</summary>
    private async void Input_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter
            || InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down))
            return;
        e.Handled = true;
        if (_cts == null) await SendAsync();
    }

    private async Task SendAsync()
    {
        var text = Input.Text.Trim();
        // Waits for text extraction, so no attachment is sent without its text.
        if ((text.Length == 0 && Staged.Count == 0) || Staged.Any(s => !s.Extracted)) return;
        var model = CurrentModel;
        if (model is null)
        {
            // The text stays in the box, to send again once a model is picked.
            Messages.Add(Error("No model selected. Choose one from the model pill below."));
            return;
        }

        if (_chatId == 0)
        {
            string title = (text.Length > 0 ? text : Staged[0].OriginalFilename).Split('\n')[0].Trim();
            _chatId = App.Db.CreateChat(title.Length > 60 ? title[..60] : title, model.Id);
            if (RoundtableToggle.IsOn) App.Db.SetCouncilOn(_chatId, true);
            ChatMaterialised?.Invoke();
        }
        long chatId = _chatId;

        var user = new MessageRecord { Role = "user", ChatId = chatId, Content = text };
        user.Id = App.Db.AddMessage(chatId, "user", text);
        var staged = Staged.ToList();
        Staged.Clear();
        Input.Text = "";

        // Roundtable: every installed model answers in turn, each seeing the replies before it.
        List<ModelInfo> repliers = RoundtableToggle.IsOn ? [.. App.Models.Models] : [model];
        if (RoundtableToggle.IsOn) App.Db.SetCouncil(chatId, true);
        // The button is a stop button from here, while the attachments copy too.
        var cts = _cts = new CancellationTokenSource();
        SetStreaming(true);
        try
        {
            // Copying can take a while for big files, so it runs off the UI thread.
            user.Attachments = await Task.Run(() => staged.Select(s => SaveAttachment(user.Id, s)).ToList());
            // Another chat or a new draft opened meanwhile: this message is not in the list shown.
            if (chatId != _chatId) return;
            Messages.Add(user);
            _jumpToEnd = true;
            foreach (var m in repliers)
            {
                if (cts.IsCancellationRequested) break;
                await ReplyAsync(chatId, m, cts.Token);
            }
        }
        finally
        {
            _cts = null;
            cts.Dispose();
            SetStreaming(false);
        }
    }

    /// <summary>
    /// Copies the file into a folder of its own under the data root (Database.DeleteMessage
    /// removes the folder holding the stored file) and records it.
    /// </summary>
    private static Attachment SaveAttachment(long messageId, StagedAttachment s)
    {
        var dir = Path.Combine(AppPaths.Root, "attachments", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, s.OriginalFilename);
        File.Copy(s.FilePath, path);
        var a = new Attachment
        {
            MessageId = messageId, OriginalFilename = s.OriginalFilename, StoragePath = path,
            MimeType = s.MimeType, SizeBytes = s.SizeBytes, ExtractedText = s.ExtractedText,
        };
        a.Id = App.Db.AddAttachment(messageId, a.OriginalFilename, path, a.MimeType, a.SizeBytes, a.ExtractedText);
        return a;
    }

    /// <summary>
    /// The saved messages of the chat in order; each user turn carries its attachments' text
    /// ahead of the message. Error rows and the reply being written have no Id and are left out.
    /// </summary>
    private List<(string Role, string Content)> Conversation() =>
        Messages.Where(m => m.Id > 0)
            .Select(m => (m.Role, string.Concat(m.Attachments.Select(a =>
                $"[Attached: {a.OriginalFilename}]\n{a.ExtractedText}\n\n")) + m.Content))
            .ToList();

    /// <summary>
    /// Streams one model's reply into a new row: think text goes to Reasoning with a live timer,
    /// the rest to Content. A stopped reply keeps and saves what came; a failure replaces the row
    /// with an unsaved error.
    /// </summary>
    private async Task ReplyAsync(long chatId, ModelInfo model, CancellationToken ct)
    {
        var conversation = Conversation();
        var reply = new MessageRecord { Role = "assistant", ChatId = chatId, ModelName = model.DisplayName, IsStreaming = true };
        Messages.Add(reply);
        var parser = new ReasoningParser();
        var thinkClock = new Stopwatch();
        try
        {
            await App.Chat.LoadAsync(model, ct);
            await foreach (var piece in App.Chat.StreamReplyAsync(conversation, ct))
            {
                Append(reply, parser.Consume(piece));
                if (parser.InThink)
                {
                    thinkClock.Start();
                    reply.SetReasoningLive((int)thinkClock.ElapsedMilliseconds);
                }
                else if (thinkClock.IsRunning)
                {
                    thinkClock.Stop();
                    reply.ReasoningDurationMs = (int)thinkClock.ElapsedMilliseconds;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            int i = Messages.IndexOf(reply);
            if (i >= 0)
                Messages[i] = Error(ex is FileNotFoundException
                    ? $"The model file for {model.DisplayName} is missing. Add it again on the Models screen."
                    : $"{model.DisplayName} could not answer: {ex.Message}");
            return;
        }

        Append(reply, parser.Flush());
        // Covers thinking that never closed and a think block that opened and closed in one piece.
        thinkClock.Stop();
        if (reply.Reasoning.Length > 0 && reply.ReasoningDurationMs is null)
            reply.ReasoningDurationMs = (int)thinkClock.ElapsedMilliseconds;
        reply.Content = reply.Content.Trim();
        reply.IsStreaming = false;
        if (reply.Content.Length == 0 && reply.Reasoning.Length == 0)
        {
            // Stopped before anything came: nothing to keep.
            Messages.Remove(reply);
            return;
        }
        // The chat was deleted while the reply streamed.
        if (!App.Db.GetChats().Exists(c => c.Id == chatId)) return;
        reply.Id = App.Db.AddMessage(chatId, "assistant", reply.Content, model.DisplayName,
            reply.Reasoning, reply.ReasoningDurationMs);
        ChatChanged?.Invoke();
    }

    private static void Append(MessageRecord reply, ReasoningChunk chunk)
    {
        if (chunk.Thinking.Length > 0) reply.Reasoning += chunk.Thinking;
        if (chunk.Visible.Length > 0) reply.Content += chunk.Visible;
    }

    private static MessageRecord Error(string text) => new() { Role = "assistant", IsError = true, Content = text };

    private void SetStreaming(bool on)
    {
        SendIcon.Glyph = on ? "\uE71A" : "\uE724";
        ToolTipService.SetToolTip(SendButton, on ? "Stop" : "Send");
    }

    // ---- Message actions ----

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MessageRecord m) return;
        var pkg = new DataPackage();
        pkg.SetText(m.DisplayContent);
        Clipboard.SetContent(pkg);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MessageRecord { Id: > 0 } m) return;
        App.Db.DeleteMessage(m.Id);
        Messages.Remove(m);
        ChatChanged?.Invoke();
    }

    private void Reasoning_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is MessageRecord m) m.ReasoningExpanded = !m.ReasoningExpanded;
    }

    /// <summary>
    /// Keeps the list width for the bubble bindings and follows the bottom: the view scrolls down
    /// when it was at the bottom before the list grew (streaming text), or after a send or open.
    /// </summary>
    private void MessagesList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        MessagesList.Tag = e.NewSize.Width;
        double grew = e.NewSize.Height - e.PreviousSize.Height;
        if (_jumpToEnd || Scroller.ScrollableHeight - grew - Scroller.VerticalOffset < 48)
            Scroller.ChangeView(null, Scroller.ScrollableHeight, null, true);
        _jumpToEnd = false;
    }

    // ---- Attachments ----

    public Task PickDocuments() => PickAsync(false, ".txt", ".md", ".pdf", ".docx");
    public Task PickImages() => PickAsync(true, ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp");

    /// <summary>
    /// Stages the picked files as chips at once, then extracts their text one by one off the UI
    /// thread (OCR for images).
    /// </summary>
    private async Task PickAsync(bool images, params string[] types)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = images ? PickerLocationId.PicturesLibrary : PickerLocationId.DocumentsLibrary };
        foreach (var t in types) picker.FileTypeFilter.Add(t);
        // A desktop WinUI 3 picker must be tied to the window handle before it is shown.
        InitializeWithWindow.Initialize(picker, App.Hwnd);
        var files = await picker.PickMultipleFilesAsync();
        var added = files.Select(f => new StagedAttachment
        {
            FilePath = f.Path,
            OriginalFilename = f.Name,
            // The image flag rides on the MIME type, so an image without one gets it from its extension.
            MimeType = f.ContentType is { Length: > 0 } mime ? mime
                : images ? "image/" + f.FileType.TrimStart('.').ToLowerInvariant() : "application/octet-stream",
            SizeBytes = new FileInfo(f.Path).Length,
            NCtx = _nCtx,
            DefaultBorderBrush = ComposerPill.BorderBrush,
        }).ToList();
        foreach (var s in added) Staged.Add(s);
        foreach (var s in added)
        {
            s.ExtractedText = await Task.Run(() => TextExtractor.ExtractAsync(s.FilePath, s.MimeType)) ?? "";
            s.Extracted = true;
        }
    }

    private void RemoveStaged_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is StagedAttachment s) Staged.Remove(s);
    }

    // ---- Composer backdrop ----

    private void ApplyGlass()
    {
        _glass ??= new ComposerGlass(GlassHost, ComposerPill, 24);
        var tint = ActualTheme == ElementTheme.Light
            ? Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)
            : Color.FromArgb(0x99, 0x2B, 0x2B, 0x2B);
        _glass.Apply(ActualTheme, tint,
            new SolidColorBrush(Color.FromArgb(0x33, tint.R, tint.G, tint.B)),
            new SolidColorBrush(Color.FromArgb(0xFF, tint.R, tint.G, tint.B)));
    }
}
