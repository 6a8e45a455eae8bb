/*
 * Event handlers and small state holders for the main window's cards. They cover a statistics card
 * that adds grid cells and opens an expandable per-day table, filters and per-day helpers over
 * runs, a segmented selector, a survivor/killer role switch, and auto-spawn and auto-password
 * panels that copy settings into the shared CefBridgeRuntime and persist them. They also cover
 * fishing hotkey capture and a shore/boat mode toggle. Each class holds the controls and the
 * MainWindow it acts on, so its fields must be filled before its handlers run. Setting changes
 * follow one order: update window.settings, copy to the bridge, write bridge options unless in
 * demo mode, then call window.Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValviNor
{
    public sealed partial class MainWindow:System.Windows.Forms.Form
    {
        private sealed partial class StatisticsCard
        {
            /// <summary>
            /// Adds one text cell to the grid at the given row and column. Header cells get the
            /// header colour and size 11, and that check comes before candyColumn, so a header in
            /// that column keeps the header colour. Body cells past column 0 are semibold. Column 0
            /// is left-aligned, columns before rewardColumn are centred, and rewardColumn and later
            /// are right-aligned.
            /// </summary>
            internal void RunHistory(int row,int column,string text,bool header=false)
            {
                var block=new System.Windows.Controls.TextBlock{Text=text,FontSize=header?11:13,FontWeight=!header&&column>0?System.Windows.FontWeights.SemiBold:System.Windows.FontWeights.Normal,Foreground=Brush(header?"#A5AFC5":column==candyColumn?"#74D99A":"#F1F3F9"),Margin=new System.Windows.Thickness(12,12,12,12),TextWrapping=System.Windows.TextWrapping.Wrap,VerticalAlignment=System.Windows.VerticalAlignment.Center,TextAlignment=column==0?System.Windows.TextAlignment.Left:column<rewardColumn?System.Windows.TextAlignment.Center:System.Windows.TextAlignment.Right};
                System.Windows.Controls.Grid.SetColumn(block,column);System.Windows.Controls.Grid.SetRow(block,row);grid.Children.Add(block);
            }
            /// <summary>
            /// Toggles the per-day details panel. Closing only collapses it and returns. Opening
            /// clears the panel and rebuilds the table, so each opening shows the runs current at
            /// that moment.
            /// </summary>
            internal void RunDetail(object sender,System.Windows.RoutedEventArgs e)
            {
                // Each tuple holds the header text, the row dictionary key and the star width.
                // Game columns are added only when general is set, and they use keys Game0…GameN
                // that follow StatisticGames indexes, so the row builder must fill the same keys.
                if(details.Visibility==System.Windows.Visibility.Visible){details.Visibility=System.Windows.Visibility.Collapsed;more.Content="Подробнее по дням ▾";return;}details.Children.Clear();details.Visibility=System.Windows.Visibility.Visible;more.Content="Скрыть подробности ▴";var table=gameScope.stats.scope.window.RunHistoryTable();table.Columns.Clear();table.MaxHeight=430;table.ColumnHeaderHeight=58;table.RowHeight=46;table.ColumnHeaderStyle=new System.Windows.Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),table.ColumnHeaderStyle){Setters={new System.Windows.Setter(System.Windows.Controls.Control.HorizontalContentAlignmentProperty,System.Windows.HorizontalAlignment.Stretch),new System.Windows.Setter(System.Windows.Controls.Control.VerticalContentAlignmentProperty,System.Windows.VerticalAlignment.Center),new System.Windows.Setter(System.Windows.Controls.Control.PaddingProperty,new System.Windows.Thickness(12,10,12,10))}};var titles=new List<(string,string,double)>{("Дата","Date",1.2),("Всего","Count",1)};if(general){for(int i=0;i<StatisticGames.Length;i++)titles.Add((StatisticGames[i],$"Game{i}",1.5));}titles.AddRange(new[]{("Опыт","Experience",1.0),("Конфеты","Candy",1.0),("Время","Time",1.4)});
                // Date is left-aligned, the Experience, Candy and Time totals are right-aligned,
                // and every other column, Count and game counts included, is centred.
                foreach(var title in titles){bool date=title.Item2=="Date",fullNumber=title.Item2 is "Experience" or "Candy" or "Time";
                var align=date?System.Windows.TextAlignment.Left:fullNumber?System.Windows.TextAlignment.Right:System.Windows.TextAlignment.Center;
                var style=new System.Windows.Style(typeof(System.Windows.Controls.TextBlock)){Setters={new System.Windows.Setter(System.Windows.FrameworkElement.VerticalAlignmentProperty,System.Windows.VerticalAlignment.Center),new System.Windows.Setter(System.Windows.FrameworkElement.MarginProperty,new System.Windows.Thickness(12,0,12,0)),new System.Windows.Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty,align)}};if(title.Item2=="Candy")style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.ForegroundProperty,Brush("#74D99A")));if(title.Item2=="Count")style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.FontWeightProperty,System.Windows.FontWeights.SemiBold));
                var header=new System.Windows.Controls.TextBlock{Text=title.Item1,TextWrapping=System.Windows.TextWrapping.Wrap,TextAlignment=align,VerticalAlignment=System.Windows.VerticalAlignment.Center};
                // The binding path "[key]" reads each row through the Dictionary<string,string>
                // indexer. Minimum widths are 110 for Date, 95 for the three totals, 70 for Count
                // and 115 for each game column.
                table.Columns.Add(new System.Windows.Controls.DataGridTextColumn{Header=header,Binding=new System.Windows.Data.Binding($"[{title.Item2}]"),ElementStyle=style,Width=new System.Windows.Controls.DataGridLength(title.Item3,System.Windows.Controls.DataGridLengthUnitType.Star),MinWidth=date?110:fullNumber?95:title.Item2=="Count"?70:115});}
                var history=gameScope.stats.history;var now=gameScope.stats.now;
                // The first row date is the earliest local finish date in history, or today when
                // history is empty. Every history run must have Finished set.
                var first=history.Length==0?now.Date:history.Min(r=>r.Finished!.Value.ToLocalTime().Date);
                // Builds one row per calendar day from first through today, newest first. For
                // example, if first is three days before today, Range(0,4) reversed gives offsets
                // 3,2,1,0, so today is the top row. Math.Max(1,…) keeps at least one row. Counts
                // and sums come from runs, while history only sets the date range. Every value is
                // preformatted as a string with N0 grouping, except Time, which goes through
                // FarmEstimates.Duration.
                table.ItemsSource=Enumerable.Range(0,Math.Max(1,(now.Date-first).Days+1)).Reverse().Select(offset=>{var day=first.AddDays(offset);var current=runs.Where(r=>r.Finished!.Value.ToLocalTime().Date==day).ToArray();var data=new Dictionary<string,string>{["Date"]=day.ToString("dd.MM.yyyy"),["Count"]=current.Length.ToString("N0"),["Experience"]=current.Sum(r=>r.Experience??0).ToString("N0"),["Candy"]=current.Sum(RunStatistics.CandyValue).ToString("N0"),["Time"]=FarmEstimates.Duration(current.Sum(RunStatistics.Seconds))};for(int i=0;i<StatisticGames.Length;i++)data["Game"+i]=current.Count(r=>r.Game==StatisticGames[i]).ToString("N0");return data;}).ToArray();details.Children.Add(table);
            }
        }

        /// <summary>
        /// Period filter chosen by row. Row 1 keeps runs finished today, row 2 keeps the last seven
        /// local days including today (today minus 6 onward), and any other row keeps all runs.
        /// Dates are compared after converting Finished to local time.
        /// </summary>
        private sealed class RunPeriod
        {
            public int row;
            public StatisticsCard owner;
            internal bool Matches(RunStatistics.Run r)
            {
                if(row==1)return r.Finished!.Value.ToLocalTime().Date==owner.gameScope.stats.now.Date;
                if(row==2)return r.Finished!.Value.ToLocalTime().Date>=owner.gameScope.stats.now.Date.AddDays(-6);
                return true;
            }
        }

        /// <summary>
        /// Candy total for one day's runs of a single game, computed by StatisticsContext.Candy on
        /// the runs in point that match that game.
        /// </summary>
        private sealed class DayGameValue
        {
            public (DateTime,RunStatistics.Run[]) point;
            public StatisticsContext scope;
            internal double Value(string game)=>scope.Candy(point.Item2.Where(r=>r.Game==game));
        }

        /// <summary>
        /// index must be a valid position in StatisticGames, or Matches throws.
        /// </summary>
        private sealed class GameIndexFilter
        {
            public int index;
            internal bool Matches(RunStatistics.Run r)=>r.Game==StatisticGames[index];
        }

        /// <summary>
        /// Produces "game: n", where n is the number of runs in this day's point whose Game equals
        /// game.
        /// </summary>
        private sealed class DayGameLabel
        {
            public (DateTime,RunStatistics.Run[]) point;
            internal string Label(string game)=>$"{game}: {point.Item2.Count(r=>r.Game==game)}";
        }

        /// <summary>
        /// Per-card state shared by the helpers above. Day(d) is the date d days after first, and
        /// Runs(day) pairs that date with the filtered runs finishing on that local date, which is
        /// the same tuple shape that DayGameValue and DayGameLabel hold.
        /// </summary>
        private sealed class StatsScope
        {
            public DateTimeOffset now;
            public RunStatistics.Run[] history;
            public DateTime first;
            public RunStatistics.Run[] filtered;
            public StatisticsContext scope;
            internal DateTime Day(int d)=>first.AddDays(d);
            internal (DateTime,RunStatistics.Run[]) Runs(DateTime day)=>(day,filtered.Where(r=>r.Finished!.Value.ToLocalTime().Date==day).ToArray());
        }

        private sealed class GameScope
        {
            public string game;
            public StatsScope stats;
            internal bool Matches(RunStatistics.Run r)=>r.Game==game;
        }

        /// <summary>
        /// Segmented selector state. Paint slides the thumb by 64 units per index, so segments are
        /// assumed to be 64 wide; selected 2 gives X=128. It colours the selected button Accent and
        /// all others Muted.
        /// </summary>
        private sealed class StatsSelector
        {
            public System.Windows.Shapes.Rectangle thumb;
            public System.Windows.Media.TranslateTransform slide;
            public int selected;
            public List<System.Windows.Controls.Button> buttons;
            public Action<int> changed;
            internal void Paint(){thumb.Fill=ValviNor.UI.AppTheme.Token("Active");slide.X=selected*64;for(int i=0;i<buttons.Count;i++)buttons[i].Foreground=ValviNor.UI.AppTheme.Token(i==selected?"Accent":"Muted");}
        }

        private sealed class StatsChoice
        {
            public int choice;
            public StatsSelector selector;
            /// <summary>
            /// A click on the already selected choice returns early, so changed is not raised
            /// again. Otherwise the selector updates selected, repaints, and only then notifies.
            /// </summary>
            internal void Click(object sender,System.Windows.RoutedEventArgs e){if(selector.selected==choice)return;selector.selected=choice;selector.Paint();selector.changed(choice);}
        }

        private sealed class RoleSwitch
        {
            public MainWindow window;
            public System.Windows.Controls.StackPanel survivor;
            public System.Windows.Controls.StackPanel killer;
            public List<System.Windows.Controls.Primitives.ToggleButton> buttons;
            /// <summary>
            /// Stores the role on window.trapKillerSettings and shows exactly one of the two
            /// panels. Button index 1 stands for killer and every other index for survivor:
            /// i==1==isKiller parses as (i==1)==isKiller, so with isKiller false only button 0 is
            /// checked.
            /// </summary>
            internal void Role(bool isKiller)
            {
                window.trapKillerSettings=isKiller;survivor.Visibility=isKiller?System.Windows.Visibility.Collapsed:System.Windows.Visibility.Visible;killer.Visibility=isKiller?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
                for(int i=0;i<buttons.Count;i++){bool on=i==1==isKiller;buttons[i].IsChecked=on;buttons[i].Background=Brush(on?"#173C29":"#141824");buttons[i].BorderBrush=Brush(on?"#15964A":"#292E3F");}
            }
        }

        private sealed class RoleChoice
        {
            public bool role;
            public RoleSwitch owner;
            internal void Click(object sender,System.Windows.RoutedEventArgs e)=>owner.Role(role);
        }

        private sealed class AutoSpawnControls
        {
            public System.Windows.Controls.StackPanel panel;
            public MainWindow window;
            public System.Windows.Controls.Slider delay;
            public System.Windows.Controls.TextBlock value;
            public System.Windows.Controls.ComboBox point;
            public System.Windows.Controls.TextBlock status;
            public System.Windows.Threading.DispatcherTimer refresh;

            /// <summary>
            /// Appends a white section heading with 14 above and 8 below to the panel.
            /// </summary>
            internal void Section(string text) => panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = text,
                Margin = new System.Windows.Thickness(0, 14, 0, 8),
                Foreground = System.Windows.Media.Brushes.White
            });

            /// <summary>
            /// The auto-reconnect and auto-spawn flags reach the bridge only when
            /// window.SessionAllowed is true, while delay and point pass through unchanged. Demo
            /// mode skips bridge.WriteOptions, but the settings are still saved through
            /// window.Save.
            /// </summary>
            internal void Save()
            {
                var bridge = CefBridgeRuntime.Shared;
                bridge.AutoReconnectEnabled = window.SessionAllowed && window.settings.AutoReconnectEnabled;
                bridge.AutoSpawnEnabled = window.SessionAllowed && window.settings.AutoSpawnEnabled;
                bridge.AutoSpawnDelay = window.settings.AutoSpawnDelay;
                bridge.AutoSpawnPoint = window.settings.AutoSpawnPoint;
                if (!window.demoMode) bridge.WriteOptions();
                window.Save();
            }

            internal void Enable(object sender,System.Windows.RoutedEventArgs e){window.settings.AutoSpawnEnabled=true;Save();}
            internal void Disable(object sender,System.Windows.RoutedEventArgs e){window.settings.AutoSpawnEnabled=false;Save();}
            /// <summary>
            /// Rounds the slider to one decimal and saves on every value change. For example, 2.46
            /// becomes 2.5 and is shown as "2.5 с".
            /// </summary>
            internal void DelayChanged(object sender,System.Windows.RoutedPropertyChangedEventArgs<double> e){window.settings.AutoSpawnDelay=Math.Round(delay.Value,1);value.Text=$"{window.settings.AutoSpawnDelay:0.0} с";Save();}
            /// <summary>
            /// A stored point of "station_south" matches the option tagged "station", so the combo
            /// box selects that item. PointChanged then stores the tag, so choosing it again writes
            /// "station".
            /// </summary>
            internal bool IsCurrent(System.Windows.Controls.ComboBoxItem option)=>(string)option.Tag==(window.settings.AutoSpawnPoint=="station_south"?"station":window.settings.AutoSpawnPoint);
            internal void PointChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e){window.settings.AutoSpawnPoint=(string)((System.Windows.Controls.ComboBoxItem)point.SelectedItem).Tag;Save();}
            /// <summary>
            /// Polls the bridge's automation status into the label. The timer runs only between
            /// Loaded and Unloaded.
            /// </summary>
            internal void Tick(object sender,EventArgs e)=>status.Text=CefBridgeRuntime.Shared.SessionAutomationStatus;
            internal void Loaded(object sender,System.Windows.RoutedEventArgs e)=>refresh.Start();
            internal void Unloaded(object sender,System.Windows.RoutedEventArgs e)=>refresh.Stop();
        }

        private sealed class FishingHotkey
        {
            public MainWindow window;
            public System.Windows.Controls.Button button;
            public System.Windows.Controls.TextBlock status;
            public System.Windows.Threading.DispatcherTimer timer;

            /// <summary>
            /// Leaves assign mode and shows the current fishing hotkey text on the button.
            /// </summary>
            internal void Reset(){window.fishingAssigning=false;button.Content=RelogKeyText(window.settings.FishingFinishHotkey);}
            internal void Assign(object sender,System.Windows.RoutedEventArgs e){window.fishingAssigning=true;button.Content="Нажмите клавишу…";button.Focus();}
            internal void LostFocus(object sender,System.Windows.Input.KeyboardFocusChangedEventArgs e)=>Reset();
            /// <summary>
            /// Acts only while assign mode is on and marks the key as handled. For Alt combinations
            /// WPF reports Key.System, so the real key is taken from SystemKey.
            /// </summary>
            internal void KeyDown(object sender,System.Windows.Input.KeyEventArgs e)
            {
                if(!window.fishingAssigning)return;
                e.Handled=true;var key=e.Key==System.Windows.Input.Key.System?e.SystemKey:e.Key;
                // Lone Shift, Ctrl, Alt (LeftShift…RightAlt in the Key enum) and Win keys are
                // ignored, so capture keeps waiting for a non-modifier key. Escape cancels without
                // saving.
                if((key is System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin)||(key is>=System.Windows.Input.Key.LeftShift and<=System.Windows.Input.Key.RightAlt))return;
                if(key==System.Windows.Input.Key.Escape){Reset();return;}
                // Modifier bitmask: Alt=1, Ctrl=2, Shift=4, Win=8. For example, Ctrl+Shift+F gives
                // 6.
                var modifier=System.Windows.Input.Keyboard.Modifiers;int mods=(modifier.HasFlag(System.Windows.Input.ModifierKeys.Alt)?1:0)|(modifier.HasFlag(System.Windows.Input.ModifierKeys.Control)?2:0)|(modifier.HasFlag(System.Windows.Input.ModifierKeys.Shift)?4:0)|(modifier.HasFlag(System.Windows.Input.ModifierKeys.Windows)?8:0);
                // Delete with no modifiers stores code 0, which clears the hotkey. Any other key
                // becomes its Win32 virtual-key code.
                int code=key==System.Windows.Input.Key.Delete&&mods==0?0:System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
                // Rejects a key and modifier pair already used by any relog hotkey or by the
                // overlay hotkey. Capture stays in assign mode so the user can press another key.
                if(code!=0&&(window.settings.RelogHotkeys.Any(x=>x.Value.Key==code&&x.Value.Modifiers==mods)||(window.settings.OverlayHotkeyKey==code&&window.settings.OverlayHotkeyModifiers==mods))){button.Content="Клавиша уже назначена";return;}
                window.settings.FishingFinishHotkey=new RelogHotkey{Key=code,Modifiers=mods};window.Save();window.fishingCommandStatus=code==0?"Клавиша не назначена.":$"Нажмите {RelogKeyText(window.settings.FishingFinishHotkey)} в открытой мини-игре рыбалки.";Reset();
            }
            internal void Tick(object sender,EventArgs e)=>status.Text=window.fishingCommandStatus;
            internal void Loaded(object sender,System.Windows.RoutedEventArgs e)=>timer.Start();
            /// <summary>
            /// Stops polling and resets, so leaving the view never leaves capture mode active.
            /// </summary>
            internal void Unloaded(object sender,System.Windows.RoutedEventArgs e){timer.Stop();Reset();}
        }

        private sealed class FishingMode
        {
            public MainWindow window;
            public System.Windows.Controls.Button shore;
            public System.Windows.Controls.Button boat;
            public System.Windows.Controls.StackPanel cargo;

            /// <summary>
            /// Writes the mode to both settings and FishingStatistics.BoatMode, swaps the
            /// Active/Canvas and Accent/Muted tokens between the two buttons, and shows the cargo
            /// panel only in boat mode. It does not save, which lets it repaint initial state; the
            /// click handlers save afterwards.
            /// </summary>
            internal void SetMode(bool on)
            {
                window.settings.FishingBoatMode=on;FishingStatistics.BoatMode=on;
                shore.Background=ValviNor.UI.AppTheme.Token(on?"Canvas":"Active");boat.Background=ValviNor.UI.AppTheme.Token(on?"Active":"Canvas");
                shore.Foreground=ValviNor.UI.AppTheme.Token(on?"Muted":"Accent");boat.Foreground=ValviNor.UI.AppTheme.Token(on?"Accent":"Muted");
                cargo.Visibility=on?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
            }
            internal void Shore(object sender,System.Windows.RoutedEventArgs e){SetMode(false);window.Save();}
            internal void Boat(object sender,System.Windows.RoutedEventArgs e){SetMode(true);window.Save();}
        }

        private sealed partial class AutoPasswordControls
        {
            public System.Windows.Controls.Border border;
            /// <summary>
            /// Guard set while one field is copied into the other, so the change handler of the
            /// target field does not copy the value back.
            /// </summary>
            public bool syncing;
            public System.Windows.Controls.CheckBox reveal;
            public System.Windows.Controls.PasswordBox password;
            public System.Windows.Controls.TextBox plain;
            public MainWindow window;
            public System.Windows.Controls.TextBlock state;

            internal void FocusChanged(object sender,System.Windows.DependencyPropertyChangedEventArgs e)=>border.BorderBrush=ValviNor.UI.AppTheme.Token(border.IsKeyboardFocusWithin?"Accent":"Line");
            /// <summary>
            /// Mirrors plain text into the password box only while reveal is checked.
            /// </summary>
            internal void PlainChanged(object sender,System.Windows.Controls.TextChangedEventArgs e){if(syncing||!reveal.IsChecked.GetValueOrDefault())return;syncing=true;password.Password=plain.Text;syncing=false;}
            internal void PasswordChanged(object sender,System.Windows.RoutedEventArgs e){if(syncing||!reveal.IsChecked.GetValueOrDefault())return;syncing=true;plain.Text=password.Password;syncing=false;}
            internal void Reveal(object sender,System.Windows.RoutedEventArgs e)
            {
                // Copies the password into the text box under the guard, then swaps visibility and
                // puts the caret at the end of the text.
                syncing=true;plain.Text=password.Password;syncing=false;
                password.Visibility=System.Windows.Visibility.Collapsed;plain.Visibility=System.Windows.Visibility.Visible;plain.Focus();plain.CaretIndex=plain.Text.Length;
            }
            internal void Conceal(object sender,System.Windows.RoutedEventArgs e)
            {
                plain.Visibility=System.Windows.Visibility.Collapsed;password.Visibility=System.Windows.Visibility.Visible;
                // Clears the visible copy once it is hidden. The guard stops PlainChanged from
                // writing that empty text into the password box.
                syncing=true;plain.Clear();syncing=false;password.Focus();
            }
            /// <summary>
            /// Follows the same pattern as the auto-spawn Save: the enabled flags depend on
            /// window.SessionAllowed, the secret is copied as is, and bridge options are written
            /// only outside demo mode.
            /// </summary>
            internal void Save()
            {
                var bridge=CefBridgeRuntime.Shared;
                bridge.AutoReconnectEnabled=window.SessionAllowed&&window.settings.AutoReconnectEnabled;
                bridge.AutoPasswordEnabled=window.SessionAllowed&&window.settings.AutoPasswordEnabled;
                bridge.AutoPasswordSecret=window.settings.AutoPasswordSecret;
                if(!window.demoMode)bridge.WriteOptions();
                window.Save();
            }
        }
    }
}
