using System.Numerics;

namespace ValviNor;

static class StickPickupTests {
    internal static void Run() {
        static void Check(bool ok) {
            if (!ok) { throw new InvalidOperationException("Branch inventory test failed"); }
        }
        var settings = new Settings();
        var tracker = new StickPickupTracker();
        long now = 0;
        // Между кадрами меняется только число объектов веточек в кадре.
        void Stable(int n) {
            // Три одинаковые выборки за 0.9 с подтверждают число
            // (нужно три выборки и не меньше 0.8 с).
            tracker.Observe(settings, Stick(n), now);
            tracker.Observe(settings, Stick(n), now + 400);
            tracker.Observe(settings, Stick(n), now + 900);
            now += 1000;
        }
        Stable(4);
        // The first confirmed non-zero count becomes the initial count, with nothing picked yet.
        Check(settings.InitialStickCount == 4 && settings.StickCount == 0);
        Stable(2);
        Check(settings.StickCount == 2);
        // Мигание объекта между кадрами не меняет счётчик.
        tracker.Observe(settings, Stick(0), now);
        Stable(2);
        Check(settings.StickCount == 2);
        // Неполный снимок тоже не меняет счётчик.
        tracker.Observe(settings, Stick(0, complete: false), now);
        Check(settings.StickCount == 2);
        // Новый трекер продолжает счёт с сохранённых настроек.
        tracker = new StickPickupTracker();
        Stable(1);
        Check(settings.StickCount == 3);
        Stable(0);
        Check(settings.StickCount == 4);
        // Повторная выборка того же числа подборов не добавляет.
        Stable(0);
        Check(settings.StickCount == 4);
        // Вернувшаяся веточка уменьшает счётчик.
        Stable(1);
        Check(settings.StickCount == 3);
        // После сброса исходное число задаётся только при появлении веточек.
        settings.InitialStickCount = 0;
        settings.StickCount = 0;
        tracker.Cancel();
        Stable(0);
        Check(settings.InitialStickCount == 0);
        Stable(4);
        Check(settings.StickCount == 0);
        Console.WriteLine("PASS branch inventory, missing audio, transient/failed reads, restart and reset");
    }
    /// <summary>
    /// Places n stick objects 1 unit apart from the well centre, with the player standing at the
    /// centre.
    /// </summary>
    internal static GameFrame Stick(int n, bool complete = true) => new(0,
        [.. Enumerable.Range(0, n).Select(i => new GameObject(10284,
            WellBoundary.Center + new Vector3(i, 0, 0), i, 0, false, false, false, false, false, null, default))],
        null, "test", null, null, null, null, null, WellBoundary.Center,
        null, null, null, default, 0, 0, false, 0, false, false,
        false, false, false, false, complete, 0, 0);
}
