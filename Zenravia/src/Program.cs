/*
 * Starts the Starter window only once per install directory. A named mutex, keyed by the SHA-256
 * of the upper-cased base directory, marks the running copy. A second launch first signals the
 * running copy through a named event, then falls back to closing older processes from the same
 * directory before waiting again. Command-line flags pick a test or preview mode, and with
 * --render the form draws itself into an image file and closes. While the form runs, a thread-pool
 * wait turns a restart signal into a RequestRestart call on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Zenravia;

static class Bootstrap {
    internal const string PublicKey = "<RSAKeyValue><Modulus>rJjwMOFsOChvthmBaJk4gGxF1ZNMYTCJajnFuIDG9RB42ONijBzFhnOVwI8p+B9xLRCUeLw6UkAUucp6hxor1EUbBOlq9o7xVq2dHbkZJzFi7TJNt/iKH0I3uFh6lMge7JNPpLasUpOjGV4/vha07zBcCIlKA5O7kBar2V8ykJukVSPNyrnsxOJjp8fPr5HJEFK5yJj+OtU4DL4fagl9k5gVNhwljY5y7dN8W6B1i06m1y7JMeR4KLWhK9DIPwVTQpGn/ynNUpUJTo/OkQIZIVFIeCAN41oC6pXON108pUONnC1jiirUHixT2WH2RJ+j1ibIJbqNeqmrvIeqhZisJx6TCbLAlM4qAFudPzt4OGuHpxUmTN4BN7DWbckFzFWN8kEJNIUO0hcAoPPtyXfalFOUgRkcOJ0j2Wz/8EYOHKKRT3GQKBiywYeuUum1+seesBR5/qzRXuIXpK3VX1JLpz480EpC2hhIkfQOd8V98giwpnItjUrACsLpye5CM1TV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Upper-casing before hashing makes paths that differ only in letter case share one mutex
        // and event name, in line with the case-insensitive directory match in CloseOlder.
        string instance = Hash(Encoding.UTF8.GetBytes(root.ToUpperInvariant()));
        using (var mutex = new Mutex(false, @"Local\Zenravia.Next.Bootstrap."+instance)) {
            bool owns;
            // An abandoned mutex means the previous holder exited without releasing it, but the
            // wait still grants ownership, so it is treated as owned.
            try { owns = mutex.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
            if (!owns) {
                // If the restart event cannot be opened, the holder is not listening for restarts,
                // so older processes from this directory are closed directly instead.
                try { using (var signal = EventWaitHandle.OpenExisting(@"Local\Zenravia.Next.Restart."+instance)) signal.Set(); }
                catch (WaitHandleCannotBeOpenedException) { CloseOlder(root); }
                // The running copy gets up to 12 seconds to exit, and then 8 more after older
                // processes are forcibly closed.
                try { owns = mutex.WaitOne(12000); } catch (AbandonedMutexException) { owns = true; }
                if (!owns) {
                    CloseOlder(root);
                    try { owns = mutex.WaitOne(8000); } catch (AbandonedMutexException) { owns = true; }
                }
                if (!owns) { MessageBox.Show("Не удалось завершить предыдущий zenravia. Проверьте права доступа.", "zenravia"); return; }
            }
            try {
                var form = new Starter(root, args.Length==1 && (args[0]=="--preview" || args[0]=="--test-components" || args[0]=="--test-dotnet-offline") || (args.Length==2 && args[0]=="--render"));
                // Reading Handle creates the window handle before Application.Run, so the restart
                // callback's IsHandleCreated check can pass and BeginInvoke has a target.
                _ = form.Handle;
                if (args.Length==2 && args[0]=="--render")
                    form.Shown += (sender,e)=>form.BeginInvoke((Action)delegate{
                        var bitmap=new Bitmap(form.ClientSize.Width,form.ClientSize.Height);
                        try{form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,form.ClientSize));bitmap.Save(args[1]);}
                        finally{bitmap.Dispose();}
                        form.Close();
                    });
                if (args.Length==1 && args[0]=="--test-dotnet-offline") form.Shown+=async(sender,e)=>await form.TestDotnetOffline();
                if (args.Length==1 && args[0]=="--test-components") form.Shown+=async(sender,e)=>await form.TestComponents();
                using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Zenravia.Next.Restart."+instance)) {
                    // executeOnlyOnce is true, so only the first restart signal in this run
                    // reaches the callback, and any exception from BeginInvoke on a closing form
                    // is swallowed.
                    RegisteredWaitHandle registration = ThreadPool.RegisterWaitForSingleObject(signal, (state,timedOut)=>{ if (!form.IsDisposed && form.IsHandleCreated) { try { form.BeginInvoke((Action)form.RequestRestart); } catch (InvalidOperationException) {} } }, null, Timeout.Infinite, true);
                    try { Application.Run(form); }
                    finally { registration.Unregister(null); }
                }
            } finally { mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// The result is lowercase hex with no separators, 64 characters for the 32-byte digest.
    /// </summary>
    internal static string Hash(byte[] bytes) { using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
    static void CloseOlder(string root) {
        using (Process me=Process.GetCurrentProcess()) foreach (Process old in Process.GetProcessesByName("zenravia-next")) using (old) {
            try {
                // Only processes in the same session that started earlier than this one are
                // closed, so this launch never ends a newer one.
                if (old.Id==me.Id || old.HasExited || old.SessionId!=me.SessionId || old.StartTime>=me.StartTime) continue;
                string path=Path.GetDirectoryName(old.MainModule.FileName);
                if (!(path.TrimEnd('\\').Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) continue;
                // The process is first asked to close its main window with a 3 second grace
                // period, and is then killed with up to 5 more seconds to exit.
                old.CloseMainWindow(); if (!old.WaitForExit(3000)) { old.Kill(); old.WaitForExit(5000); }
            // A process that cannot be queried or killed (elevated, or gone meanwhile) is skipped.
            } catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception) {}
        }
    }
    /// <summary>
    /// Uses the same lowercase hex format as Hash, but the file is streamed into SHA-256 rather
    /// than read into memory whole.
    /// </summary>
    internal static string FileHash(string path){using(var sha=SHA256.Create())using(var stream=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
}
