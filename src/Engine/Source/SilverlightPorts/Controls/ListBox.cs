/*
 * A list control holding untyped items; the selected index starts at zero.
 */
using System.Collections.Generic;

namespace System.Windows.Controls
{
    public class ListBox : Control
    {
        public List<object> Items = new List<object>();
        public int SelectedIndex;
    }
}
