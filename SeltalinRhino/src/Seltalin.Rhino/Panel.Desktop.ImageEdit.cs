/*
 * Hosts one image-editor web page in a native Eto window and carries the page's save requests
 * through to files on disk. A panel open message creates the window or reuses and refreshes the
 * existing one; the page then posts close or save messages. A save runs an export script in the
 * page, parses the result on a worker thread, asks the user for a file or folder on the UI thread,
 * writes the files on a worker thread and reports "ok", "cancelled" or "error" back to the page by
 * script. The window fields, the busy flag and the operation counter are changed on the UI thread
 * through Application.Instance.AsyncInvoke. Closing the window clears them and bumps the counter
 * so that a save still in flight notices the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;

namespace Seltalin.Desktop
{
    internal sealed class NativeImageEditWindowHost
    {
        /// <summary>
        /// Each direction accepts either of two message type names.
        /// </summary>
        private const string OpenMessageType = "image_edit_open";
        private const string LegacyOpenMessageType = "banana_open";
        private const string CloseMessageType = "image_edit_close";
        private const string LegacyCloseMessageType = "banana_close";
        /// <summary>
        /// Preferred minimum client size, lowered to the initial size when the screen is too small
        /// for it.
        /// </summary>
        private const int MinimumClientWidth = 720;
        private const int MinimumClientHeight = 520;

        private readonly string _title;
        private readonly Func<Window> _ownerProvider;
        private readonly Func<Icon> _iconProvider;
        private readonly Action<Form> _afterShow;
        private readonly Action<string> _log;

        /// <summary>
        /// The single open window and its web view; both are null when no editor is open and are
        /// set and cleared together.
        /// </summary>
        private Form _window;
        private WebView _webView;
        /// <summary>
        /// Set while a save runs; a second save request arriving meanwhile is answered "error" at
        /// once.
        /// </summary>
        private Boolean _saveInProgress;
        /// <summary>
        /// Bumped by each save and by each window close, so a save can tell whether the window was
        /// replaced or a newer save started since it began.
        /// </summary>
        private Int64 _saveOperationId;

        public NativeImageEditWindowHost(
          String title,
          Func<Window> ownerProvider,
          Func<Icon> iconProvider,
          Action<Form> afterShow,
          Action<String> log)
        {
            _title = title ?? throw new ArgumentNullException(nameof(title));
            _ownerProvider = ownerProvider;
            _iconProvider = iconProvider;
            _afterShow = afterShow;
            // A null log becomes a no-op, so _log can be called without checks.
            _log = log ?? delegate { };
        }

        /// <summary>
        /// Messages of any other type are ignored; window work is posted to the UI thread through
        /// AsyncInvoke.
        /// </summary>
        public void HandlePanelMessage(String message, Uri backendUiUri)
        {
            if (!NativeImageEditProtocol.HasMessageType(message, OpenMessageType)
              && !NativeImageEditProtocol.HasMessageType(message, LegacyOpenMessageType))
                return;

            if (backendUiUri == null)
            {
                _log(_title + ": could not open. Close and reopen Seltalin, then try again.");
                return;
            }

            Application.Instance.AsyncInvoke(() => OpenOnUiThread(backendUiUri));
        }

        public void Close()
        {
            // _window is read when the posted action runs, so this closes whatever window is open
            // then, and does nothing if none is.
            Application.Instance.AsyncInvoke(() => _window?.Close());
        }

        private void OpenOnUiThread(Uri backendUiUri)
        {
            var editorUri = NativeImageEditProtocol.BuildEditorUri(backendUiUri);
            // An already open window is reused: an equal URL is reloaded explicitly instead of
            // being reassigned, a minimized window is restored, and the window is raised.
            if (_window != null && _webView != null)
            {
                if (_webView.Url == editorUri)
                    _webView.Reload();
                else
                    _webView.Url = editorUri;
                if (_window.WindowState == WindowState.Minimized)
                    _window.WindowState = WindowState.Normal;
                _window.BringToFront();
                return;
            }

            // Handlers are attached before the window is built, so the failure path below has to
            // detach them again.
            var webView = new WebView { BrowserContextMenuEnabled = false };
            webView.MessageReceived += OnEditorMessageReceived;
            webView.OpenNewWindow += OnOpenNewWindow;
            Form window = null;
            try
            {
                var owner = _ownerProvider?.Invoke();
                // Opens on the owner's screen when there is an owner, otherwise on the primary
                // screen.
                var screen = owner == null ? Screen.PrimaryScreen : Screen.FromRectangle(owner.Bounds);
                var workingArea = Rectangle.Round(screen.WorkingArea);
                // A 1280×720 working area gives 1100×656, since the height is capped at 720 −
                // 2×32.
                var initialSize = NativeImageEditWindowPlacement.FitClientSize(workingArea.Width, workingArea.Height);
                // The minimum size is the smaller of the preferred minimum and the initial size,
                // so it never exceeds the initial size; for 1100×656 it stays 720×520.
                window = new Form
                {
                    Title = _title,
                    Content = webView,
                    ClientSize = new Size(initialSize.Width, initialSize.Height),
                    MinimumSize = new Size(Math.Min(MinimumClientWidth, initialSize.Width), Math.Min(MinimumClientHeight, initialSize.Height)),
                    Resizable = true,
                    Maximizable = true,
                    Minimizable = true,
                    ShowInTaskbar = false
                };
                window.Closed += OnWindowClosed;
                if (owner != null)
                    window.Owner = owner;
                var icon = _iconProvider?.Invoke();
                if (icon != null)
                    window.Icon = icon;

                // SaveFromEditorAsync and OnWindowClosed compare against these fields, so they are
                // set before the page loads and the window is shown.
                _window = window;
                _webView = webView;
                webView.Url = editorUri;
                window.Show();
                // Positioning uses the window's Bounds as they stand after Show, not the requested
                // client size.
                PlaceInitialWindow(window, workingArea);
                _afterShow?.Invoke(window);
            }
            catch (Exception)
            {
                // Undoes every step of a partial open so that the next open message starts from an
                // empty state.
                webView.MessageReceived -= OnEditorMessageReceived;
                webView.OpenNewWindow -= OnOpenNewWindow;
                if (window != null)
                    window.Closed -= OnWindowClosed;
                _window = null;
                _webView = null;
                window?.Dispose();
                _log(_title + ": could not open. Try again.");
            }
        }

        private static void PlaceInitialWindow(Form window, Rectangle workingArea)
        {
            var bounds = window.Bounds;
            var location = NativeImageEditWindowPlacement.CenterAndClamp(
              workingArea.X, workingArea.Y, workingArea.Width, workingArea.Height,
              bounds.Width, bounds.Height);
            window.Location = new Point(location.X, location.Y);
        }

        private void OnEditorMessageReceived(Object sender, WebViewMessageEventArgs e)
        {
            // A close message only closes the window; OnWindowClosed does the cleanup.
            if (NativeImageEditProtocol.HasMessageType(e.Message, CloseMessageType)
              || NativeImageEditProtocol.HasMessageType(e.Message, LegacyCloseMessageType))
            {
                _window?.Close();
                return;
            }
            if (NativeImageEditProtocol.TryParseSaveRequest(e.Message, out var request))
                _ = SaveFromEditorAsync(request);
        }

        private async Task SaveFromEditorAsync(NativeImageEditSaveRequest request)
        {
            // Snapshots the current pair; later steps compare against these to see whether the
            // window changed.
            var webView = _webView;
            var window = _window;
            if (webView == null || window == null) return;
            if (_saveInProgress)
            {
                await NotifySaveResultAsync(webView, request.ExportId, "error");
                return;
            }
            _saveInProgress = true;
            // unchecked lets the counter wrap past Int64.MaxValue instead of throwing in a checked
            // context.
            var operationId = unchecked(++_saveOperationId);
            // Stays "error" unless a later step sets "cancelled" or "ok"; the finally block sends
            // whatever it holds.
            var status = "error";
            try
            {
                string rawResult;
                NativeImageEditExportPayload payload;
                IReadOnlyList<NativeImageEditSaveTarget> targets;
                try
                {
                    rawResult = await ExecuteScriptOnUiThreadAsync(webView, NativeImageEditProtocol.BuildExportScript(request.ExportId));
                    // Parsing runs off the UI thread; a result that fails to parse gives a null
                    // payload.
                    payload = await Task.Run(() => NativeImageEditProtocol.TryParseExportPayload(rawResult, request.ExportId, out var parsed) ? parsed : null);
                    if (payload == null)
                    {
                        await InvokeOnUiThreadAsync(() => _log(_title + ": the selected image could not be exported."));
                        return;
                    }

                    targets = await InvokeOnUiThreadAsync(() =>
                    {
                        // If the window was closed or reopened, or a newer save started, during
                        // the export, the throw lands in the catch below: the save is logged and
                        // reported as "error".
                        if (!ReferenceEquals(window, _window) || !ReferenceEquals(webView, _webView) || operationId != _saveOperationId)
                            throw new InvalidOperationException("The editor window changed during export.");
                        // A single item gets a save-file dialog; any other count gets a folder
                        // dialog with one file per item.
                        return payload.Items.Count == 1
                          ? ChooseOne(window, payload.Items[0])
                          : ChooseMany(window, payload.Items);
                    });

                    // A null result means the user dismissed a dialog.
                    if (targets == null)
                    {
                        status = "cancelled";
                        return;
                    }
                    // File writes run on the thread pool, off the UI thread.
                    await Task.Run(() => WriteApprovedFiles(targets));
                    status = "ok";
                }
                catch (Exception)
                {
                    try { await InvokeOnUiThreadAsync(() => _log(_title + ": the selected image could not be saved.")); }
                    catch { }
                }
            }
            finally
            {
                // The flag is cleared only if no newer save or window close has bumped the counter
                // since, so this save cannot clear the flag of a later one. The page is then
                // notified through the snapshotted web view.
                try { await InvokeOnUiThreadAsync(() => { if (operationId == _saveOperationId) _saveInProgress = false; }); }
                catch { }
                await NotifySaveResultAsync(webView, request.ExportId, status);
            }
        }

        /// <summary>
        /// Overwrite is allowed only when the chosen name already ends with the extension, so the
        /// final path is exactly the one picked in the dialog. "photo" with ".png" becomes
        /// "photo.png" with overwrite false, and the move then fails if that file exists.
        /// </summary>
        private static IReadOnlyList<NativeImageEditSaveTarget> ChooseOne(Window owner, NativeImageEditExportItem item)
        {
            using (var dialog = new SaveFileDialog
            {
                Title = "Save Image Edit As",
                FileName = item.SuggestedName
            })
            {
                dialog.Filters.Add(FilterFor(item));
                if (dialog.ShowDialog(owner) != DialogResult.Ok || String.IsNullOrWhiteSpace(dialog.FileName))
                    return null;

                var selected = Path.GetFullPath(dialog.FileName);
                var destination = EnsureExtension(selected, item.Extension);
                var overwrite = PathsEqual(selected, destination);
                return new[] { new NativeImageEditSaveTarget(destination, item.Data, overwrite) };
            }
        }

        /// <summary>
        /// Every item gets a free name in the chosen folder, so no existing file is overwritten.
        /// </summary>
        private static IReadOnlyList<NativeImageEditSaveTarget> ChooseMany(Window owner, IReadOnlyList<NativeImageEditExportItem> items)
        {
            using (var dialog = new SelectFolderDialog { Title = "Choose a folder for Image Edit exports" })
            {
                if (dialog.ShowDialog(owner) != DialogResult.Ok || String.IsNullOrWhiteSpace(dialog.Directory))
                    return null;
                var directory = Path.GetFullPath(dialog.Directory);
                if (!Directory.Exists(directory))
                    throw new DirectoryNotFoundException();
                // Holds names already given out in this batch, so two items with the same
                // suggested name get different paths before any file exists on disk.
                var reserved = new HashSet<string>(PathComparer);
                var targets = new List<NativeImageEditSaveTarget>(items.Count);
                foreach (var item in items)
                {
                    var destination = AvailablePath(directory, EnsureFileNameExtension(item.SuggestedName, item.Extension), reserved);
                    targets.Add(new NativeImageEditSaveTarget(destination, item.Data, false));
                }
                return targets;
            }
        }

        private static FileFilter FilterFor(NativeImageEditExportItem item)
        {
            // Any MIME type other than PNG or JPEG is labeled as a raster PDF.
            var label = item.MimeType == "image/png" ? "PNG image" : item.MimeType == "image/jpeg" ? "JPEG image" : "Raster PDF";
            return new FileFilter(label, item.Extension);
        }

        private static String EnsureExtension(String path, String extension)
        {
            var full = Path.GetFullPath(path);
            // The suffix test ignores case, so "a.PNG" with ".png" is left unchanged.
            return full.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? full : full + extension;
        }

        private static String EnsureFileNameExtension(String fileName, String extension)
        {
            // GetFileName drops any directory part of the suggested name, which keeps the file
            // inside the chosen folder.
            var name = Path.GetFileName(fileName);
            return name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? name : name + extension;
        }

        /// <summary>
        /// Tries "name.ext", then "name (2).ext" up to "name (10000).ext", skipping any path that
        /// exists on disk as a file or folder or is already reserved in this batch. It throws
        /// IOException when all of them are taken.
        /// </summary>
        private static String AvailablePath(String directory, String fileName, ISet<String> reserved)
        {
            var baseName = Path.GetFileName(fileName);
            var candidate = Path.Combine(directory, baseName);
            // Short-circuit: a path is reserved only once it is known to be free on disk.
            if (!PathExists(candidate) && reserved.Add(candidate)) return candidate;
            var stem = Path.GetFileNameWithoutExtension(baseName);
            var extension = Path.GetExtension(baseName);
            for (var suffix = 2; suffix <= 10000; suffix++)
            {
                candidate = Path.Combine(directory, $"{stem} ({suffix}){extension}");
                if (!PathExists(candidate) && reserved.Add(candidate)) return candidate;
            }
            throw new IOException("No available export filename.");
        }

        private static void WriteApprovedFiles(IReadOnlyList<NativeImageEditSaveTarget> targets)
        {
            foreach (var target in targets)
                WriteApprovedFile(target.Destination, target.Data, target.Overwrite);
        }

        /// <summary>
        /// Writes to a uniquely named temporary file in the target directory, flushes it, then
        /// moves it onto the destination, so the destination never holds a partly written file.
        /// With overwrite false the move throws if the destination exists.
        /// </summary>
        private static void WriteApprovedFile(String destination, Byte[] data, Boolean overwrite)
        {
            var path = Path.GetFullPath(destination);
            var directory = Path.GetDirectoryName(path);
            if (String.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                throw new DirectoryNotFoundException();
            var temporary = Path.Combine(directory, $".seltalin-image-edit-{Guid.NewGuid():N}.tmp");
            try
            {
                // CreateNew makes the open fail rather than reuse a temporary file that already
                // exists.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(data, 0, data.Length);
                    // Flush(true) also flushes operating system buffers to disk before the move.
                    stream.Flush(true);
                }
                File.Move(temporary, path, overwrite);
            }
            finally
            {
                // After a successful move the temporary file is gone, and File.Delete does not
                // throw for a missing file.
                try { File.Delete(temporary); }
                catch { }
            }
        }

        /// <summary>
        /// Paths are compared case-insensitively on Windows and ordinally elsewhere.
        /// </summary>
        private static StringComparer PathComparer =>
          OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        private static Boolean PathExists(String path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        private static Boolean PathsEqual(String left, String right)
        {
            return PathComparer.Equals(Path.GetFullPath(left), Path.GetFullPath(right));
        }

        private static async Task NotifySaveResultAsync(WebView webView, String exportId, String status)
        {
            // Notification failures are swallowed, for example when the page is already gone.
            try { await ExecuteScriptOnUiThreadAsync(webView, NativeImageEditProtocol.BuildNotifyScript(exportId, status)); }
            catch { }
        }

        /// <summary>
        /// The script is started on the UI thread, and the task it returns is then awaited for the
        /// script's result; a null task becomes an InvalidOperationException.
        /// </summary>
        private static async Task<String> ExecuteScriptOnUiThreadAsync(WebView webView, String script)
        {
            var task = await InvokeOnUiThreadAsync(() => webView.ExecuteScriptAsync(script));
            return task == null ? throw new InvalidOperationException("The editor script could not be started.") : await task;
        }

        /// <summary>
        /// Runs the function on the UI thread and exposes its result or exception as a task. An
        /// exception thrown by AsyncInvoke itself also faults the task.
        /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the UI
        /// callback.
        /// </summary>
        private static Task<T> InvokeOnUiThreadAsync<T>(Func<T> action)
        {
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                Application.Instance.AsyncInvoke(() =>
                {
                    try { completion.TrySetResult(action()); }
                    catch (Exception ex) { completion.TrySetException(ex); }
                });
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
            return completion.Task;
        }

        private static Task InvokeOnUiThreadAsync(Action action)
        {
            return InvokeOnUiThreadAsync<Boolean>(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// One approved write: the destination path, its bytes and whether an existing file may be
        /// replaced.
        /// </summary>
        private sealed class NativeImageEditSaveTarget
        {
            public NativeImageEditSaveTarget(String destination, Byte[] data, Boolean overwrite)
            {
                Destination = destination;
                Data = data;
                Overwrite = overwrite;
            }

            public String Destination { get; }
            public Byte[] Data { get; }
            public Boolean Overwrite { get; }
        }

        private void OnOpenNewWindow(Object sender, WebViewNewWindowEventArgs e)
        {
            // New windows never open inside the editor; the link goes to the external browser
            // instead.
            e.Cancel = true;
            if (!ExternalBrowserLauncher.TryOpen(e.Uri, out _))
                _log(_title + ": could not open the link. Check your default browser and try again.");
        }

        private void OnWindowClosed(Object sender, EventArgs e)
        {
            // Closed events from a window that is no longer the current one are ignored.
            if (!(sender is Form window) || !ReferenceEquals(window, _window)) return;
            if (_webView != null)
            {
                _webView.MessageReceived -= OnEditorMessageReceived;
                _webView.OpenNewWindow -= OnOpenNewWindow;
            }
            window.Closed -= OnWindowClosed;
            _window = null;
            _webView = null;
            // Resetting the flag and bumping the counter make an in-flight save fail its window
            // check and keep its finally block from clearing a later save's flag.
            _saveInProgress = false;
            unchecked { _saveOperationId++; }
            // Disposal is posted as a later UI callback instead of running inside the Closed
            // handler.
            Application.Instance.AsyncInvoke(window.Dispose);
        }
    }
}
