/*
 * Draws quest-tracker graphics with GDI+ onto a caller-supplied Graphics whose origin is the
 * item's top-left corner: full quest cards, the panel behind them, and compact single-line rows
 * with a "ВЫПОЛНЕНО" badge. Each public card method turns quest state into a number, title, status
 * text, icon asset and progress fraction, then passes them to DrawCard. DrawCard paints nested
 * bevelled frames, seeded speckle, the icon cropped and fitted, the text, and for some cards a bar
 * drawn by BloodProgress. Icons are read from embedded resources named "ValviNor.assets." plus the
 * file name. Every Random uses a fixed seed, so repeated draws give identical texture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ValviNor;

internal static class ShipQuestCard
{
    /// <summary>
    /// Its width matches the 460-pixel frame that DrawCard and DrawCompact paint.
    /// </summary>
    internal static readonly Size Size = new(460, 140);
    /// <summary>
    /// Matches DrawBackground's 492-pixel frame width and its default height of 996.
    /// </summary>
    internal static readonly Size BackgroundSize = new(492, 996);
    /// <summary>
    /// Row indices come from DrawCard: main card number minus one (0 to 3), 4 for the portals card,
    /// 5 for the monsters card. So "02" gives row 1 and height 136, the monsters card gets 118, and
    /// "01", "03" and "04" get 116.
    /// </summary>
    internal static int Height(int row) => row is 1 or 4 ? 136 : row == 5 ? 118 : 116;

    /// <summary>
    /// Status text is empty. The lock asset turns off the progress bar in DrawCard, so completion
    /// only changes the accent colour.
    /// </summary>
    internal static void Draw(Graphics g, bool complete, string code) =>
        DrawCard(g, complete, "01", "Найти код", "", "marker_code_lock.png", complete ? 1 : 0);
    internal static void DrawPlanks(Graphics g, int count, bool started)
    {
        // Clamping keeps the text at no more than 8 and the fraction within 0 to 1. For example, 3
        // after starting shows "Собрано 3 из 8" with progress 0.375.
        count = Math.Clamp(count, 0, 8);
        // Before the quest starts, the card shows 0 of 8 and an empty bar whatever the count. It
        // counts as complete only when started and all 8 are collected.
        DrawCard(g, started && count == 8, "02", "Собрать палеты",
            !started ? "Собрано 0 из 8" : count == 8 ? "ВЫПОЛНЕНО   ·   8 из 8" : $"Собрано {count} из 8",
            "marker_planks_resource.png", started ? count / 8f : 0);
    }
    internal static void DrawRemaining(Graphics g, bool monsters, int? remaining, int total, bool portalsComplete = false)
    {
        // A zero total never completes the card. The monsters card also needs the portals
        // finished, so it can show "5 из 5" progress in the bar without being complete.
        bool complete = total > 0 && remaining == 0 && (!monsters || portalsComplete);
        string label = monsters ? "Убито" : "Уничтожено";
        // Null remaining shows a dash count. Otherwise the count is 5 minus remaining, clamped:
        // remaining 2 gives "3 из 5" and a bar fraction of 1 - 2/5 = 0.6. Any remaining above 5
        // shows 0.
        string text = remaining is null ? label + ": — из 5" : complete ? "ВЫПОЛНЕНО   ·   5 из 5"
            : $"{label}: {Math.Clamp(5 - remaining.Value, 0, 5)} из 5";
        // The "ДОП." prefix makes DrawCard treat these as optional cards, with violet colours and
        // a row of 4 or 5.
        DrawCard(g, complete, monsters ? "ДОП. 02" : "ДОП. 01",
            monsters ? "Убить монстров" : "Закрыть порталы", text,
            monsters ? "icon_monsters.png" : "marker_portal_mystic.png",
            total > 0 && remaining is int value ? Math.Clamp(1 - value / 5f, 0, 1) : 0);
    }
    /// <summary>
    /// These two cards are never complete. Their numbers "03" and "04" suppress the progress bar.
    /// </summary>
    internal static void DrawCrossing(Graphics g) => DrawCard(g, false, "03", "Перебраться на корабль",
        "", "action_cross_toxic_water.png");
    internal static void DrawEscape(Graphics g) => DrawCard(g, false, "04", "Покинуть корабль",
        "", "marker_portal.png");
    /// <summary>
    /// Passing customHeight bypasses Height and turns off the progress bar. The number is
    /// zero-padded, so 7 becomes "07", or "ДОП. 07" when optional.
    /// </summary>
    internal static void DrawCustom(Graphics g, int number, string title, string description,
        string asset, int height, bool optional = false) => DrawCard(g, false,
        (optional ? "ДОП. " : "") + number.ToString("D2"), title, "", asset, descriptionOverride: description, customHeight: height);

    private static void DrawCard(Graphics g, bool complete, string number, string title,
        string status, string asset, float progress = 0, string? descriptionOverride = null, int? customHeight = null)
    {
        bool optional = number.StartsWith("ДОП");
        bool code = asset == "marker_code_lock.png";
        // Only the planks card and the two optional cards reach BloodProgress.
        bool hasProgress = customHeight is null && !code && number != "03" && number != "04";
        // An explicit description wins. Otherwise the text is picked by asset, and any unlisted
        // asset falls back to the monsters text.
        string description = descriptionOverride ?? (asset switch
        {
            "marker_code_lock.png" => "Найдите четыре цифры на карте.\nПодберите их порядок и откройте\nкодовый замок.",
            "marker_planks_resource.png" => "Соберите палеты,\nразбросанные по карте.",
            "action_cross_toxic_water.png" => "Используйте собранные палеты,\nчтобы пересечь токсичную воду\nи добраться до корабля-призрака.",
            "marker_portal.png" => "Найдите обычный портал на\nкорабле-призраке и пройдите\nчерез него, чтобы покинуть корабль.",
            "marker_portal_mystic.png" => "Уничтожьте зловещие порталы,\nчтобы монстры не появлялись.",
            _ => "Убейте всех монстров."
        });
        // Optional cards get row 5 for the monster icon and 4 otherwise. Other cards parse their
        // number, so a non-optional number must be numeric: "02" gives row 1.
        int row = optional ? asset == "icon_monsters.png" ? 5 : 4 : int.Parse(number) - 1;
        int height = customHeight ?? Height(row);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Three nested frames are inset by 1, 3 and 6 pixels with shrinking corner cuts. The
        // innermost path also serves as the clip for the texture.
        using var outer = CutFrame(1, 1, 458, height - 2, 11);
        // The White-to-Black endpoints are overridden by InterpolationColors. The vertical blend
        // gets light top and bottom edges, bluish on optional cards.
        using var bg = new LinearGradientBrush(new Rectangle(0, 0, 460, height), Color.White, Color.Black, 90);
        bg.InterpolationColors = new ColorBlend
        {
            Colors = [
                optional ? Color.FromArgb(115, 126, 143) : Color.FromArgb(172, 160, 148),
                Color.FromArgb(63, 59, 58), Color.FromArgb(27, 25, 26),
                optional ? Color.FromArgb(64, 75, 94) : Color.FromArgb(122, 111, 103)],
            Positions = [0, .22f, .72f, 1]
        };
        g.FillPath(bg, outer);
        using var line = new Pen(Color.FromArgb(20, 17, 18), 1);
        g.DrawPath(line, outer);
        using var inner = CutFrame(3, 3, 454, height - 6, 10);
        using var innerLine = new Pen(Color.FromArgb(110, 199, 185, 169), 1);
        g.DrawPath(innerLine, inner);
        using var cutPath = CutFrame(6, 6, 448, height - 12, 8);
        using var panel = new LinearGradientBrush(new Rectangle(6, 6, 448, height - 12), optional
            ? Color.FromArgb(27, 24, 37) : Color.FromArgb(29, 27, 29), Color.FromArgb(10, 11, 14), 90);
        g.FillPath(panel, cutPath);
        // Gold marks completion, violet marks optional cards, and red marks the rest. The path is
        // stroked twice: a faint 3-pixel glow, then a sharper 1-pixel line.
        var accent = complete ? Color.FromArgb(210, 164, 82) :
            optional ? Color.FromArgb(126, 102, 158) : Color.FromArgb(172, 32, 40);
        using var accentGlow = new Pen(Color.FromArgb(45, accent), 3);
        using var accentLine = new Pen(Color.FromArgb(185, accent), 1);
        g.DrawPath(accentGlow, cutPath);
        g.DrawPath(accentLine, cutPath);

        // The clip confines the speckle to the inner panel. Its coordinate ranges are fixed, so
        // taller cards get no extra texture below about y 109.
        var clip = g.Save();
        g.SetClip(cutPath);
        var dust = new Random(294);
        for (int i = 0; i < 1350; i++)
        {
            int x = dust.Next(7, 353), y = dust.Next(7, 109);
            using var br = new SolidBrush(Color.FromArgb(dust.Next(8, 24),
                dust.Next(2) == 0 ? Color.White : Color.Black));
            g.FillRectangle(br, x, y, 1, 1);
        }
        // The filaments keep drawing from the same seeded sequence, so their positions are also
        // identical on every card.
        using (var filaments = new Pen(Color.FromArgb(15, 184, 174, 163), .6f))
            for (int i = 0; i < 15; i++)
            {
                int x = dust.Next(8, 345), y = dust.Next(9, 105);
                g.DrawLine(filaments, x, y, x + dust.Next(4, 21), y - dust.Next(2, 11));
            }
        g.Restore(clip);
        using var accentBrush = new SolidBrush(accent);
        // The four rivets sit just inside the inner corners, and the bottom pair follows the card
        // height.
        foreach (var p in new[] { new Point(13, 13), new Point(446, 13),
            new Point(13, height - 14), new Point(446, height - 14) })
        {
            g.FillEllipse(Brushes.Black, p.X - 2, p.Y - 2, 5, 5);
            using var rivet = new Pen(Color.FromArgb(130, 143, 132, 121), 1);
            g.DrawLine(rivet, p.X - 1, p.Y, p.X + 1, p.Y);
        }
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ValviNor.assets." + asset)!;
        using var image = new Bitmap(stream);
        // The returned rectangle is used as the source region, so only that part of the icon is
        // scaled and drawn.
        var bounds = DigitMarkers.VisibleBounds(image);
        using var markerAttributes = new ImageAttributes();
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // The icon is fitted into a 92x92 box with its aspect ratio kept. For example, bounds of
        // 200x100 give scale 0.46, so it draws at 92x46, centred horizontally between x 16 and 108
        // and vertically in the card.
        float scale = Math.Min(92f / bounds.Width, 92f / bounds.Height);
        float drawWidth = bounds.Width * scale, drawHeight = bounds.Height * scale;
        var markerArea = new RectangleF(16 + (92 - drawWidth) / 2, (height - drawHeight) / 2, drawWidth, drawHeight);
        g.DrawImage(image, Rectangle.Round(markerArea), bounds.X, bounds.Y,
            bounds.Width, bounds.Height, GraphicsUnit.Pixel, markerAttributes);

        using var numberFont = new Font("Segoe UI", 9, FontStyle.Bold, GraphicsUnit.Pixel);
        using var titleFont = new Font("Segoe UI", 19, FontStyle.Bold, GraphicsUnit.Pixel);
        using var statusFont = new Font("Segoe UI", 14, FontStyle.Regular, GraphicsUnit.Pixel);
        using var descriptionFont = new Font("Segoe UI", 13.5f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var cream = new SolidBrush(Color.FromArgb(243, 225, 191));
        using var muted = new SolidBrush(Color.FromArgb(225, 223, 218));
        using var statusBrush = new SolidBrush(optional
            ? Color.FromArgb(187, 168, 217) : Color.FromArgb(175, 155, 125));
        if (optional)
        {
            using var arcaneLine = new Pen(Color.FromArgb(80, 129, 107, 166), 1);
            for (int i = 0; i < 7; i++) g.DrawLine(arcaneLine, 430 + i * 3, 9, 444 + i * 2, 23);
            using var haze = new SolidBrush(Color.FromArgb(65, 113, 82, 146));
            g.FillRectangle(haze, 125, 11, 315, 28);
        }
        // The heading strips "ДОП. " and leading zeros: "ДОП. 02" becomes "2. Убить монстров". It
        // is drawn in black one pixel down-right first to give a shadow.
        string heading = (optional
            ? number.Replace("ДОП. ", "").TrimStart('0') : number.TrimStart('0')) + ". " + title;
        g.DrawString(heading, titleFont, Brushes.Black, 127, 13);
        g.DrawString(heading, titleFont, cream, 126, 12);
        using var divider = new Pen(Color.FromArgb(65, 171, 151, 125), 1);
        g.DrawLine(divider, 129, 39, 439, 39);
        // With NoWrap, the description breaks only at its explicit newlines. Anything beyond the
        // 315x60 box is cut off.
        using var format = new StringFormat { FormatFlags = StringFormatFlags.NoWrap };
        g.DrawString(description, descriptionFont, muted, new RectangleF(129, 43, 315, 60), format);
        // Row 5 cards are shorter, so their status line moves up to 65 and their bar to 97. A
        // completed card shows its status in the accent colour.
        g.DrawString(status, statusFont, complete ? accentBrush : cream, 129, row == 5 ? 65 : 83);
        if (hasProgress)
            BloodProgress(g, progress, asset == "marker_planks_resource.png" ? 8 : 5, row == 5 ? 97 : 115);
    }

    internal static void BloodProgress(Graphics g, float progress, int steps, int y)
    {
        progress = Math.Clamp(progress, 0, 1);
        // The fixed seed gives the same ragged edges every call. Streaks and drops use later
        // values from the same sequence, so they repeat too.
        var random = new Random(804);
        var top = new List<PointF>();
        var bottom = new List<PointF>();
        // This makes 103 points per edge, from x 129 to 437. The top edge jitters by -2 to +1 and
        // the bottom by -1 to +2. Reversing the bottom list lets the polygon run along the top and
        // back along the bottom.
        for (int x = 0; x <= 308; x += 3)
        {
            top.Add(new PointF(129 + x, y - 4 + random.Next(-2, 2)));
            bottom.Add(new PointF(129 + x, y + 4 + random.Next(-1, 3)));
        }
        bottom.Reverse();
        using var channel = new GraphicsPath();
        channel.AddPolygon([.. top, .. bottom]);
        using var channelShadow = new SolidBrush(Color.FromArgb(115, 71, 24, 29));
        g.FillPath(channelShadow, channel);
        // The dark channel is always drawn, so an empty bar is still visible. Only the fill is
        // skipped at zero.
        if (progress <= 0) return;
        var clip = g.Save();
        // The clip reveals the fill from the left. Progress 0.5 makes it 156 wide, ending at x
        // 283.
        g.SetClip(new RectangleF(127, y - 9, 308 * progress + 2, 22));
        using var fill = new LinearGradientBrush(new Rectangle(129, y - 7, 308, 18),
            Color.FromArgb(243, 43, 42), Color.FromArgb(111, 4, 13), 90);
        g.FillPath(fill, channel);
        using var streak = new Pen(Color.FromArgb(165, 255, 64, 54), .7f);
        // Streaks and drops are placed across the whole width but clipped, so they appear only in
        // the filled part.
        for (int i = 0; i < 17; i++)
        {
            int x = 129 + random.Next(308), shift = y + random.Next(-3, 4);
            g.DrawLine(streak, x, shift, x + random.Next(3, 14), shift - random.Next(0, 2));
        }
        using var drop = new SolidBrush(Color.FromArgb(192, 154, 10, 22));
        for (int i = 0; i < 11; i++)
        {
            float x = 138 + random.Next(290), length = random.Next(3, 10);
            g.FillPolygon(drop,
                [new PointF(x - 1.6f, y + 2), new PointF(x + 1.5f, y + 2), new PointF(x + .6f, y + length), new PointF(x - .5f, y + length + 1)]);
            if (i % 3 == 0) g.FillEllipse(drop, x - 1, y + length + 2, 2, 2);
        }
        g.Restore(clip);
        using var etch = new Pen(Color.FromArgb(160, 15, 10, 14), 1.5f);
        // The etch marks are drawn after the clip is restored, so they show over empty and filled
        // parts alike. With 5 steps there are 4 marks, spaced 61.6 pixels apart from x 129.
        for (int i = 1; i < steps; i++)
        {
            float x = 129 + 308f * i / steps;
            g.DrawLine(etch, x, y - 4, x, y + 5);
        }
    }

    /// <summary>
    /// A negative sideTop leaves out the optional-quests heading and its divider.
    /// </summary>
    internal static void DrawBackground(Graphics g, int height = 996, int sideTop = 655)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var outer = CutFrame(1, 1, 490, height - 2, 12);
        using var bg = new LinearGradientBrush(new Rectangle(0, 0, 492, height),
            Color.FromArgb(225, 16, 14, 18), Color.FromArgb(230, 8, 9, 12), 90);
        g.FillPath(bg, outer);
        using var line = new Pen(Color.FromArgb(145, 106, 91, 79), 1);
        g.DrawPath(line, outer);
        using var font = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel);
        using var mainBrush = new SolidBrush(Color.FromArgb(211, 184, 133));
        using var sideBrush = new SolidBrush(Color.FromArgb(191, 170, 215));
        using var divider = new Pen(Color.FromArgb(90, 154, 130, 99), 1);
        g.DrawString("ОСНОВНЫЕ ЗАДАНИЯ", font, mainBrush, 18, 13);
        g.DrawLine(divider, 18, 37, 474, 37);
        if (sideTop < 0) return;
        g.DrawString("ДОПОЛНИТЕЛЬНЫЕ ЗАДАНИЯ", font, sideBrush, 18, sideTop);
        using var sidePen = new Pen(Color.FromArgb(105, 127, 98, 163), 1);
        g.DrawLine(sidePen, 18, sideTop + 26, 474, sideTop + 26);
    }
    /// <summary>
    /// Index 0 to 5 selects the title and icon, with optional quests at 4 and 5. Any other index
    /// throws. Row 2 has the longest title, so it gets a smaller font.
    /// </summary>
    internal static void DrawCompact(Graphics g, int row)
    {
        string[] titles = ["1. Найти код", "2. Собрать палеты", "3. Перебраться на корабль",
            "4. Покинуть корабль", "1. Закрыть порталы", "2. Убить монстров"];
        string[] assets = ["marker_code_lock.png", "marker_planks_resource.png",
            "action_cross_toxic_water.png", "marker_portal.png", "marker_portal_mystic.png",
            "icon_monsters.png"];
        DrawCompact(g, titles[row], assets[row], row == 2);
    }
    /// <summary>
    /// This row is 460x54 and always shows the completed badge. Title, icon and a smaller-font flag
    /// are its only inputs.
    /// </summary>
    internal static void DrawCompact(Graphics g, string title, string asset, bool smallTitle = false)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var outer = CutFrame(1, 1, 458, 52, 8);
        using var bg = new LinearGradientBrush(new Rectangle(0, 0, 460, 54), Color.White, Color.Black, 90);
        bg.InterpolationColors = new ColorBlend
        {
            Colors = [Color.FromArgb(141, 111, 103), Color.FromArgb(43, 32, 35), Color.FromArgb(86, 48, 49), Color.FromArgb(22, 16, 20)],
            Positions = [0, .18f, .78f, 1]
        };
        g.FillPath(bg, outer);
        using var line = new Pen(Color.FromArgb(12, 9, 12), 1);
        g.DrawPath(line, outer);
        using var inner = CutFrame(4, 4, 452, 46, 7);
        using var innerFill = new LinearGradientBrush(new Rectangle(4, 4, 452, 46),
            Color.FromArgb(31, 23, 28), Color.FromArgb(10, 12, 16), 90);
        g.FillPath(innerFill, inner);
        using var innerLine = new Pen(Color.FromArgb(185, 139, 29, 42), 1);
        g.DrawPath(innerLine, inner);
        using var topAccent = new Pen(Color.FromArgb(170, 224, 76, 69), .8f);
        using var bottomAccent = new Pen(Color.FromArgb(170, 224, 76, 69), .8f);
        g.DrawLine(topAccent, 13, 4, 130, 4);
        g.DrawLine(bottomAccent, 326, 49, 447, 49);
        var clip = g.Save();
        g.SetClip(inner);
        // Embers are drawn only outside x 56 to 325, keeping them off the icon divider and title
        // area. Their random values are still consumed, so the later badge texture stays the same.
        var dust = new Random(2011);
        for (int i = 0; i < 620; i++)
        {
            using var speck = new SolidBrush(Color.FromArgb(dust.Next(6, 25),
                dust.Next(2) == 0 ? Color.White : Color.Black));
            g.FillRectangle(speck, dust.Next(5, 455), dust.Next(5, 49), 1, 1);
        }
        using var embers = new SolidBrush(Color.FromArgb(90, 104, 12, 28));
        for (int i = 0; i < 26; i++)
        {
            float x = dust.Next(15, 450), y = dust.Next(5, 50), size = dust.Next(1, 4);
            if (x < 56 || x > 325)
                g.FillEllipse(embers, x, y, size, size * .6f);
        }
        using var divider = new Pen(Color.FromArgb(85, 147, 105, 94), 1);
        g.DrawLine(divider, 58, 12, 58, 42);
        g.Restore(clip);
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ValviNor.assets." + asset)!;
        using var image = new Bitmap(stream);
        var bounds = DigitMarkers.VisibleBounds(image);
        // The cropped icon is fitted into a 44x44 box at (7, 5), the same way as on the full card.
        float scale = Math.Min(44f / bounds.Width, 44f / bounds.Height);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(image, new RectangleF(7 + (44 - bounds.Width * scale) / 2,
            5 + (44 - bounds.Height * scale) / 2, bounds.Width * scale, bounds.Height * scale), bounds, GraphicsUnit.Pixel);

        using var titleFont = new Font("Segoe UI", smallTitle ? 16 : 18, FontStyle.Bold, GraphicsUnit.Pixel);
        using var titleBrush = new SolidBrush(Color.FromArgb(238, 225, 209));
        // The title is centred vertically on a single line and ends with an ellipsis if it is
        // wider than 263 pixels.
        using var titleFormat = new StringFormat { LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        g.DrawString(title, titleFont, titleBrush, new RectangleF(62, 7, 263, 40), titleFormat);

        using var badge = new GraphicsPath();
        badge.AddPolygon([new PointF(335, 13), new PointF(348, 11), new PointF(366, 12),
            new PointF(389, 10), new PointF(411, 12), new PointF(433, 11),
            new PointF(449, 14), new PointF(446, 23), new PointF(449, 33),
            new PointF(440, 40), new PointF(417, 39), new PointF(395, 41),
            new PointF(376, 39), new PointF(354, 41), new PointF(334, 38),
            new PointF(337, 30), new PointF(332, 24)]);
        using var shadow = new Pen(Color.FromArgb(170, 0, 0, 0), 4);
        g.DrawPath(shadow, badge);
        using var badgeFill = new LinearGradientBrush(new Rectangle(332, 10, 117, 32),
            Color.White, Color.Black, 90);
        badgeFill.InterpolationColors = new ColorBlend
        {
            Colors = [Color.FromArgb(175, 35, 44), Color.FromArgb(127, 12, 29), Color.FromArgb(83, 4, 19)],
            Positions = [0, .45f, 1]
        };
        g.FillPath(badgeFill, badge);
        using var innerOutline = new Pen(Color.FromArgb(175, 215, 61, 65), .7f);
        g.DrawPath(innerOutline, badge);
        // The badge texture continues the dust sequence and is clipped to the irregular badge
        // outline.
        var badgeClip = g.Save();
        g.SetClip(badge);
        for (int i = 0; i < 180; i++)
        {
            using var badgeDust = new SolidBrush(Color.FromArgb(dust.Next(12, 55),
                dust.Next(3) == 0 ? Color.FromArgb(255, 126, 111) : Color.Black));
            g.FillEllipse(badgeDust, dust.Next(333, 450), dust.Next(11, 41), dust.Next(1, 3), 1);
        }
        using var badgeScar = new Pen(Color.FromArgb(105, 245, 104, 92), .6f);
        for (int i = 0; i < 8; i++)
        {
            int x = dust.Next(335, 440), y = dust.Next(13, 38);
            g.DrawLine(badgeScar, x, y, x + dust.Next(4, 12), y - 1);
        }
        g.Restore(badgeClip);
        using var dripBrush = new SolidBrush(Color.FromArgb(180, 127, 12, 29));
        g.FillPolygon(dripBrush, [new PointF(347, 38), new PointF(350, 38), new PointF(349, 45)]);
        g.FillEllipse(dripBrush, 347.8f, 46, 1.8f, 2);
        using var badgeFont = new Font("Segoe UI", 11, FontStyle.Bold, GraphicsUnit.Pixel);
        using var badgeText = new SolidBrush(Color.FromArgb(255, 235, 222));
        using var badgeFormat = new StringFormat { Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center };
        // The badge text is drawn twice, a black copy one pixel lower first, to give a shadow.
        g.DrawString("ВЫПОЛНЕНО", badgeFont, Brushes.Black,
            new RectangleF(333, 13, 115, 27), badgeFormat);
        g.DrawString("ВЫПОЛНЕНО", badgeFont, badgeText,
            new RectangleF(333, 12, 115, 27), badgeFormat);
    }

    /// <summary>
    /// Returns an octagon with each corner cut diagonally by cut. For example, (1, 1, 458, h - 2,
    /// 11) has its top edge running from x 12 to 448. The caller owns and disposes the path.
    /// </summary>
    private static GraphicsPath CutFrame(float x, float y, float w, float h, float cut)
    {
        var p = new GraphicsPath();
        p.AddPolygon([new PointF(x + cut, y), new PointF(x + w - cut, y), new PointF(x + w, y + cut),
            new PointF(x + w, y + h - cut), new PointF(x + w - cut, y + h), new PointF(x + cut, y + h),
            new PointF(x, y + h - cut), new PointF(x, y + cut)]);
        return p;
    }
}
