namespace TorraRen.Controls;
public sealed partial class ChatView : Microsoft.UI.Xaml.Controls.UserControl
{
    public ChatView() { InitializeComponent(); }
    public string? CurrentModelId => null;
    public event Action? ModelPickerRequested, AttachRequested, BurgerRequested, NewChatRequested, ChatMaterialised, ChatChanged;
    public void ApplyPickedModel(string id) { }
    public Task PickDocuments() => Task.CompletedTask;
    public Task PickImages() => Task.CompletedTask;
    public void RefreshModelHeader() { }
    public void StartNewDraft(string modelId) { }
    public Task OpenChatAsync(long chatId) => Task.CompletedTask;
}
