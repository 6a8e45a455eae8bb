/*
 * Runs a borderless launcher window that checks a signed update manifest, downloads and installs a
 * newer release into the launcher's home folder when needed, starts the client, and then hides
 * behind a tray icon. Run drives the whole sequence on the UI thread. It pushes the heavy steps
 * (stopping old processes, validating, extracting and installing the archive) onto Task.Run and
 * reports each stage through ShowProgress. On any exception it reports through ShowFailure and
 * writes a log file that the log button opens. The working flag is shared by Run, the retry button
 * and FormClosing: it keeps Run from re-entering and blocks closing mid-update.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Zenravia.Control;
using ValviNor.UpdateCore;

namespace Zenravia;

internal sealed partial class Starter : Form
{
    /// <summary>
    /// Process started by a successful Run; FormClosing asks it to close and kills its tree if it
    /// is still running after 3 seconds.
    /// </summary>
    Process? client;
    /// <summary>
    /// Created only after the client shows a main window, and disposed when the form closes.
    /// </summary>
    NotifyIcon? tray;
    /// <summary>
    /// Its text is replaced by ShowProgress during a run and by ShowFailure after an error.
    /// </summary>
    readonly Label status = new() { AutoSize = false, Height = 76, ForeColor = Color.FromArgb(172, 186, 207), Dock = DockStyle.Top, Text = "Проверка обновлений…" };
    readonly SkinProgress progress = new() { Dock = DockStyle.Top, Height = 7, Style = ProgressBarStyle.Marquee };
    readonly Button retry = new() { Text = "Повторить", Dock = DockStyle.Bottom, Height = 38, Visible = false, BackColor = Color.FromArgb(128, 230, 217), ForeColor = Color.FromArgb(9, 38, 53), FlatStyle = FlatStyle.Flat };
    /// <summary>
    /// Holds the retry and log buttons; hidden at the start of each run and shown only by
    /// ShowFailure.
    /// </summary>
    readonly FlowLayoutPanel actions = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = true,
        AutoSize = true,
        BackColor = Color.Transparent,
        Visible = false
    };
    /// <summary>
    /// True while Run is in progress; Run returns early when it is set, and FormClosing cancels
    /// while it is set.
    /// </summary>
    bool working;
    /// <summary>
    /// Set only when DwmSetWindowAttribute returns 0; UpdateCorners then clears Region instead of
    /// clipping the window itself.
    /// </summary>
    bool nativeCorners;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams parameters = base.CreateParams;
            // Adds an extended window style bit to the parameters used each time the form's handle
            // is created.
            parameters.ExStyle |= 0x02000000;
            return parameters;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Passed by reference to DWM; the 4 passed with it is the byte size of this int.
        int rounded = 2;
        try
        {
            // A non-zero result, or a missing library or entry point (caught below), leaves
            // nativeCorners false, so UpdateCorners draws its own rounded region.
            nativeCorners = DwmSetWindowAttribute(Handle, 33, ref rounded, 4) == 0;
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        UpdateCorners();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        UpdateCorners();
    }

    void UpdateCorners()
    {
        // Below 30 pixels the 28-pixel corner arcs would overlap, so the current region is kept.
        if (Width < 30 || Height < 30) return;
        // The old region is disposed only after the new one is assigned, so the form never holds a
        // disposed region.
        var previous = Region;
        if (nativeCorners)
        {
            Region = null;
        }
        else
        {
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            // One 28x28 arc per corner, starting top-left at 180° and going clockwise; with Width
            // 520 the top-right arc starts at x 492.
            path.AddArc(0, 0, 28, 28, 180, 90);
            path.AddArc(Width - 28, 0, 28, 28, 270, 90);
            path.AddArc(Width - 28, Height - 28, 28, 28, 0, 90);
            path.AddArc(0, Height - 28, 28, 28, 90, 90);
            path.CloseFigure();
            Region = new Region(path);
        }
        previous?.Dispose();
    }

    /// <summary>
    /// With preview true the Shown handler skips Run, so the window shows its layout without
    /// touching files or the network.
    /// </summary>
    internal Starter(bool preview = false)
    {
        Text = "zenravia";
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(520, 320);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        BackColor = Color.FromArgb(15, 31, 49);
        DoubleBuffered = true;
        Padding = new Padding(30);
        Font = new Font("Segoe UI", 10F);
        // Takes the icon from zenravia-next.exe in the home folder when it exists, otherwise from
        // the running executable.
        string iconPath = Path.Combine(Lifetime.Home, "zenravia-next.exe");
        Icon = Icon.ExtractAssociatedIcon(File.Exists(iconPath) ? iconPath : Application.ExecutablePath)!;
        var header = new Panel { Height = 62, Dock = DockStyle.Top, BackColor = Color.Transparent };
        status.BackColor = Color.Transparent;
        header.Controls.Add(new Label { Text = "Zenravia", Font = new Font("Segoe UI", 26, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent, AutoSize = true, Location = new Point(47, 0) });
        header.Controls.Add(new BrandLogo { Location = new Point(0, 5), Size = new Size(36, 36) });
        // Four rows: header fixed at 66, status filling the remaining height, progress fixed at
        // 16, actions sized to their content.
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Color.Transparent };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        status.Dock = DockStyle.Fill;
        status.AutoEllipsis = false;
        status.Margin = new Padding(0, 8, 0, 8);
        status.TextAlign = ContentAlignment.TopLeft;
        header.Dock = DockStyle.Fill;
        header.Margin = Padding.Empty;
        progress.Dock = DockStyle.Top;
        progress.Margin = Padding.Empty;
        retry.Dock = DockStyle.None;
        retry.AutoSize = true;
        retry.Padding = new Padding(20, 8, 20, 8);
        retry.Margin = new Padding(0, 0, 12, 0);
        retry.FlatAppearance.BorderSize = 0;
        actions.Controls.Add(retry);
        var logsButton = new Button { Text = "Открыть журнал", AutoSize = true, Padding = new Padding(14, 8, 14, 8), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(200, 222, 235), BackColor = Color.FromArgb(30, 53, 73), Margin = Padding.Empty };
        logsButton.FlatAppearance.BorderColor = Color.FromArgb(72, 101, 122);
        // Opens the log in Notepad only if Run has already written it; otherwise the click does
        // nothing.
        logsButton.Click += (_, _) =>
        {
            string log = Path.Combine(Lifetime.Home, "data-next", "startup-error.txt");
            if (File.Exists(log)) Process.Start(new ProcessStartInfo("notepad.exe") { ArgumentList = { log }, UseShellExecute = true });
        };
        actions.Controls.Add(logsButton);
        content.Controls.Add(header, 0, 0);
        content.Controls.Add(status, 0, 1);
        content.Controls.Add(progress, 0, 2);
        content.Controls.Add(actions, 0, 3);
        Controls.Add(content);
        // Placed from ClientSize at construction and anchored top-right; it is added after the
        // fill-docked table and brought to front so the table does not cover it.
        var close = new Button { Text = "×", FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(211, 232, 246), BackColor = Color.Transparent, Location = new Point(ClientSize.Width - 34, 4), Size = new Size(30, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) => Close();
        Controls.Add(close);
        close.BringToFront();
        // Retry calls the same Run, whose working check ignores clicks while a run is active.
        Shown += async (_, _) => { if (!preview) await Run(); };
        retry.Click += async (_, _) => await Run();
        FormClosing += (_, e) =>
        {
            // Cancelling here keeps an install in progress from being cut off by closing the
            // window.
            if (working) { e.Cancel = true; return; }
            if (client is { HasExited: false })
            {
                client.CloseMainWindow();
                if (!client.WaitForExit(3000)) client.Kill(true);
            }
            tray?.Dispose();
        };
    }

    /// <summary>
    /// The whole client area is painted by GlassBackdrop instead of the default background fill.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) => GlassBackdrop.Paint(e.Graphics, ClientRectangle);

    void ShowProgress(string message, double? percent = null)
    {
        // Text is assigned only when it differs, since download progress calls this often with the
        // same message.
        if (status.Text != message) status.Text = message;
        // Without a percent the bar shows a marquee; with one it is continuous and clamped to
        // 0–100, so 104.7 shows as 100.
        progress.Style = percent is null ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        if (percent is { } value) progress.Value = (int)Math.Clamp(value, 0, 100);
    }

    internal void ShowFailure(Exception error)
    {
        progress.Visible = false;
        actions.Visible = true;
        retry.Visible = true;
        const int genericSharingViolation = 32;
        const int genericLockViolation = 33;
        // Keeps the low 16 bits of HResult: 0x80070020 gives 0x20 = 32 and selects the file-in-use
        // message, as does an English "being used by another process" text; anything else gets the
        // generic message.
        int code = error.HResult & 0xFFFF;
        status.Text = code is genericSharingViolation or genericLockViolation
            || error.Message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase)
                ? "Не удалось обновить используемый файл.\n\nЗакройте предыдущий Zenravia и нажмите «Повторить». Если файл занят игрой, перезапустите игру."
                : "Не удалось запустить Zenravia.\n\nПроверьте подключение к интернету и повторите запуск. Подробности доступны в журнале.";
    }

    /// <summary>
    /// Called through Task.Run from Run, so its waits of up to 20 seconds per process do not block
    /// the UI.
    /// </summary>
    static void StopClients()
    {
        foreach (string name in new[] { "Zenravia.Next.Client" })
        foreach (Process process in Process.GetProcessesByName(name))
        using (process)
        {
            if (process.HasExited) continue;
            string? image = process.MainModule?.FileName;
            // Only processes whose executable sits directly in the home folder are stopped;
            // same-named ones running from elsewhere are skipped.
            if (image is null || !string.Equals(Path.GetDirectoryName(image), Lifetime.Home, StringComparison.OrdinalIgnoreCase)) continue;
            // Each process gets 10 seconds after a close request, then its whole tree is killed
            // and given another 10 seconds; if it still runs, the IOException aborts Run.
            process.CloseMainWindow();
            if (!process.WaitForExit(10000)) process.Kill(entireProcessTree: true);
            if (!process.WaitForExit(10000)) throw new IOException("Не удалось закрыть основную программу.");
        }
        // No update proceeds while any ValviNor.UpdateWorker process exists, wherever it runs
        // from.
        if (Process.GetProcessesByName("ValviNor.UpdateWorker").Length != 0)
            throw new IOException("Старый установщик ещё работает. Дождитесь его завершения и повторите запуск.");
    }

    async Task Run()
    {
        // Re-entry guard; the flag is cleared in finally, and also just before hiding on success.
        if (working) return;
        working = true;
        retry.Visible = false;
        actions.Visible = false;
        progress.Visible = true;
        string root = Lifetime.Home;
        // Each run gets its own job name. Leftovers from earlier runs match ".zenravia-*" and are
        // removed before downloading.
        string job = Path.Combine(root, ".zenravia-" + Guid.NewGuid().ToString("N"));
        string archive = job + ".zip";
        UpdateManifest manifest;
        try
        {
            // Rejects a home folder that equals its drive root with the trailing separator trimmed
            // (e.g. "C:\" becomes "C:"), or one that contains amazing.exe or an amazing_cef
            // folder.
            if (root.Equals(Path.GetPathRoot(root)?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ||
                File.Exists(Path.Combine(root, "amazing.exe")) || Directory.Exists(Path.Combine(root, "amazing_cef")))
                throw new IOException("Поместите zenravia в отдельную папку, вне папки игры и корня диска.");
            if (File.Exists(Path.Combine(root, "zenravia.exe")))
                throw new IOException("Используйте отдельную папку Zenravia Next.");
            ShowProgress("Закрываем предыдущую версию…");
            // Old clients are closed before any file in the folder is deleted or replaced.
            await Task.Run(StopClients);
            Directory.CreateDirectory(Path.Combine(root, "data-next"));
            // Leftover job folders from earlier runs go through PortableFiles.NoLinks before the
            // recursive delete; leftover archives are deleted directly.
            foreach (string directory in Directory.EnumerateDirectories(root, ".zenravia-*")) { PortableFiles.NoLinks(directory); Directory.Delete(directory, true); }
            foreach (string file in Directory.EnumerateFiles(root, ".zenravia-*.zip")) File.Delete(file);
            ShowProgress("Проверяем обновления…");
            // Redirects are not followed. The 15-minute client timeout covers the download, while
            // the metadata request has its own 25-second token.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("zenravia/1.0.004");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            string metadata = await http.GetStringAsync(updateServer + "/api/desktop/v2/updates/latest", timeout.Token);
            // A response over 65536 characters is rejected before it is parsed.
            if (metadata.Length > 65536) throw new IOException("Слишком большой ответ сервера.");
            using var document = JsonDocument.Parse(metadata);
            var release = document.RootElement.GetProperty("release");
            // A null release means nothing is published yet; a missing property throws from
            // GetProperty and ends in the catch below.
            if (release.ValueKind == JsonValueKind.Null) throw new IOException("Релиз zenravia ещё не опубликован.");
            // Verification uses the public.pem resource embedded in this assembly; from here on
            // only the verified manifest's version, path and size are used.
            using var publicKeyStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("public.pem")!;
            using var publicKey = new StreamReader(publicKeyStream);
            manifest = UpdateManifest.Verify(release.GetRawText(), publicKey.ReadToEnd());
            ShowProgress("Обновляем стартер…");
            // Runs before the version check every time the manifest verifies, whether or not an
            // install follows.
            await StarterMigration.EnsureAsync(http, root);
            // Stays "0.0.0" when version.json is missing or is not valid JSON.
            string? current = "0.0.0";
            try { using var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "version.json"))); current = saved.RootElement.GetProperty("version").GetString(); }
            catch (Exception ignored) when (ignored is IOException or JsonException) { }
            string[] installed = PortableFiles.Managed(root);
            // The download is skipped only if the managed list is non-empty, every managed file
            // exists under root, the client exe exists, no install-incomplete.json marker is
            // present, and the manifest is not newer than current.
            bool upToDate = installed.Length != 0 && installed.All(file => File.Exists(UpdateArchive.Within(root, file))) &&
                File.Exists(Path.Combine(root, "Zenravia.Next.Client.exe")) && !File.Exists(Path.Combine(root, "data-next", "install-incomplete.json")) && !manifest.IsNewerThan(current);
            if (!upToDate)
            {
                ShowProgress($"Скачиваем версию {manifest.Version}", 0);
                using (HttpResponseMessage response = await http.GetAsync(updateServer + manifest.DownloadPath, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // Content-Length is checked up front when sent; the read loop also caps the
                    // stream at manifest.Size, so a missing header does not lift the limit.
                    if (response.Content.Headers.ContentLength is { } expected && expected != manifest.Size) throw new IOException("Неверный размер загрузки.");
                    using Stream source = await response.Content.ReadAsStreamAsync();
                    using (FileStream target = File.Create(archive))
                    {
                        byte[] buffer = new byte[131072];
                        long total = 0;
                        long reported = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer)) > 0)
                        {
                            total += read;
                            if (total > manifest.Size) throw new IOException("Размер архива превышен.");
                            await target.WriteAsync(buffer.AsMemory(0, read));
                            // Reports at most about every 150 ms; reported starts at 0, so the
                            // first chunk reports. 26214400 of 104857600 bytes shows "26214400 /
                            // 1048576 = 25.0 / 100.0 МБ" and 25%.
                            if (Environment.TickCount64 - reported > 150)
                            {
                                reported = Environment.TickCount64;
                                ShowProgress($"Версия {manifest.Version} · {total / 1048576.0:0.0} / {manifest.Size / 1048576.0:0.0} МБ", 100.0 * total / manifest.Size);
                            }
                        }
                    }
                }
                ShowProgress("Проверяем и заменяем файлы…");
                // Validate runs first because Install uses its entries; extraction goes into the
                // per-run job folder before files reach root.
                await Task.Run(() =>
                {
                    var entries = UpdateArchive.Validate(archive, manifest);
                    UpdateArchive.Extract(archive, job, manifest);
                    PortableFiles.Install(job, root, entries);
                });
            }
            // Clears this run's temporary files before launching; finally repeats this cleanup on
            // the failure paths.
            if (Directory.Exists(job)) Directory.Delete(job, true);
            if (File.Exists(archive)) File.Delete(archive);
            (client, Task _) = await Lifetime.Launch(Path.Combine(root, "Zenravia.Next.Client.exe"), () =>
            {
                // The callback given to Lifetime.Launch closes the form through BeginInvoke,
                // skipped once the form is disposed or before it has a handle.
                if (!IsDisposed && IsHandleCreated) BeginInvoke(Close);
            });
            ShowProgress("Открываем Zenravia…");
            // Polls up to 150 times at 100 ms (about 15 seconds) for a main window, stopping early
            // if the window appears or the client exits; a live client without a window still
            // continues.
            for (int attempt = 0; attempt < 150 && !client.HasExited; attempt++)
            {
                client.Refresh();
                if (client.MainWindowHandle != 0) break;
                await Task.Delay(100);
            }
            if (client.HasExited) throw new IOException("Клиент завершился до открытия окна.");
            var menu = new ContextMenuStrip();
            menu.Items.Add("Закрыть zenravia", null, (_, _) => Close());
            tray = new NotifyIcon { Icon = Icon!, Text = "zenravia — клиент под контролем", Visible = true, ContextMenuStrip = menu };
            // Cleared before hiding so the tray menu's Close is not cancelled by FormClosing.
            working = false;
            Hide();
            ShowInTaskbar = false;
        }
        catch (Exception error)
        {
            // The full exception text goes to startup-error.txt, which the log button opens; a
            // failure to write it is ignored.
            ShowFailure(error);
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "data-next"));
                File.WriteAllText(Path.Combine(root, "data-next", "startup-error.txt"), error.ToString());
            }
            catch { }
        }
        finally
        {
            // Removes the job folder and archive on every exit path; cleanup errors are appended
            // to the log instead of being thrown.
            foreach (string path in new[] { job, archive })
            {
                try
                {
                    if (Directory.Exists(path)) Directory.Delete(path, true);
                    else if (File.Exists(path)) File.Delete(path);
                }
                catch (Exception cleanupError)
                {
                    try { File.AppendAllText(Path.Combine(root, "data-next", "startup-error.txt"), "\nCleanup: " + cleanupError); } catch { }
                }
            }
            // Cleared here too, so retry can start a new run after a failure.
            working = false;
        }
    }
}
