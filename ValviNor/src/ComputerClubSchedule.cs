/*
 * Lists the next four event slots, each starting at 25 or 55 minutes past an hour in fixed UTC+3
 * server time. Each slot also carries the same instant in the display zone and a name chosen by
 * hour parity and minute. Candidates for four hours are generated in time order, and only those
 * strictly after now are kept.
 */
namespace ValviNor;

static class ComputerClubSchedule
{
    internal sealed record Slot(DateTimeOffset ServerTime, DateTimeOffset LocalTime, string Name);

    internal static Slot[] Upcoming(DateTimeOffset serverUtc, TimeZoneInfo displayZone)
    {
        DateTimeOffset server = serverUtc.ToOffset(TimeSpan.FromHours(3));
        // Truncates to the top of the current hour, keeping the +3 offset.
        DateTimeOffset hour = new(server.Year, server.Month, server.Day, server.Hour, 0, 0, server.Offset);
        List<Slot> slots = [];
        for (int index = 0; index < 4; index++)
        {
            foreach (int minute in (int[])[25, 55])
            {
                DateTimeOffset start = hour.AddHours(index).AddMinutes(minute);
                if (start <= server) continue;
                // At server 14:30, the 14:25 slot is skipped, and 14:55 on an even hour with
                // minute 55 is named "Гонки".
                string name = start.Hour % 2 == 0
                    ? minute == 25 ? "Гонка вооружений" : "Гонки"
                    : minute == 25 ? "Паркур" : "Зомби";
                slots.Add(new(start, TimeZoneInfo.ConvertTime(start, displayZone), name));
            }
        }
        // Only the current hour's two slots can be in the past, so at least six survive and four
        // are always returned.
        return [.. slots.Take(4)];
    }
}
