/*
 * Drives the WinForms application lifetime around a license. It opens an account window with a
 * tray icon and a license monitor, then prepares a module window in the background and attaches it
 * to the account window. When the monitor reports that access ended, everything is closed and an
 * activation form is shown. A successful activation reopens the main window. Otherwise the message
 * loop exits. The `transitioning` and `disposed` flags make close events raised during teardown
 * skip the exit path and block new module loads until the transition finishes.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ValviNor;

internal sealed class LicensedApplicationContext : ApplicationContext
{
    private readonly LicenseClient license;
    private AccountWindow? window;
    private MainWindow? module;
    private ActivationForm? activation;
    private LicenseMonitor? monitor;
    /// <summary>
    /// Set while windows are torn down or the activation form is open. Close handlers and module
    /// starts check it.
    /// </summary>
    private bool transitioning;
    private bool disposed;
    private bool moduleLoading;
    /// <summary>
    /// Accumulates select requests made while a load is running, so a click during background
    /// preparation still selects the module once attached.
    /// </summary>
    private bool selectModuleWhenReady;
    private NotifyIcon? tray;
    private ContextMenuStrip? trayMenu;
    private Icon? trayIcon;
    /// <summary>
    /// Marks an exit chosen from the tray, so the close handler lets the window close instead of
    /// hiding it.
    /// </summary>
    private bool exiting;

    internal LicensedApplicationContext(LicenseClient license, Settings settings)
    {
        this.license = license;
        OpenMain(settings);
    }

    private void OpenMain(Settings settings)
    {
        if (disposed) return;
        // An invalid license at startup skips the main window and goes straight to activation.
        if (!license.IsValid)
        {
            AccessEnded("Не удалось подтвердить действующий ключ. Повторите активацию.");
            return;
        }

        window = new AccountWindow(license);
        window.ModuleRequested += OpenModule;
        trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Открыть Zenravia", null, (_, _) => RestoreWindow());
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("Выход", null, (_, _) => { exiting = true; window?.Close(); });
        trayIcon = AppIcon.Create();
        tray = new NotifyIcon { Icon = trayIcon, Text = "Zenravia", ContextMenuStrip = trayMenu, Visible = true };
        tray.DoubleClick += (_, _) => RestoreWindow();
        window.FormClosing += (_, e) =>
        {
            // A plain user close only hides to the tray. A transition, a tray exit or a requested
            // replacement closes for real and stops the module session first.
            if (e.CloseReason == CloseReason.UserClosing && !transitioning && !exiting && !window.ReplacementRequested)
            {
                e.Cancel = true;
                window.Hide();
            }
            else module?.StopSession();
        };
        // The tray is disposed on every close, so a later `OpenMain` after activation builds a
        // fresh icon instead of keeping a stale one.
        window.FormClosed += (_, _) => DisposeTray();
        window.FormClosed += (_, _) =>
        {
            // When `AccessEnded` closes the window, `transitioning` is already true, so the
            // message loop keeps running for the activation form.
            if (transitioning || disposed) return;
            transitioning = true;
            monitor?.Dispose();
            module?.Close();
            module = null;
            ExitThread();
        };
        monitor = new LicenseMonitor(license, AccessEnded, SwitchAccess);
        window.WindowState = FormWindowState.Normal;
        window.StartPosition = FormStartPosition.CenterScreen;
        window.Show();
        window.BringToFront();
        window.Activate();
        // The module is prepared only after the window has painted once. Passing false loads it
        // without switching to it.
        if (license.IsValid) window.AfterFirstFrame(() => StartModule(false));
    }

    private void RestoreWindow()
    {
        if (window is null || window.IsDisposed) return;
        window.Show();
        if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
        window.BringToFront();
        window.Activate();
    }

    private void DisposeTray()
    {
        if (tray is not null)
        {
            tray.Visible = false;
            tray.Dispose();
            tray = null;
        }
        trayMenu?.Dispose();
        trayMenu = null;
        trayIcon?.Dispose();
        trayIcon = null;
    }

    private void OpenModule() => StartModule(true);

    private void StartModule(bool select)
    {
        if (disposed || transitioning || !license.IsValid || module is not null) return;
        // A request made while loading is merged here and then dropped by the next line, so at
        // most one preparation runs.
        selectModuleWhenReady |= select;
        if (moduleLoading) return;
        moduleLoading = true;
        window?.SetModuleLoading();
        // Fire-and-forget is used because `PrepareModuleAsync` catches its own exceptions.
        _ = PrepareModuleAsync();
    }

    private async Task PrepareModuleAsync()
    {
        MainWindow? game = null;
        try
        {
            await Task.WhenAll(
                DigitMarkers.PrepareAsync(),
                CodePanel.PrepareAsync());
            // State is rechecked after the await because access may have ended or the window
            // closed during preparation. In that case no module is created.
            if (disposed || transitioning || !license.IsValid || window is null || window.IsDisposed) return;
            var settings = Settings.Load();
            // Without module access, the settings are reduced by `ForFreeModule` before the window
            // is built.
            game = new MainWindow(license.HasModuleAccess ? settings : settings.ForFreeModule(), announceUpdates: true, startInBackground: false);
            game.BindLicense(license);
            module = game;
            game.FormClosed += (_, _) =>
            {
                module = null;
                // During a transition the account window is itself closing, so it is not told to
                // clear the module.
                if (!disposed && !transitioning) window?.ClearModule();
            };
            window.AttachModule(game, selectModuleWhenReady);
        }
        catch (Exception error)
        {
            module = null;
            game?.Dispose();
            if (!disposed && !transitioning) window?.SetModuleLoadFailure();
            try
            {
                Directory.CreateDirectory(Settings.Folder);
                File.AppendAllText(
                    Path.Combine(Settings.Folder, "module-startup-error.log"),
                    $"{DateTimeOffset.Now} {error}{Environment.NewLine}");
            }
            catch (Exception logError) when (logError is IOException or UnauthorizedAccessException)
            {
                // Diagnostic logging must not change the user-visible startup result.
            }
        }
        finally
        {
            // Both flags reset even after a failure, so a later request can start a new load.
            moduleLoading = false;
            selectModuleWhenReady = false;
        }
    }

    private void SwitchAccess()
    {
        if (transitioning || disposed) return;
        // Closing the module lets its `FormClosed` handler clear the field, so `StartModule` can
        // build a replacement that matches the new access level.
        module?.Close();
        window?.UpdateAccess(license);
        if (license.IsValid) StartModule(false);
    }

    private void AccessEnded(string reason)
    {
        if (transitioning || disposed) return;
        // Set first so the account window's close handlers return early instead of exiting the
        // message loop.
        transitioning = true;
        monitor?.Dispose();
        monitor = null;
        module?.Close();
        module = null;
        window?.Close();
        window = null;
        activation = new ActivationForm(license, reason);
        activation.FormClosed += (_, _) =>
        {
            // An OK result still counts as failure unless the license is now valid. A failed
            // activation ends the application.
            bool activated = activation.DialogResult == DialogResult.OK && license.IsValid;
            activation = null;
            // Cleared before `OpenMain`, because `StartModule` refuses to run while a transition
            // is marked.
            transitioning = false;
            if (activated && !disposed) OpenMain(Settings.Load());
            else ExitThread();
        };
        activation.Show();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            DisposeTray();
            monitor?.Dispose();
            activation?.Dispose();
            module?.Dispose();
            window?.Dispose();
        }
        base.Dispose(disposing);
    }
}
