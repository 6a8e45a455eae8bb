/*
 * Draws a click-through fishing overlay window on top of the game's client area. It shows a HUD
 * panel with gear, skill progress, the last hour's catch and, in boat mode, boat load. It also
 * shows an animated toast after each catch. The owner calls Tick repeatedly; Tick throttles
 * itself, follows the foreground game window and decides what is visible. Catches come from the
 * FishingStatistics.Shared.Added event, and HUD data comes from FishingHudState.Current. RenderHud
 * rebuilds the panel's content from scratch on each call, and Preview uses it to write a PNG
 * without showing the window.
 */
using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Interop;using System.Windows.Media;using System.Windows.Media.Animation;using System.Windows.Media.Effects;

namespace ValviNor;

internal sealed class FishingOverlay : IDisposable
{
    /// <summary>
    /// Borderless, transparent, topmost window that is never activated. Its whole content is the
    /// canvas, which holds the two frames below.
    /// </summary>
    private readonly Window window;
    private readonly Canvas canvas = new();
    private readonly Border panel;
    private readonly Border toast;
    /// <summary>
    /// details is the HUD panel's body and is rebuilt by RenderHud. catchBody is the toast's body
    /// and is rebuilt only when a different catch has to be shown.
    /// </summary>
    private readonly StackPanel details = new(), catchBody = new();
    /// <summary>
    /// Latest catch from the Added event, with caughtAt as its Environment.TickCount64 stamp. The
    /// toast stays eligible for 6000 ms after that stamp.
    /// </summary>
    private FishingStatistics.Catch? caught;
    private long caughtAt, nextTick;
    private bool disposed;
    /// <summary>
    /// Catch the toast was last built for. Comparing against caught stops the content and
    /// animations from restarting on every tick.
    /// </summary>
    private FishingStatistics.Catch? renderedCatch;
    /// <summary>
    /// Last HUD input that was rendered: the snapshot with its At cleared, the boat flag and the
    /// current whole second. The HUD is rebuilt only when this tuple changes, so at most once per
    /// second while the data stays the same.
    /// </summary>
    private (FishingHudState.Snapshot State, bool BoatMode, long Second)? hudRenderKey;
    /// <summary>
    /// Cached last-hour totals, recomputed in RenderHud at most once every 1000 ms.
    /// </summary>
    private long hourlyAt;
    private int hourlyCount;
    private double hourlyWeight, hourlyBest;
    internal FishingOverlay()
    {
        window = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false, Topmost = true, ResizeMode = ResizeMode.NoResize, IsHitTestVisible = false, Content = canvas };
        // Once the native handle exists, reads the extended style at index -20 and writes it back
        // with three extra bits ORed in.
        window.SourceInitialized += (_, _) => { var handle=new WindowInteropHelper(window).Handle; SetWindowLong(handle,-20,GetWindowLong(handle,-20)|0x80|0x20|0x08000000); };
        panel = Frame(details, 280); toast = Frame(catchBody, 240); panel.Visibility = toast.Visibility = Visibility.Collapsed;
        canvas.Children.Add(panel); canvas.Children.Add(toast);
        // The toast loses the panel's background and border so only its shadowed text and icon
        // show.
        toast.Background=System.Windows.Media.Brushes.Transparent;toast.BorderThickness=new Thickness(0);catchBody.Effect=new DropShadowEffect{Color=System.Windows.Media.Colors.Black,BlurRadius=5,ShadowDepth=1,Opacity=.8};
        FishingStatistics.Shared.Added += OnCatch;
    }
    [System.Runtime.InteropServices.DllImport("user32.dll")]static extern int GetWindowLong(nint h,int i);
    [System.Runtime.InteropServices.DllImport("user32.dll")]static extern int SetWindowLong(nint h,int i,int value);
    static System.Windows.Media.Brush Brush(string hex) => (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
    static Border Frame(UIElement child,double width) => new(){Child=child,Width=width,Padding=new Thickness(20),CornerRadius=new CornerRadius(20),Background=Brush("#ED10171F"),BorderBrush=Brush("#407DDDC6"),BorderThickness=new Thickness(1)};
    static TextBlock Center(string text,double size,string color="#EAF5FF")=>new(){Text=text,TextAlignment=TextAlignment.Center,FontSize=size,Foreground=Brush(color),FontFamily=new System.Windows.Media.FontFamily("Segoe UI"),TextWrapping=TextWrapping.Wrap};
    static Border Meter(double fraction,string color,double width=240)=>new(){Height=4,CornerRadius=new CornerRadius(2),Background=Brush("#263440"),Margin=new Thickness(0,8,0,6),Child=new Border{Width=width*Math.Clamp(fraction,0,1),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,CornerRadius=new CornerRadius(2),Background=Brush(color)}};
    static TextBlock Text(string text,double size,string color="#EAF5FF") => new(){Text=text,FontSize=size,Foreground=Brush(color),FontFamily=new System.Windows.Media.FontFamily("Segoe UI"),TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Plays a key-frame animation with cubic ease-out and seeks it to elapsed ms. A toast built
    /// late still shows the frame that matches the catch's age. For example, elapsed 3000 lands on
    /// the hold segment at full opacity, and negative values start at 0.
    /// </summary>
    static void Animate(DependencyObject target,DependencyProperty property,long elapsed,params (double At,double Value)[] frames)
    {
        var animation=new DoubleAnimationUsingKeyFrames();
        foreach(var frame in frames)animation.KeyFrames.Add(new EasingDoubleKeyFrame(frame.Value,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(frame.At)),new CubicEase{EasingMode=EasingMode.EaseOut}));
        var clock=animation.CreateClock();
        // ApplyAnimationClock is called through the concrete type. Only UIElement and Transform
        // targets are animated; any other target is silently left alone.
        if(target is UIElement element)element.ApplyAnimationClock(property,clock);else if(target is Transform transform)transform.ApplyAnimationClock(property,clock);
        clock.Controller?.Seek(TimeSpan.FromMilliseconds(Math.Max(0,elapsed)),TimeSeekOrigin.BeginTime);
    }
    private void OnCatch(FishingStatistics.Catch value) { caught=value; caughtAt=Environment.TickCount64; }
    internal void Tick(GameFrame? game,bool allowed,bool showHud=true,bool showNotices=true,bool boatMode=false,int scalePercent=100)
    {
        // Runs at most once every 100 ms, and does nothing at all after Dispose.
        if(disposed||Environment.TickCount64<nextTick)return;nextTick=Environment.TickCount64+100;
        // Hides the overlay unless it is allowed and scalePercent is positive. The game window
        // must also be the foreground window, not minimized, and have a readable client rect.
        if(!allowed||scalePercent<=0||game?.Window is not { } handle||handle==0||Native.GetForegroundWindow()!=handle||Native.IsIconic(handle)||!Native.GetClientRect(handle,out var rect)){Hide();return;}
        // Converts the client origin to screen coordinates. A failed conversion, or a client area
        // under 100 px wide or high, hides the overlay.
        var point=new Native.Point();if(!Native.ClientToScreen(handle,ref point)||rect.Right<100||rect.Bottom<100){Hide();return;}
        // Turning notices off drops the pending catch, so re-enabling them does not replay an old
        // toast.
        if(!showNotices) { caught=null; renderedCatch=null; }
        // The HUD counts only if its snapshot is under 1600 ms old. The toast counts only within
        // 6000 ms of the catch.
        var state=FishingHudState.Current;var hud=showHud&&state is not null&&Environment.TickCount64-state.At<1600;var notice=showNotices&&caught is not null&&Environment.TickCount64-caughtAt<6000;
        if(!hud&&!notice){Hide();return;}
        // Device pixels become WPF units through the composition transform. At 150% DPI, M11 is
        // about 0.667, so a 1920x1080 client area gives a 1280x720 window.
        var scale=PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice??Matrix.Identity;
        window.Left=point.X*scale.M11;window.Top=point.Y*scale.M22;window.Width=rect.Right*scale.M11;window.Height=rect.Bottom*scale.M22;
        // The window height scales the content relative to 900, clamped to 0.75–1.25, and then
        // scalePercent (capped at 500) is applied. With a 720-unit height and 100%, hudScale =
        // 0.8.
        var hudScale=Math.Clamp(window.Height/900.0,.75,1.25)*Math.Clamp(scalePercent,0,500)/100.0;panel.LayoutTransform=new ScaleTransform(hudScale,hudScale);toast.LayoutTransform=new ScaleTransform(hudScale,hudScale);
        // Pins the panel near the right edge: with width 1280 and scale 0.8, left = 1280 − 256 =
        // 1024. Its top sits at 32% of the height, but is raised so the measured panel ends 20
        // units above the bottom, and is never less than 12.
        panel.Visibility=hud?Visibility.Visible:Visibility.Collapsed;if(hud){var renderKey=(state! with{At=0},boatMode,Environment.TickCount64/1000);if(hudRenderKey is null||hudRenderKey.Value!=renderKey){RenderHud(state!,boatMode);hudRenderKey=renderKey;}Canvas.SetLeft(panel,Math.Max(12,window.Width-320*hudScale));panel.Measure(new(300*hudScale,double.PositiveInfinity));Canvas.SetTop(panel,Math.Max(12,Math.Min(window.Height*.32,window.Height-panel.DesiredSize.Height-20)));}
        toast.Visibility=notice?Visibility.Visible:Visibility.Collapsed;
        // Rebuilds the toast only for a new catch. It stacks a 180-size fish icon, the species
        // name and a badge with the weight to three decimals.
        if(notice&&renderedCatch!=caught){renderedCatch=caught;catchBody.Children.Clear();var icon=UI.FishIcons.Image(caught!.Species,180);icon.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;icon.Margin=new Thickness(0,-8,0,-18);catchBody.Children.Add(icon);catchBody.Children.Add(Center(caught.Species,21,"#EAF5FF").With(v=>v.FontWeight=System.Windows.FontWeights.SemiBold));catchBody.Children.Add(new Border{Child=Center($"{caught.Weight:0.###} кг",19,"#7DDDC6").With(v=>v.FontWeight=System.Windows.FontWeights.SemiBold),HorizontalAlignment=System.Windows.HorizontalAlignment.Center,Padding=new Thickness(14,5,14,5),CornerRadius=new CornerRadius(8),Background=Brush("#247DDDC6"),BorderBrush=Brush("#387DDDC6"),BorderThickness=new Thickness(1),Margin=new Thickness(0,10,0,0)});
        // Age is taken once, here, so every animation below seeks to the same point of the 6000 ms
        // timeline.
        var age=Environment.TickCount64-caughtAt;
        toast.RenderTransformOrigin=new System.Windows.Point(.5,.5);var scaleTransform=new ScaleTransform();var move=new TranslateTransform();var transform=new TransformGroup();transform.Children.Add(scaleTransform);transform.Children.Add(move);toast.RenderTransform=transform;
        // Fades in over 280 ms, holds until 5450 ms, then fades out exactly when the notice window
        // closes.
        Animate(toast,UIElement.OpacityProperty,age,(0,0),(280,1),(5450,1),(6000,0));
        Animate(move,TranslateTransform.YProperty,age,(0,-22),(420,0),(5450,0),(6000,-18));
        Animate(scaleTransform,ScaleTransform.ScaleXProperty,age,(0,.92),(420,1),(5450,1),(6000,.97));
        Animate(scaleTransform,ScaleTransform.ScaleYProperty,age,(0,.92),(420,1),(5450,1),(6000,.97));
        // The icon pops from 0.65 to 1.08 by 320 ms and settles at 1 by 580 ms, scaling about its
        // centre.
        icon.RenderTransformOrigin=new System.Windows.Point(.5,.5);var iconScale=new ScaleTransform();icon.RenderTransform=iconScale;
        Animate(iconScale,ScaleTransform.ScaleXProperty,age,(0,.65),(320,1.08),(580,1),(6000,1));
        Animate(iconScale,ScaleTransform.ScaleYProperty,age,(0,.65),(320,1.08),(580,1),(6000,1));
        }
        // Centres the scaled 240-wide toast horizontally, 28 units below the top. With width 1280
        // and scale 0.8, left = (1280 − 192) / 2 = 544.
        if(notice){Canvas.SetLeft(toast,(window.Width-240*hudScale)/2);Canvas.SetTop(toast,28);}
        if(!window.IsVisible)window.Show();
        CefBridgeRuntime.Shared.FishingHudShown=hud;
    }
    /// <summary>
    /// Clears and refills details. Boat mode adds a load card first. The gear card and the
    /// last-hour card are always added, so the card count is 3 in boat mode and 2 otherwise.
    /// </summary>
    internal void RenderHud(FishingHudState.Snapshot state,bool boatMode)
    {
        details.Children.Clear();panel.Background=new LinearGradientBrush(System.Windows.Media.Color.FromArgb(0xF5,0x11,0x1C,0x26),System.Windows.Media.Color.FromArgb(0xF2,0x0B,0x13,0x1D),90);panel.BorderThickness=new Thickness(1);panel.BorderBrush=Brush("#38566C7B");panel.Padding=new Thickness(16);panel.Width=300;
        Grid metrics;
        // Adds a bottom-ruled card to details and returns its inner stack for the caller to fill.
        StackPanel Card(){var stack=new StackPanel();var card=new Border{Child=stack,Padding=new Thickness(0,0,0,12),BorderBrush=Brush("#283F5262"),BorderThickness=new Thickness(0,0,0,1),Margin=new Thickness(0,0,0,12)};details.Children.Add(card);return stack;}
        // Adds a big value over a small caption into the given column of metrics. metrics must be
        // assigned before this is called.
        void Metric(int column,string value,string caption)
        {var box=new StackPanel();box.Children.Add(Text(value,23).With(v=>v.FontWeight=System.Windows.FontWeights.SemiBold));box.Children.Add(Text(caption,10,"#91A7BD"));Grid.SetColumn(box,column);metrics.Children.Add(box);}
        // Load fraction is kg / capacity, or 0 when either value is missing or capacity is not
        // positive. Colour steps at 0.95 and 0.8; for example, 2850 / 3000 = 0.95 picks the first
        // colour. Without both values, a prompt replaces the meter.
        if(boatMode){var capacity=Card();var top=new DockPanel();var badge=new Border{Child=Text("С ЛОДКИ",9,"#7DDDC6"),Background=Brush("#227DDDC6"),CornerRadius=new CornerRadius(5),Padding=new Thickness(7,3,7,3),HorizontalAlignment=System.Windows.HorizontalAlignment.Right};DockPanel.SetDock(badge,Dock.Right);top.Children.Add(badge);top.Children.Add(Text("ГРУЗ ЛОДКИ",10,"#9CB4C4"));capacity.Children.Add(top);var fraction=state.BoatCapacity is > 0 and var max&&state.BoatKg is { } kg?kg/max:0;var load=fraction>=.95?"#FF7F92":fraction>=.8?"#F6CB69":"#7DDDC6";capacity.Children.Add(Text(state.BoatKg is { } shownKg&&state.BoatCapacity is { } shownCapacity?$"{shownKg:N0}  /  {shownCapacity:N0} кг":"Поиск вашей лодки",23,load).With(v=>{v.FontWeight=System.Windows.FontWeights.SemiBold;v.Margin=new Thickness(0,6,0,0);}));if(state.BoatKg is { } loadNow&&state.BoatCapacity is { } maximum){capacity.Children.Add(Meter(fraction,load,266));FishingOverlay.Row(capacity,loadNow>=maximum?"Лодка заполнена":$"Свободно {maximum-loadNow:N0} кг",$"{fraction:P0}",load,11);}else capacity.Children.Add(Text("Сядьте за руль вашей лодки для привязки",11,"#91A7BD").With(v=>v.Margin=new Thickness(0,7,0,2)));
        // For an integer age of 125 seconds, the stale notice reads 02:05.
        if(state.BoatStale)capacity.Children.Add(Text($"Нет свежих данных · {state.BoatAgeSeconds/60:00}:{state.BoatAgeSeconds%60:00} назад",10,"#F6CB69"));}
        var gear=Card();
        gear.Children.Add(Text("СНАРЯЖЕНИЕ",10,"#9CB4C4"));gear.Children.Add(Text(string.IsNullOrEmpty(state.Rod)?"Удочка":state.Rod,22).With(v=>{v.FontWeight=System.Windows.FontWeights.SemiBold;v.Margin=new Thickness(0,5,0,6);}));
        FishingOverlay.Row(gear,"Наживка",state.Bait,"#EAF5FF",13);
        if(!string.IsNullOrEmpty(state.Category))FishingOverlay.Row(gear,"Вес рыбы",state.Category,"#9CB4C4",12);
        // Parses text like "14 уровень (149/462)" into level 14, done 149 and needed 462. That
        // shows 32%, a meter about 86 of 266 units full, and 313 remaining.
        var progress=System.Text.RegularExpressions.Regex.Match(state.Skill,@"(\d+)\s*уровень\s*\((\d+)\s*/\s*(\d+)\)");
        // A failed parse or a zero need falls back to showing the raw skill text, which also
        // avoids dividing by zero.
        if(progress.Success&&double.TryParse(progress.Groups[2].Value,out var done)&&double.TryParse(progress.Groups[3].Value,out var needed)&&needed>0)
        {
            var header=new Grid{Margin=new Thickness(0,10,0,0)};header.Children.Add(new Border{Child=Text(progress.Groups[1].Value+" УРОВЕНЬ",11,"#C7B8FF"),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Background=Brush("#25B7A5FF"),CornerRadius=new CornerRadius(7),Padding=new Thickness(9,5,9,5)});header.Children.Add(Text($"{done/needed:P0}",13,"#C7B8FF").With(v=>{v.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;v.VerticalAlignment=System.Windows.VerticalAlignment.Center;}));gear.Children.Add(header);gear.Children.Add(Meter(done/needed,"#B7A5FF",266));FishingOverlay.Row(gear,$"{done:N0} / {needed:N0} опыта",$"До уровня {Math.Max(0,needed-done):N0}","#91A7BD",10);
        }
        else gear.Children.Add(Text(state.Skill,13,"#B7A5FF"));
        if(Environment.TickCount64-hourlyAt>=1000)
        {
            hourlyAt=Environment.TickCount64;var profile=GameAccounts.Current;
            // Takes the current profile's catches for its resolved identity within the last hour
            // up to now. With no profile, the list is empty.
            var rows=profile is null?Array.Empty<FishingStatistics.Catch>():FishingStatistics.Shared.History(profile.Server,GameIdentities.Resolve(profile.Server,profile.Nickname,DateTimeOffset.UtcNow)).Where(x=>x.At>=DateTimeOffset.UtcNow.AddHours(-1)&&x.At<=DateTimeOffset.UtcNow).ToArray();
            // DefaultIfEmpty makes the best weight 0 instead of throwing when there are no rows.
            hourlyCount=rows.Length;hourlyWeight=rows.Sum(x=>x.Weight);hourlyBest=rows.Select(x=>x.Weight).DefaultIfEmpty().Max();
        }
        var hour=Card();hour.Children.Add(Text("УЛОВ ЗА ПОСЛЕДНИЙ ЧАС",10,"#9CB4C4"));metrics=new Grid{Margin=new Thickness(0,10,0,12)};metrics.ColumnDefinitions.Add(new ColumnDefinition());metrics.ColumnDefinitions.Add(new ColumnDefinition());Metric(0,$"{hourlyCount:N0}","поймано рыб");Metric(1,$"{hourlyWeight:N1}","килограммов");hour.Children.Add(metrics);FishingOverlay.Row(hour,"Рекорд за час",$"{hourlyBest:N1} кг","#B7A5FF",12);
        // The zone box goes inside the last-hour card, so it does not add to the card count.
        var zone=new Border{Background=Brush("#167DDDC6"),BorderBrush=Brush("#247DDDC6"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Padding=new Thickness(12,9,12,9),Margin=new Thickness(0,10,0,0)};
        var zoneStack=new StackPanel();zoneStack.Children.Add(Text("РЫБА В ЗОНЕ",9,"#93B9BC"));zoneStack.Children.Add(Text(state.ZoneKg is { } zoneKg?$"{zoneKg:N0} кг":"Нет данных",23,"#7DDDC6").With(v=>v.FontWeight=System.Windows.FontWeights.SemiBold));zone.Child=zoneStack;hour.Children.Add(zone);
    }
    /// <summary>
    /// Also clears the shared flag, so other code sees the HUD as hidden.
    /// </summary>
    private void Hide() { if(window.IsVisible)window.Hide();CefBridgeRuntime.Shared.FishingHudShown=false; }
    /// <summary>
    /// Renders a sample boat-mode HUD to a PNG at path without ever showing the window. It throws
    /// if the boat card count is not 3, or if the shore count is not 2.
    /// </summary>
    internal static void Preview(string path)
    {
        using var overlay=new FishingOverlay();var state=new FishingHudState.Snapshot("RT 350 (78%)","79 шт.","14 уровень (149/462)","10 - 50 кг",2828,Environment.TickCount64,227,3000,771,false,0);
        // The panel is detached from the canvas so it can become the frame's child. It is then
        // measured at 380 wide and arranged at its desired size before rendering.
        overlay.RenderHud(state,true);if(overlay.details.Children.Count!=3)throw new InvalidOperationException("Boat HUD must have three separate cards");var frame=new Border{Width=380,Padding=new Thickness(40),Background=Brush("#24323F")};overlay.canvas.Children.Remove(overlay.panel);frame.Child=overlay.panel;overlay.panel.Visibility=Visibility.Visible;frame.Measure(new System.Windows.Size(380,double.PositiveInfinity));var size=frame.DesiredSize;frame.Arrange(new Rect(size));frame.UpdateLayout();
        // Renders at 96 DPI, so one unit equals one pixel and the bitmap height is the measured
        // height rounded up.
        var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(380,(int)Math.Ceiling(size.Height),96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(frame);var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using(var stream=System.IO.File.Create(path))encoder.Save(stream);
        overlay.RenderHud(state,false);if(overlay.details.Children.Count!=2)throw new InvalidOperationException("Shore HUD must not show boat card");
    }
    /// <summary>
    /// Safe to call twice: after the first call it returns at once. It unsubscribes from catches,
    /// clears the shared flag and closes the window.
    /// </summary>
    public void Dispose() { if(disposed)return;disposed=true;FishingStatistics.Shared.Added-=OnCatch;CefBridgeRuntime.Shared.FishingHudShown=false;window.Close(); }

    /// <summary>
    /// Adds a two-column row: a grey label sized to its text, and a semibold value right-aligned in
    /// the remaining width.
    /// </summary>
    internal static void Row(StackPanel content,string label,string value,string color="#EAF5FF",double size=13)
    { var row=new Grid{Margin=new Thickness(0,3,0,3)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});row.ColumnDefinitions.Add(new ColumnDefinition());row.Children.Add(Text(label,12,"#91A7BD"));var right=Text(value,size,color);right.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;right.TextAlignment=TextAlignment.Right;right.FontWeight=System.Windows.FontWeights.SemiBold;Grid.SetColumn(right,1);row.Children.Add(right);content.Children.Add(row); }
}

/// <summary>
/// Runs update on the block and returns the same instance, so settings can be chained inside an
/// expression.
/// </summary>
static class FishingTextExtensions { public static TextBlock With(this TextBlock value,Action<TextBlock> update){update(value);return value;} }
