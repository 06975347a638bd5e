/*
 * Hosts a local web editor inside WebView2 and connects it to Windows for files, dialogs, the
 * clipboard, the language preference and saved state. Startup maps the Web folder to a virtual
 * host and injects a bootstrap script that exposes native values and a messageHandlers shim. Then
 * it navigates to the page. The page sends {handler, body} envelopes to WebMessageReceived, which
 * dispatches them to handlers that reply through Post with typed messages the bootstrap routes to
 * window callbacks. Files queued before the page is ready wait in pendingFiles, and closing waits
 * until the page's state has been saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Rastro.Windows;

public partial class MainWindow : Window {
  /// <summary>
  /// Virtual host mapped to the Web folder; NavigationStarting lets only URLs on this host load
  /// inside the view.
  /// </summary>
  const string AppHost = "app.rastro.local";
  const string PublicUrl = "https://text-editor.example/";
  /// <summary>
  /// Set only after a successful navigation; until then Post, ExecuteAsync and
  /// DeliverPendingFilesAsync do nothing, and Window_Closing lets the window close without a save
  /// handshake.
  /// </summary>
  bool webReady;
  /// <summary>
  /// Set once state is saved or startup has failed, so the Close call made from Window_Closing
  /// passes straight through instead of starting the handshake again.
  /// </summary>
  bool allowClose;
  readonly StateStore stateStore = new();
  readonly ProjectFolderStore folderStore = new();
  /// <summary>
  /// Paths waiting to be read and sent to the page; filled by startup arguments, the open dialog
  /// and folder opens, and drained by DeliverPendingFilesAsync.
  /// </summary>
  readonly List<string> pendingFiles = [];

  public MainWindow(IEnumerable<string> startupArguments) {
    InitializeComponent();
    // Arguments that are not existing files are dropped, and relative ones are made absolute
    // against the current directory.
    pendingFiles.AddRange(startupArguments.Where(File.Exists).Select(Path.GetFullPath));
    Loaded += async (_, _) => await InitializeWebViewAsync();
  }

  async Task InitializeWebViewAsync() {
    try {
      var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rastro", "WebView2");
      var environment = await CoreWebView2Environment.CreateAsync(null, userData);
      await WebView.EnsureCoreWebView2Async(environment);
      var core = WebView.CoreWebView2;
      core.Settings.AreDefaultContextMenusEnabled = true;
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.IsStatusBarEnabled = false;
      core.Settings.IsZoomControlEnabled = true;
      core.SetVirtualHostNameToFolderMapping(AppHost, WebDirectory(), CoreWebView2HostResourceAccessKind.Allow);
      core.WebMessageReceived += WebMessageReceived;
      core.NavigationStarting += NavigationStarting;
      core.NewWindowRequested += NewWindowRequested;
      core.NavigationCompleted += NavigationCompleted;
      // Registered before Navigate so the bridge exists before the page's own scripts run, on
      // every document created including reloads.
      await core.AddScriptToExecuteOnDocumentCreatedAsync(BootstrapScript());
      core.Navigate($"https://{AppHost}/index.html");
    } catch (Exception error) {
      MessageBox.Show(this, "O Rastro não pôde iniciar.\n\n" + error.Message + "\n\nVerifique se o Microsoft Edge WebView2 Runtime está instalado.", "Rastro", MessageBoxButton.OK, MessageBoxImage.Error);
      // Set before Close because no page exists to hand over state, so the save handshake in
      // Window_Closing must be skipped.
      allowClose = true;
      Close();
    }
  }

  static string WebDirectory() {
    var path = Path.Combine(AppContext.BaseDirectory, "Web");
    if (!Directory.Exists(path)) throw new DirectoryNotFoundException("A interface local não foi encontrada.");
    return path;
  }

  string BootstrapScript() {
    var languagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rastro", "language.txt");
    var language = File.Exists(languagePath) ? File.ReadAllText(languagePath).Trim() : "pt";
    // Any other stored value, such as an empty file or an unlisted code, falls back to "pt".
    if (language != "pt" && language != "en" && language != "es") language = "pt";
    var state = stateStore.Load();
    // State travels as Base64 of its UTF-8 bytes inside a JSON string; the script decodes it with
    // atob and TextDecoder, then JSON.parse. A parse failure just leaves the native state unset,
    // and an empty string skips decoding.
    var encodedState = state is null ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(state));
    // These names must match the cases in WebMessageReceived; the script gives each one a
    // postMessage that forwards {handler, body} through chrome.webview.
    var handlers = new[] { "rastroState", "rastroExport", "rastroSaveAs", "rastroClipboard", "rastroLanguage", "rastroFolders" };
    // The listener maps each reply type sent by Post to an optional window callback and fills
    // missing fields with defaults, so the page may define only the callbacks it uses.
    return $$"""
    (() => {
      window.__RASTRO_IS_WINDOWS__ = true;
      window.__RASTRO_PUBLIC_URL__ = {{JsonSerializer.Serialize(PublicUrl)}};
      window.__RASTRO_NATIVE_LANGUAGE__ = {{JsonSerializer.Serialize(language)}};
      const encodedState = {{JsonSerializer.Serialize(encodedState)}};
      if (encodedState) {
        try { window.__RASTRO_NATIVE_STATE__ = JSON.parse(new TextDecoder().decode(Uint8Array.from(atob(encodedState), c => c.charCodeAt(0)))); } catch {}
      }
      const handlers = {{JsonSerializer.Serialize(handlers)}};
      const messageHandlers = {};
      handlers.forEach(handler => messageHandlers[handler] = { postMessage(body) { window.chrome.webview.postMessage({ handler, body }); } });
      window.webkit = { messageHandlers };
      window.chrome.webview.addEventListener('message', event => {
        const message = event.data || {};
        if (message.type === 'openFiles') window.rastroOpenNativeFiles?.(message.files || []);
        if (message.type === 'folderRoots') window.rastroFolderRootsDidUpdate?.(message.roots || []);
        if (message.type === 'folderChildren') window.rastroFolderChildrenDidLoad?.(message.path || '', message.children || []);
        if (message.type === 'saveFinished') window.rastroNativeSaveDidFinish?.(Boolean(message.success), Number(message.revision || 0));
        if (message.type === 'exportFinished') window.rastroNativeExportDidFinish?.(Boolean(message.success), message.message || '');
        if (message.type === 'saveAsFinished') window.rastroNativeSaveAsDidFinish?.(Boolean(message.success), message.noteId || '', message.filename || '', message.message || '');
        if (message.type === 'clipboardFinished') window.rastroNativeClipboardDidFinish?.(Boolean(message.success), message.message || '', message.requestId || '');
        if (message.type === 'toast') window.rastroShowToast?.(message.message || '');
      });
    })();
    """;
  }

  void NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e) {
    // Navigation to the app host proceeds; every other navigation is cancelled in the view.
    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Host.Equals(AppHost, StringComparison.OrdinalIgnoreCase)) return;
    e.Cancel = true;
    // Cancelled http and https URLs open in the default browser through the shell; other schemes
    // are dropped.
    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && uri.Scheme is "https" or "http") {
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
  }

  void NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e) {
    // Marking the request handled stops WebView2 from opening its own popup; web links go to the
    // default browser instead.
    e.Handled = true;
    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http") {
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
  }

  async void NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e) {
    // On failure webReady stays false, so queued files stay queued and posts are dropped.
    if (!e.IsSuccess) {
      MessageBox.Show(this, "A interface local do Rastro não pôde ser carregada.", "Rastro", MessageBoxButton.OK, MessageBoxImage.Error);
      return;
    }
    webReady = true;
    // First point where Post works, so startup files queued in the constructor are sent here.
    await DeliverPendingFilesAsync();
    // Not awaited, so this handler finishes without waiting for the update check.
    _ = UpdateService.CheckAsync(this, true);
  }

  async void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
    try {
      // A missing handler or body property makes GetProperty throw, and the catch drops the
      // envelope; unknown handler names match no case and do nothing.
      using var document = JsonDocument.Parse(e.WebMessageAsJson);
      var root = document.RootElement;
      var handler = root.GetProperty("handler").GetString() ?? "";
      var body = root.GetProperty("body");
      switch (handler) {
        case "rastroState": await SaveStateAsync(body); break;
        case "rastroExport": await ExportAsync(body, false); break;
        case "rastroSaveAs": await ExportAsync(body, true); break;
        case "rastroClipboard": CopyToClipboard(body); break;
        case "rastroLanguage": SaveLanguage(body); break;
        case "rastroFolders": await HandleFoldersAsync(body); break;
      }
    } catch {
      // Qualquer envelope incompleto é ignorado.
    }
  }

  async Task SaveStateAsync(JsonElement body) {
    // Accepts a bare string or an object with serialized; revision is read only from an object, so
    // {"serialized":"…","revision":7} saves with revision 7 and replies saveFinished with revision
    // 7, while a bare string uses revision 0.
    var serialized = body.ValueKind == JsonValueKind.String
      ? body.GetString()
      : body.TryGetProperty("serialized", out var nested) ? nested.GetString() : null;
    var revision = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("revision", out var value) ? value.GetInt64() : 0;
    // A missing serialized value skips the save and reports failure.
    var success = serialized is not null && await stateStore.SaveAsync(serialized, revision);
    Post(new { type = "saveFinished", success, revision });
  }

  /// <summary>
  /// Shared by export and save-as; saveAs picks the reply type and adds noteId and filename so the
  /// page can match the result to a note.
  /// </summary>
  async Task ExportAsync(JsonElement body, bool saveAs) {
    var noteId = body.TryGetProperty("noteId", out var id) ? id.GetString() ?? "" : "";
    // A missing or null filename becomes "nota.md" before SafeFilename cleans it.
    var proposed = SafeFilename(body.TryGetProperty("filename", out var name) ? name.GetString() ?? "nota.md" : "nota.md");
    var content = body.TryGetProperty("content", out var value) ? value.GetString() ?? "" : "";
    var dialog = new SaveFileDialog {
      Title = saveAs ? "Salvar nota como" : "Exportar arquivo de texto",
      FileName = proposed,
      AddExtension = true,
      OverwritePrompt = true,
      Filter = "Markdown (*.md)|*.md|Texto (*.txt)|*.txt|JSON (*.json)|*.json|CSV (*.csv)|*.csv|Todos os arquivos (*.*)|*.*"
    };
    // Cancelling still sends a failure reply, so the page is never left waiting.
    if (dialog.ShowDialog(this) != true) {
      if (saveAs) Post(new { type = "saveAsFinished", success = false, noteId, filename = proposed, message = "Operação cancelada" });
      else Post(new { type = "exportFinished", success = false, message = "Exportação cancelada" });
      return;
    }
    try {
      // Written as UTF-8 without a byte order mark.
      await File.WriteAllTextAsync(dialog.FileName, content, new UTF8Encoding(false));
      // Success replies carry only the chosen file name, not the full path; failure replies carry
      // the proposed name.
      if (saveAs) Post(new { type = "saveAsFinished", success = true, noteId, filename = Path.GetFileName(dialog.FileName), message = "Arquivo salvo" });
      else Post(new { type = "exportFinished", success = true, message = "Arquivo exportado" });
    } catch (Exception error) {
      if (saveAs) Post(new { type = "saveAsFinished", success = false, noteId, filename = proposed, message = error.Message });
      else Post(new { type = "exportFinished", success = false, message = error.Message });
    }
  }

  void CopyToClipboard(JsonElement body) {
    // Takes a bare string or an object with text, successMessage and requestId; requestId is
    // echoed back so the page can pair the reply with its request.
    var text = body.ValueKind == JsonValueKind.String
      ? body.GetString() ?? ""
      : body.TryGetProperty("text", out var value) ? value.GetString() ?? "" : "";
    var message = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("successMessage", out var custom)
      ? custom.GetString() ?? "Texto copiado" : "Texto copiado";
    var requestId = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("requestId", out var request)
      ? request.GetString() ?? "" : "";
    // A failing SetText sends a fixed failure message with the same requestId.
    try { Clipboard.SetText(text); Post(new { type = "clipboardFinished", success = true, message, requestId }); }
    catch { Post(new { type = "clipboardFinished", success = false, message = "Não foi possível copiar", requestId }); }
  }

  /// <summary>
  /// Writes the file that BootstrapScript reads on the next start; values other than pt, en or es
  /// are ignored, and a non-string body throws into the catch in WebMessageReceived.
  /// </summary>
  static void SaveLanguage(JsonElement body) {
    var value = body.GetString();
    if (value is not ("pt" or "en" or "es")) return;
    var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rastro", "language.txt");
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path, value);
  }

  async Task HandleFoldersAsync(JsonElement body) {
    // The action chooses the work: load sends roots, add shows a folder picker, list sends a
    // folder's children, open queues a file.
    var action = body.TryGetProperty("action", out var value) ? value.GetString() : null;
    if (action == "load") Post(new { type = "folderRoots", roots = folderStore.RootEntries() });
    if (action == "add") {
      using var dialog = new System.Windows.Forms.FolderBrowserDialog();
      dialog.Description = "Adicionar pasta ao Rastro";
      dialog.UseDescriptionForTitle = true;
      dialog.ShowNewFolderButton = true;
      // Roots are posted again even when the picker is cancelled, so the page always gets a reply.
      if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) folderStore.Add(dialog.SelectedPath);
      Post(new { type = "folderRoots", roots = folderStore.RootEntries() });
    }
    if (action == "list" && body.TryGetProperty("path", out var path))
      Post(new { type = "folderChildren", path = path.GetString() ?? "", children = folderStore.Children(path.GetString() ?? "") });
    // Only existing files inside an added folder are queued.
    if (action == "open" && body.TryGetProperty("path", out var filePath) && folderStore.AuthorizedFile(filePath.GetString() ?? "") is { } authorized) {
      pendingFiles.Add(authorized);
      await DeliverPendingFilesAsync();
    }
  }

  async Task DeliverPendingFilesAsync() {
    // Nothing runs until the page is ready; files stay queued for the call from
    // NavigationCompleted.
    if (!webReady || pendingFiles.Count == 0) return;
    // Duplicates are removed ignoring case, and the queue is cleared before any await, so paths
    // added while files are being read wait for the next call.
    var files = pendingFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    pendingFiles.Clear();
    var imported = new List<object>();
    foreach (var path in files) {
      try { imported.Add(await ReadTextFileAsync(path)); }
      catch (Exception error) { MessageBox.Show(this, Path.GetFileName(path) + " não foi aberto.\n\n" + error.Message, "Rastro", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    if (imported.Count > 0) Post(new { type = "openFiles", files = imported });
  }

  static async Task<object> ReadTextFileAsync(string path) {
    // FileShare.ReadWrite lets a file open while another program has it open for writing.
    await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 131072, FileOptions.Asynchronous | FileOptions.SequentialScan);
    // Binary check on the first 16 KiB at most: any zero byte rejects the file; an empty file
    // gives an empty sample and passes.
    var sample = new byte[(int)Math.Min(stream.Length, 16 * 1024)];
    var count = await stream.ReadAsync(sample);
    if (sample.Take(count).Any(value => value == 0)) throw new InvalidDataException("O arquivo parece ser binário.");
    // The sample read moved the position, so it is rewound before the reader starts.
    stream.Position = 0;
    // A byte order mark, if present, picks the encoding, otherwise UTF-8 is used; invalid bytes
    // are replaced instead of throwing.
    using var reader = new StreamReader(stream, new UTF8Encoding(false, false), true, 131072, false);
    var text = await reader.ReadToEndAsync();
    var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
    return new {
      name = Path.GetFileName(path),
      path = Path.GetFullPath(path),
      content = text,
      format = new[] { "md", "markdown", "mdown", "mkd", "mkdn" }.Contains(extension) ? "markdown" : "plain",
      byteCount = new FileInfo(path).Length
    };
  }

  void Post(object message) {
    // Messages posted before the page is ready are dropped, not queued.
    if (webReady) WebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
  }

  /// <summary>
  /// Before the page is ready the script is skipped and a completed task returned.
  /// </summary>
  Task ExecuteAsync(string script) => webReady ? WebView.ExecuteScriptAsync(script) : Task.CompletedTask;

  static string SafeFilename(string value) {
    // Each invalid filename character becomes '_', the result is trimmed and cut to 180
    // characters; "a/b:c.md" gives "a_b_c.md", and a blank result gives "nota.md".
    var invalid = Path.GetInvalidFileNameChars();
    var clean = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim();
    return string.IsNullOrWhiteSpace(clean) ? "nota.md" : clean[..Math.Min(clean.Length, 180)];
  }

  async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e) {
    if (allowClose || !webReady) return;
    // The first close is always cancelled; the page is asked for {serialized, revision}, the state
    // is saved, and Close runs again with allowClose set.
    e.Cancel = true;
    try {
      var result = await WebView.ExecuteScriptAsync("window.rastroPrepareForTermination?.()");
      // The script result is JSON text; a missing function yields null, which is not an object, so
      // the window closes without saving.
      using var envelope = JsonDocument.Parse(result);
      if (envelope.RootElement.ValueKind == JsonValueKind.Object) {
        var serialized = envelope.RootElement.GetProperty("serialized").GetString();
        var revision = envelope.RootElement.GetProperty("revision").GetInt64();
        // A failed save throws, so the catch keeps the window open.
        if (serialized is not null && !await stateStore.SaveAsync(serialized, revision)) throw new IOException("O estado não pôde ser salvo.");
      }
      allowClose = true;
      Close();
    }
    catch {
      // Tells the page the shutdown was called off before warning the user; the window stays open.
      await ExecuteAsync("window.rastroTerminationDidCancel?.()");
      MessageBox.Show(this, "O Rastro não fechou porque suas notas não puderam ser salvas. Tente novamente.", "Rastro", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
  }

  async void OpenFile_Click(object sender, RoutedEventArgs e) {
    var dialog = new OpenFileDialog {
      Title = "Abrir arquivos de texto no Rastro",
      Multiselect = true,
      Filter = "Arquivos de texto|*.txt;*.md;*.markdown;*.csv;*.json;*.log;*.xml;*.yaml;*.yml;*.js;*.ts;*.html;*.css;*.sql;*.cs;*.py;*.java;*.go;*.rs|Todos os arquivos|*.*"
    };
    if (dialog.ShowDialog(this) != true) return;
    // Every selected path is queued without the binary check, which happens when each file is
    // read.
    pendingFiles.AddRange(dialog.FileNames);
    await DeliverPendingFilesAsync();
  }

  /// <summary>
  /// Menu commands run page functions through ExecuteAsync; the optional call makes a missing
  /// function a no-op, and nothing runs before the page is ready.
  /// </summary>
  private Task Command(string script) => ExecuteAsync(script);
  private async void NewNote_Click(object s, RoutedEventArgs e) => await Command("document.querySelector('#focusTabNew')?.click()");
  private async void AddFolder_Click(object s, RoutedEventArgs e) => await Command("window.rastroAddProjectFolder?.()");
  private async void SaveAs_Click(object s, RoutedEventArgs e) => await Command("window.rastroSaveAsCurrentNote?.()");

  /// <summary>
  /// Print steps run in order: the page prepares, the system print dialog is shown, then the page
  /// is told to finish. ShowPrintUI returns while the dialog is still open, so the finish waits
  /// until the window is activated again, when the dialog has closed.
  /// </summary>
  private async void Print_Click(object s, RoutedEventArgs e) {
    // Without a ready page CoreWebView2 may not exist yet.
    if (!webReady) return;
    await ExecuteAsync("window.rastroPreparePrint?.()");
    EventHandler? finish = null;
    // The handler removes itself before running, so the finish script runs once per print.
    finish = async (_, _) => { Activated -= finish; await ExecuteAsync("window.rastroFinishPrint?.()"); };
    Activated += finish;
    WebView.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
  }

  /// <summary>
  /// Goes through Window_Closing, so the save handshake runs as for any other close.
  /// </summary>
  private void Exit_Click(object s, RoutedEventArgs e) => Close();
  private async void Undo_Click(object s, RoutedEventArgs e) => await Command("window.rastroUndo?.()");
  private async void Redo_Click(object s, RoutedEventArgs e) => await Command("window.rastroRedo?.()");
  private async void Find_Click(object s, RoutedEventArgs e) => await Command("window.rastroOpenFind?.()");
  private async void Replace_Click(object s, RoutedEventArgs e) => await Command("window.rastroOpenReplace?.()");
  private async void ToggleFolders_Click(object s, RoutedEventArgs e) => await Command("window.rastroToggleFolderExplorer?.()");
  private async void ToggleWrap_Click(object s, RoutedEventArgs e) => await Command("window.rastroToggleLineWrap?.()");
  private async void History_Click(object s, RoutedEventArgs e) => await Command("window.rastroOpenHistorySearch?.()");
  /// <summary>
  /// The argument is the direction: -1 for the previous tab, 1 for the next.
  /// </summary>
  private async void PreviousTab_Click(object s, RoutedEventArgs e) => await Command("window.rastroSwitchOpenTab?.(-1)");
  private async void NextTab_Click(object s, RoutedEventArgs e) => await Command("window.rastroSwitchOpenTab?.(1)");
  private async void AllTabs_Click(object s, RoutedEventArgs e) => await Command("window.rastroShowTabOverview?.()");
  private async void CloseTab_Click(object s, RoutedEventArgs e) => await Command("window.rastroCloseCurrentTab?.()");
  private async void ReopenTab_Click(object s, RoutedEventArgs e) => await Command("window.rastroReopenClosedTab?.()");
  private async void Shortcuts_Click(object s, RoutedEventArgs e) => await Command("window.rastroOpenShortcutGuide?.()");
  /// <summary>
  /// Awaited here, unlike the startup call, and passes false where startup passes true.
  /// </summary>
  private async void Updates_Click(object s, RoutedEventArgs e) => await UpdateService.CheckAsync(this, false);

  private void About_Click(object s, RoutedEventArgs e) => MessageBox.Show(this,
    "Rastro 0.16.0 para Windows\n\nEditor de texto rápido, local e feito para não perder o rastro.",
    "Sobre o Rastro", MessageBoxButton.OK, MessageBoxImage.Information);
}
