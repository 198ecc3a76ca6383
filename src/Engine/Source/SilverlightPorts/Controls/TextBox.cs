/*
 * A text-entry control whose content is a plain public string field.
 */
namespace System.Windows.Controls
{
    public class TextBox : Control
    {
        public string Text;
    }
}
