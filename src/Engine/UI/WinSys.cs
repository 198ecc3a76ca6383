/*
 * Defines a retained UI element tree whose types mostly hold layout, appearance and input state.
 * The only behaviour lives in a few places: the visibility check, the name search, event
 * subscription and raising, the Canvas position helpers, and the colour parsing and conversion.
 * The tree is linked in two directions. Panel.Children, UserControl.Content and Border.Child point
 * downward, and FindName walks those links. Each element's Parent field points upward, and
 * IsVisible walks that link. Both sets of links must be filled in before either query gives a full
 * answer. Input code outside these types is expected to fill a MouseEventArgs and call an
 * element's Raise method, which forwards it to the subscribed handlers with the element as sender.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace System.Windows
{
    /// <summary>
    /// Holds an element's rectangle on screen. FrameworkElement.ActualWidth and ActualHeight read
    /// and write the Width and Height of this struct directly.
    /// </summary>
    public struct ScreenCoordinates
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;
        /// <summary>
        /// A struct constructor must assign every field before it returns, so all four are set even
        /// when a caller passes zeros.
        /// </summary>
        public ScreenCoordinates(float x, float y, float width, float height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }
    }
}

namespace System.Windows.Controls
{
    public abstract class UIElement
    {
        public string Name { get; set; }
        public bool IsHitTestVisible { get; set; }
        public float Opacity { get; set; }
        public Visibility Visibility { get; set; }
        public System.Windows.Media.Effects.Effect Effect { get; set; }
        /// <summary>
        /// This is a field, not a property, so writes such as element.ScreenCoordinates.Width = 5
        /// change the element's own copy of the struct. If it were turned into a property, such
        /// member assignments would no longer compile, and ActualWidth and ActualHeight would have
        /// to be rewritten.
        /// </summary>
        public ScreenCoordinates ScreenCoordinates = new ScreenCoordinates();
        /// <summary>
        /// This is the only upward link, and IsVisible is the only code here that follows it.
        /// Adding an element to Panel.Children or assigning UserControl.Content does not set it, so
        /// whoever builds the tree must keep both links in step.
        /// </summary>
        public UIElement Parent;
        public float Left { get; set; }
        public float Top { get; set; }
        public float RestrictedWidth;
        public float RestrictedHeight;
        public bool IsHighlighted = false;
        public Color HighlightedColor;
        public bool IsDisabled = false;
        public bool Culled = false;
        /// <summary>
        /// Has no initializer and is a class, so it stays null until something assigns it.
        /// </summary>
        public ScreenAlphaCoordinates AlphaCoordinates;
        /// <summary>
        /// Starts at 1 so an element that is never scaled keeps its natural size.
        /// </summary>
        public float Scale = 1.0f;
        public bool FlipX = false;
        public bool FlipY = false;
        public bool DisableRestrictedWidthHeight;

        /// <summary>
        /// New elements start hit-testable, visible and fully opaque. Every other field keeps its
        /// language default: false, zero or null.
        /// </summary>
        public UIElement()
        {
            IsHitTestVisible = true;
            Visibility = System.Windows.Visibility.Visible;
            Opacity = 1;
        }

        /// <summary>
        /// Only Collapsed hides an element. Opacity, IsDisabled and Culled are not consulted. The
        /// method recurses up the Parent chain, so one Collapsed ancestor makes every descendant
        /// report false. A root with no Parent that is not Collapsed returns true.
        /// </summary>
        public bool IsVisible()
        {
            if (Visibility == Windows.Visibility.Collapsed)
            {
                return false;
            }

            if (Parent != null)
            {
                return Parent.IsVisible();
            }
            else
            {
                return true;
            }
        }

        #region Raise Events

        /// <summary>
        /// The backing fields are private, so only code inside UIElement can invoke the handlers.
        /// GotFocus, KeyDown, KeyUp, LostFocus, MouseEnter, MouseLeave and MouseWheel have no Raise
        /// method in this class.
        /// </summary>
        private RoutedEventHandler __GotFocus;

        // Events
        public event RoutedEventHandler GotFocus
        {
            // Subscribes without a lock. The loop reads the current list, builds a combined list,
            // and publishes it with CompareExchange only if the field still holds what was read.
            // Suppose another thread adds h1 between the read and the exchange. CompareExchange
            // then returns h1, which differs from the snapshot, so the loop retries by combining
            // h1 with the new handler and no subscription is lost.
            add
            {
                RoutedEventHandler handler2;
                RoutedEventHandler __GotFocus = this.__GotFocus;
                do
                {
                    handler2 = __GotFocus;
                    RoutedEventHandler handler3 = (RoutedEventHandler)Delegate.Combine(handler2, value);
                    __GotFocus = System.Threading.Interlocked.CompareExchange<RoutedEventHandler>(ref this.__GotFocus, handler3, handler2);
                }
                while (__GotFocus != handler2);
            }
            // Delegate.Remove returns the list unchanged when the handler was never subscribed, so
            // the exchange succeeds at once and nothing changes. Removing the last handler leaves
            // the field null, which is the state the Raise methods test for.
            remove
            {
                RoutedEventHandler handler2;
                RoutedEventHandler __GotFocus = this.__GotFocus;
                do
                {
                    handler2 = __GotFocus;
                    RoutedEventHandler handler3 = (RoutedEventHandler)Delegate.Remove(handler2, value);
                    __GotFocus = System.Threading.Interlocked.CompareExchange<RoutedEventHandler>(ref this.__GotFocus, handler3, handler2);
                }
                while (__GotFocus != handler2);
            }
        }

        /// <summary>
        /// Uses the same lock-free subscribe and unsubscribe loop as GotFocus.
        /// </summary>
        private KeyEventHandler __KeyDown;

        // Events
        public event KeyEventHandler KeyDown
        {
            add
            {
                KeyEventHandler handler2;
                KeyEventHandler __KeyDown = this.__KeyDown;
                do
                {
                    handler2 = __KeyDown;
                    KeyEventHandler handler3 = (KeyEventHandler)Delegate.Combine(handler2, value);
                    __KeyDown = System.Threading.Interlocked.CompareExchange<KeyEventHandler>(ref this.__KeyDown, handler3, handler2);
                }
                while (__KeyDown != handler2);
            }
            remove
            {
                KeyEventHandler handler2;
                KeyEventHandler __KeyDown = this.__KeyDown;
                do
                {
                    handler2 = __KeyDown;
                    KeyEventHandler handler3 = (KeyEventHandler)Delegate.Remove(handler2, value);
                    __KeyDown = System.Threading.Interlocked.CompareExchange<KeyEventHandler>(ref this.__KeyDown, handler3, handler2);
                }
                while (__KeyDown != handler2);
            }
        }

        /// <summary>
        /// Same lock-free pattern. The field starts null until a handler subscribes.
        /// </summary>
        private KeyEventHandler __KeyUp;

        // Events
        public event KeyEventHandler KeyUp
        {
            add
            {
                KeyEventHandler handler2;
                KeyEventHandler __KeyUp = this.__KeyUp;
                do
                {
                    handler2 = __KeyUp;
                    KeyEventHandler handler3 = (KeyEventHandler)Delegate.Combine(handler2, value);
                    __KeyUp = System.Threading.Interlocked.CompareExchange<KeyEventHandler>(ref this.__KeyUp, handler3, handler2);
                }
                while (__KeyUp != handler2);
            }
            remove
            {
                KeyEventHandler handler2;
                KeyEventHandler __KeyUp = this.__KeyUp;
                do
                {
                    handler2 = __KeyUp;
                    KeyEventHandler handler3 = (KeyEventHandler)Delegate.Remove(handler2, value);
                    __KeyUp = System.Threading.Interlocked.CompareExchange<KeyEventHandler>(ref this.__KeyUp, handler3, handler2);
                }
                while (__KeyUp != handler2);
            }
        }

        /// <summary>
        /// Same lock-free pattern as GotFocus, on a separate list of handlers.
        /// </summary>
        private RoutedEventHandler __LostFocus;

        // Events
        public event RoutedEventHandler LostFocus
        {
            add
            {
                RoutedEventHandler handler2;
                RoutedEventHandler __LostFocus = this.__LostFocus;
                do
                {
                    handler2 = __LostFocus;
                    RoutedEventHandler handler3 = (RoutedEventHandler)Delegate.Combine(handler2, value);
                    __LostFocus = System.Threading.Interlocked.CompareExchange<RoutedEventHandler>(ref this.__LostFocus, handler3, handler2);
                }
                while (__LostFocus != handler2);
            }
            remove
            {
                RoutedEventHandler handler2;
                RoutedEventHandler __LostFocus = this.__LostFocus;
                do
                {
                    handler2 = __LostFocus;
                    RoutedEventHandler handler3 = (RoutedEventHandler)Delegate.Remove(handler2, value);
                    __LostFocus = System.Threading.Interlocked.CompareExchange<RoutedEventHandler>(ref this.__LostFocus, handler3, handler2);
                }
                while (__LostFocus != handler2);
            }
        }

        /// <summary>
        /// Same lock-free pattern. Subscribing the same handler twice stores it twice, and one
        /// removal takes out only the last occurrence.
        /// </summary>
        private MouseEventHandler __MouseEnter;

        // Events
        public event MouseEventHandler MouseEnter
        {
            add
            {
                MouseEventHandler handler2;
                MouseEventHandler __MouseEnter = this.__MouseEnter;
                do
                {
                    handler2 = __MouseEnter;
                    MouseEventHandler handler3 = (MouseEventHandler)Delegate.Combine(handler2, value);
                    __MouseEnter = System.Threading.Interlocked.CompareExchange<MouseEventHandler>(ref this.__MouseEnter, handler3, handler2);
                }
                while (__MouseEnter != handler2);
            }
            remove
            {
                MouseEventHandler handler2;
                MouseEventHandler __MouseEnter = this.__MouseEnter;
                do
                {
                    handler2 = __MouseEnter;
                    MouseEventHandler handler3 = (MouseEventHandler)Delegate.Remove(handler2, value);
                    __MouseEnter = System.Threading.Interlocked.CompareExchange<MouseEventHandler>(ref this.__MouseEnter, handler3, handler2);
                }
                while (__MouseEnter != handler2);
            }
        }

        /// <summary>
        /// Same lock-free pattern as MouseEnter, kept as its own field so enter and leave handlers
        /// never mix.
        /// </summary>
        private MouseEventHandler __MouseLeave;

        // Events
        public event MouseEventHandler MouseLeave
        {
            add
            {
                MouseEventHandler handler2;
                MouseEventHandler __MouseLeave = this.__MouseLeave;
                do
                {
                    handler2 = __MouseLeave;
                    MouseEventHandler handler3 = (MouseEventHandler)Delegate.Combine(handler2, value);
                    __MouseLeave = System.Threading.Interlocked.CompareExchange<MouseEventHandler>(ref this.__MouseLeave, handler3, handler2);
                }
                while (__MouseLeave != handler2);
            }
            remove
            {
                MouseEventHandler handler2;
                MouseEventHandler __MouseLeave = this.__MouseLeave;
                do
                {
                    handler2 = __MouseLeave;
                    MouseEventHandler handler3 = (MouseEventHandler)Delegate.Remove(handler2, value);
                    __MouseLeave = System.Threading.Interlocked.CompareExchange<MouseEventHandler>(ref this.__MouseLeave, handler3, handler2);
                }
                while (__MouseLeave != handler2);
            }
        }

        /// <summary>
        /// The backing list for left-button presses, which RaiseMouseLeftButtonDown invokes.
        /// </summary>
        private MouseButtonEventHandler __MouseLeftButtonDown;

        // Events
        public event MouseButtonEventHandler MouseLeftButtonDown
        {
            add
            {
                MouseButtonEventHandler handler2;
                MouseButtonEventHandler __MouseLeftButtonDown = this.__MouseLeftButtonDown;
                do
                {
                    handler2 = __MouseLeftButtonDown;
                    MouseButtonEventHandler handler3 = (MouseButtonEventHandler)Delegate.Combine(handler2, value);
                    __MouseLeftButtonDown = System.Threading.Interlocked.CompareExchange<MouseButtonEventHandler>(ref this.__MouseLeftButtonDown, handler3, handler2);
                }
                while (__MouseLeftButtonDown != handler2);
            }
            remove
            {
                MouseButtonEventHandler handler2;
                MouseButtonEventHandler __MouseLeftButtonDown = this.__MouseLeftButtonDown;
                do
                {
                    handler2 = __MouseLeftButtonDown;
                    MouseButtonEventHandler handler3 = (MouseButtonEventHandler)Delegate.Remove(handler2, value);
                    __MouseLeftButtonDown = System.Threading.Interlocked.CompareExchange<MouseButtonEventHandler>(ref this.__MouseLeftButtonDown, handler3, handler2);
                }
                while (__MouseLeftButtonDown != handler2);
            }
        }

        /// <summary>
        /// The sender parameter is ignored, and handlers always receive this element as sender. The
        /// same args object goes to every subscriber in subscription order, so a Handled flag set
        /// by one handler is visible to later handlers and to the caller afterwards. With no
        /// subscribers, the call does nothing.
        /// </summary>
        public void RaiseMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            if (__MouseLeftButtonDown != null)
            {
                this.__MouseLeftButtonDown(this, args);
            }
        }

        private MouseButtonEventHandler __MouseLeftButtonUp;

        // Events
        public event MouseButtonEventHandler MouseLeftButtonUp
        {
            add
            {
                MouseButtonEventHandler handler2;
                MouseButtonEventHandler __MouseLeftButtonUp = this.__MouseLeftButtonUp;
                do
                {
                    handler2 = __MouseLeftButtonUp;
                    MouseButtonEventHandler handler3 = (MouseButtonEventHandler)Delegate.Combine(handler2, value);
                    __MouseLeftButtonUp = System.Threading.Interlocked.CompareExchange<MouseButtonEventHandler>(ref this.__MouseLeftButtonUp, handler3, handler2);
                }
                while (__MouseLeftButtonUp != handler2);
            }
            remove
            {
                MouseButtonEventHandler handler2;
                MouseButtonEventHandler __MouseLeftButtonUp = this.__MouseLeftButtonUp;
                do
                {
                    handler2 = __MouseLeftButtonUp;
                    MouseButtonEventHandler handler3 = (MouseButtonEventHandler)Delegate.Remove(handler2, value);
                    __MouseLeftButtonUp = System.Threading.Interlocked.CompareExchange<MouseButtonEventHandler>(ref this.__MouseLeftButtonUp, handler3, handler2);
                }
                while (__MouseLeftButtonUp != handler2);
            }
        }

        /// <summary>
        /// Like RaiseMouseLeftButtonDown, this passes this element as sender whatever the caller
        /// supplies.
        /// </summary>
        public void RaiseMouseLeftButtonUp(object sender, MouseButtonEventArgs args)
        {
            if (__MouseLeftButtonUp != null)
            {
                this.__MouseLeftButtonUp(this, args);
            }
        }

        private MouseButtonEventHandler __MouseDoubleLeftButtonUp;

        // Events
        public event MouseButtonEventHandler MouseDoubleLeftButtonUp
        {
            add
            {
                MouseButtonEventHandler handler2;
                MouseButtonEventHandler __MouseDoubleLeftButtonUp = this.__MouseDoubleLeftButtonUp;
                do
                {
                    handler2 = __MouseDoubleLeftButtonUp;
                    MouseButtonEventHandler handler3 = (MouseButtonEventHandler)Delegate.Combine(handler2, value);
                    __MouseDoubleLeftButtonUp = System.Threading.Interlocked.CompareExchange<MouseButtonEventHandler>(ref this.__MouseDoubleLeftButtonUp, handler3, handler2);
                }
                while (__MouseDoubleLeftButtonUp != handler2);
            }
            remove
            {
                MouseButtonEventHandler handler2;
                MouseButtonEventHandler __MouseDoubleLeftButtonUp = this.__MouseDoubleLeftButtonUp;
                do
                {
                    handler2 = __MouseDoubleLeftButtonUp;
                    MouseButtonEventHandler handler3 = (MouseButtonEventHandler)Delegate.Remove(handler2, value);
                    __MouseDoubleLeftButtonUp = System.Threading.Interlocked.CompareExchange<MouseButtonEventHandler>(ref this.__MouseDoubleLeftButtonUp, handler3, handler2);
                }
                while (__MouseDoubleLeftButtonUp != handler2);
            }
        }

        /// <summary>
        /// Reads its own list, separate from MouseLeftButtonUp, so subscribers to single releases
        /// are not called by this method.
        /// </summary>
        public void RaiseMouseDoubleLeftButtonUp(object sender, MouseButtonEventArgs args)
        {
            if (__MouseDoubleLeftButtonUp != null)
            {
                this.__MouseDoubleLeftButtonUp(this, args);
            }
        }

        private MouseEventHandler __MouseMove;

        // Events
        public event MouseEventHandler MouseMove
        {
            add
            {
                MouseEventHandler handler2;
                MouseEventHandler __MouseMove = this.__MouseMove;
                do
                {
                    handler2 = __MouseMove;
                    MouseEventHandler handler3 = (MouseEventHandler)Delegate.Combine(handler2, value);
                    __MouseMove = System.Threading.Interlocked.CompareExchange<MouseEventHandler>(ref this.__MouseMove, handler3, handler2);
                }
                while (__MouseMove != handler2);
            }
            remove
            {
                MouseEventHandler handler2;
                MouseEventHandler __MouseMove = this.__MouseMove;
                do
                {
                    handler2 = __MouseMove;
                    MouseEventHandler handler3 = (MouseEventHandler)Delegate.Remove(handler2, value);
                    __MouseMove = System.Threading.Interlocked.CompareExchange<MouseEventHandler>(ref this.__MouseMove, handler3, handler2);
                }
                while (__MouseMove != handler2);
            }
        }

        /// <summary>
        /// Accepts only MouseButtonEventArgs, so a caller that holds plain MouseEventArgs cannot
        /// use this method to fire MouseMove.
        /// </summary>
        public void RaiseMouseMove(object sender, MouseButtonEventArgs args)
        {
            if (__MouseMove != null)
            {
                this.__MouseMove(this, args);
            }
        }

        private MouseButtonEventHandler __MouseRightButtonDown;

        // Events
        public event MouseButtonEventHandler MouseRightButtonDown
        {
            add
            {
                MouseButtonEventHandler handler2;
                MouseButtonEventHandler __MouseRightButtonDown = this.__MouseRightButtonDown;
                do
                {
                    handler2 = __MouseRightButtonDown;
                    MouseButtonEventHandler handler3 = (MouseButtonEventHandler)Delegate.Combine(handler2, value);
                    __MouseRightButtonDown = System.Threading.Interlocked.CompareExchange<MouseButtonEventHandler>(ref this.__MouseRightButtonDown, handler3, handler2);
                }
                while (__MouseRightButtonDown != handler2);
            }
            remove
            {
                MouseButtonEventHandler handler2;
                MouseButtonEventHandler __MouseRightButtonDown = this.__MouseRightButtonDown;
                do
                {
                    handler2 = __MouseRightButtonDown;
                    MouseButtonEventHandler handler3 = (MouseButtonEventHandler)Delegate.Remove(handler2, value);
                    __MouseRightButtonDown = System.Threading.Interlocked.CompareExchange<MouseButtonEventHandler>(ref this.__MouseRightButtonDown, handler3, handler2);
                }
                while (__MouseRightButtonDown != handler2);
            }
        }

        /// <summary>
        /// The right-button counterpart of RaiseMouseLeftButtonDown, with the same sender
        /// substitution and null check.
        /// </summary>
        public void RaiseMouseRightButtonDown(object sender, MouseButtonEventArgs args)
        {
            if (__MouseRightButtonDown != null)
            {
                this.__MouseRightButtonDown(this, args);
            }
        }

        private MouseButtonEventHandler __MouseRightButtonUp;

        // Events
        public event MouseButtonEventHandler MouseRightButtonUp
        {
            add
            {
                MouseButtonEventHandler handler2;
                MouseButtonEventHandler __MouseRightButtonUp = this.__MouseRightButtonUp;
                do
                {
                    handler2 = __MouseRightButtonUp;
                    MouseButtonEventHandler handler3 = (MouseButtonEventHandler)Delegate.Combine(handler2, value);
                    __MouseRightButtonUp = System.Threading.Interlocked.CompareExchange<MouseButtonEventHandler>(ref this.__MouseRightButtonUp, handler3, handler2);
                }
                while (__MouseRightButtonUp != handler2);
            }
            remove
            {
                MouseButtonEventHandler handler2;
                MouseButtonEventHandler __MouseRightButtonUp = this.__MouseRightButtonUp;
                do
                {
                    handler2 = __MouseRightButtonUp;
                    MouseButtonEventHandler handler3 = (MouseButtonEventHandler)Delegate.Remove(handler2, value);
                    __MouseRightButtonUp = System.Threading.Interlocked.CompareExchange<MouseButtonEventHandler>(ref this.__MouseRightButtonUp, handler3, handler2);
                }
                while (__MouseRightButtonUp != handler2);
            }
        }

        /// <summary>
        /// Handlers receive this element as sender. If one handler throws, the handlers after it in
        /// the list are not called.
        /// </summary>
        public void RaiseMouseRightButtonUp(object sender, MouseButtonEventArgs args)
        {
            if (__MouseRightButtonUp != null)
            {
                this.__MouseRightButtonUp(this, args);
            }
        }

        /// <summary>
        /// Subscription uses the same lock-free loop as the other events.
        /// </summary>
        private MouseWheelEventHandler __MouseWheel;

        // Events
        public event MouseWheelEventHandler MouseWheel
        {
            add
            {
                MouseWheelEventHandler handler2;
                MouseWheelEventHandler __MouseWheel = this.__MouseWheel;
                do
                {
                    handler2 = __MouseWheel;
                    MouseWheelEventHandler handler3 = (MouseWheelEventHandler)Delegate.Combine(handler2, value);
                    __MouseWheel = System.Threading.Interlocked.CompareExchange<MouseWheelEventHandler>(ref this.__MouseWheel, handler3, handler2);
                }
                while (__MouseWheel != handler2);
            }
            remove
            {
                MouseWheelEventHandler handler2;
                MouseWheelEventHandler __MouseWheel = this.__MouseWheel;
                do
                {
                    handler2 = __MouseWheel;
                    MouseWheelEventHandler handler3 = (MouseWheelEventHandler)Delegate.Remove(handler2, value);
                    __MouseWheel = System.Threading.Interlocked.CompareExchange<MouseWheelEventHandler>(ref this.__MouseWheel, handler3, handler2);
                }
                while (__MouseWheel != handler2);
            }
        }

        #endregion
    }

    /// <summary>
    /// Adds size, alignment and rotation settings, plus a name search over the element tree. The
    /// requested Width and Height are independent of ActualWidth and ActualHeight, which live in
    /// ScreenCoordinates.
    /// </summary>
    public abstract class FrameworkElement : UIElement
    {
        public float Height { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public Thickness Margin { get; set; }
        public float MaxHeight { get; set; }
        public float MaxWidth { get; set; }
        public float MinHeight { get; set; }
        public float MinWidth { get; set; }
        public object Tag { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public float Width { get; set; }
        public object SecondTag;
        /// <summary>
        /// Reads and writes ScreenCoordinates.Height in place. This works only because
        /// ScreenCoordinates is a field of UIElement.
        /// </summary>
        public float ActualHeight { get { return ScreenCoordinates.Height; } set { ScreenCoordinates.Height = value;  } }
        public float ActualWidth { get { return ScreenCoordinates.Width; } set { ScreenCoordinates.Width = value; } }
        public bool AutoWidth = true;
        public bool AutoHeight = true;
        public float RotationAngle;
        public float RotationCenterX;
        public float RotationCenterY;

        /// <summary>
        /// A depth-first, pre-order search starting at the given element, not necessarily at this.
        /// The first element whose Name equals name is returned, so a node is checked before its
        /// descendants and an earlier sibling's subtree is searched before a later sibling.
        /// </summary>
        public object FindName(string name, UIElement element)
        {
            // Uses ordinal, case-sensitive string equality. A null name matches the first element
            // whose Name is also null, which can be the start element itself.
            if (element.Name == name)
            {
                return element;
            }

            // Only Panel, UserControl and Border are descended into. A ContentControl or
            // ScrollViewer holds its content in an object-typed property that is not searched, so
            // named elements inside one are not found.
            Panel panel = element as Panel;
            UserControl userControl = element as UserControl;
            Border border = element as Border;

            if (panel != null)
            {
                // Children are searched in list order. With two children both named "a" at index 0
                // and index 2, the first child or its subtree wins and index 2 is never reached.
                for (int i = 0; i < panel.Children.Count; i++)
                {
                    object result = FindName(name, panel.Children[i]);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            // UserControl derives from Control, not Panel, so this branch and the Panel branch
            // cannot both apply to the same element.
            if (userControl != null)
            {
                if (userControl.Content != null)
                {
                    object res = FindName(name, userControl.Content);
                    if (res != null)
                    {
                        return res;
                    }
                }
            }

            if (border != null)
            {
                if (border.Child != null)
                {
                    object res = FindName(name, border.Child);
                    if (res != null)
                    {
                        return res;
                    }
                }
            }

            // No match anywhere in the subtree gives null. Callers cast the object result
            // themselves.
            return null;
        }

        /// <summary>
        /// Searches the subtree rooted at this element, including the element itself.
        /// </summary>
        public object FindName(string name)
        {
           return FindName(name, this);
        }
    }

    public class CheckBox : FrameworkElement
    {
        public CheckBox()
        {
        }
    }

    public class Control : FrameworkElement
    {
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        protected object DefaultStyleKey { get; set; }
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; }
        public FontStretch FontStretch { get; set; }
        public FontStyle FontStyle { get; set; }
        public FontWeight FontWeight { get; set; }
        public Brush Foreground { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsTabStop { get; set; }
        public Thickness Padding { get; set; }
        public int TabIndex { get; set; }
        public VerticalAlignment VerticalContentAlignment { get; set; }

        public bool Focus()
        {
            return false;
        }

        public Control()
        {
        }
    }

    public class ContentControl : Control
    {
        /// <summary>
        /// Typed as object. FindName does not look inside it, unlike UserControl.Content, which is
        /// a UIElement.
        /// </summary>
        public object Content { get; set; }

        public ContentControl()
        {
        }
    }

    public sealed class ScrollViewer : ContentControl
    {
        /// <summary>
        /// Every computed scroll value has an internal setter, so only code in the same assembly
        /// can update it. Outside callers can set only the two visibility modes.
        /// </summary>
        public Visibility ComputedHorizontalScrollBarVisibility { get; internal set; }
        public Visibility ComputedVerticalScrollBarVisibility { get; internal set; }
        public double ExtentHeight { get; internal set; }
        public double ExtentWidth { get; internal set; }
        public double HorizontalOffset { get; internal set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public double ScrollableHeight { get; internal set; }
        public double ScrollableWidth { get; internal set; }
        public double VerticalOffset { get; internal set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
        public double ViewportHeight { get; internal set; }
        public double ViewportWidth { get; internal set; }

        public void ScrollToHorizontalOffset(double offset)
        {
        }

        public void ScrollToVerticalOffset(double offset)
        {
        }
    }

    /// <summary>
    /// Pixel dimensions are floats here, not integers. Callers set them directly, since nothing
    /// here derives them from UriSource.
    /// </summary>
    public abstract class BitmapSource
    {
        public float PixelHeight { get; set; }
        public float PixelWidth { get; set; }

        protected BitmapSource()
        {
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapCreateOptions CreateOptions { get; set; }
        public Uri UriSource { get; set; }

        public BitmapImage()
        {
        }
    }

    public sealed class Image : FrameworkElement
    {
        public BitmapImage Source { get; set; }
        public Stretch Stretch { get; set; }

        /// <summary>
        /// A new image fills its slot in both directions and uses Uniform stretch, overriding the
        /// defaults of the enum types.
        /// </summary>
        public Image()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            Stretch = Stretch.Uniform;
        }
    }

    public static class FontWeights
    {
        public static FontWeight Black = new FontWeight();
        public static FontWeight Bold = new FontWeight();
        public static FontWeight ExtraBlack = new FontWeight();
        public static FontWeight ExtraBold = new FontWeight();
        public static FontWeight ExtraLight = new FontWeight();
        public static FontWeight Light = new FontWeight();
        public static FontWeight Medium = new FontWeight();
        public static FontWeight Normal = new FontWeight();
        public static FontWeight SemiBold = new FontWeight();
        public static FontWeight Thin = new FontWeight();
    }

    public sealed class GradientStop
    {
        public Color Color { get; set; }
        public double Offset { get; set; }

        public GradientStop()
        {
        }
    }

    public abstract class Brush
    {
        protected Brush()
        {
        }
    }

    public abstract class GradientBrush : Brush
    {
        public ColorInterpolationMode ColorInterpolationMode { get; set; }
        /// <summary>
        /// Not initialized, so it is null until a list is assigned. Adding stops before assigning a
        /// list throws NullReferenceException.
        /// </summary>
        public Collections.Generic.List<GradientStop> GradientStops
        {
            get;
            set;
        }
        public BrushMappingMode MappingMode { get; set; }
        public GradientSpreadMethod SpreadMethod { get; set; }

        protected GradientBrush()
        {
        }
    }

    public sealed class LinearGradientBrush : GradientBrush
    {
        public Point EndPoint { get; set; }
        public Point StartPoint { get; set; }

        public LinearGradientBrush()
        {
        }
    }
}

namespace System.Windows.Documents
{
    public abstract class TextElement
    {
        public Controls.TextPointer ContentEnd { get; set; }
        public Controls.TextPointer ContentStart { get; set; }
        public Controls.TextPointer ElementEnd { get; set; }
        public Controls.TextPointer ElementStart { get; set; }
        public string FontFamily { get; set; }
        public float FontSize { get; set; }
        public Controls.FontStretch FontStretch { get; set; }
        public Controls.FontStyle FontStyle { get; set; }
        public Controls.FontWeight FontWeight { get; set; }
        public Controls.Brush Foreground { get; set; }
        public  string Name { get; set; }

        protected TextElement()
        {
        }
    }
}

namespace System.Windows.Controls
{

    public abstract class Block : Documents.TextElement
    {
        public TextAlignment TextAlignment { get; set; }

        protected Block()
        {
        }
    }
    
    public sealed class Paragraph : Block
    {
        /// <summary>
        /// Created with the paragraph, so Inlines.Add works immediately on a new instance.
        /// </summary>
        public System.Collections.Generic.List<Documents.Inline> Inlines = new System.Collections.Generic.List<Documents.Inline>();

        public Paragraph()
        {
        }
    }

    public abstract class TileBrush : Brush
    {
        /// <summary>
        /// Plain public fields with no range checks. Both start at zero.
        /// </summary>
        public int TileOffsetX;
        public int TileOffsetY;
        public AlignmentX AlignmentX { get; set; }
        public AlignmentY AlignmentY { get; set; }
        public Stretch Stretch { get; set; }

        protected TileBrush()
        {
        }
    }

    public sealed class ImageBrush : TileBrush
    {
        public BitmapImage ImageSource { get; set; }

        public ImageBrush()
        {
        }
    }


    /// <summary>
    /// Every member is an independent auto-property. Setting Left and Width does not update Right,
    /// and X and Left are not linked, so code must set each value it later reads.
    /// </summary>
    public struct Rect
    {
        public double Bottom { get; set; }
        /// <summary>
        /// Static and settable. Until assigned, it holds the all-default Rect, and assigning it
        /// changes what every later reader sees.
        /// </summary>
        public static Rect Empty { get; set; }
        public double Height { get; set; }
        public double Left { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
        public double Width { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class TextPointer
    {
        public bool IsAtInsertionPosition { get; set; }
        public LogicalDirection LogicalDirection { get; set; }

        public TextPointer GetPositionAtOffset(int offset, LogicalDirection direction)
        {
            return null;
        }

        public Rect GetCharacterRect(LogicalDirection direction)
        {
            return new Rect();
        }
    }

    public class FontFamily
    {
        public string Source { get; set; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public RoutedEventArgs()
        {
        }

        /// <summary>
        /// The setter is internal, so handlers outside this assembly can read the source but not
        /// change it.
        /// </summary>
        public object OriginalSource { get; internal set; }
    }

    public sealed class KeyEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Passed by reference to every handler, so setting this flag in one handler is seen by
        /// those after it and by whoever raised the event.
        /// </summary>
        public bool Handled { get; set; }
        public KeyCode Key { get; set; }
        public int PlatformKeyCode { get; set; }

        public KeyEventArgs()
        {
        }
    }

    public class MouseEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Filled in by whoever raises a mouse event. They start at zero, which is also what
        /// GetPosition reports when nothing sets them.
        /// </summary>
        public float X = 0;
        public float Y = 0;

        /// <summary>
        /// The relativeTo argument is ignored. The result is always the stored X and Y, in whatever
        /// space the raiser used.
        /// </summary>
        public Point GetPosition(UIElement relativeTo)
        {
            return new Point(X, Y);
        }
    }

    public sealed class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }

        public MouseButtonEventArgs()
        {
        }
    }

    public sealed class MouseWheelEventArgs : MouseEventArgs
    {
        public int Delta { get; set; }
        public bool Handled { get; set; }

        public MouseWheelEventArgs()
        {
        }
    }

    /// <summary>
    /// Every field starts at zero, including the two without an initializer, because float fields
    /// default to 0.
    /// </summary>
    public class ScreenAlphaCoordinates
    {
        public float TopStartAlphaValue;
        public float TopEndAlphaValue = 0f;

        public float TopStartCoordinate = 0f;
        public float TopEndCoordinate = 0f;

        public float BottomStartAlphaValue = 0f;
        public float BottomEndAlphaValue;

        public float BottomStartCoordinate = 0f;
        public float BottomEndCoordinate = 0f;
    }

    /// <summary>
    /// Channels are floats on a 0 to 255 scale, not 0 to 1, because FromArgb and FromHexString
    /// store byte values unchanged.
    /// </summary>
    public struct Color
    {
        public float R;
        public float G;
        public float B;
        public float A;

        /// <summary>
        /// Arguments are in alpha, red, green, blue order, matching the layout of an 8-digit hex
        /// string.
        /// </summary>
        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            Color color = new Color()
            {
                R = r,
                G = g,
                B = b,
                A = a
            };

            return color;
        }

        /// <summary>
        /// Accepts 6 hex digits (RGB) or 8 digits (ARGB), with or without one leading '#'. A null
        /// input throws as soon as StartsWith is called on it.
        /// </summary>
        public static Color FromHexString(string hexString)
        {
            if (hexString.StartsWith("#"))
            {
                hexString = hexString.Remove(0, 1);
            }

            // Parsing happens before the length check, so a string with non-hex characters throws
            // FormatException here, not the InvalidOperationException further down.
            uint intValue = uint.Parse(hexString, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

            // Starts from opaque white so that the 6-digit branch, which never sets A, leaves
            // alpha at 255.
            Color color = FromArgb(255, 255, 255, 255);

            // For "80FF4000", intValue is 0x80FF4000. Shifting right 24 gives alpha 0x80 = 128,
            // shifting 16 gives red 0xFF = 255, shifting 8 and casting to byte gives green 0x40 =
            // 64, and the low byte gives blue 0.
            if (hexString.Length == 8)
            {
                color.A = (byte)(intValue >> 24);
                color.R = (byte)(intValue >> 16);
                color.G = (byte)(intValue >> 8);
                color.B = (byte)(intValue);
            }
            else if (hexString.Length == 6)
            {
                // For "#FF8000", the '#' is removed and intValue is 0xFF8000. The byte casts keep
                // only the low eight bits of each shift, so red is 255, green is 0x80 = 128 and
                // blue is 0, while alpha stays 255.
                color.R = (byte)(intValue >> 16);
                color.G = (byte)(intValue >> 8);
                color.B = (byte)(intValue);
            }
            else
            {
                // Reached for any other length after a successful parse. For example, the 3-digit
                // "FFF" parses but is rejected here.
                throw new InvalidOperationException("Invald hex representation of an ARGB or RGB color value.");
            }
            return color;
        }

        /// <summary>
        /// Casts each float channel to int, dropping any fraction, and passes them in R, G, B, A
        /// order to the XNA integer constructor, which expects the same 0 to 255 scale that this
        /// struct stores.
        /// </summary>
        public static Microsoft.Xna.Framework.Color ToXnaColor(Color color)
        {
            Microsoft.Xna.Framework.Color color1 = new Microsoft.Xna.Framework.Color((int)color.R, (int)color.G, (int)color.B, (int)color.A);
            return color1;
        }
    }


    /// <summary>
    /// Holds a single UIElement as Content, which FindName descends into. Its content alignments
    /// default to centred, while the control itself stretches.
    /// </summary>
    public class UserControl : Control
    {
        public UserControl()
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
        }

        public UIElement Content { get; set; }
    }

    public class Page : UserControl
    {
        public Page()
        {
        }
    }

    /// <summary>
    /// A container whose Children list order drives FindName's search order. Its alignments default
    /// to Stretch.
    /// </summary>
    public class Panel : FrameworkElement
    {
        public Brush Background { get; set; }
        /// <summary>
        /// Created with the panel and never null on a new instance. Adding to it does not set the
        /// child's Parent, so IsVisible will not see this panel unless Parent is also assigned.
        /// </summary>
        public List<UIElement> Children = new List<UIElement>();

        public Panel()
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        }
    }

    /// <summary>
    /// Keeps the Stretch alignment defaults that Panel also sets.
    /// </summary>
    public class Grid : Panel
    {
        public Grid()
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        }
    }

    /// <summary>
    /// The static position helpers store the value on the element itself, through its Left and Top
    /// properties. An element therefore keeps its position when moved to another Canvas, and
    /// GetLeft returns the same value whichever Canvas asks.
    /// </summary>
    public class Canvas : Panel
    {
        public static void SetLeft(UIElement element, float value)
        {
            element.Left = value;
        }

        public static void SetTop(UIElement element, float value)
        {
            element.Top = value;
        }

        public static float GetLeft(UIElement element)
        {
            return element.Left;
        }

        public static float GetTop(UIElement element)
        {
            return element.Top;
        }
    }

    /// <summary>
    /// Orientation is only stored here. It starts at the enum's default value until set.
    /// </summary>
    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }

        public StackPanel()
        {
        }
    }

    public class RichTextBox : FrameworkElement
    {
        /// <summary>
        /// Created with the control, so blocks can be added at once. They are kept in the order
        /// they are added.
        /// </summary>
        public List<Block> Blocks = new List<Block>();

        public RichTextBox()
        {
        }
    }

    public class TextDecorations
    {
        public TextDecorations()
        {
        }

        /// <summary>
        /// One static list shared by every user of the class, so an item added through one
        /// reference is seen through all others.
        /// </summary>
        public static List<object> Underline = new List<object>();
    }
}
