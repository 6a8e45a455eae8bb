// Stand-in for the game host (README, "Stand-ins in `stubs/`"): the client's window on the memory of amazing.exe.
// It only finds the `amazing` process and its main window and returns a frame with no objects and a
// status line; it reads nothing of the game's memory and knows nothing of its layout.
using System.Diagnostics;

namespace ValviNor;

internal sealed class GameReader : IDisposable
{
    Process? game;
    long nextSearch;

    /// <summary>A frame with Window, GameProcessId and Status filled; Objects stay empty and Camera null.</summary>
    public GameFrame Poll(Settings settings)
    {
        if (game is { HasExited: true }) { game.Dispose(); game = null; }
        // Without a game the process list is searched at most once a second.
        if (game is null && Environment.TickCount64 >= nextSearch)
        {
            nextSearch = Environment.TickCount64 + 1000;
            var found = Process.GetProcessesByName("amazing");
            game = found.FirstOrDefault();
            foreach (var other in found.Skip(1)) other.Dispose();
        }
        if (game is null) return new(0, [], null, "Игра не найдена", null, null, null, null, null, null);
        game.Refresh();
        nint window = game.MainWindowHandle;
        return new(window, [], null, window == 0 ? "Игра запущена · окно игры не найдено" : "Игра найдена · объекты не читаются",
            null, null, null, null, null, null, GameProcessId: game.Id);
    }

    public void Dispose() { game?.Dispose(); game = null; }
}
