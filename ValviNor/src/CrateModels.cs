namespace ValviNor;

/// <summary>
/// The crate meshes TexturedCrateRenderer draws: {model}.dff with its textures in {model}.txd, in the
/// models folder beside the program. A model that is missing or unreadable is remembered as absent, and
/// that crate keeps its marker only.
/// </summary>
internal static class CrateModels
{
    static readonly Dictionary<int, CrateMesh?> loaded = [];

    internal static string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "models");

    internal static bool TryGet(int id, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out CrateMesh mesh)
    {
        if (!loaded.TryGetValue(id, out var found))
        {
            found = null;
            try
            {
                var model = CrateMesh.Read(Path.Combine(Folder, $"{id}.dff"));
                string textures = Path.Combine(Folder, $"{id}.txd");
                found = File.Exists(textures) ? model with { Textures = CrateTexture.Read(textures, model.Materials.Select(m => m.Texture)) } : model;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
                or InvalidOperationException or ArgumentException or IndexOutOfRangeException) { }
            loaded[id] = found;
        }
        mesh = found;
        return found is not null;
    }
}
