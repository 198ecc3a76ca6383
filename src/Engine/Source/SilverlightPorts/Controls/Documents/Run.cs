/*
 * A text inline; TextBlock wraps its Text, skips it when null or empty, and never reads
 * FlowDirection.
 */
namespace System.Windows.Documents
{
    public sealed class Run : Inline
    {
        public System.Windows.Controls.FlowDirection FlowDirection
        { 
            get;
            set;
        }
        
        public Run()
        {
        }
        
        public string Text
        { 
            get;
            set;
        }
    }
}
