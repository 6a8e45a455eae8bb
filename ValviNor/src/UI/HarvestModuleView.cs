/*
 * Hosts the harvest module: a header with a character badge, a status line and tab buttons, above
 * a content area that shows one workspace at a time. Tab clicks and the home workspace's Navigate
 * event both go through Navigate, which lets the crops workspace settle pending changes before
 * Refresh swaps the content. A two-second timer runs only while the view is loaded. It updates the
 * header and status, fully reloads when the current profile id changes, and otherwise does a light
 * refresh when the data revision has moved.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
namespace ValviNor.UI;
sealed class HarvestModuleView : Grid
{
    readonly HarvestData data=HarvestData.Shared; readonly ContentControl host=new(){Margin=new(28,0,28,20)}; readonly TextBlock status=new(){FontSize=11,Margin=new(0,12,0,14),Foreground=AppTheme.Token("Muted")}; readonly WrapPanel character=new(){VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Right};
    /// <summary>
    /// scope and revision record what the last Refresh showed, so the timer can compare against
    /// them. selected starts at 0, so the crops page is shown before any tab is clicked.
    /// </summary>
    string identityKey="", scope=""; int selected, revision=-1;
    readonly List<Button> tabs=new();
    readonly ValviNor.HarvestOriginal.UI.CropWorkspace crops=new();
    readonly ValviNor.HarvestOriginal.UI.PriceAnalyticsWorkspace analytics=new();
    readonly ValviNor.HarvestOriginal.UI.InventoryWorkspace inventory=new();
    readonly ValviNor.HarvestOriginal.UI.SaleHistoryWorkspace sales=new();
    readonly ValviNor.HarvestOriginal.UI.HomeWorkspace home=new();
    readonly ValviNor.HarvestOriginal.UI.FunctionsWorkspace functions=new();
    readonly ValviNor.HarvestOriginal.Services.ProfileStore store=new();
    readonly ValviNor.HarvestOriginal.Services.PriceHistoryStore priceStore=new();
    readonly ValviNor.HarvestOriginal.Services.SaleHistoryStore saleStore=new();
    readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromSeconds(2)};
    internal HarvestModuleView()
    {
        Background=AppTheme.Token("Canvas"); TextElement.SetForeground(this,AppTheme.Brush("#F1F3F9"));
        Resources.MergedDictionaries.Add(new(){Source=new("/Zenravia.Next.Client;component/HarvestOriginal/UI/Theme.xaml",UriKind.Relative)});
        Resources.MergedDictionaries.Add(new(){Source=new("/Zenravia.Next.Client;component/HarvestOriginal/UI/DateSliderTheme.xaml",UriKind.Relative)});
        RowDefinitions.Add(new(){Height=GridLength.Auto}); RowDefinitions.Add(new());
        StackPanel header=new(){Margin=new(28,28,28,0)};
        DockPanel title=new(); DockPanel.SetDock(character,Dock.Right); title.Children.Add(character);
        title.Children.Add(QuickMapIcons.Heading("harvest","Урожай"));
        header.Children.Add(title);
        header.Children.Add(new TextBlock{Text="Управление культурами и ценами автоматической продажи",Foreground=AppTheme.Token("Muted"),Margin=new(0,10,0,16)});
        WrapPanel nav=new();
        // Tags are page numbers, not display order; 7 matches no branch in Refresh and falls
        // through to the home workspace.
        foreach(var(text,page)in new[]{("Главная",7),("Функции",1),("Инвентарь",2),("Урожай",0),("Статистика",3),("История продаж",4)})
        {var b=new Button{Content=text,Tag=page,Margin=new(0,0,8,8)};b.Click+=(_,_)=>Navigate(page);tabs.Add(b);nav.Children.Add(b);}
        header.Children.Add(nav);header.Children.Add(status);Children.Add(header);
        // Results for any profile other than the current one are dropped. Otherwise the minimum is
        // stored and saved, then mirrored into the crops workspace, and only then is success
        // reported.
        SetRow(host,1);Children.Add(host);home.Navigate+=Navigate;analytics.ApplyRequested+=(profile,id,value)=>
        {
            if(profile!=data.Current.Id)return;
            data.Current.Rules[id].Minimum=value;
            data.Save();
            crops.SyncSaleThreshold(id,value);
            analytics.ShowApplyResult("Минимальная цена сохранена для персонажа на этом сервере.");
        };
        // The inventory's passive mode follows HarvestData.Allowed on every tick, not only when
        // the view loads.
        timer.Tick+=(_,_)=>{UpdateIdentity();status.Text=data.Status;inventory.SetPassiveEnabled(HarvestData.Allowed);
            // A profile switch forces a full reload. A revision change alone waits until keyboard
            // focus leaves the view, so the controls being typed into are not rebuilt under the
            // user.
            if(scope!=data.Current.Id)Refresh(true);
            else if(revision!=data.Revision&&!IsKeyboardFocusWithin)Refresh(false);
        };
        // The constructor's own Refresh(true) fills the view before it is loaded. Unloading stops
        // the timer and turns passive inventory off until the next Loaded.
        Loaded+=(_,_)=>{timer.Start();inventory.SetPassiveEnabled(HarvestData.Allowed);Refresh(true);};Unloaded+=(_,_)=>{timer.Stop();inventory.SetPassiveEnabled(false);};Refresh(true);
    }
    void UpdateIdentity()
    {
        var account=GameAccounts.Current; var profile=data.Current;
        // For example, server, nickname, level and read time produce "server:nickname:level:time";
        // a change in any part rebuilds the badge.
        string key=account==null?"":$"{account.Server}:{account.Nickname}:{profile.FarmerLevel}:{profile.FarmerLevelAt}";
        // The Count check lets the first call build the badge even though an absent account's key
        // "" equals the initial identityKey.
        if(identityKey==key&&character.Children.Count>0)return;
        identityKey=key; character.Children.Clear();
        if(account==null){character.Children.Add(new TextBlock{Text="Персонаж ещё не определён",FontSize=12,Foreground=AppTheme.Token("Muted")});return;}
        var server=HistoryStamp.ServerBadge(account.Server);server.Margin=new(0,0,12,0);server.VerticalAlignment=VerticalAlignment.Center;character.Children.Add(server);
        character.Children.Add(new TextBlock{Text="Навык фермера",FontSize=11,Foreground=AppTheme.Token("Muted"),VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,7,0)});
        // An unread level shows "—" in the muted colour, and the tooltip then tells the user how
        // to get it read.
        character.Children.Add(new Border{Background=AppTheme.Token("Active"),CornerRadius=new(5),Padding=new(8,4,8,4),Margin=new(0,0,12,0),VerticalAlignment=VerticalAlignment.Center,ToolTip=profile.FarmerLevelAt is{} readAt?$"Последний известный навык · {readAt.ToLocalTime():dd.MM HH:mm}":"Навык ещё не считан. Откройте раздел навыков работ в игре.",Child=new TextBlock{Text=profile.FarmerLevel is{} level?$"{level} ур.":"—",FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=AppTheme.Token(profile.FarmerLevel is null?"Muted":"Accent")}});
        character.Children.Add(new TextBlock{Text=account.Nickname,FontSize=13,FontWeight=FontWeights.SemiBold,Foreground=AppTheme.Token("Text"),VerticalAlignment=VerticalAlignment.Center,MaxWidth=235,TextTrimming=TextTrimming.CharacterEllipsis,ToolTip=account.Nickname});
    }
    internal void Navigate(int page)
    {
        // Clicking the current tab does nothing. If crops.ResolvePending returns false, the switch
        // is cancelled and the current page stays.
        if(page==selected||!crops.ResolvePending())return;
        selected=page;
        Refresh(true);
    }
    void Refresh(bool reload)
    {
        // A changed profile id upgrades any refresh to a reload. The crops and functions
        // workspaces stay disabled until data.CharacterReady.
        var profile=data.Current;bool profileChanged=scope!=profile.Id;scope=profile.Id;revision=data.Revision;status.Text=data.Status;UpdateIdentity();crops.IsEnabled=functions.IsEnabled=data.CharacterReady;reload|=profileChanged;
        foreach(var b in tabs){bool active=(int)b.Tag==selected;b.Background=AppTheme.Token(active?"Active":"Surface");b.Foreground=AppTheme.Token(active?"Accent":"Text");b.FontWeight=active?FontWeights.SemiBold:FontWeights.Normal;}
        // Crops reloads from a fresh ProfileStore only on reload or when returning to the tab;
        // inventory is passed on every refresh.
        if(selected==0){if(reload||host.Content!=crops)crops.LoadProfile(new ValviNor.HarvestOriginal.Services.ProfileStore());crops.SetInventory(ValviNor.HarvestOriginal.Services.BridgeData.Inventory());host.Content=crops;}
        else if(selected==2){inventory.LoadProfile(data.Current.Id,ValviNor.HarvestOriginal.Services.BridgeData.Inventory());host.Content=inventory;}
        else if(selected==3)
        {
            // Shown first: LoadProfile looks up the harvest theme's brushes through its parents.
            host.Content=analytics;
            // Settings come from this view's single ProfileStore, created once with the view.
            analytics.LoadProfile(priceStore,data.Current.Id,store.Active.Settings);
        }
        else if(selected==4)
        {
            // Unlike analytics, sales is loaded before it is placed in the host.
            sales.LoadProfile(saleStore,data.Current.Id);
            host.Content=sales;
        }
        else if(selected==1){functions.Refresh();host.Content=functions;}
        else {home.Refresh();host.Content=home;}
    }
}
