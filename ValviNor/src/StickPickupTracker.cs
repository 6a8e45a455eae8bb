namespace ValviNor;

// Считает подобранные веточки по числу видимых объектов веточек у ямы. Новое число
// принимается, когда оно держится три выборки подряд и не меньше 0.8 с; неполный
// снимок или игрок вдали от ямы сбрасывают кандидата.
sealed class StickPickupTracker {
    int candidate = -1, samples;
    long since;
    internal void Cancel() {
        candidate = -1; samples = 0;
    }
    internal bool Observe(Settings settings, GameFrame frame, long now) {
        // Неполный снимок или игрок вдали от ямы сбрасывают кандидата.
        if (!frame.BranchSnapshotComplete || !OverlayRange.NearWell(frame.PlayerPosition)) { Cancel(); return false; }
        // Objects at the same position are counted once.
        var visible = frame.Objects.Where(x => x.Id == 10284
            && OverlayRange.NearWell(x.Position)).Select(x => x.Position).Distinct().Count();
        if (visible != candidate) {
            // Новое число становится кандидатом и ждёт подтверждения.
            candidate = visible; samples = 1; since = now;
            return false;
        }
        // Пока исходное число не известно, нулевая выборка ничего не задаёт.
        if (++samples < 3 || now - since < 800 || settings.InitialStickCount == 0 && visible == 0) { return false; }
        // With no initial count, the sticks already picked are added back, e.g. 2 picked and 2
        // visible gives 4. Otherwise the initial count only grows.
        var initial = settings.InitialStickCount == 0 ? visible + settings.StickCount
            : Math.Max(settings.InitialStickCount, visible);
        // For example, an initial count of 6 with 1 visible gives 5, which is clamped to 4.
        var picked = Math.Clamp(initial - visible, 0, 4);
        var changed = initial != settings.InitialStickCount || picked != settings.StickCount;
        settings.InitialStickCount = initial;
        settings.StickCount = picked;
        return changed;
    }
}
