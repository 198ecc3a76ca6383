/*
 * Declares three empty structs, FontWeight, FontStyle and FontStretch, holding no data.
 */
namespace System.Windows.Controls
{
    public struct FontWeight
    {
    }

    public struct FontStyle
    {
    }

    public struct FontStretch
    {
    }
}
