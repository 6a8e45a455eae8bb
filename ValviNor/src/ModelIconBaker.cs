/*
 * Reads a JSON list of models, loads each model's mesh and textures, renders it in a 2048-pixel
 * overlay window, crops it to the visible pixels and scales it into a 512-pixel PNG marker icon.
 * Each entry is handled on its own: any failure is logged and the loop goes on. One OK or FAIL
 * line per id is written to a report beside the icons.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using System.Numerics;
namespace ValviNor;
/// <summary>Bakes actual model meshes/textures into marker icons.</summary>
internal static class ModelIconBaker
{
    internal static void Run(string list,string output)
    {
        Directory.CreateDirectory(output);
        using var docs=JsonDocument.Parse(File.ReadAllText(list));
        // One shared 2048 by 2048 overlay renders every model; it is shown and its pending
        // messages are processed before the first capture.
        using var overlay=new OverlayWindow{Size=new System.Drawing.Size(2048,2048)};
        overlay.Show();Application.DoEvents();
        var report=new List<string>();
        foreach(var node in docs.RootElement.EnumerateArray())
        {
            int id=node.GetProperty("id").GetInt32();
            try
            {
                bool pedestrian=node.TryGetProperty("ped",out var pedestrianNode)&&pedestrianNode.GetBoolean();
                var mesh=CrateMesh.Read(node.GetProperty("dff")[0].GetString()!,true,100000,150000);
                // For ped entries other than 2640, 2941 and 2946, the bounding box sets the
                // orientation. 2643 is turned a quarter turn around Y when it is wider in X than
                // in Z. Other entries are turned a quarter turn around X when their Y extent
                // exceeds 1.4 times the Z extent, for example Y 2.0 against Z 1.2, whose limit is
                // 1.68.
                if(pedestrian&&id is not (2640 or 2941 or 2946))
                {
                    var bbMin=mesh.Vertices.Aggregate(new Vector3(float.PositiveInfinity),Vector3.Min);
                    var bbMax=mesh.Vertices.Aggregate(new Vector3(float.NegativeInfinity),Vector3.Max);
                    if(id==2643&&bbMax.X-bbMin.X>bbMax.Z-bbMin.Z)mesh=mesh with{Vertices=mesh.Vertices.Select(v=>Vector3.Transform(v,Matrix4x4.CreateRotationY(-MathF.PI/2))).ToArray()};
                    else if(bbMax.Y-bbMin.Y>(bbMax.Z-bbMin.Z)*1.4f)mesh=mesh with{Vertices=mesh.Vertices.Select(v=>Vector3.Transform(v,Matrix4x4.CreateRotationX(MathF.PI/2))).ToArray()};
                }
                mesh=mesh with{Textures=CrateTexture.Read(node.GetProperty("txd")[0].GetString()!,mesh.Materials.Select(m=>m.Texture))};
                // Any material that names a texture the txd did not supply fails this model
                // instead of rendering it untextured.
                if(mesh.Materials.Any(m=>m.Texture.Length>0&&!mesh.Textures.ContainsKey(m.Texture)))throw new InvalidDataException("Missing model texture");
                using var rendered=overlay.CaptureModelIcon(mesh);
                // Cropping to the visible bounds first lets the later scaling fill the icon
                // however small the model appears in the large render.
                using var tight=rendered.Clone(DigitMarkers.VisibleBounds(rendered),System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using var icon=new System.Drawing.Bitmap(512,512,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using(var graphics=System.Drawing.Graphics.FromImage(icon))
                {
                    graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode=System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.CompositingQuality=System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    // The crop is fitted to 480 pixels on its longer side and centred, which
                    // leaves at least a 16-pixel margin; for example, a 960 by 480 crop scales by
                    // 0.5 to 480 by 240 at offset (16, 136).
                    float scale=Math.Min(480f/tight.Width,480f/tight.Height);
                    graphics.DrawImage(tight,new System.Drawing.RectangleF((512-tight.Width*scale)/2,(512-tight.Height*scale)/2,tight.Width*scale,tight.Height*scale));
                }
                string name=CannibalZone.IsCrate(id)?$"marker_model_crate_{id}.png":$"marker_model_object_{id}.png";
                // These ids get a further 270-degree rotation after drawing.
                if(id is 2643 or 2652 or 2766 or 2769 or 2865 or 2888 or 2923)icon.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
                icon.Save(Path.Combine(output,name));
                report.Add($"OK {id}: 2048px render -> 512px antialiased icon");
            }
            catch(Exception error)
            {
                // Any exception, including a missing JSON property, becomes a FAIL line, so one
                // bad entry does not stop the batch.
                report.Add($"FAIL {id}: {error.Message}");
            }
        }
        File.WriteAllLines(Path.Combine(output,"model-icons-report.txt"),report);
    }
}
