/*
 * Builds parts of the main window's settings menu and handles its hotkeys. It imports a
 * configuration file, draws the marker legend and the marker-mode rows for each quest page, drives
 * the overlay visibility switch and the dialog that captures the overlay's global hotkey, and
 * polls keyboard state for relog bindings. Every overlay hotkey change goes through
 * ConfigureOverlayHotkey, which registers a system-wide hotkey on the window handle and keeps
 * overlayHotkeyRegistered and overlayHotkeyError in step. TickRelogHotkeys expects to be called
 * repeatedly with a millisecond timestamp. It detects new key presses through relogDown and keeps
 * at most one relog request pending in the shared CEF bridge state.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Forms;
using System.Linq;
using Brush = System.Windows.Media.Brush;
using ValviNor.UI;
using ValviNor;


namespace ValviNor;

public sealed partial class MainWindow : System.Windows.Forms.Form
{
    /// <summary>
    /// Replaces the object list with one parsed from the chosen file. Settings.AddNewObjects runs
    /// on the imported list before it is assigned; after that the rows are rebuilt and the settings
    /// saved. A cancelled dialog changes nothing. Only the listed exception types are caught and
    /// shown in a message box; any other exception propagates.
    /// </summary>
    private void Import()
    {
        using var dialog = new OpenFileDialog { Title = "Конфигурация Thelupa", Filter = "Все файлы|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try { var imported = Settings.Import(File.ReadAllText(dialog.FileName)); Settings.AddNewObjects(imported); settings.Objects = imported; FillRows(); Save(); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or JsonException or FormatException or KeyNotFoundException or InvalidOperationException) { System.Windows.Forms.MessageBox.Show(this, "Не удалось импортировать конфиг: " + ex.Message, "zenravia"); }
    }
    /// <summary>
    /// Returns a wrapping row of three colored chips (hide, auto/show, always), each followed by a
    /// gray explanation. When quest is true, the explanations use wording about quest progress. The
    /// last entry ends with a period and the others with a comma, so the row reads as one sentence.
    /// </summary>
    private System.Windows.UIElement MarkerModeLegend(bool quest=false)
    {
        var panel=new System.Windows.Controls.WrapPanel{ Margin=new System.Windows.Thickness(0,8,0,18) };
        // Each tuple holds the chip label, the chip background, the chip text color and the
        // explanation text.
        foreach(var mode in new[]{("Скрыть","#F1F3F9","#161C26","не показывать"),("Авто / Показать","#15964A","#FFFFFF",quest?"по условиям заданий":"по условиям игры"),("Всегда","#B92D3B","#FFFFFF",quest?"независимо от прогресса задания":"независимо от состояния персонажа и объектов")})
        {
            var item=new System.Windows.Controls.StackPanel{ Orientation=System.Windows.Controls.Orientation.Horizontal };
            item.Children.Add(new System.Windows.Controls.Border{ Background=Brush(mode.Item2),CornerRadius=new System.Windows.CornerRadius(6),Padding=new System.Windows.Thickness(10,4,10,4),VerticalAlignment=System.Windows.VerticalAlignment.Center,Child=new System.Windows.Controls.TextBlock{Text=mode.Item1,Foreground=Brush(mode.Item3),FontSize=11,FontWeight=System.Windows.FontWeights.SemiBold}});
            item.Children.Add(new System.Windows.Controls.TextBlock{ Text=" — "+mode.Item4+(mode.Item1=="Всегда"?".":", "),Foreground=Brush("#9299AD"),FontSize=12,VerticalAlignment=System.Windows.VerticalAlignment.Center,Margin=new System.Windows.Thickness(0,0,8,0)});
            panel.Children.Add(item);
        }
        return panel;
    }
    /// <summary>
    /// The mining view gets the same settings object and Save callback, so its edits are persisted
    /// the same way.
    /// </summary>
    internal System.Windows.UIElement CreateMiningSettings()
        => new MiningModuleView(settings, Save, 0);

    /// <summary>
    /// Tries to bind key plus modifiers as the global overlay hotkey and reports whether it worked.
    /// The current registration is released first because the same id is reused. Key 0 means no
    /// hotkey: nothing is registered, zeros are stored and the call succeeds. A key outside 1–254,
    /// a modifier bit above the low four, or a failed RegisterHotKey (for example, a combination
    /// another program holds) leaves the settings unchanged, registers the previous binding again
    /// if there was one, sets the error text and returns false.
    /// </summary>
    private bool ConfigureOverlayHotkey(int key,int modifiers)
    {
        // The old binding is saved before anything changes so a failed attempt can restore it.
        var previousKey=settings.OverlayHotkeyKey;
        var previousModifiers=settings.OverlayHotkeyModifiers;
        if(overlayHotkeyRegistered)UnregisterHotKey(Handle,OverlayHotkeyId);
        overlayHotkeyRegistered=false;
        overlayHotkeyError="";
        // The checks short-circuit, so for modifiers 16 the mask test fails and RegisterHotKey is
        // never called. The 0x4000 added to the modifiers is the Win32 no-repeat flag, so holding
        // the key down does not fire the hotkey repeatedly.
        if(key!=0 &&(key<1 || key>254 || (modifiers & ~15)!=0
            || !RegisterHotKey(Handle,OverlayHotkeyId,(uint)(modifiers|0x4000),(uint)key)))
        {
            if(previousKey!=0)overlayHotkeyRegistered=RegisterHotKey(Handle,OverlayHotkeyId,(uint)(previousModifiers|0x4000),(uint)previousKey);
            overlayHotkeyError="Сочетание недоступно. Выберите другую клавишу.";
            return false;
        }
        // The flag is true only when a real key was registered; for key 0 nothing is registered.
        overlayHotkeyRegistered=key!=0;
        settings.OverlayHotkeyKey=key;
        settings.OverlayHotkeyModifiers=modifiers;
        return true;
    }
    /// <summary>
    /// Builds the button caption from the stored binding, with modifiers in the fixed order Ctrl,
    /// Alt, Shift, Win, then the key name. For example, modifiers 6 (2|4) with F6 gives "Ctrl +
    /// Shift + F6". The key name comes from KeysConverter and falls back to the number; key 0 gives
    /// the prompt to assign a key.
    /// </summary>
    private string OverlayHotkeyText()
    {
        if(settings.OverlayHotkeyKey==0)return "Назначить клавишу";
        var parts=new List<string>();
        var modifiers=settings.OverlayHotkeyModifiers;
        if((modifiers & 2)!=0)parts.Add("Ctrl");
        if((modifiers & 1)!=0)parts.Add("Alt");
        if((modifiers & 4)!=0)parts.Add("Shift");
        if((modifiers & 8)!=0)parts.Add("Win");
        parts.Add(new KeysConverter().ConvertToString((Keys)settings.OverlayHotkeyKey) ?? settings.OverlayHotkeyKey.ToString());
        return string.Join(" + ",parts);
    }
    /// <summary>
    /// Adds the overlay card. It holds a switch kept in step with the source checkbox and with
    /// overlay.DisplayEnabled, plus a button that opens the hotkey dialog. Building the card also
    /// forces the overlay display to match the source checkbox. The switch toggles on a click or on
    /// a horizontal swipe; a swipe is a drag of more than 5 px between press and release.
    /// </summary>
    private void BuildOverlayControl(System.Windows.Forms.CheckBox source)
    {
        var panel=Stack();
        var visibility=new System.Windows.Controls.Primitives.ToggleButton{IsChecked=source.Checked,Style=(Style)harvestMenu.FindResource("OverlayVisibilitySwitch"),VerticalAlignment=System.Windows.VerticalAlignment.Center};
        System.Windows.Automation.AutomationProperties.SetName(visibility,"Отобразить или скрыть игровой оверлей");
        System.Windows.Point? dragStart=null;
        var dragged=false;
        // Capturing the mouse keeps move and release events coming to the switch even if the
        // pointer leaves it during a swipe.
        visibility.PreviewMouseLeftButtonDown+=(_,e)=>{ dragStart=e.GetPosition(visibility); dragged=false; visibility.CaptureMouse(); };
        visibility.PreviewMouseMove+=(_,e)=>{ if(dragStart is {} start && e.LeftButton==MouseButtonState.Pressed && Math.Abs(e.GetPosition(visibility).X-start.X)>5) dragged=true; };
        // After a swipe the state is flipped here and the event is marked handled, so the button's
        // own click handling does not toggle it a second time. A plain click toggles in the normal
        // way.
        // Capture is released last: its lost-capture handler clears the drag start this check reads.
        visibility.PreviewMouseLeftButtonUp+=(_,e)=>{ if(dragStart is {} && dragged){ visibility.IsChecked=!visibility.IsChecked; e.Handled=true; } dragStart=null; visibility.ReleaseMouseCapture(); };
        visibility.LostMouseCapture+=(_,_)=>dragStart=null;
        visibility.Checked+=(_,_)=>overlay.DisplayEnabled=true;
        visibility.Unchecked+=(_,_)=>overlay.DisplayEnabled=false;
        // Attached only while the switch is loaded, so a rebuilt menu leaves no handler on the
        // long-lived overlay.
        Action<bool> shown=_=>visibility.IsChecked=overlay.DisplayEnabled;
        visibility.Loaded+=(_,_)=>{ visibility.IsChecked=overlay.DisplayEnabled; overlay.DisplayChanged+=shown; };
        visibility.Unloaded+=(_,_)=>overlay.DisplayChanged-=shown;
        overlay.DisplayEnabled=source.Checked;
        // A change in the source checkbox sets the switch, and the switch's Checked or Unchecked
        // handler then updates the overlay. The handler is also recorded in menuSubscriptions so
        // it can be detached through that list.
        EventHandler update=(_,_)=>visibility.IsChecked=source.Checked;
        source.CheckedChanged+=update;
        menuSubscriptions.Add(()=>source.CheckedChanged-=update);
        var grid=new Grid{ Margin=new System.Windows.Thickness(0,22,0,0)};
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition{ Width=GridLength.Auto});
        grid.Children.Add(new TextBlock{ Text="Горячая клавиша",FontSize=12,Foreground=Brush("#9299AD"),VerticalAlignment=System.Windows.VerticalAlignment.Center});
        var hotkeyPanel=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
        Grid.SetColumn(hotkeyPanel,1);
        var assign=new System.Windows.Controls.Button{Content=OverlayHotkeyText(),MinWidth=180};
        // The callback refreshes the caption once the dialog changes the binding. Escape does not
        // call it, because the binding stays the same.
        assign.Click+=(_,_)=>ShowOverlayHotkeyDialog(()=>assign.Content=OverlayHotkeyText());
        hotkeyPanel.Children.Add(assign);
        grid.Children.Add(hotkeyPanel);
        panel.Children.Add(grid);
        AddCard("Игровой оверлей","Скрывает и отображает все элементы программы поверх игры.",panel,visibility);
    }
    /// <summary>
    /// Lays a covering panel over the menu's root grid and takes the next key press as the overlay
    /// hotkey. It returns silently unless the menu content is a Border whose child is a Grid. The
    /// global hotkey is unregistered while the dialog is open, so pressing the current combination
    /// reaches the dialog instead of firing. The element that had focus is remembered so Escape can
    /// restore it.
    /// </summary>
    private void ShowOverlayHotkeyDialog(Action changed)
    {
        if(harvestMenu?.Content is not Border window || window.Child is not Grid root)return;
        var previous=Keyboard.FocusedElement;
        if(overlayHotkeyRegistered)UnregisterHotKey(Handle,OverlayHotkeyId);
        overlayHotkeyRegistered=false;
        // This semi-transparent layer spans 3 rows and 2 columns and sits at z-index 100, so it
        // covers the menu and takes clicks meant for controls beneath it.
        var overlay=new Grid{ Background=Brush("#B5090B12")};
        Grid.SetRowSpan(overlay,3);
        Grid.SetColumnSpan(overlay,2);
        System.Windows.Controls.Panel.SetZIndex(overlay,100);
        var card=Stack();
        card.Children.Add(new TextBlock{ Text="Горячая клавиша",FontSize=21,FontWeight=System.Windows.FontWeights.SemiBold});
        card.Children.Add(new TextBlock{ Text="Игровой оверлей",Foreground=Brush("#74D99A"),Margin=new System.Windows.Thickness(0,8,0,22)});
        var capture=Stack();
        capture.Children.Add(new TextBlock{ Text="Нажмите клавишу или сочетание",FontWeight=System.Windows.FontWeights.SemiBold,FontSize=15,HorizontalAlignment=System.Windows.HorizontalAlignment.Center});
        capture.Children.Add(new TextBlock{ Text="Например: F6, NumPad 1 или Ctrl + Q",Foreground=Brush("#9299AD"),FontSize=11,Margin=new System.Windows.Thickness(0,9,0,0),HorizontalAlignment=System.Windows.HorizontalAlignment.Center});
        card.Children.Add(new Border{Background=Brush("#14251C"),BorderBrush=Brush("#294C38"),BorderThickness=new System.Windows.Thickness(1),CornerRadius=new System.Windows.CornerRadius(10),Padding=new System.Windows.Thickness(18),Child=capture});
        foreach(var item in new[]{("Del","Убрать горячую клавишу"),("Esc","Отменить назначение")})
        {
            var row=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new System.Windows.Thickness(0,14,0,0)};
            row.Children.Add(new Border{Background=Brush("#242B40"),BorderBrush=Brush("#4C536B"),BorderThickness=new System.Windows.Thickness(1,1,1,3),CornerRadius=new System.Windows.CornerRadius(5),Padding=new System.Windows.Thickness(9,4,9,4),Child=new TextBlock{Text=item.Item1,FontFamily=new System.Windows.Media.FontFamily("Consolas"),FontWeight=System.Windows.FontWeights.SemiBold}});
            row.Children.Add(new TextBlock{Text=item.Item2,Foreground=Brush("#B6BDD0"),VerticalAlignment=System.Windows.VerticalAlignment.Center,Margin=new System.Windows.Thickness(12,0,0,0)});
            card.Children.Add(row);
        }
        var error=new TextBlock{Foreground=Brush("#F87171"),Margin=new System.Windows.Thickness(0,14,0,0),FontSize=11,TextWrapping=System.Windows.TextWrapping.Wrap};
        card.Children.Add(error);
        var dialog=new Border{Focusable=true,Width=440,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center,Background=Brush("#161B29"),BorderBrush=Brush("#294C38"),BorderThickness=new System.Windows.Thickness(1),CornerRadius=new System.Windows.CornerRadius(16),Padding=new System.Windows.Thickness(28),Child=card};
        // Every key is marked handled so none reaches the menu. Keys pressed with Alt arrive as
        // Key.System, so the real key is read from SystemKey.
        dialog.PreviewKeyDown+=(_,keyEvent)=>{
            keyEvent.Handled=true;
            var key=keyEvent.Key==System.Windows.Input.Key.System ? keyEvent.SystemKey : keyEvent.Key;
            // Escape registers the stored binding again (it was released when the dialog opened)
            // and closes without calling changed.
            if(key==System.Windows.Input.Key.Escape){ ConfigureOverlayHotkey(settings.OverlayHotkeyKey,settings.OverlayHotkeyModifiers); if(previous is System.Windows.IInputElement previousElement)System.Windows.Input.Keyboard.Focus(previousElement); root.Children.Remove(overlay); return; }
            // Delete or Backspace clears the binding. ConfigureOverlayHotkey(0,0) always succeeds
            // and stores zeros.
            if(key==System.Windows.Input.Key.Delete||key==System.Windows.Input.Key.Back){ ConfigureOverlayHotkey(0,0); changed(); root.Children.Remove(overlay); return; }
            // A modifier pressed alone is ignored, so the dialog keeps waiting for the main key
            // while modifiers are held.
            if(key==System.Windows.Input.Key.LeftShift||key==System.Windows.Input.Key.RightShift||key==System.Windows.Input.Key.LeftCtrl||key==System.Windows.Input.Key.RightCtrl||key==System.Windows.Input.Key.LeftAlt||key==System.Windows.Input.Key.RightAlt||key==System.Windows.Input.Key.LWin||key==System.Windows.Input.Key.RWin)return;
            // RegisterHotKey and the settings expect a Win32 virtual key, not a WPF Key. The
            // modifier bits below use the same layout the caption helpers label: 1 Alt, 2 Ctrl, 4
            // Shift, 8 Win.
            var virtualKey=KeyInterop.VirtualKeyFromKey(key);
            var modifiers=0;
            if(System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))modifiers|=2;
            if(System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt))modifiers|=1;
            if(System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))modifiers|=4;
            if(System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows))modifiers|=8;
            // On failure the dialog stays open and shows the error so another key can be tried; the
            // previous binding that ConfigureOverlayHotkey registered again is released while it does.
            if(!ConfigureOverlayHotkey(virtualKey,modifiers)){ error.Text=overlayHotkeyError; if(overlayHotkeyRegistered)UnregisterHotKey(Handle,OverlayHotkeyId); overlayHotkeyRegistered=false; return; }
            // Reached only when registration succeeded, so the caption is refreshed only for a
            // binding that took effect.
            changed();
            root.Children.Remove(overlay);
        };
        overlay.Children.Add(dialog);
        root.Children.Add(overlay);
        dialog.Focus();
        Keyboard.Focus(dialog);
    }
    /// <summary>
    /// Builds the marker card for one quest page chosen from the index; any index other than 5, 2
    /// or 1 falls back to the last page. Entries for which QuestMarkerOptions.Binary is true come
    /// first, and OrderBy is stable, so each group keeps its source order. Each row has a numbered
    /// badge, the name with a subtitle picked by substring, and a switch. Modes are stored in
    /// QuestMarkerModes under "page:key".
    /// </summary>
    private void BuildQuestMarkerModes(int index)
    {
        var page=index switch{5=>"cannibal",2=>"ship",1=>"cabin",_=>"cassette"};
        var panel=Stack();
        // The counter runs across all rows and is shown with two digits, so the third row reads
        // "03".
        var lightNumber=1;
        foreach(var entry in QuestMarkerOptions.ForPage(page).OrderBy(e=>QuestMarkerOptions.Binary(page,e.Key)?0:1))
        {
            var row=new Grid{ Margin=new System.Windows.Thickness(0,5,0,5),MinHeight=50};
            row.ColumnDefinitions.Add(new ColumnDefinition{ Width=new GridLength(46)});
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition{ Width=GridLength.Auto});
            var marker=new Border{ Width=32,Height=32,CornerRadius=new System.Windows.CornerRadius(8),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,VerticalAlignment=System.Windows.VerticalAlignment.Center,Background=ValviNor.UI.AppTheme.Token("Surface"),
                Child=new TextBlock{ Text=(lightNumber++).ToString("00"),FontSize=11,Foreground=ValviNor.UI.AppTheme.Token("Muted"),HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center}};
            var labels=new StackPanel{ VerticalAlignment=System.Windows.VerticalAlignment.Center,Margin=new System.Windows.Thickness(0,0,12,0)};
            labels.Children.Add(new TextBlock{ Text=entry.Name,FontSize=13});
            labels.Children.Add(new TextBlock{ Text=entry.Name.Contains("Сенобит")?"Персонаж мини-игры":entry.Name.Contains("Кодов")?"Объект взаимодействия":entry.Name.Contains("Цифр")?"Подсказки для прохождения":"Объект мини-игры",FontSize=10,Foreground=ValviNor.UI.AppTheme.Token("Muted"),Margin=new System.Windows.Thickness(0,4,0,0)});
            Grid.SetColumn(labels,1);
            var key=page+":"+entry.Key;
            // A missing entry defaults to 1, and out-of-range values are clamped, so a stored 5
            // shows as 2. A binary toggle treats any nonzero value as on and writes only 1 or 0,
            // never 2.
            var stored=settings.QuestMarkerModes.TryGetValue(key,out var mode) ? Math.Clamp(mode,0,2) : 1;
            System.Windows.UIElement switcher;
            if(QuestMarkerOptions.Binary(page,entry.Key))
            {
                var toggle=new System.Windows.Controls.Primitives.ToggleButton{IsChecked=stored!=0,Style=(Style)harvestMenu.FindResource("MarkerVisibilitySwitch")};
                toggle.Checked+=(_,_)=>{settings.QuestMarkerModes[key]=1;Save();};
                toggle.Unchecked+=(_,_)=>{settings.QuestMarkerModes[key]=0;Save();};
                switcher=toggle;
            }
            else switcher=MarkerModeSwitch(stored,v=>{settings.QuestMarkerModes[key]=v;Save();});
            Grid.SetColumn(switcher,2);
            row.Children.Add(marker);
            row.Children.Add(labels);
            row.Children.Add(switcher);
            panel.Children.Add(row);
            panel.Children.Add(new Border{ Height=1,Background=Brush("#232A37")});
        }
        // Inserting the slider at 0 and then the label at 0 puts the label above the slider, ahead
        // of all rows. The slider snaps to steps of 10 in 50–300. The handler is attached after
        // Value is set, so a stored value out of range is shown clamped but is written back only
        // once the slider moves.
        if(page=="cannibal")
        {
            var distance=new TextBlock{Text=$"Дистанция отображения ящиков: {settings.CannibalCrateDistance} м",FontSize=12,Margin=new System.Windows.Thickness(0,0,0,10)};
            var slider=new Slider{Minimum=50,Maximum=300,TickFrequency=10,IsSnapToTickEnabled=true,Value=Math.Clamp(settings.CannibalCrateDistance,50,300),Margin=new System.Windows.Thickness(0,0,0,18)};
            slider.ValueChanged+=(_,_)=>{settings.CannibalCrateDistance=(int)slider.Value;distance.Text=$"Дистанция отображения ящиков: {settings.CannibalCrateDistance} м";Save();};
            panel.Children.Insert(0,slider);
            panel.Children.Insert(0,distance);
        }
        // The cannibal page returns early. Its card header holds the CannibalShowMarkers checkbox,
        // and the auto-mode note below is not added.
        if(page=="cannibal")
        {
            var switchView=new System.Windows.Controls.CheckBox{IsChecked=settings.CannibalShowMarkers};
            switchView.Checked+=(_,_)=>{settings.CannibalShowMarkers=true;Save();};
            switchView.Unchecked+=(_,_)=>{settings.CannibalShowMarkers=false;Save();};
            AddCard("Подсветка объектов","Выберите, когда показывать объекты в игровом мире.",panel,FunctionSwitch(switchView));
            return;
        }
        // Other pages get a card with no header control, followed by a note tagged
        // "marker-mode-note".
        AddCard("Маркеры объектов","Выберите, когда показывать объекты в игровом мире.",panel,null);
        harvestMenu.PageContent.Children.Add(new System.Windows.Controls.TextBlock{ Tag="marker-mode-note",Text="✓  Авто — показывать объекты по условиям текущего задания.",FontSize=11,Foreground=ValviNor.UI.AppTheme.Token("Muted"),TextWrapping=System.Windows.TextWrapping.Wrap,Margin=new System.Windows.Thickness(0,0,0,18)});
    }
    /// <summary>
    /// Polls the relog bindings and queues a relog request on the shared CEF bridge. It first drops
    /// a request whose Expires time has passed. It clears any request and returns when the session
    /// is not allowed or the window is closing. It also cancels a request when the current
    /// account's server or nickname (compared case-insensitively) differs from the request.
    /// </summary>
    private void TickRelogHotkeys(long now)
    {
        var cef=CefBridgeRuntime.Shared;
        if(cef.Relog is {} active && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()>=active.Expires){cef.Relog=null;cef.RelogStatus="Время релога истекло. Выбранная точка могла быть недоступна.";cef.WriteOptions();}
        if(!SessionAllowed || closing){if(cef.Relog is not null){cef.Relog=null;cef.WriteOptions();}return;}
        if(cef.Relog is {} stale && GameAccounts.Current is {} current && (stale.Server!=current.Server || !stale.Nickname.Equals(current.Nickname,StringComparison.OrdinalIgnoreCase)))
        {
            cef.Relog=null;cef.RelogStatus="Персонаж или сервер изменился. Релог отменён.";cef.WriteOptions();
        }
        // Fresh means the latest frame has a nonzero window, was captured less than 1000 ms before
        // now, and that window is in the foreground. For example, with frameTimestamp 5000, now
        // 5800 passes the time check and now 6000 fails it.
        var fresh=latestFrame is {Window:not 0} f && now-frameTimestamp<1000 && Native.GetForegroundWindow()==f.Window;
        // Builds the held-modifier mask from live key state, using the bit layout of the bindings;
        // the high bit 0x8000 means the key is down now. Either Win key sets bit 8. Bindings must
        // match exactly, so Ctrl+F5 does not fire while Shift is also held.
        var modifiers=((Native.GetAsyncKeyState(0x12)&0x8000)!=0?1:0)|((Native.GetAsyncKeyState(0x11)&0x8000)!=0?2:0)|((Native.GetAsyncKeyState(0x10)&0x8000)!=0?4:0)|(((Native.GetAsyncKeyState(0x5B)|Native.GetAsyncKeyState(0x5C))&0x8000)!=0?8:0);
        foreach(var point in RelogPoints)
        {
            if(!settings.RelogHotkeys.TryGetValue(point.Key,out var binding) || binding.Key<1 || binding.Key>254)continue;
            var down=(Native.GetAsyncKeyState(binding.Key)&0x8000)!=0&&binding.Modifiers==modifiers;
            // relogDown holds the bindings that were down on the previous tick. Down and not was
            // marks a new press, so a held key fires only once.
            var was=relogDown.Contains(point.Key);
            if(down)relogDown.Add(point.Key);else relogDown.Remove(point.Key);
            if(down && !was && fresh && !relogAssigning && now-relogKeyAt>=1000 && cef.Relog is null)
            {
                // The cooldown time is set even when the request is refused for a missing password
                // or an unknown character. Refusal messages are therefore also limited to one per
                // 1000 ms.
                relogKeyAt=now;
                if(settings.AutoPasswordSecret.Length==0) cef.RelogStatus="Сначала сохраните игровой пароль в общих настройках «Сессии».";
                else if(GameAccounts.Current is not {} identity) cef.RelogStatus="Персонаж ещё не определён. Дождитесь входа в игру.";
                else { cef.Relog=new CefBridgeRuntime.RelogRequest(Guid.NewGuid().ToString("N"),point.Key,DateTimeOffset.UtcNow.AddMinutes(2).ToUnixTimeMilliseconds(),identity.Server,identity.Nickname); cef.RelogStatus="Релог → "+point.Name; cef.WriteOptions(); }
            }
        }
    }
    /// <summary>
    /// Formats a relog binding the same way OverlayHotkeyText formats the overlay binding. A null
    /// binding or key 0 gives the prompt to assign a key.
    /// </summary>
    private static string RelogKeyText(RelogHotkey? binding)
    {
        if(binding is null || binding.Key==0) return "Назначить клавишу";
        var parts=new List<string>();
        if((binding.Modifiers&2)!=0)parts.Add("Ctrl");if((binding.Modifiers&1)!=0)parts.Add("Alt");
        if((binding.Modifiers&4)!=0)parts.Add("Shift");if((binding.Modifiers&8)!=0)parts.Add("Win");
        parts.Add(new KeysConverter().ConvertToString((Keys)binding.Key)??binding.Key.ToString());
        return string.Join(" + ",parts);
    }
}
