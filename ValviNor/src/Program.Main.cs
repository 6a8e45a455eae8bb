using System.Diagnostics;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using ValviNor.UI;

namespace ValviNor;

static class Program
{
	/// <summary>The starter that launched this copy (Zenravia.Control.Lifetime), or null with the notice a start without it gets.</summary>
	internal static string? StarterNotice(out Process? ownerLink) =>
		(ownerLink = Zenravia.Control.Lifetime.Connect()) is null ? "Запустите программу через zenravia-next.exe." : null;

	[STAThread]
	static void Main(string[] args)
	{
		// This has to be set before any WPF content renders. Only "1" forces software rendering;
		// any other value keeps the default.
		RenderOptions.ProcessRenderMode = Environment.GetEnvironmentVariable("ZENRAVIA_SOFTWARE_UI") == "1"
			? RenderMode.SoftwareOnly
			: RenderMode.Default;
		ApplicationConfiguration.Initialize();
		if (BuildProfile.IsDeveloper && args.Length == 2 && args[0] == "--bridge-live-check")
		{
			using var admin = new AdminEsc();
			using var accessories = new StreamerAccessories();
			try
			{
				// 1200 ticks of about 100 ms run for roughly two minutes. Creating a file named
				// args[1] plus ".stop" ends the check early.
				for (var tick = 0; tick < 1200; tick++)
				{
					if (File.Exists(args[1] + ".stop")) return;
					admin.Tick(true);
					CefBridgeRuntime.Shared.Poll();
					// The process is looked up fresh each tick and disposed straight away. When
					// none is running, pid 0 is passed.
					using var process = Process.GetProcessesByName("amazing").FirstOrDefault();
					accessories.Tick(process?.Id ?? 0, true);
					// Every tenth tick, about once a second, overwrites the file with a new
					// snapshot.
					if (tick % 10 == 0)
						File.WriteAllText(args[1], System.Text.Json.JsonSerializer.Serialize(new
						{
							esc = admin.Status,
							bridge = CefBridgeRuntime.Shared.Status,
							accessories = accessories.Status,
							module = CefBridgeRuntime.Shared.AdminEscModule
						}));
					Thread.Sleep(100);
				}
			}
			finally
			{
				admin.Dispose();
				CefBridgeRuntime.Shared.Shutdown();
			}
			return;
		}
		if (BuildProfile.IsDeveloper && args.Length == 3 && args[0] == "--accessory-live-check" && int.TryParse(args[1], out var livePid))
		{
			using var accessories = new StreamerAccessories();
			// 600 ticks of about 100 ms run for about a minute against the given pid, writing
			// status roughly each second.
			for (var tick = 0; tick < 600; tick++)
			{
				accessories.Tick(livePid, true);
				if (tick % 10 == 0) File.WriteAllText(args[2], accessories.Status);
				Thread.Sleep(100);
			}
		}
		else if (args.Length == 2 && args[0] == "--responsive-ui-check")
			ResponsiveLayoutChecks.Run(args[1]);
		else
		{
		AppIcon.Initialize();
		if (args.Length == 2 && args[0] == "--mining-overlay-preview")
			MiningOverlay.Preview(args[1]);
		else if (args.Length == 2 && args[0] == "--fishing-hud-preview")
			FishingOverlay.Preview(args[1]);
		else if (args.Length == 2 && args[0] == "--chat-notice-check")
			ChatNoticeChecks.Run(args[1]);
		else if (args.Length == 2 && args[0] == "--discord-style-check")
			DiscordStyleChecks.Run(args[1]);
		else if (args.Length == 2 && args[0] == "--chat-upload-check")
			ChatUploadChecks.Run(args[1]);
		else if (args.Length == 2 && args[0] == "--game-history-check")
			GameHistoryView.CheckAndPreview(args[1]);
		else if (args.Length == 2 && args[0] == "--community-preview")
			CommunityChatsView.RenderPreview(args[1]);
		else if (args.Length == 2 && args[0] == "--auth-ui-check")
			AuthenticationViewChecks.Run(args[1]);
		else if (args.Length == 2 && args[0] == "--abandoned-options-preview")
			AccountWindow.RenderPreview(args[1], "abandoned", true);
		else if (args.Length == 2 && args[0] == "--module-startup-warm-check")
			MainWindow.ModuleStartupWarmCheck(args[1]);
		else if (args.Length == 2 && args[0] == "--module-startup-check")
		{
			var stopwatch = Stopwatch.StartNew();
			using var window = new MainWindow(new Settings(), false, true);
			// Reading Handle creates the window so startup stages run and StartupTimings fills
			// without the window ever being shown.
			_ = window.Handle;
			window.DetachForLauncher();
			File.WriteAllText(args[1], System.Text.Json.JsonSerializer.Serialize(new
			{
				totalMs = stopwatch.Elapsed.TotalMilliseconds,
				stages = window.StartupTimings.Select(timing => new { Stage = timing.Item1, Milliseconds = timing.Item2 })
			}));
		}
		else if (args.Length == 2 && args[0] == "--launcher-performance-check")
			MainWindow.LauncherPerformanceCheck(args[1]);
		else if (args.Length == 2 && args[0] == "--launcher-performance-live")
			MainWindow.LauncherPerformanceLive(args[1]);
		else if (args.Length == 2 && args[0] == "--abandoned-perks-check")
			AbandonedPerks.Check(args[1]);
		else if (args.Length == 3 && args[0] == "--bake-model-icons")
			ModelIconBaker.Run(args[1], args[2]);
		else if (args.Length == 2 && args[0] == "--abandoned-markers-preview")
			AbandonedMarkerIcons.RenderCatalog(args[1]);
		else if (args.AsSpan().SequenceEqual(["--abandoned-options-check"]))
			AbandonedOptionsChecks.Run();
		else if (args.Length == 2 && args[0] == "--theme-ui-check")
			ThemeUiChecks.Run(args[1]);
		else if (args.Length == 2 && args[0] == "--needs-ui-check")
			PlayerNeedsView.CheckAndPreview(args[1]);
		else if (args.AsSpan().SequenceEqual(["--launcher-ui-check"]))
			LauncherViewChecks.Run();
		else if (args.Length == 2 && args[0].StartsWith("--launcher-preview"))
			AccountWindow.RenderPreview(args[1], args[0].EndsWith("-mining-functions") ? "mining-functions"
				: args[0].EndsWith("-mining") ? "mining" : args[0].EndsWith("-harvest") ? "harvest"
				: args[0].EndsWith("-fishstats") ? "fishstats" : args[0].EndsWith("-fishcollection") ? "fishcollection"
				: args[0].EndsWith("-dialogs") ? "dialogs" : args[0].EndsWith("-fishing") ? "fishing"
				: args[0].EndsWith("-shop") ? "shop" : args[0].EndsWith("-module") ? "halloween" : "home", args[0].EndsWith("-module"));
		else if (args.Length == 2 && args[0] is "--login-preview" or "--login-preview-filled" or "--binding-preview")
			ActivationForm.RenderPreview(args[1], args[0] == "--login-preview-filled", args[0] == "--binding-preview");
		else
		{
			// Outside developer builds, the program runs only with an owner link from the starter.
			// Without it, a notice is shown and the program quits.
			if (!BuildProfile.IsDeveloper)
			{
				var notice = StarterNotice(out var ownerLink);
				if (ownerLink is null)
				{
					LicenseNotice.Show(notice!, "Нужен стартер zenravia");
					return;
				}
				Zenravia.Control.Lifetime.Watch(ownerLink, () =>
				{
					CefBridgeRuntime.Shared.Shutdown();
					Application.Exit();
					// If leaving the message loop does not end the process, it is forced to exit
					// after 3 s.
					Task.Run(async () =>
					{
						await Task.Delay(3000);
						Environment.Exit(0);
					});
				});
			}
			if (args.Length == 1 && args[0] == "--demo")
			{
				// Demo mode uses the embedded object set instead of saved settings and never
				// reaches activation.
				using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ValviNor.thelupa-halloween.json")!;
				using var reader = new StreamReader(stream);
				var settings = new Settings { Objects = Settings.Import(reader.ReadToEnd()) };
				Settings.AddNewObjects(settings.Objects);
				using var window = new MainWindow(settings, false, true);
				Application.Run(window);
				return;
			}
			Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
			try
			{
				using var startup = InstanceReplacement.Acquire();
				using var client = new LicenseClient();
				using (var login = new ActivationForm(client))
				{
					// The instance lock is released as soon as the activation form appears. The
					// using still releases it on paths that never show the form.
					login.Shown += (_, _) => startup.Release();
					// Anything other than OK with a valid license ends the program here.
					if (login.ShowDialog() != DialogResult.OK || !client.IsValid) return;
				}
				// These history flags act after activation and before settings are loaded.
				if (args.Contains("--recover-ship-history"))
					RunStatistics.Shared.RecoverShipHistory();
				if (args.Contains("--seed-cassette-history"))
					RunStatistics.Shared.AddManualCassette();
				var settings = Settings.Load();
				if (args.Contains("--reset-ship-progress"))
				{
					ShipZone.ResetForNewEntry(settings, ShipZone.Center, ShipZone.Center + System.Numerics.Vector3.UnitX * 1000f);
					settings.Save();
				}
				using var context = new LicensedApplicationContext(client, settings);
				Application.Run(context);
			}
			catch (InvalidOperationException failure)
			{
				// An exception of this type ends startup with its message shown to the user
				// instead of an unhandled crash.
				LicenseNotice.Show(failure.Message, "Не удалось запустить программу");
			}
		}
	}
		}
	}
