/*
 * Abstract base for inline text pieces such as Run and LineBreak; its TextDecorations list starts
 * null.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace System.Windows.Documents
{
    public abstract class Inline : TextElement
    {
        protected Inline()
        { 
            
        }


        public List<object> TextDecorations
        {
            get;
            set;
        }
    }
}
