using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Text.Encodings.Web;
using System.Text.Json;
using Form = System.Windows.Forms.Form;
using FormsPanel = System.Windows.Forms.Panel;
using Label = System.Windows.Controls.Label;
using Panel = System.Windows.Controls.Panel;
using ValviNor.Interop;
using ValviNor.UI;
using D3D = Vortice.Direct3D11;
using DXGI = Vortice.DXGI;
using Mathematics = Vortice.Mathematics;
using NativePoint = ValviNor.Interop.Native.Point; using Canvas = System.Windows.Controls.Canvas;

namespace ValviNor;

public sealed partial class MainWindow : Form
{
    sealed partial class gq
    {
        /// <summary>
        /// Invalid text shows the error and saves nothing, so the last valid balance stays. Valid
        /// text stores both the raw input and its HUD form.
        /// </summary>
        internal void cem(object a, System.Windows.Controls.TextChangedEventArgs b) { bool c5 = Settings.ValidBalance(balance.Text); error.Visibility = c5 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; if (c5) { cdn.settings.StreamerBalanceInput = balance.Text; cdn.settings.StreamerFakeBalance = Settings.HudBalance(balance.Text); cdn.Save(); } }
        /// <summary>
        /// These setters do not save by themselves.
        /// </summary>
        internal void cen(string value) { cdn.settings.StreamerBankBalance = value; }
        internal void ceo(string value) { cdn.settings.StreamerPhoneNumber = value; }
        internal void cep(string value) { cdn.settings.StreamerPhoneBalance = value; }
        internal void ceq(bool value) { cdn.settings.StreamerMaxSkills = value; }
        internal void cer(bool value) { cdn.settings.StreamerFullProfile = value; }
        internal void ces(bool value) { cdn.settings.StreamerHideVehicles = value; }
        internal void cet(object a1, System.Windows.RoutedEventArgs b1) { cdn.settings.BackgroundFocusEnabled = true; cdn.Save(); }
        /// <summary>
        /// The setting is cleared before the audio tick so the tick sees the new state. The idle
        /// queue is disposed when focus is turned off.
        /// </summary>
        internal void ceu(object a2, System.Windows.RoutedEventArgs b2) { cdn.settings.BackgroundFocusEnabled = false; cdn.backgroundQueueAfk.Dispose(); if (!cdn.demoMode) cdn.BackgroundAudioTick(); cdn.Save(); }

        internal void cev(object a4, EventArgs b4)
        { afkState.Text = cdn.backgroundQueueAfk.Status; }
        /// <summary>
        /// Attach and detach must stay paired. A second attach would refresh the status twice per
        /// tick.
        /// </summary>
        internal void cew(object a5, System.Windows.RoutedEventArgs b5) { cdn.carriedSpaceTimer.Tick += afkRefresh; }   internal void cex(object a6, System.Windows.RoutedEventArgs b6) { cdn.carriedSpaceTimer.Tick -= afkRefresh; }

        /// <summary>
        /// Outside demo mode, audio is re-evaluated right after the flag changes.
        /// </summary>
        internal void cey(object a7, System.Windows.RoutedEventArgs b7)
        { cdn.settings.BackgroundGameAudioEnabled = true; if (!cdn.demoMode) cdn.BackgroundAudioTick(); cdn.Save(); }          internal void cez(object a8, System.Windows.RoutedEventArgs b8) { cdn.settings.BackgroundGameAudioEnabled = false; if (!cdn.demoMode) cdn.BackgroundAudioTick(); cdn.Save(); }
    }
    // One streamer field: a text input, a validation hint and a setter; valid input is saved.
    sealed class gr
    {
        public bool digits;
        public System.Windows.Controls.TextBox input;
        public TextBlock hint;
        public Action<string> save;
        public gq cfa;
        public gr()
        { }

        /// <summary>
        /// Fields that are not digits-only accept any text. Digit fields save only when the balance
        /// is valid.
        /// </summary>
        internal void cfb(object a, System.Windows.Controls.TextChangedEventArgs b) { bool ok = !digits || Settings.ValidBalance(input.Text); hint.Visibility = ok ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; if (ok) { save(input.Text); cfa.cdn.Save(); } }
    }

    // A yes/no streamer checkbox.
    sealed class gs
    {
        public Action<bool> save;
        public gq cfc;
        public gs()
        { }

        internal void cfd(object a, System.Windows.RoutedEventArgs b) { save(true); cfc.cdn.Save(); }

        internal void cfe(object a, System.Windows.RoutedEventArgs b) { save(false); cfc.cdn.Save(); }
    }

    // One streamer profile value edited from a text field and applied right away.
    sealed class gt
    {
        public string key;
        public System.Windows.Controls.TextBox input;
        public gq cff;
        public gt()
        { }

        /// <summary>
        /// Every keystroke writes, applies and saves the value without validation.
        /// </summary>
        internal void cfg(object a, System.Windows.Controls.TextChangedEventArgs b) { cff.cdn.settings.StreamerProfile[key] = input.Text; cff.cdn.ApplyStreamerNow(); cff.cdn.Save(); }
    }

    sealed class gu
    {
        public MainWindow cfh;
        public System.Windows.Controls.TextBox input;
        public Func<System.Windows.Forms.NumericUpDown, bool> cfi;
        public gu()
        { }

        internal void cfj(object a, System.Windows.Controls.TextChangedEventArgs b) { cfh.search.Text = input.Text; cfh.SyncMarkerMenu(); }
        /// <summary>
        /// The colour column is found by its header text, so renaming that header disables the
        /// picker.
        /// </summary>
        internal void cfk(object a, System.Windows.Input.MouseButtonEventArgs b) { var column = cfh.menuGrid.CurrentColumn; string name = column?.Header?.ToString(); if (name == "Цвет") (cfh.menuGrid.SelectedItem as MarkerMenuRow)?.PickColor(cfh); }

        /// <summary>
        /// True only when the numeric's maximum is 8 on the ship settings tab, or 4 elsewhere.
        /// </summary>
        internal bool cfl(System.Windows.Forms.NumericUpDown n) { return n.Maximum == (decimal)(cfh.shipSettingsTab ? 8 : 4); }
    }

    sealed class gv
    {
        public System.Windows.Forms.Button native;
        public gu cfm;
        public gv()
        { }

        /// <summary>
        /// An Action in Tag takes precedence over clicking the native button. The menu is resynced
        /// after either.
        /// </summary>
        internal void cfn(object a, System.Windows.RoutedEventArgs b) { if (native.Tag is Action action) action(); else native.PerformClick(); cfm.cfh.SyncMarkerMenu(); }
    }

    sealed class gw
    {
        public System.Windows.Controls.TextBox code;
        public gu cfo;
        public gw()
        { }

        internal void cfp(object a, System.Windows.Controls.TextChangedEventArgs b) { cfo.cfh.shipCode.Text = code.Text; }
    }

    sealed class gx
    {
        public System.Windows.Forms.NumericUpDown number;
        public System.Windows.Controls.TextBox inputNumber;
        public EventHandler update;
        public gx()
        { }

        /// <summary>
        /// Unparsable text leaves the number unchanged. Clamping is needed because
        /// NumericUpDown.Value throws outside Minimum..Maximum.
        /// </summary>
        internal void cfq(object a, System.Windows.Controls.TextChangedEventArgs b) { if (decimal.TryParse(inputNumber.Text, out decimal v)) number.Value = Math.Clamp(v, number.Minimum, number.Maximum); }

        /// <summary>
        /// Shows the value with no decimal places.
        /// </summary>
        internal void cfr(object a, EventArgs b) { inputNumber.Text = number.Value.ToString("0"); }

        // Detach so the hidden numeric stops updating the text field.
        internal void cfs() { number.ValueChanged -= update; }
    }

    sealed class hc
    {
        public DateTimeOffset now;
        public UI.AccountView view;
        public hc()
        { }

        /// <summary>
        /// Builds sample run i. The game cycles through the first five StatisticGames, so that list
        /// needs at least five entries. Every 20 runs go one day back, and each run lasts four
        /// minutes. For example, i = 47 gives game index 2 and finishes two days before now.
        /// </summary>
        internal RunStatistics.Run cgd(int i) { return new RunStatistics.Run { Game = StatisticGames[i % 5], Started = now.AddDays(-i / 20).AddMinutes(-4), Finished = now.AddDays(-i / 20), Candy = 450, Experience = 100 }; }

        /// <summary>
        /// A fixed 1366×900 layout pass gives the view real sizes without it being shown.
        /// </summary>
        internal void cge() { view.Measure(new System.Windows.Size(1366, 900)); view.Arrange(new Rect(0, 0, 1366, 900)); view.UpdateLayout(); }
    }

    // The earned-candy section: a summary card, the progress track with milestones,
    // estimates and a recommendation for the remaining amount.
    sealed partial class hd
    {
        public Grid summary, track;
        public Border fill;
        public double percent;
        public List<(double Offset, TextBlock Caption)> milestoneLabels;
        public System.Windows.Controls.TextBox input;
        public TextBlock hint;
        public PlayerProgress progress;
        public MainWindow cgf;
        public string key;
        public TextBlock balanceValue, targetValue, remainingValue, profile, percentText, result, progressCaption;
        public StackPanel estimates;
        public Border recommendation;
        // Расписание дней: сегодня и будущие всегда, прошедшие — по кнопке.
        public StackPanel dailyPlan;
        public bool showPastDays;
        public hd()
        { }

        /// <summary>
        /// Outer cards get no margin on the outside edge and 6 on inner edges, which gives 12
        /// between cards. The returned block is filled in later.
        /// </summary>
        internal TextBlock cgg(int column, string title, string color) { var body = Stack(); body.Children.Add(new TextBlock { Text = title, Foreground = Brush("#A5AFC5"), FontSize = 12, Margin = new Thickness(0, 0, 0, 8) }); var value = new TextBlock { FontSize = 27, FontWeight = FontWeights.SemiBold, Foreground = Brush(color) }; body.Children.Add(value); var card = new Border { Background = ValviNor.UI.GlassTable.Even, BorderBrush = ValviNor.UI.GlassTable.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(18), Margin = new Thickness(column == 0 ? 0 : 6, 0, column == 2 ? 0 : 6, 0), Child = body }; Grid.SetColumn(card, column); summary.Children.Add(card); return value; }

        // Drawn after layout, when the track width is known; each label is centred
        // on its milestone and clamped inside the track.
        internal void cgh() { var width = track.ActualWidth; fill.Width = Math.Max(0, width * percent / 100.0); track.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, Math.Max(0, width), 34), 17, 17); foreach (var (offset, caption) in milestoneLabels) { caption.Measure(new System.Windows.Size(double.PositiveInfinity, 26)); var caption_width = caption.DesiredSize.Width; Canvas.SetLeft(caption, Math.Clamp(width * offset - caption_width / 2, 0, Math.Max(0, width - caption_width))); caption.Foreground = Brush(offset * 100 <= percent ? "#6DCAA9" : "#7D8BA3"); } }
        /// <summary>
        /// The track width changes on resize, so the fill, clip and caption positions are
        /// recomputed each time.
        /// </summary>
        internal void cgi(object a, System.Windows.SizeChangedEventArgs b) { cgh(); }

        /// <summary>
        /// Spaces are stripped so grouped input like "1 000 000" parses. Anything outside 0..1 000
        /// 000 000 only shows the hint and keeps the old goal.
        /// </summary>
        internal void cgj(object a, System.Windows.RoutedEventArgs b) { if (long.TryParse(input.Text.Replace(" ", ""), out var value) && value >= 0 && value <= 1000000000L) { hint.Visibility = System.Windows.Visibility.Collapsed; progress.SetGoal(value); key = ""; cgf.refreshGoal?.Invoke(); } else { hint.Text = "Введите целое число от 0 до 1 000 000 000."; hint.Visibility = System.Windows.Visibility.Visible; } }
    }
}
