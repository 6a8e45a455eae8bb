using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace ValviNor;

internal sealed class CefBridgeRuntime {
    public static readonly CefBridgeRuntime Shared = new();
    public sealed record RelogRequest(string Id, string Point, long Expires, string Server, string Nickname);
    public string Status { get => status; private set { if (status == value) return; status = value; Changed?.Invoke(this, EventArgs.Empty); } }
    string status = "Ожидание CEF";
    /// <summary>Raised when Status changes.</summary>
    public event EventHandler? Changed;
    public string RelogStatus = "Назначьте горячие клавиши для нужных точек.";
    public string AdminEscStatus = "Ожидание CEF-моста · ESC";
    public string AdminEscModule = "";
    public string SessionAutomationStatus = "Ожидание CEF";
    public string AutoPasswordSecret = "";
    public double AutoSpawnDelay = 1;
    public string AutoSpawnPoint = "last";
    public string StreamerServerLogo = "ZENRAVIA";
    public long StreamerFakeBalance = 999999999;
    public bool StreamerFullProfile=true;
    public bool StreamerHideVehicles=true;
    public Dictionary<string,string> StreamerProfile = new();
    public string StreamerCashInput = "999999999";
    public string StreamerBankBalance = "999999999";
    public string StreamerPhoneNumber = "777";
    public string StreamerPhoneBalance = "999999";
    public string StreamerNickname = "Ivan Sidorov";
    public string StreamerId = "0";
    public bool StreamerNicknameEnabled = true;
    public bool StreamerHideTime = true;
    public bool StreamerHideDate = true;
    public int Presses { get; private set; }
    public long PinErrors { get; private set; }
    public long PinSuccesses { get; private set; }
    public bool? HoldPressed { get; private set; }
    public long HoldCompletedAt { get; private set; }
    public int HoldKey => heartbeat>0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-heartbeat+holdAge<600 ? holdKey : 0;
    public string HoldCancelledStage { get; private set; } = "";
    public string HoldStage { get; private set; } = "";
    public string HoldCompletedStage { get; private set; } = "";
    public bool PinOpen => PinEnabled && heartbeat>0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-heartbeat is >=0 and<1800 && PinSession.Length>0;
    public string PinSession { get; private set; } = "";
    public bool InventoryInputBlocked { get; private set; }=true;
    private Process? worker;
    private string? session;private int gamePid;
    private int failures;
    private string? gameContext;private bool refreshFrames;
    private long nextStart,lastPoll,heartbeat,workerStarted;
    private string? lastOptions;
    private int holdAge=9999,holdKey;
    internal void ObserveContext(GameFrame frame){if(!frame.PlayerPosition.HasValue)return;string context=frame.GameProcessId+":"+(TrapZone.Contains(frame.PlayerPosition)?"trap":CannibalZone.Contains(frame.PlayerPosition)?"cannibal":ShipZone.Contains(frame.PlayerPosition)?"ship":OverlayRange.NearWell(frame.PlayerPosition)?"cassette":CabinQuest.Contains(frame.PlayerPosition)?"cabin":"world");if(gameContext==context)return;bool entered=gameContext!=null&&!gameContext.StartsWith(frame.GameProcessId+":",StringComparison.Ordinal);gameContext=context;if(entered){nextStart=0;failures=0;Stop();}}
    public bool PinEnabled;
    public bool ReactionEnabled;
    public bool StreamerEnabled;
    public bool StreamerHideChat;
    public bool StreamerMaxSkills;
    public bool StreamerAdminId;
    public bool FishingAccess;
    public bool FishingHudShown;
    public bool FishingBoatMode;
    public bool AutoFishingEnabled;
    public bool AutoSpawnEnabled;
    public bool AutoPasswordEnabled;
    public bool AutoReconnectEnabled;
    public bool AdminEscEnabled;
    public RelogRequest? Relog;
    public bool PlayerIsKiller;
    public long PlayerStateAt;
    private bool telemetryEnabled=true;
    public string Mode="turbo";
    private string? writtenLogo;
    private long lastUiError,lastUiSuccess;
    public StreamerHudLayout StreamerLayout { get; private set; }
    public void Shutdown(){HarvestData.Allowed=false;FishingHudShown=false;FishingAccess=false;FishingHudState.Current=null;AutoFishingEnabled=false;Relog=null;telemetryEnabled=false;PinEnabled=ReactionEnabled=false;Stop();if(worker!=null){try{if(!worker.HasExited&&!worker.WaitForExit(3000))worker.Kill(true);}catch(InvalidOperationException){}catch(Win32Exception){}
            worker.Dispose();worker=null;}holdKey=0;heartbeat=0;HoldCompletedStage=HoldCancelledStage=HoldStage="";HoldCompletedAt=0;PinSession="";session=null;}
    public void Poll(){long now=Environment.TickCount64;if(now-lastPoll<100)return;lastPoll=now;ReadStatus();if(!PinEnabled&&!ReactionEnabled&&!telemetryEnabled&&!AutoSpawnEnabled&&!AutoPasswordEnabled&&!AutoReconnectEnabled&&!AdminEscEnabled&&Relog==null){Stop();return;}if(worker!=null&&!worker.HasExited){if(heartbeat>0?DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-heartbeat>12_000:now-workerStarted>150_000){try{if(session!=null)File.WriteAllText(Path.Combine(session,"STOP"),"");worker.Kill(true);}catch(InvalidOperationException){}
                    Status="CEF не отвечает: восстановление подключения";return;}WriteOptions();return;}if(worker!=null){worker.Dispose();worker=null;heartbeat=0;PinSession="";failures=Math.Min(failures+1,5);nextStart=now+Math.Min(AutoPasswordEnabled||AutoReconnectEnabled||AutoSpawnEnabled?3000:30000,1000*(1<<failures));}
        using var game=Process.GetProcessesByName("amazing").FirstOrDefault();if(game==null){gamePid=0;Status="Ожидание игры";return;}if(gamePid!=game.Id){nextStart=0;failures=0;gamePid=game.Id;}
        if(now<nextStart)return;
        if(refreshFrames){try{File.Delete(Path.Combine(Settings.Folder,"cef-bridge",$"frame-cache-{game.Id}.json"));}catch(IOException){}catch(UnauthorizedAccessException){}refreshFrames=false;}
        string? python=Python();if(python==null){Status="Не найден Python runtime для CEF-моста";nextStart=now+30_000;return;}
        session=Path.Combine(Settings.Folder,"cef-bridge",DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));var workerDir=Path.Combine(session,".tools","cef-live-test");Directory.CreateDirectory(workerDir);
        var assembly=Assembly.GetExecutingAssembly();foreach(var name in assembly.GetManifestResourceNames().Where(n=>n.StartsWith("ValviNor.Bridge.",StringComparison.Ordinal))){using var source=assembly.GetManifestResourceStream(name)!;using var target=File.Create(Path.Combine(workerDir,name["ValviNor.Bridge.".Length..]));source.CopyTo(target);}
        lastOptions=null;WriteOptions();
        var start=new ProcessStartInfo(python){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=session,RedirectStandardError=true,RedirectStandardOutput=true};
        start.Environment["PYTHONUTF8"]="1";start.Environment["ZENRAVIA_OWNER_PID"]=Environment.ProcessId.ToString();
        start.ArgumentList.Add("-B");start.ArgumentList.Add(Path.Combine(workerDir,"worker.py"));start.ArgumentList.Add(session);
        start.ArgumentList.Add(game.Id.ToString());start.ArgumentList.Add("unified");start.ArgumentList.Add(game.StartTime.ToUniversalTime().Ticks.ToString());heartbeat=0;PinSession="";lastUiSuccess=lastUiError=0;workerStarted=now;
        try{worker=Process.Start(start);
            var log=Path.Combine(session,"runtime.log");var logLock=new object();
            void Write(string? text){if(text==null)return;lock(logLock)try{File.AppendAllText(log,text+Environment.NewLine);}catch(IOException){}catch(UnauthorizedAccessException){}}
            worker.ErrorDataReceived+=(_,e)=>Write(e.Data);
            worker.OutputDataReceived+=(_,e)=>Write(e.Data);
            worker.BeginErrorReadLine();worker.BeginOutputReadLine();Status="Проверка подключения CEF…";}
        catch(Win32Exception ex){Status=$"Не удалось запустить среду CEF (код {ex.NativeErrorCode}). Проверьте, что архив программы распакован полностью.";nextStart=now+30_000;worker=null;}
    }
    public void WriteOptions(){
        if(session==null)return;bool usefulReaction=ReactionEnabled&&!PlayerIsKiller&&PlayerStateAt>0&&Environment.TickCount64-PlayerStateAt<1500;string value=JsonSerializer.Serialize(new{mining=MiningTelemetry.Shared.Configuration(),harvest=HarvestData.Shared.Configuration(),fishingBoatMode=FishingBoatMode,fishingAccess=FishingAccess,fishingHudShown=FishingHudShown,autoFishing=AutoFishingEnabled,relog=Relog==null?null:new{id=Relog.Id,point=Relog.Point,expires=Relog.Expires,server=Relog.Server,nickname=Relog.Nickname},adminEsc=AdminEscEnabled,
            escModule=AdminEscModule,autoReconnect=AutoReconnectEnabled,autoPassword=AutoPasswordEnabled,loginSecret=AutoPasswordSecret,autoSpawn=AutoSpawnEnabled,spawnDelay=Math.Clamp(AutoSpawnDelay,0,10),spawnPoint=AutoSpawnPoint,
            pin=PinEnabled,reaction=usefulReaction,mode=Mode,streamer=StreamerEnabled,streamerLogo=StreamerServerLogo,streamerBalance=Math.Clamp(StreamerFakeBalance,0,999999999),streamerHideChat=StreamerHideChat,streamerFullProfile=StreamerFullProfile,streamerHideVehicles=StreamerHideVehicles,streamerProfile=StreamerProfile,streamerCash=StreamerCashInput,streamerBank=StreamerBankBalance,streamerPhone=StreamerPhoneNumber,streamerPhoneBalance=StreamerPhoneBalance,streamerMaxSkills=StreamerMaxSkills,streamerNickname=StreamerNickname,streamerNicknameEnabled=StreamerNicknameEnabled,streamerId=StreamerId,streamerAdminId=StreamerAdminId,streamerHideTime=StreamerHideTime,streamerHideDate=StreamerHideDate});if(value==lastOptions)return;
        try{string path=Path.Combine(session,"options.json");string logoPath=Path.Combine(session,"streamer-logo.png");
            if(StreamerEnabled&&(!File.Exists(logoPath)||writtenLogo!=StreamerServerLogo)){using var source=Assembly.GetExecutingAssembly().GetManifestResourceStream(StreamerServerLogo=="ZENRAVIA"?"Zenravia.Streamer.Logo":"ValviNor.assets.Halloween.png")!;using var target=File.Create(logoPath);source.CopyTo(target);writtenLogo=StreamerServerLogo;}
            if(BridgeOptionsFile.TryWrite(path,value))
                lastOptions=value;}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){}
    }
    private void ReadStatus(){
        if(session==null)return;
        try{using var file=new FileStream(Path.Combine(session,"status.json"),FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);using var document=JsonDocument.Parse(file);var root=document.RootElement;Status=root.GetProperty("message").GetString()??Status;if(root.TryGetProperty("sessionAutomation",out var sessionAutomation))SessionAutomationStatus=sessionAutomation.GetString()??"Ожидание CEF";if(root.TryGetProperty("adminEsc",out var adminEsc))AdminEscStatus=adminEsc.GetString()??AdminEscStatus;Presses=root.GetProperty("presses").GetInt32();
            if(root.TryGetProperty("pinErrors",out var pinErrors)&&pinErrors.TryGetInt64(out long errors)){PinErrors+=Math.Max(0,errors-lastUiError);lastUiError=errors;}
            if(root.TryGetProperty("pinSuccesses",out var pinSuccesses)&&pinSuccesses.TryGetInt64(out long successes)){PinSuccesses+=Math.Max(0,successes-lastUiSuccess);lastUiSuccess=successes;}
            if(root.TryGetProperty("rewards",out var rewards))foreach(var reward in rewards.EnumerateArray())RunStatistics.Shared.Reward(reward.GetProperty("id").GetString(),reward.GetProperty("text").GetString(),DateTimeOffset.FromUnixTimeMilliseconds((long)(reward.GetProperty("at").GetDouble()*1000)));
            if(root.TryGetProperty("localRole",out var role)&&role.ValueKind==JsonValueKind.Number&&role.TryGetInt32(out int observedRole))CannibalRoleTracker.ObserveLocalRole(observedRole);
            if(root.TryGetProperty("localDeaths",out var deaths)&&deaths.ValueKind==JsonValueKind.Number&&deaths.TryGetInt32(out int observedDeaths))CannibalRoleTracker.ObserveLocalDeaths(observedDeaths);
            if(root.TryGetProperty("account",out var account)&&account.ValueKind==JsonValueKind.Object){PlayerProgress.Shared.Observe(account);GameAccounts.Observe(account);
                if(root.TryGetProperty("heartbeat",out var accountHeartbeat)){long age=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-accountHeartbeat.GetInt64();if(age>=0&&age<3000&&root.TryGetProperty("currentServer",out var observedServer))PhoneBook.Shared.ObserveServer(observedServer.GetString(),gamePid);}}
            var relog=Relog;if(relog!=null&&root.TryGetProperty("relog",out var relogStatus)&&relogStatus.ValueKind==JsonValueKind.Object&&relogStatus.GetProperty("id").GetString()==relog.Id){string state=relogStatus.GetProperty("state").GetString()??"";RelogStatus=state=="queued"?"Ожидание CEF для переподключения…":state=="claimed"?"Запуск команды переподключения…":state=="reconnecting"?"Переподключение → вход → выбранная точка…":state=="spawned"?"Команда появления отправлена на выбранную точку.":state=="blocked"?"Релог не запущен: игра неактивна или открыт ввод текста.":state=="uncertain"?"Нет подтверждения запуска. Повторный релог автоматически не выполняется.":state=="expired"?"Время ожидания релога истекло.":"Релог отменён";if(state is "spawned" or "blocked" or "uncertain" or "expired" or "cancelled")Relog=null;}
            if(root.TryGetProperty("harvest",out var harvest)){GameSkillsData.Shared.Observe(harvest);HarvestData.Shared.Observe(harvest);}
            if(root.TryGetProperty("mining",out var mining))MiningTelemetry.Shared.ObserveDurability(mining);
            if(root.TryGetProperty("fishingHud",out var fishingHud))FishingHudState.Observe(fishingHud);if(root.TryGetProperty("boatDiagnostics",out var boatDiagnostics))FishingHudState.ObserveBoatDiagnostics(boatDiagnostics);
            if(root.TryGetProperty("needs",out var needs))PlayerNeeds.Shared.Observe(needs);
            if(root.TryGetProperty("clubEvents",out var clubEvents))GameHistory.Shared.ObserveClubEvents(clubEvents);
            if(root.TryGetProperty("restarts",out var restarts))
                ServerRestarts.Observe(restarts);
            if(root.TryGetProperty("streamerLayout",out var streamerLayout))StreamerLayout=StreamerHudLayout.Parse(streamerLayout);
            HoldCancelledStage=root.TryGetProperty("holdCancelledStage",out var cancelledStage)?cancelledStage.GetString()??"":"";
            HoldStage=root.TryGetProperty("holdStage",out var stage)?stage.GetString()??"":"";
            HoldCompletedStage=root.TryGetProperty("holdCompletedStage",out var completedStage)?completedStage.GetString()??"":"";
            HoldCompletedAt=root.TryGetProperty("holdCompletedAt",out var completedAt)?completedAt.GetInt64():0;
            holdKey=root.TryGetProperty("holdKey",out var key)?key.GetInt32():0;
            HoldPressed=root.TryGetProperty("holdPressed",out var pressed)?pressed.GetBoolean():null;
            holdAge=root.TryGetProperty("holdAgeMs",out var holdAgeMs)?holdAgeMs.GetInt32():9999;
            if(root.TryGetProperty("characters",out var characters))CannibalCharacters.Observe(characters);
            if(root.TryGetProperty("abandoned",out var abandoned))AbandonedPerks.Shared.Observe(abandoned);
            if(root.TryGetProperty("notifications",out var notifications))foreach(var notification in notifications.EnumerateArray()){CannibalLifeTracker.Observe(session,notification);CannibalRoleTracker.ObserveRole(session,notification);}
            if(root.TryGetProperty("heartbeat",out var heartbeat)){this.heartbeat=heartbeat.GetInt64();
                InventoryInputBlocked=!root.TryGetProperty("inventoryBlocked",out var blocked)||blocked.GetBoolean();
                string sessionId=root.GetProperty("pinSession").GetString()??"";PinSession=sessionId.Length==0?"":session+"|"+sessionId;
                if(root.TryGetProperty("connected",out var connected)&&connected.GetBoolean())failures=0;}
        }catch(IOException){}catch(JsonException){}catch(KeyNotFoundException){}
    }
    public Task<bool> SendPhoneCommand(string text)=>Regex.IsMatch(text,@"^/(?:call \d{1,10}|sms \d{1,10} [^\r\n]{1,120})$")?SendCommand("phone",text):Task.FromResult(false);
    public bool TelemetryFresh=>heartbeat>0&&DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-heartbeat is >=0 and<1500;
    public Task<bool> SelectInventoryTab()=>SendCommand("inventory-tab","");
    public Task<bool> SendFishingFinish()=>SendCommand("fishing-finish","");
    private async Task<bool> SendCommand(string kind,string text){Poll();string? path=session;if(path==null)return false;string id=Guid.NewGuid().ToString("N");string file=Path.Combine(path,"command.json");if(File.Exists(file))throw new InvalidOperationException("Предыдущее действие ещё выполняется");string staging=file+".tmp";File.WriteAllText(staging,JsonSerializer.Serialize(new{id,kind,text,created=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0}));File.Move(staging,file,true);var watch=Stopwatch.StartNew();while(watch.Elapsed<TimeSpan.FromSeconds(10)){await Task.Delay(100);if(session!=path)throw new InvalidOperationException("Подключение CEF изменилось");try{using var statusFile=new FileStream(Path.Combine(path,"status.json"),FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);using var document=JsonDocument.Parse(statusFile);if(document.RootElement.TryGetProperty("command",out var command)&&command.ValueKind==JsonValueKind.Object&&command.GetProperty("id").GetString()==id){string state=command.GetProperty("state").GetString()??"";if(state=="sent")return true;if(state=="unavailable"||state=="no-response")return false;}}catch(IOException){}catch(JsonException){}}throw new InvalidOperationException("Нет подтверждения от CEF");}
    public void OptionsChanged(){WriteOptions();if(!PinEnabled&&!ReactionEnabled&&!telemetryEnabled&&!AutoSpawnEnabled&&!AutoPasswordEnabled&&!AutoReconnectEnabled&&!AdminEscEnabled&&Relog==null)Stop();}
    private void Stop(){if(session!=null)try{File.WriteAllText(Path.Combine(session,"STOP"),"");}catch(IOException){}heartbeat=0;PinSession="";}
    private static string? Python(){string embedded=Path.Combine(AppContext.BaseDirectory,"Runtime","python","python.exe");if(File.Exists(embedded))return embedded;for(var directory=new DirectoryInfo(AppContext.BaseDirectory);directory!=null;directory=directory.Parent){string candidate=Path.Combine(directory.FullName,".tools","halloween-assets","blender-3.6.23-windows-x64","3.6","python","bin","python.exe");if(File.Exists(candidate))return candidate;}return null;}
}
