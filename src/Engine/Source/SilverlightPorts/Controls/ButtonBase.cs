/*
 * Shared state for clickable content controls. Click mode, command and command parameter are
 * freely settable, while the focus, hover and pressed flags are read-only to outside code.
 */
namespace System.Windows.Controls
{
    public abstract class ButtonBase : ContentControl
    {
        protected ButtonBase()
        {
        }

        public ClickMode ClickMode 
        { 
            get;
            set;
        }

        public ICommand Command 
        { 
            get;
            set;
        }

        public object CommandParameter 
        { 
            get;
            set;
        }

        /// <summary>
        /// The internal setter means only code in this assembly updates focus and hover.
        /// </summary>
        public bool IsFocused 
        { 
            get;
            internal set;
        }

        public bool IsMouseOver 
        { 
            get;
            internal set;
        }



        /// <summary>
        /// The protected internal setter also lets derived button classes mark themselves pressed.
        /// </summary>
        public bool IsPressed 
        { 
            get;
            protected internal set;
        }
    }
}
