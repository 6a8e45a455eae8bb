// Stands in for the client Zenravia.Next.Client.exe (ValviNor), which cannot run on Linux: started by
// zenravia-next.exe, it connects to its owner through Zenravia.Control.Lifetime, shows a small window and exits
// when the owner is gone. Runs under Mono.
using System;
using System.Drawing;
using System.Windows.Forms;
using Zenravia.Control;

static class StandInClient
{
    [STAThread]
    static void Main()
    {
        var owner = Lifetime.Connect();
        if (owner is null) { MessageBox.Show("Запустите программу через zenravia-next.exe.", "Нужен стартер zenravia"); return; }
        var window = new Form { Text = "Zenravia.Next.Client (заглушка)", ClientSize = new Size(420, 120), BackColor = Color.FromArgb(15, 31, 49), ForeColor = Color.White };
        window.Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(16), Text = $"Клиент-заглушка из {Lifetime.Home}.\nСтартер: процесс {owner.Id}. Окно закроется вместе с ним." });
        window.Shown += (_, _) => Lifetime.Watch(owner, () => window.BeginInvoke((Action)window.Close));
        Application.Run(window);
    }
}
