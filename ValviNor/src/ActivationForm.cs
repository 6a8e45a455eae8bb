using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using ValviNor.UI;

namespace ValviNor;

/// <summary>
/// The sign-in dialog: hosts NextLoginView and drives the licence client through login (or
/// Telegram) → binding question when the server asks → completion. With a saved activation and no
/// reason it first checks silently, unseen; only a failed check shows the dialog, with the reason.
/// DialogResult is OK only when the client holds a valid lease.
/// </summary>
internal sealed class ActivationForm : Form
{
    private readonly LicenseClient client;
    private readonly NextLoginView view = new();
    private readonly string? reason;
    private readonly CancellationTokenSource cancellation = new();
    private bool busy;
    private string? telegramSession;

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    internal ActivationForm(LicenseClient client) : this(client, null) { }

    internal ActivationForm(LicenseClient client, string? reason)
    {
        this.client = client;
        this.reason = reason;
        Text = "Zenravia · Вход";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new(420, 520);
        BackColor = System.Drawing.Color.FromArgb(9, 12, 19);
        AppIcon.Apply(this);
        Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = Themed(view) });
        view.LoginRequested += () => _ = SignIn(token => client.LoginAsync(view.Login, view.Password, token));
        view.TelegramRequested += Telegram;
        view.CloseRequested += Close;
        view.MinimizeRequested += () => WindowState = FormWindowState.Minimized;
        view.DragRequested += () =>
        {
            // WPF holds the mouse; once released, WM_NCLBUTTONDOWN on the caption starts the move.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, 2, 0);
        };
        if (reason is not null) view.SetState(false, reason);
        // Unseen until the silent check of a saved activation has failed.
        else if (client.HasSavedActivation) Opacity = 0;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (reason is not null || !client.HasSavedActivation) { view.FocusLogin(); return; }
        busy = true;
        view.SetState(true, "Проверяем сохранённую активацию…");
        try
        {
            await client.CheckAsync(cancellation.Token);
            Finish();
            if (!IsDisposed && DialogResult == DialogResult.OK) return;
            view.SetState(false, "Не удалось подтвердить лицензию. Войдите снова.");
        }
        catch (LicenseException error) { view.SetState(false, error.Message); }
        catch (OperationCanceledException) { return; }
        finally { busy = false; }
        Opacity = 1;
        view.FocusLogin();
    }

    private async Task SignIn(Func<CancellationToken, Task<LicenseClient.LoginChallenge>> start)
    {
        if (busy) return;
        busy = true;
        view.SetState(true, "Проверяем данные…");
        try
        {
            var challenge = await start(cancellation.Token);
            bool confirm = false;
            if (challenge.BindingRequired)
            {
                view.SetState(false, "");
                confirm = await view.ConfirmBindingAsync(Environment.MachineName);
                if (!confirm) { view.SetState(false, "Вход отменён: аккаунт не привязан к этому компьютеру."); return; }
                view.SetState(true, "Привязываем компьютер…");
            }
            await client.CompleteLoginAsync(challenge, confirm, cancellation.Token);
            Finish();
            if (DialogResult != DialogResult.OK) view.SetState(false, "Сервер не подтвердил лицензию. Повторите вход.");
        }
        // A refusal keeps the dialog open with the server's message and an empty password.
        catch (LicenseException error) { view.SetState(false, error.Message); view.ClearPassword(); view.FocusLogin(); }
        catch (OperationCanceledException) { }
        finally { busy = false; }
    }

    /// <summary>
    /// First press: the bot opens with a one-time session to confirm in Telegram. Next press: that
    /// session signs in.
    /// </summary>
    private void Telegram()
    {
        if (busy) return;
        if (telegramSession is string session)
        {
            telegramSession = null;
            _ = SignIn(token => client.TelegramLoginAsync(session, token));
            return;
        }
        session = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        try
        {
            Process.Start(new ProcessStartInfo("https://t.me/valvinor_bot?start=login-" + session) { UseShellExecute = true });
            telegramSession = session;
            view.SetState(false, "Подтвердите вход в Telegram-боте и нажмите «Войти через Telegram» ещё раз.");
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            view.SetState(false, "Откройте Telegram-бота вручную: @valvinor_bot");
        }
    }

    private void Finish()
    {
        if (!client.IsValid || IsDisposed) return;
        DialogResult = DialogResult.OK;
        // A modeless dialog (access ended) does not close on DialogResult alone.
        Close();
    }

    protected override void WndProc(ref Message m)
    {
        // A newer copy of the program asks this one to leave (InstanceReplacement).
        if (m.Msg == InstanceReplacement.ExitMessage)
        {
            Close();
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        cancellation.Cancel();
        view.CancelBinding();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) cancellation.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>--login-preview(-filled) and --binding-preview: the sign-in view off-screen, drawn to a PNG.</summary>
    internal static void RenderPreview(string png, bool filled, bool binding)
    {
        var login = new NextLoginView();
        if (filled || binding)
        {
            login.LoginInput.Text = "Test_Player";
            login.PasswordInput.Password = "secret";
        }
        if (filled) login.SetState(false, "Неверные данные входа или аккаунт заблокирован.");
        if (binding) _ = login.ConfirmBindingAsync("DESKTOP-PREVIEW");
        UiCheck.Layout(Themed(login), 420, 520, png);
    }

    /// <summary>The view on the theme's canvas, with the theme's plain controls.</summary>
    private static System.Windows.Controls.Border Themed(NextLoginView view)
    {
        var stage = new System.Windows.Controls.Border { Background = AppTheme.Token("Canvas"), Child = view };
        stage.Resources.MergedDictionaries.Add(new() { Source = new("/Zenravia.Next.Client;component/UI/Theme.xaml", UriKind.Relative) });
        return stage;
    }
}
