/*
 * A concrete button that adds only a public constructor to ButtonBase.
 */
namespace System.Windows.Controls
{
    public class Button : ButtonBase
    {
        public Button()
        {
        }
    }
}
