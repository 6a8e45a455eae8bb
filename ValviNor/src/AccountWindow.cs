/*
 * Hosts a WPF account view inside a borderless WinForms window and gives that window its own
 * rounded corners, dragging and edge resizing through Win32 hit-test codes. The view's events are
 * wired to window actions and to module loading. When the owner raises ModuleRequested and later
 * calls AttachModule, the module's pages are moved into the account view and the module form stays
 * hidden behind the host. The basicPending flag carries a session or basic page request across
 * that load, so the module page is not selected over it. RenderPreview builds the same view
 * offscreen and saves it as a PNG file.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Windows.Forms.Integration;
using System.Windows.Media.Imaging;
using ValviNor.UI;

namespace ValviNor;

sealed class AccountWindow : Form
{
    readonly AccountView view;
    HarvestShell? attachedShell;
    BasicMinimumView? basicView;
    /// <summary>
    /// Set when the session or basic page was asked for before any shell was attached, and cleared
    /// once AttachModule has used it.
    /// </summary>
    bool basicPending;
    readonly ElementHost host;
    bool nativeCorners;
    bool windowShown;
    (Size, int, FormWindowState)? cornerShape;

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    internal bool ReplacementRequested { get; private set; }
    internal event Action? ModuleRequested;

    /// <summary>
    /// Asks DWM for rounded corners (attribute 33, value 2). A zero return means success and turns
    /// off the region fallback; a missing DLL or entry point leaves the fallback on.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int roundedCorners = 2;
        try { nativeCorners = DwmSetWindowAttribute(Handle, 33, ref roundedCorners, sizeof(int)) == 0; }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        // A recreated handle has lost any region, so the cached shape is cleared to force the next
        // update.
        cornerShape = null;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        windowShown = true;
        UpdateWindowCorners();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        UpdateWindowCorners();
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        UpdateMaximizedBounds();
        UpdateWindowCorners();
    }

    /// <summary>
    /// Returns early before the first show, without a handle, for sizes under 2 pixels, or when the
    /// shape is unchanged. Otherwise it clips a rounded region only when DWM rounding failed.
    /// </summary>
    void UpdateWindowCorners()
    {
        if (!windowShown || !IsHandleCreated || Width < 2 || Height < 2)
            return;
        var shape = (Size, DeviceDpi, WindowState);
        if (cornerShape is var known && known is not null && known.Value.Item1 == shape.Item1 && known.Value.Item2 == shape.Item2 && known.Value.Item3 == shape.Item3)
            return;
        cornerShape = shape;
        if (nativeCorners)
            return;
        var oldRegion = Region;
        if (WindowState != FormWindowState.Normal)
            Region = null;
        else
        {
            // The radius is 32 pixels scaled by DPI and capped at the smaller side. At 144 DPI it
            // is 48, so a 1260 by 840 window gets 48-pixel arcs.
            int radius = Math.Min(Math.Min(Width, Height), Math.Max(2, (int)Math.Round(32 * DeviceDpi / 96d)));
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(0, 0, radius, radius, 180, 90);
            path.AddArc(Width - radius, 0, radius, radius, 270, 90);
            path.AddArc(Width - radius, Height - radius, radius, radius, 0, 90);
            path.AddArc(0, Height - radius, radius, radius, 90, 90);
            path.CloseFigure();
            Region = new(path);
        }
        // The old region is disposed only after its replacement is assigned, so the form never
        // holds a disposed region.
        oldRegion?.Dispose();
    }

    internal AccountWindow(LicenseClient session)
    {
        Text = $"Zenravia · Аккаунт";
        FormBorderStyle = FormBorderStyle.None;
        Padding = Padding.Empty;
        Rectangle work = Screen.FromControl(this).WorkingArea;
        // Sizes are capped at the working area less 32 pixels. On a 1366 by 728 working area the
        // client becomes 1260 by 696 and the minimum 1000 by 680.
        ClientSize = new(Math.Min(1260, work.Width - 32), Math.Min(840, work.Height - 32));
        MinimumSize = new(Math.Min(1000, work.Width - 32), Math.Min(680, work.Height - 32));
        BackColor = Color.FromArgb(9, 12, 19);
        AppIcon.Apply(this);
        view = new();
        var chats = new CommunityChatsView(session, false);
        // A mention brings the chats page forward and restores a minimized window before
        // activating it.
        chats.MentionRequested += () =>
        {
            view.SelectPage("chats");
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        };
        view.SetCommunityContent(chats);
        view.SetName(session.AccountName);
        view.SetAccess(session.HasModuleAccess);
        view.SetModulePolicy(session);
        System.Windows.Controls.Grid stage = new();
        stage.Children.Add(view);
        _ = new InterfaceZoom(stage, view, Path.Combine(Settings.Folder, "interface-zoom.json"));
        host = new ResizeHost(this) { Dock = DockStyle.Fill, BackColor = BackColor, Child = stage };
        Controls.Add(host);
        // Presses within 7 DIPs of the view edge become a native resize. The hit code goes with
        // WM_NCLBUTTONDOWN after mouse capture is released, and Handled keeps WPF from also
        // treating the press as a click.
        view.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (WindowState != FormWindowState.Normal) return;
            var point = e.GetPosition(view);
            int edge = ResizeEdge(point.X, point.Y, view.ActualWidth, view.ActualHeight, 7);
            if (edge == 1) return;
            e.Handled = true;
            ReleaseCapture();
            SendMessage(Handle, 0xA1, edge, 0);
        };
        view.PreviewMouseMove += (_, e) =>
        {
            var point = e.GetPosition(view);
            int hit = WindowState == FormWindowState.Normal ? ResizeEdge(point.X, point.Y, view.ActualWidth, view.ActualHeight, 7) : 1;
            // Codes 10 and 11 are left and right, 12 and 15 top and bottom, 13 and 17 the NW/SE
            // corners, 14 and 16 the NE/SW corners. Null restores the default cursor.
            view.Cursor = hit is 10 or 11 ? System.Windows.Input.Cursors.SizeWE : hit is 12 or 15 ? System.Windows.Input.Cursors.SizeNS : hit is 13 or 17 ? System.Windows.Input.Cursors.SizeNWSE : hit is 14 or 16 ? System.Windows.Input.Cursors.SizeNESW : null;
        };
        UpdateMaximizedBounds();
        view.ModuleRequested += () =>
        {
            basicPending = false;
            attachedShell?.SelectFirst();
            ModuleRequested?.Invoke();
        };
        // With no shell yet, the flag survives until AttachModule, which then leaves the module
        // page unselected. With a shell already attached, nothing needs loading and the flag is
        // cleared at once.
        view.SessionRequested += () =>
        {
            basicPending = true;
            if (attachedShell is null) ModuleRequested?.Invoke();
            else basicPending = false;
        };
        view.BasicRequested += () =>
        {
            basicPending = true;
            if (attachedShell is null) ModuleRequested?.Invoke();
            else basicPending = false;
        };
        view.MinimizeRequested += () => WindowState = FormWindowState.Minimized;
        view.MaximizeRequested += () =>
        {
            UpdateMaximizedBounds();
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        };
        view.StaffRequested += () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://portal.example/account?tab=staff") { UseShellExecute = true });
        view.ManagementRequested += () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://portal.example/account?tab=management") { UseShellExecute = true });
        view.SupportRequested += () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://portal.example/support") { UseShellExecute = true });
        view.CloseRequested += Close;
        view.DragRequested += () =>
        {
            ReleaseCapture();
            // Hit code 2 is the caption, so Windows moves the window as if its title bar were
            // dragged.
            SendMessage(Handle, 0xA1, 2, 0);
        };
        view.AccountRequested += () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://portal.example/account") { UseShellExecute = true });
    }

    /// <summary>
    /// Runs the action once, at idle priority, after WPF next renders. The handler unsubscribes on
    /// its first call and again on close in case no frame ever arrives. A disposed window skips the
    /// action.
    /// </summary>
    internal void AfterFirstFrame(Action action)
    {
        EventHandler? ready = null;
        ready = (_, _) =>
        {
            System.Windows.Media.CompositionTarget.Rendering -= ready;
            view.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () => { if (!IsDisposed) action(); });
        };
        System.Windows.Media.CompositionTarget.Rendering += ready;
        // Invalidating the view makes a render pass happen, so Rendering is raised.
        view.InvalidateVisual();
        FormClosed += (_, _) => System.Windows.Media.CompositionTarget.Rendering -= ready;
    }

    /// <summary>
    /// The module form becomes a hidden child parked off-screen at 1 by 1 pixels. Its shell and
    /// settings panels are moved into the account view.
    /// </summary>
    internal void AttachModule(MainWindow module, bool select = true)
    {
        var shell = module.DetachForLauncher();
        attachedShell = shell;
        view.SetGameFolderContent(module.CreateGameFolderSettings());
        view.SetHudScaleContent(module.CreateGlobalHudScaleSettings());
        module.TopLevel = false;
        module.ShowInTaskbar = false;
        module.MinimumSize = Size.Empty;
        module.Bounds = new(-2000, -2000, 1, 1);
        Controls.Add(module);
        // Page 10's children are emptied one at a time into a new panel, because a WPF element can
        // have only one parent.
        shell.SelectPage(10);
        var sessionContent = new System.Windows.Controls.StackPanel { Margin = new(24) };
        while (shell.PageContent.Children.Count > 0)
        {
            var child = shell.PageContent.Children[0];
            shell.PageContent.Children.RemoveAt(0);
            sessionContent.Children.Add(child);
        }
        var contentChildren = sessionContent.Children.Cast<System.Windows.UIElement>().ToArray();
        sessionContent.Children.Clear();
        // Children 0 and 2 go to the basic view, and children 1 and 3 go to the session view with
        // the auto and relog settings.
        basicView = new(contentChildren.Where((_, index) => index is 0 or 2));
        view.SetSessionContent(new SessionModuleView(contentChildren.Where((_, index) => index is 1 or 3), module.CreateAutoSpawnSettings(), module.CreateAutoPasswordSettings(), module.CreateAutoReconnectSettings(), module.CreateRelogSettings()));
        basicView.UpdateAccess(true, "Бесплатно");
        view.SetBasicContent(basicView);
        view.SetMiningContent(module.CreateMiningSettings());
        view.SetFishingContent(module.CreateFishingSettings());
        view.SetHarvestContent(new HarvestModuleView());
        shell.SelectFirst();
        // The module page is selected only if the caller asked for it and no session or basic
        // request is pending.
        view.SetModuleContent(shell, select && !basicPending);
        basicPending = false;
        module.Show();
        // The host is raised above the module form just added to Controls, keeping that form
        // covered.
        host.BringToFront();
    }
    internal void ClearModule() => view.ClearModuleContent();
    internal void SetModuleLoading() => view.SetModuleLoading(false);
    internal void SetModuleLoadFailure() => view.SetModuleLoading(true);

    internal void UpdateAccess(LicenseClient session)
    {
        basicView?.UpdateAccess(true, "Бесплатно");
        view.SetAccess(session.HasModuleAccess);
        view.SetName(session.AccountName);
        view.SetModulePolicy(session);
    }

    /// <summary>
    /// Converts the working area into coordinates relative to its monitor. A monitor at (1920, 0)
    /// with working area (1920, 0, 1920, 1040) gives (0, 0, 1920, 1040).
    /// </summary>
    internal static System.Drawing.Rectangle MonitorMaximizedBounds(System.Drawing.Rectangle monitor, System.Drawing.Rectangle work) =>
        new(work.X - monitor.X, work.Y - monitor.Y, work.Width, work.Height);

    /// <summary>
    /// Scale is the tighter of the width and height ratios to 960 by 640, clamped to 0.4 through 1.
    /// For example, 480 by 320 gives 0.5 and 1180 by 800 gives 1.
    /// </summary>
    internal static double InterfaceScale(double width, double height) =>
        Math.Clamp(Math.Min(width / 960d, height / 640d), 0.4, 1d);

    /// <summary>
    /// Maps a point to a Win32 hit-test code, with corners taking precedence over sides and 1
    /// meaning client. With width 1000 and edge 7, the point (3, 3) gives 13 (top-left).
    /// </summary>
    static int ResizeEdge(double x, double y, double width, double height, double edge)
    {
        bool left = x < edge, right = x >= width - edge, top = y < edge, bottom = y >= height - edge;
        return top ? left ? 13 : right ? 14 : 12 : bottom ? left ? 16 : right ? 17 : 15 : left ? 10 : right ? 11 : 1;
    }

    void UpdateMaximizedBounds()
    {
        Screen screen = Screen.FromControl(this);
        MaximizedBounds = MonitorMaximizedBounds(screen.Bounds, screen.WorkingArea);
    }

    /// <summary>
    /// Returns -1 (transparent) in the border band so the hit test falls through to the form, whose
    /// WndProc supplies the resize code. The band is at least 6 pixels and 8 at 96 DPI.
    /// </summary>
    sealed class ResizeHost(AccountWindow owner) : ElementHost
    {
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x84 && owner.WindowState == FormWindowState.Normal)
            {
                var point = owner.PointToClient(System.Windows.Forms.Cursor.Position);
                int edge = Math.Max(6, owner.DeviceDpi / 12);
                if (point.X < edge || point.Y < edge || point.X >= owner.ClientSize.Width - edge || point.Y >= owner.ClientSize.Height - edge)
                {
                    m.Result = -1;
                    return;
                }
            }
            base.WndProc(ref m);
        }
    }

    internal static void RenderPreview(string path, string page = "home", bool access = false)
    {
        // Builds an unhosted view at a fixed 1180 by 800 size. The page argument chooses which
        // sample content is loaded and selected.
        var view = new AccountView { Width = 1180, Height = 800 };
        view.SetName("Zenravia");
        view.SetAccess(access);
        if (page is "fishing" or "fishstats" or "fishcollection")
        {
            view.SetRole("support");
            view.SetFishingContent(new FishingModuleView(true, _ => { }, setup: true));
        }
        if (page is "mining" or "mining-functions")
        {
            view.SetRole("support");
            view.SetMiningContent(new MiningModuleView(new Settings(), () => { }, page == "mining-functions" ? 1 : 0));
        }
        view.SelectPage(page == "mining-functions" ? "mining" : page is "fishstats" or "fishcollection" ? "fishing" : page);
        if (page == "harvest")
        {
            view.SetRole("support");
            view.SetHarvestContent(new HarvestModuleView());
            view.SelectPage("harvest");
        }
        if (page == "dialogs")
        {
            var basic = new BasicMinimumView([]);
            view.SetBasicContent(basic);
            view.SelectPage("basic");
            basic.OpenPage(12);
        }
        MainWindow? previewModule = null;
        if (page is "fishing" or "fishstats" or "fishcollection")
        {
            previewModule = new MainWindow(new(), false, true);
            // Reading Handle creates the module's window handle before its settings are built.
            _ = previewModule.Handle;
            var shell = (FishingModuleView)previewModule.CreateFishingSettings();
            view.SetFishingContent(shell);
            if (page != "fishing")
            {
                // Row i holds i+1 sample catches of species i, 231 catches for the 21 species,
                // dated backwards in 30-minute steps.
                FishingStatistics.Shared.Merge(Enumerable.Range(0, 21).SelectMany(i => Enumerable.Range(0, i + 1).Select(j => new FishingStatistics.Catch($"preview-{i}-{j}", "ROSE", "Preview_Player", FishingStatistics.Species[i], 10 + i + j, DateTimeOffset.UtcNow.AddMinutes(-i * 30 - j), "live"))));
                shell.SelectTab?.Invoke(page == "fishstats" ? 1 : 2);
            }
        }
        if ((page is "halloween" or "abandoned") && access)
        {
            previewModule ??= new MainWindow(new(), false, true);
            _ = previewModule.Handle;
            var shell = previewModule.DetachForLauncher();
            view.SetModuleContent(shell);
            if (page == "abandoned")
                shell.SelectPage(9);
        }
        // Measure, Arrange and UpdateLayout are needed because the view is never shown, so without
        // them it would render empty.
        view.Measure(new(1180, 800));
        view.Arrange(new(0, 0, 1180, 800));
        view.UpdateLayout();
        var bitmap = new RenderTargetBitmap(1180, 800, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(view);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
        // The temporary module is closed and disposed only after the PNG is written.
        previewModule?.Close();
        previewModule?.Dispose();
    }

    protected override void WndProc(ref Message m)
    {
        // The exit message sets ReplacementRequested before closing, so code after the window
        // closes can tell this close apart from a user close.
        if (m.Msg == InstanceReplacement.ExitMessage)
        {
            ReplacementRequested = true;
            Close();
            return;
        }
        // The base result is overridden only for WM_NCHITTEST in the normal state. Points inside
        // the DPI-scaled border band get resize codes, and elsewhere the result becomes 1
        // (client).
        base.WndProc(ref m);
        if (m.Msg != 0x84 || WindowState != FormWindowState.Normal) return;
        var point = PointToClient(System.Windows.Forms.Cursor.Position);
        int edge = Math.Max(6, DeviceDpi / 12);
        bool left = point.X < edge, right = point.X >= ClientSize.Width - edge, top = point.Y < edge, bottom = point.Y >= ClientSize.Height - edge;
        m.Result = top ? left ? 13 : right ? 14 : 12 : bottom ? left ? 16 : right ? 17 : 15 : left ? 10 : right ? 11 : 1;
    }
}
