using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using Zenravia.Support;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace ValviNor;

public sealed partial class MainWindow : Form
{
  /// <summary>
  /// Builds the escape-menu, streamer and background-focus cards. Every control saves settings as
  /// soon as it changes.
  /// </summary>
  private void BuildBasicMinimumPage()
  {
    BuildGameVolumeSettings();
    var escBox=new CheckBox{IsChecked=settings.AdminEscEnabled}; escBox.Checked+=(_,_)=>SaveAdmin(true); escBox.Unchecked+=(_,_)=>SaveAdmin(false);
    var escState=new TextBlock{Text=adminEsc.Status,TextWrapping=TextWrapping.Wrap};
    // The handler is kept in a variable so Unloaded removes the same delegate instance that Loaded
    // added. A second lambda would not match and would stay subscribed.
    EventHandler refreshEsc=(_,_)=>escState.Text=adminEsc.Status;
    // Subscribing only while loaded stops the shared source from holding this TextBlock after the
    // page is removed. Changes that happen while unloaded are not shown until the next Changed
    // event.
    escState.Loaded+=(_,_)=>adminEsc.Changed+=refreshEsc;
    escState.Unloaded+=(_,_)=>adminEsc.Changed-=refreshEsc;
    AddCard("Админский ESC","Открывает по ESC расширенное меню со списком серверов. При отключении возвращается обычное меню.",escState,FunctionSwitch(escBox));

    var streamerBox=new CheckBox{IsChecked=settings.StreamerMode};
    streamerBox.Checked+=(_,_)=>SaveStreamer(true);
    streamerBox.Unchecked+=(_,_)=>SaveStreamer(false);
    var streamerContent=Stack();
    var streamState=new TextBlock{Text=CefBridgeRuntime.Shared.Status,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};
    EventHandler streamRefresh=(_,_)=>streamState.Text=CefBridgeRuntime.Shared.Status;
    streamState.Loaded+=(_,_)=>CefBridgeRuntime.Shared.Changed+=streamRefresh;
    streamState.Unloaded+=(_,_)=>CefBridgeRuntime.Shared.Changed-=streamRefresh;
    streamerContent.Children.Add(streamState);
    var fakeNickname=new CheckBox{Content="Фейковый никнейм · Ivan Sidorov",IsChecked=settings.StreamerNicknameEnabled,Margin=new Thickness(0,16,0,8)};
    fakeNickname.Checked+=(_,_)=>SaveStreamerState(); fakeNickname.Unchecked+=(_,_)=>SaveStreamerState(); streamerContent.Children.Add(fakeNickname);
    // An empty or whitespace ID is stored as "07"; input is limited to 12 ASCII digits.
    StreamerText("Фейковый ID", settings.StreamerId, 12, v=>{settings.StreamerId=string.IsNullOrWhiteSpace(v)?"07": v;Save();}, true);
    streamerContent.Children.Add(new TextBlock{Text="Цвет ID",Margin=new Thickness(0,16,0,8)});
    var idColor=new ComboBox{Width=260,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
    idColor.Items.Add("Обычный · жёлтый"); idColor.Items.Add("Админский · красный");
    // Index 1 means the admin color, so the item order above must stay as it is.
    idColor.SelectedIndex=settings.StreamerAdminId?1:0;
    idColor.SelectionChanged+=(_,_)=>{settings.StreamerAdminId=idColor.SelectedIndex==1;ApplyStreamerNow();Save();};
    streamerContent.Children.Add(idColor);
    StreamerEffectCheck("Скрыть аксессуары и их эффекты",settings.StreamerHideAccessories,v=>settings.StreamerHideAccessories=v);
    var accessoryState=new TextBlock{Foreground=System.Windows.Media.Brushes.White,Text="Модели из каталога аксессуаров игры. Действует на видимых персонажей.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};
    EventHandler accessoriesRefresh=(_,_)=>accessoryState.Text=StreamerAccessories.Gui.AccessoryPage.CatalogStatus;
    accessoryState.Loaded+=(_,_)=>StreamerAccessories.Gui.AccessoryPage.Changed+=accessoriesRefresh;
    accessoryState.Unloaded+=(_,_)=>StreamerAccessories.Gui.AccessoryPage.Changed-=accessoriesRefresh;
    streamerContent.Children.Add(accessoryState);
    StreamerEffectCheck("Скрыть чат",settings.StreamerHideChat,v=>settings.StreamerHideChat=v);
    StreamerEffectCheck("Скрыть время",settings.StreamerHideTime,v=>settings.StreamerHideTime=v);
    StreamerEffectCheck("Скрыть дату",settings.StreamerHideDate,v=>settings.StreamerHideDate=v);
    streamerContent.Children.Add(new TextBlock{Text="Логотип сервера в CEF",Margin=new Thickness(0,8,0,8)});
    var logos=new ComboBox{MinWidth=220,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
    // The two fixed names always come first, ahead of the servers in GameServers.All order. Index
    // 0 is the fallback.
    var logoNames=new[]{"ZENRAVIA","HALLOWEEN"}.Concat(GameServers.All.Select(x=>x.Name));
    foreach(var n in logoNames)logos.Items.Add(n);
    // Selection matches by string. A saved name that is no longer in the list leaves SelectedIndex
    // at -1, and the next line turns that into the first entry.
    logos.SelectedItem = settings.StreamerServerLogo;
    if(logos.SelectedIndex<0)logos.SelectedIndex=0;
    // SelectedIndex is set above before this handler is attached, so falling back to the first
    // entry is not written to settings until the user picks a logo. The stored name stays
    // unchanged until then.
    logos.SelectionChanged+=(_,_)=>{settings.StreamerServerLogo=Convert.ToString(logos.SelectedItem)??"ZENRAVIA";ApplyStreamerNow();Save();};
    streamerContent.Children.Add(logos);
    streamerContent.Children.Add(new TextBlock{Text="Фейковый баланс",Margin=new Thickness(0,20,0,8)});
    var balance=new TextBox{Text=settings.StreamerBalanceInput,Width=220,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
    var error=new TextBlock{Text="Введите целое число от 0. В HUD отображается максимум 999 999 999.",Visibility=Visibility.Collapsed,Margin=new Thickness(0,8,0,0)};
    // Invalid text only shows the error and keeps the last valid value in settings. Blank text is
    // saved as "0".
    balance.TextChanged+= (_,_)=>{var ok=StreamerBalanceValidation.IsValid(balance.Text);error.Visibility=ok?Visibility.Collapsed:Visibility.Visible;if(ok){settings.StreamerBalanceInput=string.IsNullOrWhiteSpace(balance.Text)?"0":balance.Text;ApplyStreamerNow();Save();}};
    streamerContent.Children.Add(balance); streamerContent.Children.Add(error);
    streamerContent.Children.Add(new TextBlock{Text="TAB · Статистика",FontWeight=System.Windows.FontWeights.SemiBold,Margin=new Thickness(0,24,0,4)});
    // MaxLength 0 means no length limit on a WPF TextBox.
    StreamerText("Фейковые деньги в банке",settings.StreamerBankBalance,0,v=>settings.StreamerBankBalance=v,true);
    StreamerText("Фейковый номер телефона",settings.StreamerPhoneNumber,20,v=>settings.StreamerPhoneNumber=v,false);
    StreamerText("Фейковый баланс телефона",settings.StreamerPhoneBalance,0,v=>settings.StreamerPhoneBalance=v,true);
    StreamerEffectCheck("Показывать максимальные навыки в статистике",settings.StreamerMaxSkills,v=>settings.StreamerMaxSkills=v);
    StreamerEffectCheck("Подменять всю информацию профиля в TAB",settings.StreamerFullProfile,v=>settings.StreamerFullProfile=v);
    StreamerEffectCheck("Скрывать машины и номера в TAB",settings.StreamerHideVehicles,v=>settings.StreamerHideVehicles=v);
    // Each box writes back only under its own key. Known keys get a Russian caption and any other
    // key is shown as is. Values are limited to 64 characters.
    var profile=new StackPanel(); foreach(var item in settings.StreamerProfile.ToArray()){var key=item.Key;profile.Children.Add(new TextBlock{Foreground=System.Windows.Media.Brushes.White,Text=key switch{"level"=>"Уровень","experience"=>"Опыт","family"=>"Семья","familyId"=>"ID семьи",_=>key},Margin=new Thickness(0,12,0,6)});var box=new TextBox{Text=item.Value,MaxLength=64,Width=260,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};box.TextChanged+=(_,_)=>{settings.StreamerProfile[key]=box.Text;ApplyStreamerNow();Save();};profile.Children.Add(box);}
    streamerContent.Children.Add(new Expander{Foreground=System.Windows.Media.Brushes.White,Header="Фейковая информация профиля",Content=profile,Margin=new Thickness(0,20,0,0)});
    AddCard("Режим стримера","Настройте ник, ID, дату и время. Логотип сервера и баланс заменяются выбранными значениями только на вашем экране. Игровые таймеры продолжают работать.",streamerContent,FunctionSwitch(streamerBox));
    var focusBox=new CheckBox{IsChecked=settings.BackgroundFocusEnabled};
    focusBox.Checked+=(_,_)=>SaveBackground(true);
    focusBox.Unchecked+=(_,_)=>SaveBackground(false);
    var afkState=new TextBlock{Text=backgroundQueueAfk.Status,TextWrapping=TextWrapping.Wrap};
    EventHandler afkRefresh=(_,_)=>afkState.Text=backgroundQueueAfk.Status;
    afkState.Loaded+=(_,_)=>backgroundQueueAfk.Changed+=afkRefresh;
    afkState.Unloaded+=(_,_)=>backgroundQueueAfk.Changed-=afkRefresh;
    var backgroundAudio=new CheckBox{Content="Включать звук игры в фоне",IsChecked=settings.BackgroundGameAudioEnabled,Margin=new Thickness(0,12,0,0),ToolTip="При включённом анти-АФК звук в фоне выключен по умолчанию. Эта опция включает его."};
    backgroundAudio.Checked+=(_,_)=>SaveBackgroundAudio(true);
    backgroundAudio.Unchecked+=(_,_)=>SaveBackgroundAudio(false);
    var afkPanel=Stack();
    afkPanel.Children.Add(afkState);
    afkPanel.Children.Add(backgroundAudio);
    AddCard("Анти-AFK · тест","Подменяет для игры состояние активного окна. Фоновые клавиши и мышь блокируются. После включения перейдите в игру для активации. Требуется проверка сохранения очереди.",afkPanel,FunctionSwitch(focusBox));

    // Both helpers append to streamerContent, so where they are called among the Children.Add
    // calls sets the order of rows on the card.
    void StreamerText(string caption,string value,int maxLength,Action<string> save,bool digitsOnly)
    {
      streamerContent.Children.Add(new TextBlock{Text=caption,Margin=new Thickness(0,16,0,8)});
      var textBox=new TextBox{Text=value,MaxLength=maxLength,Width=260,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
      // Only typed text is filtered; one character that is not an ASCII digit rejects the whole
      // chunk.
      if(digitsOnly)textBox.PreviewTextInput+=(_,e)=>e.Handled=e.Text.Any(c=>!char.IsAsciiDigit(c));
      // Every keystroke stores the value, applies it and saves all settings.
      textBox.TextChanged+=(_,_)=>{save(textBox.Text);ApplyStreamerNow();Save();};
      streamerContent.Children.Add(textBox);
    }
    void StreamerEffectCheck(string caption,bool value,Action<bool> save)
    {
      var check=new CheckBox{Content=caption,IsChecked=value,Margin=new Thickness(0,8,0,0)};
      check.Checked+=(_,_)=>{save(true);ApplyStreamerNow();Save();};
      check.Unchecked+=(_,_)=>{save(false);ApplyStreamerNow();Save();};
      streamerContent.Children.Add(check);
    }
  }
  /// <summary>
  /// Builds the candy goal card, the estimates and the daily calendar. refreshGoal redraws them all
  /// from PlayerProgress.Shared.Value each time.
  /// </summary>
  private void BuildCandyGoalPage()
  {
    var progress = PlayerProgress.Shared;
    var panel = Stack();

    var summary = new Grid { Margin = new Thickness(0, 0, 0, 22) };
    for (int i = 0; i < 3; i++) summary.ColumnDefinitions.Add(new ColumnDefinition());
    var (balanceValue, _, _) = Metric(summary, 0, "НА БАЛАНСЕ", "#38D9A9");
    var (targetValue, _, _) = Metric(summary, 1, "ВАША ЦЕЛЬ", "#F1F3F9");
    var (remainingValue, _, _) = Metric(summary, 2, "ОСТАЛОСЬ СОБРАТЬ", "#C4A5FF");
    panel.Children.Add(summary);

    var profile = new TextBlock
    {
      TextWrapping = TextWrapping.Wrap,
      Foreground = Brush("#9299AD"),
      FontSize = 13,
      Margin = new Thickness(0, 0, 0, 16)
    };
    panel.Children.Add(profile);

    panel.Children.Add(new TextBlock
    {
      Text = "Желаемое количество конфет на балансе",
      FontSize = 12,
      Foreground = Brush("#A5AFC5"),
      Margin = new Thickness(0, 0, 0, 8)
    });
    var goalRow = new WrapPanel();
    var input = new System.Windows.Controls.TextBox
    {
      Text = progress.Value.Goal > 0 ? progress.Value.Goal.ToString() : "",
      Width = 230,
      Height = 40,
      VerticalContentAlignment = VerticalAlignment.Center,
      Margin = new Thickness(0, 0, 12, 0)
    };
    // Any typed chunk containing a non-ASCII digit is rejected as a whole, so a minus sign cannot
    // be typed.
    input.PreviewTextInput += (_, e) => e.Handled = e.Text.Any(c => !char.IsAsciiDigit(c));
    goalRow.Children.Add(input);

    var apply = new Button
    {
      Content = "Сохранить цель", Padding = new Thickness(18, 8, 18, 8), Height = 40,
      Background = Brush("#15964A")
    };
    goalRow.Children.Add(apply);
    panel.Children.Add(goalRow);

    var hint = new TextBlock
    {
      Foreground = Brush("#FB7185"), FontSize = 11, TextWrapping = TextWrapping.Wrap,
      Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed
    };
    panel.Children.Add(hint);

    var progressCaption = new TextBlock
    {
      FontSize = 13, FontWeight = FontWeights.SemiBold,
      Margin = new Thickness(0, 22, 0, 9), Foreground = Brush("#74D99A")
    };
    panel.Children.Add(progressCaption);
    double animatedPercent = 0;

    var track = new Grid { Height = 34, Background = Brush("#0D1420") };
    var fill = new Border
    {
      HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
      CornerRadius = new CornerRadius(17),
      Background = new LinearGradientBrush(
        System.Windows.Media.Color.FromRgb(16, 150, 112),
        System.Windows.Media.Color.FromRgb(76, 231, 199), 0),
      Width = 0
    };
    track.Children.Add(fill);
    var barHighlight = new Border
    {
      Height = 11, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(2),
      CornerRadius = new CornerRadius(15), Background = Brush("#12FFFFFF")
    };
    track.Children.Add(barHighlight);
    var percentText = new TextBlock
    {
      FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brush("#FFFFFF"),
      HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center
    };
    track.Children.Add(percentText);
    var milestoneLine = new System.Windows.Controls.Canvas { Height = 26, Margin = new Thickness(0, 6, 0, 0) };
    var milestones = new List<(double Position, TextBlock Label)>();
    foreach (var value in new[] { 0, 25, 50, 75, 100 })
    {
      var label = new TextBlock { Text = $"{value}%", FontSize = 10, Foreground = Brush("#7D8BA3") };
      milestoneLine.Children.Add(label);
      // Positions are fractions of the track width; for example, 25 becomes 0.25.
      milestones.Add((value / 100.0, label));
    }
    void PlaceMilestoneLabels(double width)
    {
      foreach (var m in milestones)
      {
        // Measuring with unlimited space fills DesiredSize, which the centering below needs before
        // the Canvas has laid the label out.
        m.Label.Measure(new System.Windows.Size(double.PositiveInfinity,
          double.PositiveInfinity));
        // Centers each label on its fraction and clamps it into [0, width - labelWidth]. With
        // width 400 and a 30 px label, 100% gives 385, clamped to 370, and 0% gives -15, clamped
        // to 0. If width is smaller than the label, the result is 0.
        double left = width * m.Position - m.Label.DesiredSize.Width / 2;
        System.Windows.Controls.Canvas.SetLeft(m.Label,
          Math.Max(0, Math.Min(width - m.Label.DesiredSize.Width, left)));
        System.Windows.Controls.Canvas.SetTop(m.Label, 0);
      }
    }
    // refreshGoal reads ActualWidth, which is 0 before the first layout. This handler redraws the
    // bar from the last animatedPercent whenever the real size arrives or changes.
    track.SizeChanged += (_, e) =>
    {
      double w = e.NewSize.Width * animatedPercent / 100;
      // A nonzero percent gets at least 4 px so it stays visible. At width 500, 0.5% gives 2.5 px,
      // which becomes 4.
      fill.Width = animatedPercent > 0 ? Math.Max(4, w) : 0;
      // The label sits 28 px left of the fill edge and is clamped to [0, width-56]. At width 500
      // and 60%, w is 300, so the margin is 272.
      percentText.Margin = new Thickness(Math.Min(Math.Max(0, e.NewSize.Width - 56),
        Math.Max(0, w - 28)), 0, 0, 0);
      PlaceMilestoneLabels(e.NewSize.Width);
    };
    var barFrame = new Border
    {
      CornerRadius = new CornerRadius(18), BorderBrush = Brush("#344358"),
      BorderThickness = new Thickness(1), Padding = new Thickness(3), Child = track
    };
    panel.Children.Add(barFrame);
    panel.Children.Add(milestoneLine);
    AddCard("Цель по конфетам", "Укажите желаемое общее количество конфет на балансе.", panel);


    var result = new TextBlock
    {
      FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
      Margin = new Thickness(0, 0, 0, 18)
    };
    harvestMenu.PageContent.Children.Add(result);

    var recommendation = new Border
    {
      CornerRadius = new CornerRadius(10), Background = Brush("#142C27"),
      BorderBrush = Brush("#28594A"), BorderThickness = new Thickness(1),
      Padding = new Thickness(20), Margin = new Thickness(0, 0, 0, 18),
      Visibility = Visibility.Collapsed
    };
    harvestMenu.PageContent.Children.Add(recommendation);

    var estimates = Stack();
    AddCard("Варианты достижения цели",
      "Выберите удобную мини-игру. Каждый вариант рассчитан отдельно; " +
      "время — по вашей истории, без ожидания между заходами.", estimates);

    var dailyPlan = Stack();
    AddCard("Календарь цели · 6 ноября — 6 декабря",
      "Дни считаются по серверному времени МСК. Будущий план пересчитывается по текущему балансу; неполные сутки учитываются пропорционально.",
      dailyPlan);
    string key = "";
    bool showPastDays = false;
    apply.Click += (_, _) =>
    {
      // adjusted is computed from the state before the change. It is set only when the goal
      // differs and the physical balance is unconfirmed; otherwise it stays null.
      long? adjusted=null;
      // Unparsable or negative input returns silently and leaves the saved goal untouched.
      if (!GoalBalanceAdjustment.TryGetValue(input.Text, out long enteredGoal)||enteredGoal<0)
        return;
      bool changedGoal=enteredGoal!=progress.Value.Goal;
      if(changedGoal&&!GoalBalanceAdjustment.HasConfirmedPhysicalBalance(progress.Value))
        adjusted=GoalBalanceAdjustment.AdjustedPhysicalBalance(
          progress.Value, enteredGoal);
      PlayerProgress.ModifyAndSave(current =>
      {
        current.Goal = enteredGoal;
        current.GoalIsNative=false;
        // GoalBalanceBase is written only while the physical balance is unconfirmed. If the goal
        // is saved again unchanged, adjusted is still null, so the base is cleared.
        if(!GoalBalanceAdjustment.HasConfirmedPhysicalBalance(current))
          current.GoalBalanceBase=adjusted;
        HalloweenQuestGoal.ResetSkipCounters(current);
        // The bank baseline is recorded only once, when none exists. Later goal changes keep the
        // first balance and time.
        if (current.BankBaselineBalance == null)
        {
          current.Balance=GoalBalanceAdjustment.AdjustedPhysicalBalance(
            progress.Value, current.Goal);
          current.BankBaselineBalance = current.Balance;
          current.BankBaselineTime = DateTime.UtcNow;
        }

        // Every save drops the recorded launch progress, so estimates start over from the new
        // goal.
        current.GoalLaunchProgress.Clear();
      });
      // The null check covers a click arriving before refreshGoal is assigned below.
      refreshGoal?.Invoke();
    };

    refreshGoal = () =>
      {
        // The entry is read again on every refresh, so values saved by the click handler are
        // picked up.
        var entry = progress.Value;
        long goal = entry.Goal;
        long balance=HalloweenBalance.CurrentBalance(
          entry.Balance, entry.BankBalance);

        var header=HalloweenQuestGoal.Today(entry);
        bool dailySummary=header.Status==HalloweenQuestGoal.Status.Supported;
        // If the quest is unsupported, today's candies are estimated as balance minus the day's
        // start, clamped to [0, DailyQuestTotal]. With a start of 1000, a balance of 1300 and a
        // total of 500, that gives 300.
        double quest=dailySummary?Math.Max(header.Candies,0):Math.Max(0,Math.Min(
          HalloweenQuestGoal.DailyQuestTotal,
          balance-HalloweenQuestGoal.DailyQuestStart(entry)));
        balanceValue.Text = $"{balance:N0}";
        targetValue.Text = goal > 0 ? $"{goal:N0}" : dailySummary ? $"{quest:N0}" : "—";
        HalloweenQuestGoal.QuestProgress build=HalloweenQuestGoal.BuildDaily(
          entry, balance, dailySummary);
        // The bar shows the quest's progress without a goal and the balance's share of a goal with one.
        animatedPercent = goal <= 0 ? Math.Max(0, Math.Min(100, header.EngineProgressPercent)) : Math.Max(0, Math.Min(100, 100.0 * balance / goal));
        double u=animatedPercent/100, w=track.ActualWidth * u;
        fill.Width=animatedPercent>0?Math.Max(4, w):0;
        // Same geometry as the SizeChanged handler; keep both formulas in step.
        percentText.Margin=new Thickness(Math.Min(Math.Max(0, track.ActualWidth-56), Math.Max(0,w-28)),0,0,0);percentText.Text=$"{animatedPercent:F1}%";
        // Without a goal, only the daily quest is shown, and the return below skips the estimates
        // and the calendar.
        if(goal <= 0)
        {
          remainingValue.Text="—";
          profile.Text = header.Status==HalloweenQuestGoal.Status.Supported
            ? $"{header.Completed}/51 · сегодня {quest:N0}/{HalloweenQuestGoal.DailyQuestTotal} конфет"
            : $"Невозможно проверить квест · {header.Reason}";
          result.Text=HalloweenQuestGoal.JointStatus(entry, balance);
          if (dailySummary&&HalloweenQuestGoal.IsFirstQuestComplete(entry)) PlaceMilestoneLabels(track.ActualWidth);
          progressCaption.Text = header.Status==HalloweenQuestGoal.Status.Supported
            ? $"Сегодня: {quest:N0} / {HalloweenQuestGoal.DailyQuestTotal} конфет · {header.Completed}/51 квеста"
            : "Квест нельзя проверить по сохранённому состоянию текущей игры";
          recommendation.Visibility = Visibility.Collapsed;
          estimates.Children.Clear(); dailyPlan.Children.Clear();
          var node=dailySummary ? build.Days.FirstOrDefault(x => x.IsToday) : null;
          if (node!=null)
          {
            estimates.Children.Add(new TextBlock{Foreground=System.Windows.Media.Brushes.White,FontSize=13,Margin=new Thickness(0, 0, 0, 8),Text=$"Активный квест {FormatFractionalDays(node.PreviousDays)}: осталось {node.RequiredCandies - node.Candies:N0} из {node.RequiredCandies:N0} конфет"});
            // The inner bar is 220 px wide at full, so a fraction of 0.5 draws 110 px.
            estimates.Children.Add(new Border{CornerRadius=new CornerRadius(5),Background=Brush("#0D1420"),Height=8,Margin=new Thickness(0,0,0,18),Child=new Border{HorizontalAlignment=System.Windows.HorizontalAlignment.Left,CornerRadius=new CornerRadius(35),Background=Brush("#74D99A"),Height=3.5,Width=220*Math.Max(0,Math.Min(node.PreviousFraction,1))}});
            estimates.Children.Add(new Border{CornerRadius=new CornerRadius(5),Background=Brush("#0D1420"),Height=8,Margin=new Thickness(0,0,0,18),Child=new Border{HorizontalAlignment=System.Windows.HorizontalAlignment.Left,CornerRadius=new CornerRadius(35),Background=Brush("#746AD99A"),Height=3.5,Width=220}});
          }
          harvestMenu.PageContent.UpdateLayout();
          return;
        }

        // Remaining is never shown below zero, even once the balance passes the goal.
        remainingValue.Text = $"{(build.RemainingCandies>0?Math.Max(0,build.RemainingCandies):0):N0}";
        profile.Text=$"{FormatPassQuestSummary(build)} · Активный {build.ActiveQuest + 1}/51 · в сохранении {(entry.BankBalance > 0 ? entry.BankBalance : HalloweenBalance.CandiesFromOssueBank(entry.Balance)):N0}";
        result.Text=$"Не хватает {Math.Max(0,build.RemainingCandies):N0} конфет до цели {goal:N0} за {FormatDaysAndHours(build.Days)}";
        progressCaption.Text = $"{build.BlocksCompleted}/51 квестов · {FormatDaysAndHours(build.Days)} пройдено";

        // With no day marked today, the requirement falls back to 1, so the text reads n/1.
        int activeRequired=build.Days.FirstOrDefault(x=>x.IsToday)?.RequiredCandies??1;
        long todayQuest=dailySummary ? Math.Max(0,header.Candies) : Math.Max(0,Math.Min(activeRequired,
          balance-HalloweenQuestGoal.DailyQuestStart(entry)));
        // This has to follow the Text assignment above, because setting Text replaces all inlines.
        // Swapping the order would lose the appended part.
        result.Inlines.Add(new System.Windows.Documents.Run($" · {todayQuest:N0}/{activeRequired:N0} конфет"));
        if (balance>=goal)
        {
          result.Text="Цель выполнена";
          estimates.Children.Clear(); dailyPlan.Children.Clear();
          estimates.Children.Add(new TextBlock{Foreground=Brush("#BFC8DC"),Text="Дополнительный баланс не требуется"});
          recommendation.Visibility=Visibility.Visible;
          recommendation.Child=new TextBlock{Foreground=Brush("#B7F7CD"),FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,Text="Цель выполнена · расчётный день завершён"};
          return;
        }

        // Passes a nonnegative remainder, even when the build reports a surplus.
        BattlePassEstimates passEstimates=BattlePassCalculator.Calculate(Math.Max(0, build.RemainingCandies), entry);

        estimates.Children.Clear();
        estimates.Children.Add(new TextBlock
        {
          Text = $"Рекомендация · {passEstimates.SelectedMethod.Title}",
          Foreground = Brush("#A5AFC5"), FontSize=12, Margin = new Thickness(0, 0, 0, 8)
        });
        var button=new Button{Height=58,Padding=new Thickness(15, 0, 15, 0),Margin = new Thickness(0, 0, 0, 12)};
        button.Content = new Grid{Children=
        {
          new Border{CornerRadius=new CornerRadius(13), Height=4,VerticalAlignment=VerticalAlignment.Bottom,HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch, Background=Brush("#15964A")},
          new TextBlock{Foreground=System.Windows.Media.Brushes.White,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,FontWeight=FontWeights.Bold,FontSize=17,Text=$"↻ Повысить каждый день"+((passEstimates.ExceedsBalanceLimit && passEstimates.SelectedMethod.BalanceLimitPerRun > 0) ? $" на {passEstimates.SelectedMethod.BalanceLimitPerRun:N0}" : "")},
          new TextBlock{Foreground=System.Windows.Media.Brushes.White,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,FontWeight=FontWeights.Bold,FontSize=17,
          Text=passEstimates.SelectedMethod.UnlimitedCycles==long.MaxValue ? passEstimates.SelectedMethod.Formatted : $"{FormatDaysAndHours(build.Days)}"
        }
        }};
        estimates.Children.Add(button);
        recommendation.Visibility=Visibility.Visible;
        recommendation.Child=new TextBlock
        {
          Foreground = Brush("#B7F7CD"), FontWeight=FontWeights.SemiBold,
          TextWrapping = TextWrapping.Wrap, Text=$"Рекомендуется: {passEstimates.SelectedMethod.Title}"
        };

        dailyPlan.Children.Clear();
        // The window starts two days before the active index but never later than Count-5, so at
        // least five days show when there are that many. For example, with 31 days and active 10
        // the rows run 8..17; with active 29 they run 26..30; with 3 days the start is clamped to
        // 0.
        int firstVisible = showPastDays
          ? 0
          : Math.Max(0, Math.Min(build.Days.Count - 5, HalloweenQuestGoal.ActiveIndex(build.Days) - 2));
        int lastVisible = showPastDays
          ? build.Days.Count - 1
          : Math.Min(build.Days.Count - 1, HalloweenQuestGoal.ActiveIndex(build.Days) + 7);
        for (int i = firstVisible; i <= lastVisible; i++)
        {
          var day=build.Days[i];
          // While history is hidden, days before ActiveQuest are never drawn, even if they fall
          // inside the window.
          bool hiddenPast = !showPastDays && i < build.ActiveQuest;
          if(hiddenPast)continue;
          // Candies are clamped to [0, RequiredCandies] and a nonpositive requirement counts as
          // complete. For example, 150 of 200 gives 0.75.
          int completed=Math.Max(0,Math.Min(day.Candies,day.RequiredCandies));
          double fraction=day.RequiredCandies <= 0
            ? 1
            : Math.Max(0, Math.Min((double)completed / day.RequiredCandies, 1));
          // Past, active and future days get separate badge colors.
          string dayFill = i < build.ActiveQuest ? "#6076E3A3"
            : i == build.ActiveQuest ? "#15964A"
            : "#092030";
          var dayPanel = new StackPanel
          {
            Background = Brush("#0D1420"),
            Margin = i >= build.ActiveQuest ? new Thickness(0,3,0,0)
              : new Thickness(0),
          };
          var headerRow = new StackPanel
          {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Background = Brush("#0D1420"),
            Margin = new Thickness(0, 0, 0, 9)
          };
          headerRow.Children.Add(new TextBlock
          {
            FontSize = 14, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White,
            Margin = new Thickness(0, 0, 11, 0),
            Text = $"Квест {day.Day}"
          });
          headerRow.Children.Add(new Border
          {
            Padding = new Thickness(10, 3, 10, 3), CornerRadius = new CornerRadius(12),
            Background = Brush(dayFill),
            Child = new TextBlock { Text = i == build.ActiveQuest ? "Сегодня" : (i < build.ActiveQuest?"Пройден": $"Квест {day.Day}"), Foreground = Brush("#FFFFFF"), FontSize = 12, FontWeight = FontWeights.SemiBold }
          });
          dayPanel.Children.Add(headerRow);

          // guaranteed is base × multiplier plus 90% of the status bonus. bests is only the part
          // of CandyBestCandies above that, never negative. With base 100, multiplier 2 and bonus
          // 50, guaranteed is 245, and a best of 300 gives 55.
          double guaranteed = day.BaseCandies * day.DayMultiplier
            + day.Status.BonusPercent * 0.90;
          double bests = Math.Max(0, day.CandyBestCandies - guaranteed);
          double max = day.BaseCandies * 1.5 * day.DayMultiplier
            + day.Status.BonusPercent * 0.90 + bests - 0.0000009;
          var daySegments = Stack();
          ProgressSegment("Из-за ставки", $"{day.BaseCandies * day.DayMultiplier:F2}", "#FB7185",
            Math.Min(day.BaseCandies / Math.Max(day.RequiredCandies, 1.0), 1), daySegments);
          ProgressSegment("Из-за статуса", $"{day.Status.BonusPercent*0.90:F2}", "#38D9A9",
            Math.Min(day.Status.BonusPercent * 0.90 / Math.Max(day.RequiredCandies, 1.0), 1), daySegments);
          ProgressSegment("За качество бестов","+"+$"{bests:F2}", "#FBBF24",
            Math.Min(bests/Math.Max(day.RequiredCandies,1.0),1), daySegments);
          ProgressSegment("Максимум сегодня","от "+$"{max:F2}","#C4A5FF", Math.Min(max/Math.Max(day.RequiredCandies,1.0),1), daySegments);
          dayPanel.Children.Add(daySegments);

          var barBuilder = new Grid { Height = 9 };
          barBuilder.Children.Add(new Border
          {
            CornerRadius = new CornerRadius(5), Background = Brush("#0D1420")
          });
          barBuilder.Children.Add(new Border
          {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(5),
            Background = Brush("#9F1203"),
            Width = 0
          });
          barBuilder.Children.Add(new Border
          {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Padding=new Thickness(4,0,4,0)
          });
          // Widths depend on the real bar width, which is only known after layout. Children[1] and
          // [2] rely on the order the borders are added above.
          barBuilder.SizeChanged += (_, e) =>
          {
            ((Border)barBuilder.Children[1]).Width = e.NewSize.Width * fraction * 0.65;
            ( (Border)barBuilder.Children[2] ).Width = day.RequiredCandies * fraction/1.5;
          };
          dayPanel.Children.Add(barBuilder);
          dailyPlan.Children.Add(dayPanel);
        }
        // firstVisible plus the count equals lastVisible + 1, so the notice appears only when the
        // window reaches past index 12.
        if (!showPastDays && firstVisible + (lastVisible - firstVisible + 1) > 13)
        {
          dailyPlan.Children.Add(new TextBlock
          {
            Text = $"Показаны ближайшие {lastVisible - firstVisible + 1} из {build.Days.Count} дней календаря.",
            Foreground = Brush("#7D8BA3"), FontSize = 11, Margin = new Thickness(0, 0, 0, 10)
          });
        }
        var showDays = new Button
        {
          Content = showPastDays ? "Показать только актуальный план" : $"Показать историю ({lastVisible - firstVisible + 1}/{build.Days.Count})",
          Padding = new Thickness(15, 3, 15, 3)
        };
        // showPastDays lives in this method's closure, so the choice survives every refresh until
        // the page is rebuilt.
        showDays.Click += (_, _) => { showPastDays = !showPastDays; refreshGoal?.Invoke(); };
        dailyPlan.Children.Add(showDays);
        harvestMenu.PageContent.UpdateLayout();
        harvestMenu.PageContent.InvalidateMeasure();
        harvestMenu.PageContent.UpdateLayout();
      };

    // The calendar refresh (run history estimates, daily plan) draws these controls.
    var goalTab = new CandyGoalTab { window = this, summary = summary, track = track, fill = fill, milestoneLabels = milestones, input = input, hint = hint, progress = progress, balanceValue = balanceValue, targetValue = targetValue,
      remainingValue = remainingValue, profile = profile, percentText = percentText, result = result, progressCaption = progressCaption, estimates = estimates, recommendation = recommendation, dailyPlan = dailyPlan };
    track.SizeChanged += goalTab.TrackSizeChanged;
    refreshGoal = goalTab.RenderGoalTab;
    // Fills the page once; later redraws come from saving the goal and the history toggle.
    refreshGoal();
  }
}
