/*
 * Tests the account window's ThemeFile, InterfaceZoom and ModulePolicy helpers. Each test gets a
 * fresh temporary folder, deleted in Dispose, so every check starts with no saved files.
 */
using ValviNor;
using ValviNor.UI;

/// <summary>The account window's plain rules: saved theme and zoom, and which module pages a licence opens.</summary>
public sealed class AccountViewsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("account-views-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ThemeAndAccentAreSavedAndReadBack()
    {
        var path = Path.Combine(folder, "next", "interface-theme.json");
        Assert.Equal(("dark", "violet"), ThemeFile.Read(path));
        // The "next" subfolder does not exist beforehand, so Write has to create it; the *.tmp
        // listing below would throw otherwise.
        Assert.True(ThemeFile.Write(path, "light", "teal"));
        Assert.Equal(("light", "teal"), ThemeFile.Read(path));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.tmp"));
        // "amazing" always loads with the red accent, whatever was saved beside it.
        Assert.True(ThemeFile.Write(path, "amazing", "blue"));
        Assert.Equal(("amazing", "red"), ThemeFile.Read(path));
        // An unknown name falls back to dark, a JSON null accent to violet, a broken file to dark.
        File.WriteAllText(path, "\"sepia\"");
        // The accent is kept in a sibling file named after the theme file plus ".accent".
        File.WriteAllText(path + ".accent", "null");
        Assert.Equal(("dark", "violet"), ThemeFile.Read(path));
        File.WriteAllText(path, "{");
        Assert.Equal("dark", ThemeFile.Read(path).Name);
    }

    [Fact]
    public void ZoomIsSavedAndReadBackRoundedAndClamped()
    {
        var path = Path.Combine(folder, "next", "interface-zoom.json");
        Assert.Equal(1, InterfaceZoom.Load(path));
        InterfaceZoom.Save(path, 1.3);
        Assert.Equal(1.3, InterfaceZoom.Load(path));
        Assert.False(File.Exists(path + ".tmp"));
        // In double arithmetic 1.1 + 0.1 is 1.2000000000000002, yet it comes back as exactly 1.2.
        InterfaceZoom.Save(path, 1.1 + 0.1);
        Assert.Equal(1.2, InterfaceZoom.Load(path));
        // Values are clamped to the range 0.5 to 2: 2.3 loads as 2 and 0.1 as 0.5.
        InterfaceZoom.Save(path, 2.3);
        Assert.Equal(2, InterfaceZoom.Load(path));
        InterfaceZoom.Save(path, 0.1);
        Assert.Equal(0.5, InterfaceZoom.Load(path));
        // Content that is not a number loads as the default 1.
        File.WriteAllText(path, "wide");
        Assert.Equal(1, InterfaceZoom.Load(path));
    }

    [Fact]
    public void ModulePagesLockWithoutTheModuleUnlessStaff()
    {
        Assert.True(ModulePolicy.Open(true, "user"));
        Assert.False(ModulePolicy.Open(false, "user"));
        // The support and admin roles open module pages even without the module.
        Assert.True(ModulePolicy.Open(false, "support"));
        Assert.True(ModulePolicy.Open(false, "admin"));
        Assert.Equal("Доступен", ModulePolicy.Caption(true, "beta", "30 дн. — 299,00 ₽"));
        // Without the module, a non-empty price wins, then the status, then the fixed "not in
        // licence" text.
        Assert.Equal("Подписка: 30 дн. — 299,00 ₽", ModulePolicy.Caption(false, "beta", "30 дн. — 299,00 ₽"));
        Assert.Equal("Статус: beta", ModulePolicy.Caption(false, "beta", ""));
        Assert.Equal("Не входит в вашу лицензию", ModulePolicy.Caption(false, "", ""));
    }
}
