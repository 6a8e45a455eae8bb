/*
 * Holds an id, an Argb integer, a name and an enabled flag that defaults to true.
 */
namespace ValviNor;

public sealed class ObjectRule
{
    public int Id { get; set; }
    public int Argb { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
}
