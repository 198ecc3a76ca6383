/*
 * An inline with no data that TextBlock turns into a CRLF.
 */
namespace System.Windows.Documents
{
    public sealed class LineBreak : Inline
    {
        public LineBreak()
        {
        }
    }
}
