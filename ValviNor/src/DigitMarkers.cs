/*
 * Builds 96x96 marker icons keyed by integer ids and draws them with a distance plate below. The
 * constructor either clones the icons of one shared instance that PrepareAsync builds in the
 * background, or loads embedded PNG resources itself. Each loaded image is cropped to its visible
 * pixels and scaled into the icon. Skin ids come from SurvivorIcon, and only once SetGameProcess
 * has found the game's skin directory. Skin and character ids are rendered into round badges by
 * SkinBadge on first draw. The skin state is static and is reset by InvalidateGamePath or a
 * process change, while each instance owns and disposes its own bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValviNor;

internal sealed class DigitMarkers:IDisposable {
    /// <summary>
    /// Full marker area: the 96-pixel icon plus room below it for the distance plate, which is
    /// drawn at y offset 99.
    /// </summary>
    internal static readonly Size MarkerSize=new(96,128);
    /// <summary>
    /// Skin ids are SkinBase minus the model, so model 12 gives -500012. The accepted range down to
    /// -600000 matches SurvivorIcon's model limit of 100000.
    /// </summary>
    private const int SkinBase=-500000;
    /// <summary>
    /// Remembers per model whether its PNG exists, with an expiry tick, so the disk is checked at
    /// most once every 5 seconds per model.
    /// </summary>
    private static readonly Dictionary<int,(bool exists,long expires)> skinFiles = [];
    private readonly Dictionary<int,Bitmap> badges = [];
    /// <summary>
    /// Started at most once. It passes preparing=true so the background build loads assets instead
    /// of trying to clone from itself.
    /// </summary>
    private static readonly Lazy<Task<DigitMarkers>> prepared = new(() => Task.Run(() => new DigitMarkers(true)));
    private static string skinDirectory;
    private static int skinProcess;
    private static long nextPathCheck;

    /// <summary>
    /// Setting nextPathCheck to 0 makes the next SetGameProcess look up the directory again, even
    /// for the same process id.
    /// </summary>
    internal static void InvalidateGamePath() {
        skinDirectory=null;
        nextPathCheck=0;
        skinFiles.Clear();
    }

    /// <summary>
    /// Calls for the same pid within 5 seconds return at once. A new pid drops the cached directory
    /// and file checks. A lookup failure is swallowed and leaves skinDirectory null, so it is
    /// retried after the next 5-second window.
    /// </summary>
    internal static void SetGameProcess(int pid) {
        long now=Environment.TickCount64;
        if(pid==skinProcess && now<nextPathCheck) return;
        nextPathCheck=now+5000;
        if(pid!=skinProcess) {
            skinFiles.Clear();
            skinDirectory=null;
            skinProcess=pid;
        }
        if(pid<=0 || skinDirectory!=null) return;
        try {
            GameInstallation.Observe(pid);
            skinDirectory=GameInstallation.SkinDirectory;
        }catch { }
    }

    /// <summary>
    /// Returns the skin id, for example -500007 for model 7 when 7.png exists. It returns the
    /// generic -300030 when the model is out of range, no directory is known, or the file is
    /// absent.
    /// </summary>
    internal static int SurvivorIcon(int model) {
        if(model<0 || model>100_000 || skinDirectory==null) return -300030;
        long now=Environment.TickCount64;
        // A cache entry is refreshed when it is missing or its expiry tick has passed.
        if(!skinFiles.TryGetValue(model,out (bool exists,long expires) file) || now>=file.expires) {
            file=(File.Exists(Path.Combine(skinDirectory,$"{model}.png")),now+5000);
            skinFiles[model]=file;
        }
        return file.exists ? SkinBase-model : -300030;
    }

    /// <summary>
    /// Ids at or below -700000 are characters, so -700003 maps to key 3; other ids turn back into a
    /// model via SkinBase-id. The badge is drawn at 192 pixels and then scaled down to 96 for
    /// smoother edges. It is stored in badges, so this instance reuses it and later disposes it.
    /// </summary>
    private Bitmap SkinBadge(int id) {
        string character = id<=-700000 ? CannibalCharacters.ImagePath(-700000-id) : null;
        string path = character ?? Path.Combine(skinDirectory,$"{SkinBase-id}.png");
        using FileStream file = File.OpenRead(path);
        using Bitmap source=new(file);
        using Bitmap large=new(192,192,PixelFormat.Format32bppPArgb);
        using(Graphics graphics=Graphics.FromImage(large)) {
            graphics.SmoothingMode=SmoothingMode.AntiAlias;
            graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
            using GraphicsPath clip=new();
            // The circle is inset 10 pixels on the 192 canvas, and the clip keeps the portrait
            // inside it.
            clip.AddEllipse(10,10,172,172);
            graphics.SetClip(clip);
            using SolidBrush background=new(Color.FromArgb(255,18,28,34));
            graphics.FillEllipse(background,10,10,172,172);
            Rectangle visible = VisibleBounds(source);
            // Picks a square crop, capped at the source width. Characters use the full visible
            // height; skins use 64 percent of it from the top, so a 400-wide image with 500
            // visible rows gives min(400,320)=320.
            float side = character!=null ?
                Math.Min(source.Width,visible.Height)
                : Math.Min(source.Width,visible.Height*0.64f);
            // Centres the crop on the visible content and clamps it so it never starts left of 0
            // or runs past the right edge.
            float left=Math.Clamp(visible.Left+visible.Width/2f-side/2f,0f,source.Width-side);
            graphics.DrawImage(source,new RectangleF(10f,10f,172f,172f),new RectangleF(left,visible.Top,side,side),GraphicsUnit.Pixel);
            graphics.ResetClip();
            using Pen outer=new(Color.FromArgb(255,40,52,57),8f);
            using Pen inner=new(Color.FromArgb(255,164,186,191),3f);
            // The rings are drawn after ResetClip so they are not cut by the circle. The thin
            // inner ring is painted over the wide outer one.
            graphics.DrawEllipse(outer,9,9,174,174);
            graphics.DrawEllipse(inner,9,9,174,174);
        }
        Bitmap avatar=new(96,96,PixelFormat.Format32bppPArgb);
        using(Graphics graphics=Graphics.FromImage(avatar)) {
            graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(large,0,0,96,96);
        }
        OverlayTransparency.Prepare(avatar);
        badges[id]=avatar;
        return avatar;
    }

    /// <summary>
    /// Ids the constructor loads up front. Three TrapZone ids are excluded here, just as in
    /// Supports.
    /// </summary>
    internal static IEnumerable<int> SupportedIds =>
        Enumerable.Range(18060,10)
            .Concat(TrapZone.Objects.Keys.Where(id=>id is not 18576 and not 18583 and not 18588))
            .Append(-300030)
            .Concat([RotatingPumpkins.Model,13158,13157,13161,
                     10281,10282,10283,10284,10285,3148,3149,10287,10288,10289,
                     10290,2321,11670,3042,12510,12377,12376,12512,12423])
            .Concat(MonsterModels.Names.Keys)
            .Concat(BossModels.Models.Keys)
            .Append(-300001)
            .Append(TvSignalSearch.MarkerId)
            .Append(TvSignalSearch.AlternateMarkerId)
            .Append(-300020)
        ;

    /// <summary>
    /// Reports whether an id can be drawn. Besides preloaded ids, it also accepts the skin range
    /// and character ids that are rendered lazily on first draw.
    /// </summary>
    internal static bool Supports(int id) =>
        CannibalCharacters.Characters.Keys.Any(model=>id==-700000-model)
        || CannibalMarkerIcons.Assets.ContainsKey(id)
        || id is 12730 or 12478 or 12440 or 2041 or 5065 or 5449
        || id is <=SkinBase and >=-600000
        || id is 3227 or -300030
        || TrapZone.Objects.ContainsKey(id) && id is not 18576 and not 18583 and not 18588
        || id is -300020 or -300002 or -300062 or -300001
        || BossModels.IsTrackedPed(id) || MonsterModels.Contains(id)
        || id is >=18060 and <=18069 or 13158 or 13157 or 13161
            or 10281 or 10282 or 10283 or 10284 or 10285 or 3148 or 3149
            or 10287 or 10288 or 10289 or 10290 or 2321 or 11670 or 3042
            or 12510 or 12377 or 12376 or 12512 or 12423;

    /// <summary>
    /// The first call starts the background build; later calls return the same task.
    /// </summary>
    internal static Task PrepareAsync() => prepared.Value;

    /// <summary>
    /// Clones are taken only when preparation has already succeeded, so this instance can dispose
    /// its copies without touching the shared one. If preparation has not started, is still running
    /// or failed, the assets are loaded here synchronously.
    /// </summary>
    internal DigitMarkers(bool preparing=false) {
        if(!preparing && prepared.IsValueCreated && prepared.Value.IsCompletedSuccessfully) {
            foreach(KeyValuePair<int,Bitmap> icon in prepared.Value.Result.badges) badges.Add(icon.Key,(Bitmap)icon.Value.Clone());
            return;
        }
        // Keyed by resource name, so ids that share a file render it once and then get clones.
        Dictionary<string,Bitmap> cache=new(StringComparer.Ordinal);
        // Distinct removes asset ids that also appear in SupportedIds, which would otherwise make
        // badges.Add throw.
        foreach(int id in SupportedIds.Concat(CannibalMarkerIcons.Assets.Keys).Distinct()) {
            // Case order matters: CannibalMarkerIcons entries override every later case, and boss
            // models are checked before monsters. Unmatched ids fall to the default, so 18063
            // gives marker_3.png.
            string name=id switch {
                _ when CannibalMarkerIcons.Assets.TryGetValue(id,out string cannibal)
                    => cannibal,
                TvSignalSearch.AlternateMarkerId or TvSignalSearch.MarkerId => "action_deliver_tv.png",
                -300030 => "marker_color_survivor.png",
                -300020 => "marker_shed.png",
                -300001 => "marker_ghost_ship.png",
                2290 => "marker_color_generator.png",
                2294 => "marker_color_pallet.png",
                2295 => "marker_pallet_dropped_white.png",
                RotatingPumpkins.Model => "marker_pumpkin.png",
                2041 or 5449 => "marker_crate_chest.png",
                5065 => "marker_corpse_loot.png",
                12730 => "marker_crate_ammo.png",
                12478 => "marker_crate_wood.png",
                12440 => "marker_crate_danger.png",
                4084 => "marker_color_hook.png",
                3727 or 16743 => "marker_color_exit_gate.png",
                10006 or 10007 => "marker_hatch.png",
                11667 => "marker_color_medkit.png",
                12296 => "marker_color_totem_dull.png",
                _ when BossModels.Contains(id) => BossModels.Models[id].Item2,
                _ when MonsterModels.Contains(id) => "icon_monsters.png",
                13158 => "marker_code_lock.png",
                13157 => "marker_portal.png",
                13161 => "marker_portal_mystic.png",
                12376 or 12377 or 12510 or 12512 => "marker_corpse_loot.png",
                12423 => "marker_planks_resource.png",
                10281 => "marker_tv.png",
                10282 => "marker_headstone.png",
                10283 => "marker_grave.png",
                10284 => "marker_branch.png",
                10285 => "marker_tree.png",
                3148 or 3149 => "marker_trash.png",
                10287 => "marker_well_open.png",
                10288 => "marker_shed.png",
                10289 => "action_build_cross.png",
                10290 => "icon_rope.png",
                2321 => "icon_axe.png",
                11670 => "icon_hammer.png",
                3042 => "icon_shovel.png",
                _ => $"marker_{id-18060}.png"
            };
            if(cache.TryGetValue(name,out Bitmap template)) badges.Add(id,(Bitmap)template.Clone());
            else {
                using Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("ValviNor.assets."+name) ?? throw new InvalidOperationException("Missing framed icon: "+name);
                using Bitmap source=new(stream);
                Bitmap avatar=new(96,96,PixelFormat.Format32bppPArgb);
                using(Graphics graphics=Graphics.FromImage(avatar)) {
                    graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode=PixelOffsetMode.HighQuality;
                    Rectangle content=VisibleBounds(source);
                    // Fits the content into 94x94 with its aspect kept, leaving a 1-pixel margin.
                    // For example, 188x94 content scales by 0.5 to 94x47 and is placed at y 24.5.
                    float scale=Math.Min(94f/content.Width,94f/content.Height);
                    RectangleF placed=new((96-content.Width*scale)/2f,(96-content.Height*scale)/2f,content.Width*scale,content.Height*scale);
                    graphics.DrawImage(source,placed,content,GraphicsUnit.Pixel);
                }
                OverlayTransparency.Prepare(avatar);
                badges.Add(id,avatar);
                cache.Add(name,avatar);
            }
        }
    }

    /// <summary>
    /// Finds the smallest rectangle holding every pixel with alpha of at least 16, so
    /// near-transparent fringe is ignored. It locks in 32bppPArgb so byte 3 of each pixel is alpha,
    /// and copies each row at Stride because rows may be padded.
    /// </summary>
    internal static Rectangle VisibleBounds(Bitmap bitmap) {
        int left=bitmap.Width,top=bitmap.Height,right=-1,bottom=-1;
        BitmapData data=bitmap.LockBits(new Rectangle(0,0,bitmap.Width,bitmap.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppPArgb);
        try {
            byte[] row=new byte[bitmap.Width*4];
            for(int y=0;y<bitmap.Height;y++) {
                Marshal.Copy(data.Scan0+y*data.Stride,row,0,row.Length);
                for(int x=0;x<bitmap.Width;x++) if(row[x*4+3]>=16) {
                    left=Math.Min(left,x); right=Math.Max(right,x);
                    top=Math.Min(top,y); bottom=Math.Max(bottom,y);
                }
            }
        } finally { bitmap.UnlockBits(data); }
        // right stays below left only when no pixel passed the threshold, meaning the image counts
        // as empty.
        return right<left ? throw new InvalidOperationException("Empty marker asset") : new Rectangle(left,top,right-left+1,bottom-top+1);
    }

    internal static string DistanceText(float distance) => DistancePlate.Text(distance);

    /// <summary>
    /// Scales the badge to fill bounds, at 35 percent alpha when transparent is set. Unknown ids
    /// that are neither skins nor characters draw nothing.
    /// </summary>
    internal void DrawAvatar(Graphics graphics,int id,Rectangle bounds,bool transparent=false) {
        if(!badges.TryGetValue(id,out Bitmap avatar)) {
            if(id is <=SkinBase and >=-600000 || CannibalCharacters.Characters.ContainsKey(-700000-id)) avatar=SkinBadge(id);
            else return;
        }
        using ImageAttributes attributes=new();
        attributes.SetColorMatrix(new ColorMatrix{Matrix33=transparent ? .35f : 1f});
        graphics.DrawImage(avatar,bounds,0,0,avatar.Width,avatar.Height,GraphicsUnit.Pixel,attributes);
    }

    internal void Draw(Graphics graphics,int id,float distance,Rectangle bounds,bool transparent=false) {
        // Renders the normal TV marker, icon and plate together, into an offscreen bitmap. It then
        // draws that bitmap through a luminance matrix with weights .299, .587 and .114, so both
        // parts come out grey.
        if(id==TvSignalSearch.AlternateMarkerId) {
            using Bitmap rendered=new(MarkerSize.Width,MarkerSize.Height,PixelFormat.Format32bppPArgb);
            using(Graphics blackGraphics=Graphics.FromImage(rendered)) Draw(blackGraphics,TvSignalSearch.MarkerId,distance,new Rectangle(Point.Empty,MarkerSize),false);
            using ImageAttributes black=new();
            black.SetColorMatrix(new ColorMatrix(new[]{
                new[]{.299f,.299f,.299f,0f,0f},
                new[]{.587f,.587f,.587f,0f,0f},
                new[]{.114f,.114f,.114f,0f,0f},
                new[]{0f,0f,0f,1f,0f},
                new[]{0f,0f,0f,0f,1f}}));
            graphics.DrawImage(rendered,bounds,0,0,rendered.Width,rendered.Height,GraphicsUnit.Pixel,black);
            return;
        }
        if(!badges.TryGetValue(id,out Bitmap avatar)) {
            if(id is <=SkinBase and >=-600000 || CannibalCharacters.Characters.ContainsKey(-700000-id)) avatar=SkinBadge(id);
            else return;
        }
        // Uses its own layout: a 128x104 image, a caption band starting at y 102, and a plate
        // centred in the 128-pixel width at y 122.
        if(id==-300054) {
            graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode=PixelOffsetMode.HighQuality;
            graphics.DrawImage(avatar,new Rectangle(bounds.X,bounds.Y,128,104));
            using Font font=new("Segoe UI",11f,FontStyle.Bold,GraphicsUnit.Pixel);
            TextRenderer.DrawText(graphics,"Мотоцикл",font,
                new Rectangle(bounds.X,bounds.Y+102,128,18),Color.White,
                TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|
                TextFormatFlags.NoPadding);
            float width=DistancePlate.MeasureWidth(graphics,distance);
            DistancePlate.Draw(graphics,bounds.X+(128-width)/2,bounds.Y+122,distance,1);
            return;
        }
        // Both paths draw at the badge's own size, using only the position of bounds. The
        // transparent path uses 30 percent alpha.
        if(transparent) using(ImageAttributes attributes=new()) {
            attributes.SetColorMatrix(new ColorMatrix{Matrix33=.3f});
            graphics.DrawImage(avatar,new Rectangle(bounds.X,bounds.Y,avatar.Width,avatar.Height),0,0,avatar.Width,avatar.Height,GraphicsUnit.Pixel,attributes);
        } else graphics.DrawImageUnscaled(avatar,bounds.X,bounds.Y);
        // This id gets the gold plate, and its x is passed as the marker's horizontal middle
        // rather than as a measured left edge.
        if(id==13158) {
            GoldDistancePlate.Draw(graphics,bounds.X+MarkerSize.Width/2f,bounds.Y+99,distance,1);
            return;
        }
        float plateWidth=DistancePlate.MeasureWidth(graphics,distance);
        // Centres the plate under the icon; a 40-pixel plate starts at x+28.
        DistancePlate.Draw(graphics,bounds.X+(MarkerSize.Width-plateWidth)/2f,bounds.Y+99,distance,1);
    }

    /// <summary>
    /// Disposes only this instance's bitmaps, including lazily made badges. The static skin cache
    /// and the shared prepared instance are left untouched.
    /// </summary>
    public void Dispose() {
        foreach(Bitmap bitmap in badges.Values) bitmap.Dispose();
        badges.Clear();
    }
}
