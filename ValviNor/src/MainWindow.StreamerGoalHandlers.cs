/*
 * Binds WPF controls on the streamer, marker-menu and candy-goal pages to MainWindow settings and
 * to hidden WinForms controls. Text and checkbox handlers write into window.settings and then call
 * window.Save, and bad text only shows a hint. Marker-menu helpers copy WPF input into the
 * WinForms search box, ship code box and NumericUpDown, then resync the menu. CandyGoalTab builds
 * summary cards and draws its progress track once layout gives it a width. Each helper class reads
 * its public fields in its handlers, so those fields must be set before the handlers are attached.
 */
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
    sealed partial class StreamerOptionsPage
    {
        /// <summary>
        /// Only text that Settings.ValidBalance accepts is stored, both raw and converted by
        /// HudBalance, and then saved; invalid text shows the error and leaves the settings
        /// unchanged.
        /// </summary>
        internal void BalanceChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { bool valid = Settings.ValidBalance(balance.Text); error.Visibility = valid ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; if (valid) { window.settings.StreamerBalanceInput = balance.Text; window.settings.StreamerFakeBalance = Settings.HudBalance(balance.Text); window.Save(); } }
        /// <summary>
        /// These setters only assign the value and never call window.Save, so whoever calls them
        /// must save afterwards.
        /// </summary>
        internal void SetBankBalance(string value) { window.settings.StreamerBankBalance = value; }
        internal void SetPhoneNumber(string value) { window.settings.StreamerPhoneNumber = value; }
        internal void SetPhoneBalance(string value) { window.settings.StreamerPhoneBalance = value; }
        internal void SetMaxSkills(bool value) { window.settings.StreamerMaxSkills = value; }
        internal void SetFullProfile(bool value) { window.settings.StreamerFullProfile = value; }
        internal void SetHideVehicles(bool value) { window.settings.StreamerHideVehicles = value; }
        internal void EnableBackgroundFocus(object sender, System.Windows.RoutedEventArgs e) { window.settings.BackgroundFocusEnabled = true; window.Save(); }
        /// <summary>
        /// Disabling focus also disposes backgroundQueueAfk and, outside demo mode, reruns
        /// BackgroundAudioTick before saving.
        /// </summary>
        internal void DisableBackgroundFocus(object sender, System.Windows.RoutedEventArgs e) { window.settings.BackgroundFocusEnabled = false; window.backgroundQueueAfk.Dispose(); if (!window.demoMode) window.BackgroundAudioTick(); window.Save(); }

        internal void RefreshAfkState(object sender, EventArgs e)
        { afkState.Text = window.backgroundQueueAfk.Status; }
        /// <summary>
        /// Attach and detach must come in pairs, because each attach adds one more subscription and
        /// afkRefresh would then run that many times per tick.
        /// </summary>
        internal void AttachAfkRefresh(object sender, System.Windows.RoutedEventArgs e) { window.carriedSpaceTimer.Tick += afkRefresh; }   internal void DetachAfkRefresh(object sender, System.Windows.RoutedEventArgs e) { window.carriedSpaceTimer.Tick -= afkRefresh; }

        /// <summary>
        /// Both audio handlers store the flag and, outside demo mode, run BackgroundAudioTick at
        /// once so the change applies immediately, then save.
        /// </summary>
        internal void EnableBackgroundAudio(object sender, System.Windows.RoutedEventArgs e)
        { window.settings.BackgroundGameAudioEnabled = true; if (!window.demoMode) window.BackgroundAudioTick(); window.Save(); }          internal void DisableBackgroundAudio(object sender, System.Windows.RoutedEventArgs e) { window.settings.BackgroundGameAudioEnabled = false; if (!window.demoMode) window.BackgroundAudioTick(); window.Save(); }
    }
    // One streamer field: a text input, a validation hint and a setter; valid input is saved.
    sealed class StreamerTextField
    {
        /// <summary>
        /// When false, any text is accepted; when true, the text must pass Settings.ValidBalance.
        /// </summary>
        public bool digits;
        public System.Windows.Controls.TextBox input;
        public TextBlock hint;
        /// <summary>
        /// Gets the raw text; page must also be set, because InputChanged saves through
        /// page.window.
        /// </summary>
        public Action<string> save;
        public StreamerOptionsPage page;
        public StreamerTextField()
        { }

        /// <summary>
        /// Rejected text shows the hint and skips both save and window.Save.
        /// </summary>
        internal void InputChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { bool ok = !digits || Settings.ValidBalance(input.Text); hint.Visibility = ok ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; if (ok) { save(input.Text); page.window.Save(); } }
    }

    // A yes/no streamer checkbox.
    sealed class StreamerCheck
    {
        public Action<bool> save;
        public StreamerOptionsPage page;
        public StreamerCheck()
        { }

        /// <summary>
        /// Each state change runs the bool setter and then persists all settings.
        /// </summary>
        internal void Checked(object sender, System.Windows.RoutedEventArgs e) { save(true); page.window.Save(); }

        internal void Unchecked(object sender, System.Windows.RoutedEventArgs e) { save(false); page.window.Save(); }
    }

    // One streamer profile value edited from a text field and applied right away.
    sealed class StreamerProfileField
    {
        /// <summary>
        /// Used as the StreamerProfile key.
        /// </summary>
        public string key;
        public System.Windows.Controls.TextBox input;
        public StreamerOptionsPage page;
        public StreamerProfileField()
        { }

        /// <summary>
        /// Every keystroke is stored without validation, applied through ApplyStreamerNow and
        /// saved.
        /// </summary>
        internal void InputChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { page.window.settings.StreamerProfile[key] = input.Text; page.window.ApplyStreamerNow(); page.window.Save(); }
    }

    sealed class MarkerMenu
    {
        public MainWindow window;
        public System.Windows.Controls.TextBox input;
        public Func<System.Windows.Forms.NumericUpDown, bool> matchesMaximum;
        public MarkerMenu()
        { }

        /// <summary>
        /// Mirrors the WPF search text into window.search and rebuilds the menu from it.
        /// </summary>
        internal void SearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { window.search.Text = input.Text; window.SyncMarkerMenu(); }
        /// <summary>
        /// Acts only when the double-clicked column's header reads "Цвет" and the selected item is
        /// a MarkerMenuRow; otherwise nothing happens.
        /// </summary>
        internal void GridDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (window.menuGrid.CurrentColumn?.Header?.ToString() == "Цвет") (window.menuGrid.SelectedItem as MarkerMenuRow)?.PickColor(window); }

        /// <summary>
        /// With shipSettingsTab true, a control whose Maximum is 8 matches; otherwise only a
        /// Maximum of 4 does.
        /// </summary>
        internal bool MatchesMaximum(System.Windows.Forms.NumericUpDown n) { return n.Maximum == (window.shipSettingsTab ? 8 : 4); }
    }

    sealed class MarkerMenuButton
    {
        public System.Windows.Forms.Button native;
        public MarkerMenu menu;
        public MarkerMenuButton()
        { }

        /// <summary>
        /// An Action stored in the native button's Tag runs in place of PerformClick, and the menu
        /// is resynced either way.
        /// </summary>
        internal void Click(object sender, System.Windows.RoutedEventArgs e) { if (native.Tag is Action action) action(); else native.PerformClick(); menu.window.SyncMarkerMenu(); }
    }

    sealed class ShipCodeField
    {
        public System.Windows.Controls.TextBox code;
        public MarkerMenu menu;
        public ShipCodeField()
        { }

        /// <summary>
        /// Copies one way only, so later changes to shipCode do not reach this box.
        /// </summary>
        internal void CodeChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { menu.window.shipCode.Text = code.Text; }
    }

    sealed class NumberField
    {
        public System.Windows.Forms.NumericUpDown number;
        public System.Windows.Controls.TextBox inputNumber;
        public EventHandler update;
        public NumberField()
        { }

        /// <summary>
        /// Unparsable text is ignored; a parsed value is clamped into range, so with Minimum 0 and
        /// Maximum 8, typing 12 sets 8.
        /// </summary>
        internal void InputChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (decimal.TryParse(inputNumber.Text, out decimal v)) number.Value = Math.Clamp(v, number.Minimum, number.Maximum); }

        /// <summary>
        /// The "0" format drops decimals by rounding, so 2.6 shows as "3".
        /// </summary>
        internal void NumberChanged(object sender, EventArgs e) { inputNumber.Text = number.Value.ToString("0"); }

        // Detach so the hidden numeric stops updating the text field.
        internal void Detach() { number.ValueChanged -= update; }
    }

    sealed class PerformancePreview
    {
        /// <summary>
        /// Fixed reference time from which every sample run is dated.
        /// </summary>
        public DateTimeOffset now;
        public UI.AccountView view;
        public PerformancePreview()
        { }

        /// <summary>
        /// The game cycles every 5 indices and the date steps one day back every 20; for i = 47
        /// this gives game index 2, a finish two days before now and a start 4 minutes earlier.
        /// </summary>
        internal RunStatistics.Run SampleRun(int i) { return new RunStatistics.Run { Game = StatisticGames[i % 5], Started = now.AddDays(-i / 20).AddMinutes(-4), Finished = now.AddDays(-i / 20), Candy = 450, Experience = 100 }; }

        /// <summary>
        /// Forces layout at a fixed 1366 by 900 size so the view has real sizes without being shown
        /// on screen.
        /// </summary>
        internal void LayOut() { view.Measure(new System.Windows.Size(1366, 900)); view.Arrange(new Rect(0, 0, 1366, 900)); view.UpdateLayout(); }
    }

    // The earned-candy section: a summary card, the progress track with milestones,
    // estimates and a recommendation for the remaining amount.
    sealed partial class CandyGoalTab
    {
        public Grid summary, track;
        public Border fill;
        /// <summary>
        /// Progress on a 0 to 100 scale; DrawTrack uses it for the fill width and to colour
        /// milestone captions.
        /// </summary>
        public double percent;
        /// <summary>
        /// Offset is a fraction of the track width, from 0 to 1.
        /// </summary>
        public List<(double Offset, TextBlock Caption)> milestoneLabels;
        public System.Windows.Controls.TextBox input;
        public TextBlock hint;
        public PlayerProgress progress;
        public MainWindow window;
        public string key;
        public TextBlock balanceValue, targetValue, remainingValue, profile, percentText, result, progressCaption;
        public StackPanel estimates;
        public Border recommendation;
        // Расписание дней: сегодня и будущие всегда, прошедшие — по кнопке.
        public StackPanel dailyPlan;
        /// <summary>
        /// Controls whether dailyPlan also lists past days.
        /// </summary>
        public bool showPastDays;
        public CandyGoalTab()
        { }

        /// <summary>
        /// Columns 0 to 2 get 6-pixel inner margins and no outer ones; the returned TextBlock is
        /// the empty value line for the caller to fill.
        /// </summary>
        internal TextBlock SummaryCard(int column, string title, string color) { var body = Stack(); body.Children.Add(new TextBlock { Text = title, Foreground = Brush("#A5AFC5"), FontSize = 12, Margin = new Thickness(0, 0, 0, 8) }); var value = new TextBlock { FontSize = 27, FontWeight = FontWeights.SemiBold, Foreground = Brush(color) }; body.Children.Add(value); var card = new Border { Background = ValviNor.UI.GlassTable.Even, BorderBrush = ValviNor.UI.GlassTable.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(18), Margin = new Thickness(column == 0 ? 0 : 6, 0, column == 2 ? 0 : 6, 0), Child = body }; Grid.SetColumn(card, column); summary.Children.Add(card); return value; }

        // Drawn after layout, when the track width is known; each label is centred
        // on its milestone and clamped inside the track.
        internal void DrawTrack() { var width = track.ActualWidth; fill.Width = Math.Max(0, width * percent / 100.0); track.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, Math.Max(0, width), 34), 17, 17); foreach (var (offset, caption) in milestoneLabels) { caption.Measure(new System.Windows.Size(double.PositiveInfinity, 26)); var captionWidth = caption.DesiredSize.Width; Canvas.SetLeft(caption, Math.Clamp(width * offset - captionWidth / 2, 0, Math.Max(0, width - captionWidth))); caption.Foreground = Brush(offset * 100 <= percent ? "#6DCAA9" : "#7D8BA3"); } }
        /// <summary>
        /// Redraws on resize; for width 400 and percent 25 the fill is 100 wide, and a 60-wide
        /// caption at offset 0.95 wants left 350 but is clamped to 340.
        /// </summary>
        internal void TrackSizeChanged(object sender, System.Windows.SizeChangedEventArgs e) { DrawTrack(); }

        /// <summary>
        /// Spaces are removed first, so "1 500 000" parses; values from 0 to 1,000,000,000 set the
        /// goal, key is reset to empty and refreshGoal runs if it is set.
        /// </summary>
        internal void ApplyGoal(object sender, System.Windows.RoutedEventArgs e) { if (long.TryParse(input.Text.Replace(" ", ""), out var value) && value >= 0 && value <= 1000000000L) { hint.Visibility = System.Windows.Visibility.Collapsed; progress.SetGoal(value); key = ""; window.refreshGoal?.Invoke(); } else { hint.Text = "Введите целое число от 0 до 1 000 000 000."; hint.Visibility = System.Windows.Visibility.Visible; } }
    }
}
