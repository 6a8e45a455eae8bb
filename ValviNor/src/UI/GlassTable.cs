/*
 * Supplies table brushes from theme tokens; Row gives Even to even indexes and Odd to odd ones.
 */
namespace ValviNor.UI;

using System.Windows.Media;

internal static class GlassTable
{
    internal static readonly Brush Header = AppTheme.Token("Surface"), Highlight = AppTheme.Token("Active"), Line = AppTheme.Token("Line"), Even = AppTheme.Token("Surface"), Odd = AppTheme.Token("Card");
    internal static Brush Row(int index) => index % 2 == 0 ? Even : Odd;
}
