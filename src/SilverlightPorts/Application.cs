/*
 * Parses XAML files from title storage into an XmlData tree, creates the named UI types by
 * reflection and converts attribute strings onto their public properties. Layout then runs in two
 * passes. CalculateAllSizes sizes each element before its children and lets auto-sized containers
 * grow from them. CalculatePosition then uses those sizes to place elements by alignment, margin,
 * Canvas offsets and StackPanel order, scaling every length by ScaleFactor and nested Scale
 * values. Key and mouse input is routed against the resulting rectangles: into the TextBlock bound
 * to InputTextTyper, to elements found by hit testing, or to RootVisual and the main page.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Globalization;

namespace System.Windows
{
	/// <summary>
	/// One instance, reached through the static Current, holds the visual tree root, the screen
	/// scale and the text input state. Static helpers such as LoadComponent go through Current, so
	/// it has to be assigned before they run.
	/// </summary>
	public class Application
	{
		/// <summary>
		/// Reduces a resource URI to a file path. The string is split on ';' with empty pieces
		/// dropped. A string with a single piece is returned unchanged; otherwise the first ten
		/// characters of the last piece are removed and the remainder returned. LoadComponent and
		/// the image branch of LoadDataOnProperties both pass their paths through here.
		/// </summary>
		public static string ConvertSilverlightToNormal(string uri)
		{
            string[] split = uri.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 1) { return uri; }
            return split[split.Length - 1].Remove(0, 10);
		}

        /// <summary>
        /// Populates an already created component from its XAML file. The path is made relative to
        /// the Content\\Xaml folder and parsed into a tree, and each child of the root element is
        /// built under the component. Finally the root element's own attributes are applied to the
        /// component. The root element's type is never instantiated; the component takes its place,
        /// and its attributes are applied only after all children have been attached.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = ConvertSilverlightToNormal(resourceLocator.OriginalString);

            string fileLoc = "Content\\Xaml\\";

            XmlData xmlDataes = Application.Current.LoadXmlDataFromFileContents(fileLoc + path);
            for (int i = 0; i < xmlDataes.Children.Count; i++)
            {
                Application.Current.BuildXaml((UIElement)component, xmlDataes.Children[i]);
            }
            Application.Current.LoadDataOnProperties(xmlDataes, component);
        }

        /// <summary>
        /// While TextBind is non-null, ProccessOnKeyDown edits that TextBlock and key events are
        /// not forwarded to RootVisual. AcquiteTextBoxInputClick sets it through BeginTextInput,
        /// and Return ends it.
        /// </summary>
        public InputTextTyper InputTextTyper = new InputTextTyper();
        /// <summary>
        /// Point-in-rectangle test that first requires full opacity on the element, its parent and
        /// its grandparent. Any of them with an Opacity other than exactly 1 makes it return false;
        /// ancestors above the grandparent are not checked.
        /// </summary>
        public static bool IsMouseInsideAndFullyOpaque(UIElement element, ScreenCoordinates coordinates, float x, float y)
        {
            if (element.Parent != null)
            {
                if (element.Parent.Opacity != 1)
                {
                    return false;
                }
            }
            if (element.Parent != null)
            {
                if (element.Parent.Parent != null)
                {
                    if (element.Parent.Parent.Opacity != 1)
                    {
                        return false;
                    }
                }
            }
            if (element.Opacity != 1)
            {
                return false;
            }
            // Edges count as inside: with X 10 and Width 20, any x from 10 to 30 inclusive passes.
            if (x >= coordinates.X && y >= coordinates.Y && x <= coordinates.X + coordinates.Width && y <= coordinates.Y + coordinates.Height)
            {
                return true;;
            }
            return false;
        }

        /// <summary>
        /// Same inclusive rectangle test with no opacity checks. TraverseTopControl and the main
        /// menu check in ProccessMouseInput rely on it, using the ScreenCoordinates left by the
        /// last layout pass.
        /// </summary>
        public static bool IsMouseInside(ScreenCoordinates coordinates, float x, float y)
        {
            if (x >= coordinates.X && y >= coordinates.Y && x <= coordinates.X + coordinates.Width && y <= coordinates.Y + coordinates.Height)
            {
                return true;; ;
            }
            return false;
        }

        public static bool IsTouchedAt(ScreenCoordinates coordinates)
        {
            return true;
        }

        /// <summary>
        /// Depth-first hit test that writes the chosen element into currentTopControl. An element
        /// whose rectangle does not contain the point is skipped with its whole subtree, even if
        /// children extend beyond it. A matching element is taken first and its children are
        /// visited afterwards, so a deeper match, or a later sibling's match, replaces it; the
        /// result is the last match in document order. currentDepth is passed by value so each
        /// branch counts its own depth, while maxdepth records the depth of the element last taken.
        /// </summary>
        void TraverseTopControl(UIElement element, float x, float y, ref UIElement currentTopControl, int currentDepth, ref int maxdepth, bool returnFirstHit)
        {
            // Collapsed, non-hit-testable and zero-opacity elements end the search in this branch
            // before the bounds test, so nothing beneath them can be hit.
            if (element.Visibility == Visibility.Collapsed)
            {
                return;
            }
            if (!element.IsHitTestVisible)
            {
                return;
            }
            if (element.Opacity == 0)
            {
                return;
            }
            if (IsMouseInside(element.ScreenCoordinates, x, y))
            {
                UserControl uicElement = element as UserControl;
                Panel pnElement = element as Panel;
                Border borderElement = element as Border;

                // A background counts here only when it is a SolidColorBrush; any other brush type
                // leaves solidColor null and skips the alpha check below.
                SolidColorBrush solidColor = null;
                if (uicElement != null)
                {
                    solidColor = uicElement.Background as SolidColorBrush;
                }
                else if (pnElement != null)
                {
                    solidColor = pnElement.Background as SolidColorBrush;
                }
                else if (borderElement != null)
                {
                    solidColor = borderElement.Background as SolidColorBrush;
                }

                // isVisible becomes false for a UserControl, Panel or Border without a Background,
                // so such a container is passed over while the point can still reach its children.
                // Elements of any other type keep it true.
                bool isVisible = true;
                if (uicElement != null)
                {
                    if (uicElement.Background == null)
                    {
                        isVisible = false;
                    }
                }
                if (pnElement != null)
                {
                    if (pnElement.Background == null)
                    {
                        isVisible = false;
                    }
                }
                if (borderElement != null)
                {
                    if (borderElement.Background == null)
                    {
                        isVisible = false;
                    }
                }

                // A fully transparent solid background, as GetColorFromText produces for
                // "{x:Null}", stops this branch entirely: the element is not taken and its
                // children are not visited.
                if (solidColor != null)
                {
                    if (solidColor.Color.A == 0)
                    {
                        return;
                    }
                }

                currentDepth++;

                // In this mode the three container types are taken only when their Background is
                // non-null. The traversal still continues into children, so a deeper match
                // replaces this one just as in the hover mode.
                if (returnFirstHit)
                {
                    if (uicElement != null)
                    {
                        if (uicElement.Background != null)
                        {
                            currentTopControl = element;
                            maxdepth = currentDepth;
                        }
                    }
                    else if (pnElement != null)
                    {
                        if (pnElement.Background != null)
                        {
                            currentTopControl = element;
                            maxdepth = currentDepth;
                        }
                    }
                    else if (borderElement != null)
                    {
                        if (borderElement.Background != null)
                        {
                            currentTopControl = element;
                            maxdepth = currentDepth;
                        }
                    }
                    else
                    {
                        // Reached only when all three casts are null, so every condition holds and
                        // any element of another type is taken.
                        if (uicElement == null || uicElement.Background != null)
                        {
                            if (pnElement == null || pnElement.Background != null)
                            {
                                if (borderElement == null || borderElement.Background != null)
                                {
                                    currentTopControl = element;
                                    maxdepth = currentDepth;
                                }
                            }
                        }
                    }
                }
                else if (isVisible)
                {
                    currentTopControl = element;
                    maxdepth = currentDepth;
                }

                // Children are searched with the incremented depth. UserControl Content, Border
                // Child and Panel Children are the only links followed.
                if (uicElement != null)
                {
                    if (uicElement.Content != null)
                    {
                        TraverseTopControl(uicElement.Content, x, y, ref currentTopControl, currentDepth, ref maxdepth, returnFirstHit);
                    }
                }

                if (borderElement != null)
                {
                    if (borderElement.Child != null)
                    {
                        TraverseTopControl(borderElement.Child, x, y, ref currentTopControl, currentDepth, ref maxdepth, returnFirstHit);
                    }
                }

                if (pnElement != null)
                {
                    for (int i = 0; i < pnElement.Children.Count; i++)
                    {
                        TraverseTopControl(pnElement.Children[i], x, y, ref currentTopControl, currentDepth, ref maxdepth, returnFirstHit);
                    }
                }
            }
        }

        /// <summary>
        /// While a TextBlock is bound for typing, Return finishes input, Backspace drops the last
        /// character and letters or top-row digits are appended; every other key is ignored.
        /// Without a bound TextBlock the key goes to RootVisual, but only if it implements
        /// IUpdateVisuals.
        /// </summary>
        public void ProccessOnKeyDown(UnityEngine.KeyCode key)
        {
            if (InputTextTyper.TextBind != null)
            {
                if (key == UnityEngine.KeyCode.Return)
                {
                    InputTextTyper.End();
                }
                else if (key == UnityEngine.KeyCode.Backspace)
                {
                    // Without this guard, empty text would give Remove a start index of -1, which
                    // throws; "abc" becomes "ab".
                    if (InputTextTyper.TextBind.Text.Length > 0)
                    {
                        InputTextTyper.TextBind.Text = InputTextTyper.TextBind.Text.Remove(InputTextTyper.TextBind.Text.Length - 1);
                    }
                }
                else
                {
                    if (IsValidInputCharacter(key))
                    {
                        InputTextTyper.TextBind.Text += GetActualCharacter(key);
                    }
                }
            }
            else
            {
                DarkQuestSilverlight.IUpdateVisuals updater = this.RootVisual as DarkQuestSilverlight.IUpdateVisuals;
                if (updater != null)
                {
                    updater.OnAppKeyDown(key);
                }
            }
        }

        /// <summary>
        /// Key releases are forwarded only while no TextBlock is bound, so keys pressed for typing
        /// never reach RootVisual as releases either.
        /// </summary>
        public void ProccessOnKeyUp(UnityEngine.KeyCode key)
        {
            if (InputTextTyper.TextBind == null)
            {
                DarkQuestSilverlight.IUpdateVisuals updater = this.RootVisual as DarkQuestSilverlight.IUpdateVisuals;
                if (updater != null)
                {
                    updater.OnAppKeyUp(key);
                }
            }
        }

        /// <summary>
        /// Converts a key accepted by IsValidInputCharacter into the text to append. Unity's
        /// top-row digit keys have the values 48 to 57, so Alpha7 (55) gives 55 - 48 = 7 and the
        /// string "7". Any other key returns its enum name, which for letters is the upper-case
        /// letter, so typed text is always upper case.
        /// </summary>
        public static string GetActualCharacter(UnityEngine.KeyCode key)
        {
            if ((int)key >= 48 && (int)key <= 57)
            {
                return ((int)key - (int)UnityEngine.KeyCode.Alpha0).ToString();
            }
            else
            {
                return key.ToString();
            }
        }

        /// <summary>
        /// Accepts only the top-row digits and the letter keys A to Z. Keypad digits, space,
        /// punctuation and modifier keys are rejected, which keeps GetActualCharacter from
        /// appending multi-character key names.
        /// </summary>
        public static bool IsValidInputCharacter(UnityEngine.KeyCode key)
        {
            if (((int)key >= 48 && (int)key <= 57) || (key >= UnityEngine.KeyCode.A && key <= UnityEngine.KeyCode.Z))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mouse handler for a Border wrapping a TextBlock: it binds that TextBlock to the shared
        /// InputTextTyper so later key presses edit it. Senders that are not a Border are ignored;
        /// a Border whose Child is not a TextBlock makes the cast throw.
        /// </summary>
        public void AcquiteTextBoxInputClick(object sender, MouseButtonEventArgs e)
        {
            Border border = sender as Border;
            if (border != null)
            {
                TextBlock text = ((TextBlock)border.Child);
                Application.Current.InputTextTyper.BeginTextInput(text);
            }
        }

        /// <summary>
        /// Last pointer position handed to ProccessMouseInput, in the same screen units as
        /// ScreenCoordinates.
        /// </summary>
        public Point MousePosition;
        /// <summary>
        /// Routes one frame of pointer state to two targets. The hover target, for mouse-move,
        /// starts as RootVisual so something always receives the move. The press target, for button
        /// events, is searched only when a button flag is set. Each set flag raises its event on
        /// the press target, if there is one, and then always calls the matching MainPage handler.
        /// Flags are handled in the fixed order left down, left up, right down, right up, double
        /// click.
        /// </summary>
        public void ProccessMouseInput(float x, float y, float lastX, float lastY, bool leftButtonDown, bool leftButtonUp, bool rightDown, bool rightUp, bool doubleLeftUp)
        {
            MousePosition = new Point(x, y);
            UIElement currentTopControl = this.RootVisual;
            UIElement currentTopControlPressed = null;

            // With the pause grid hidden, the main menu button takes hover whenever the pointer is
            // over it, without any traversal. With the pause grid shown, only the pause grid
            // subtree is searched, and if the point misses it the hover target stays RootVisual.
            if (App.Singleton.MainPage.pauseGrid.Visibility == Visibility.Collapsed &&
                IsMouseInside(App.Singleton.MainPage.MainMenuButton.ScreenCoordinates, x, y))
            {
                currentTopControl = App.Singleton.MainPage.MainMenuButton;
            }
            else if (App.Singleton.MainPage.pauseGrid.Visibility == Visibility.Visible)
            {
                int depth = 0;
                TraverseTopControl(App.Singleton.MainPage.pauseGrid, x, y, ref currentTopControl, 0, ref depth, false);
            }
            else
            {
                int depth = 0;
                TraverseTopControl(this.RootVisual, x, y, ref currentTopControl, 0, ref depth, false);
            }

            // One args object carries the pointer position for every event raised in this call.
            MouseButtonEventArgs mouseEvent = new MouseButtonEventArgs();
            mouseEvent.X = x;
            mouseEvent.Y = y;

            // The press search always walks the full RootVisual tree in the Background-aware mode,
            // ignoring the pause grid and main menu cases above. It starts from null, so when
            // nothing qualifies only the MainPage handlers run.
            if (leftButtonDown || leftButtonUp || rightDown || rightUp || doubleLeftUp)
            {
                int depth = 0;
                TraverseTopControl(this.RootVisual, x, y, ref currentTopControlPressed, 0, ref depth, true);
            }

            if (leftButtonDown)
            {
                if (currentTopControlPressed != null)
                {
                    currentTopControlPressed.RaiseMouseLeftButtonDown(currentTopControlPressed, mouseEvent);
                }
                App.Singleton.MainPage.OnLeftButtonDown(mouseEvent);
            }
            if (leftButtonUp)
            {
                if (currentTopControlPressed != null)
                {
                    currentTopControlPressed.RaiseMouseLeftButtonUp(currentTopControlPressed, mouseEvent);
                }
                App.Singleton.MainPage.OnLeftButtonUp(mouseEvent);
            }
            if (rightDown)
            {
                if (currentTopControlPressed != null)
                {
                    currentTopControlPressed.RaiseMouseRightButtonDown(currentTopControlPressed, mouseEvent);
                }
                App.Singleton.MainPage.OnRightButtonDown(mouseEvent);
            }
            if (rightUp)
            {
                if (currentTopControlPressed != null)
                {
                    currentTopControlPressed.RaiseMouseRightButtonUp(currentTopControlPressed, mouseEvent);
                }
                App.Singleton.MainPage.OnRightButtonUp(mouseEvent);
            }
            if (doubleLeftUp)
            {
                if (currentTopControlPressed != null)
                {
                    currentTopControlPressed.RaiseMouseDoubleLeftButtonUp(currentTopControlPressed, mouseEvent);
                }
                App.Singleton.MainPage.OnDoubleLeftButtonUp(mouseEvent);
            }

            // Movement is detected against the previous frame's coordinates; an unchanged position
            // raises no move event even when buttons changed.
            if (lastX != x || lastY != y)
            {
                if (currentTopControl != null)
                {
                    currentTopControl.RaiseMouseMove(currentTopControl, mouseEvent);
                }
                App.Singleton.MainPage.OnMouseMove(mouseEvent);
            }
        }

        /// <summary>
        /// Fills a property element such as a brush: the node's type is created through its
        /// parameterless constructor and stored on the owner's property first, then the node's
        /// attributes are applied to the new object. Only attributes are applied; child nodes of
        /// this element are not built. A type name Type.GetType cannot resolve makes CreateInstance
        /// throw, which BuildXaml swallows.
        /// </summary>
        private void LoadXmlOnProperty(object propertyOwner, PropertyInfo property, XmlData xml)
        {
            object o = Activator.CreateInstance(Type.GetType(xml.Type), null);
            property.SetValue(propertyOwner, o, null);
            LoadDataOnProperties(xml, o);
        }

        /// <summary>
        /// Chooses the font object for a text style. TextEffect and OrangeFont return fixed fonts
        /// regardless of the flags. Otherwise each later check overrides the earlier ones:
        /// underline beats all, then italic without shadow, then italic, then no shadow, and
        /// otherwise the default font is kept. Trace: shadow false, italic true, underline false
        /// goes to FontNoShadow, then FontItalic, then FontNoShadowItalic.
        /// </summary>
        public static XNAClient.CustomFont GetFont(EngineFontType type, bool isShadow, bool isItalic, bool isUnderline)
        {
            if (type == EngineFontType.TextEffect)
            {
                return XNAClient.Game1.TextEffect;
            }
            if (type == EngineFontType.OrangeFont)
            {
                return XNAClient.Game1.FontOrange;
            }
            XNAClient.CustomFont refFont = XNAClient.Game1.Font;

            if (!isShadow)
            {
                refFont = XNAClient.Game1.FontNoShadow;
            }

            if (isItalic)
            {
                refFont = XNAClient.Game1.FontItalic;
            }

            if (isItalic && !isShadow)
            {
                refFont = XNAClient.Game1.FontNoShadowItalic;
            }

            if (isUnderline)
            {
                refFont = XNAClient.Game1.FontUnderline;
            }

            return refFont;
        }

        /// <summary>
        /// Measures text in screen units and returns the scale used through the out parameter, so
        /// callers can draw with the same factor. The font's raw measurement is multiplied by a
        /// scale built from the font size, ScaleFactor and the inherited parentScale, and each side
        /// is rounded to two decimals. OrangeFont divides the size by 56, so size 28 with both
        /// factors 1 gives 0.5. Other fonts divide by 27.90 and multiply by the constant rounded to
        /// four places, 1.0462, so size 27.90 with ScaleFactor 2 gives 2.0924.
        /// </summary>
        public DarkQuestSilverlight.Vector2 GetTextSize(StringBuilder text, EngineFontType type, bool isShadow, bool isItalic, bool isUnderline, float fontSize, float parentScale, out float scale)
        {
            XNAClient.CustomFont refFont = GetFont(type, isShadow, isItalic, isUnderline);

            DarkQuestSilverlight.Vector2 vecOut = refFont.MeasureString(text);
            if (type == EngineFontType.OrangeFont)
            {
                float Scale = fontSize / 56.0f;

                scale = Scale * ScaleFactor * parentScale;
            }
            else
            {
                float Scale = (float)Math.Round(1.0462369149173876, 4);

                scale = (fontSize / 27.90f) * Scale * ScaleFactor * parentScale;
            }


            vecOut.X = (float)Math.Round(vecOut.X * scale, 2);
            vecOut.Y = (float)Math.Round(vecOut.Y * scale, 2);
            return vecOut;
        }

        /// <summary>
        /// Screen dimensions; ScreenHeight is the height limit used when an element being sized has
        /// no parent.
        /// </summary>
        public float ScreenWidth;
        public float ScreenHeight;
        /// <summary>
        /// Multiplier from XAML units to screen units. Every width, height, margin and Canvas
        /// offset is multiplied by it, together with the inherited Scale, during layout and text
        /// measuring.
        /// </summary>
        public float ScaleFactor;
        public float ScaleFactorReverse;

        /// <summary>
        /// Converts an attribute string to a color. Strings beginning with '#' go to FromHexString;
        /// otherwise a few named colors are matched by prefix, so "RedOrange" still gives red.
        /// "{x:Null}" gives fully transparent white, which hit testing treats as no background.
        /// "Null" and any unrecognised name give opaque white.
        /// </summary>
        private static Color GetColorFromText(string text)
        {
            if (text.StartsWith("#"))
            {
                return Color.FromHexString(text);
            }
            else if (text.StartsWith("White"))
            {
                return Color.FromArgb(255, 255, 255, 255);
            }
            else if (text.StartsWith("Black"))
            {
                return Color.FromArgb(255, 0, 0, 0);
            }
            else if (text.StartsWith("Lime"))
            {
                return Color.FromArgb(255, 0, 255, 0);
            }
            else if (text.StartsWith("Red"))
            {
                return Color.FromArgb(255, 255, 0, 0);
            }
            else if (text.StartsWith("Blue"))
            {
                return Color.FromArgb(255, 0, 0, 255);
            }
            else if (text.StartsWith("Gray"))
            {
                return Color.FromArgb(255, 128, 128, 128);
            }
            else if (text.StartsWith("{x:Null}"))
            {
                return Color.FromArgb(0, 255, 255, 255);
            }
            else if (text.StartsWith("Null"))
            {
                return Color.FromArgb(255, 255, 255, 255);
            }
            else
            {
                return Color.FromArgb(255, 255, 255, 255);
            }

        }

        /// <summary>
        /// Every Brush attribute becomes a new SolidColorBrush of the parsed color, whatever brush
        /// the markup named.
        /// </summary>
        private static SolidColorBrush GetSolidColorBrushFromText(string text)
        {
            return new SolidColorBrush(GetColorFromText(text));
        }

        /// <summary>
        /// Parses a number with invariant culture and permissive styles, returning 0 when parsing
        /// fails because TryParse leaves its output at 0. For example, "1,000.5" gives 1000.5
        /// through AllowThousands, "(3)" gives -3 through AllowParentheses, and "Auto" gives 0.
        /// Canvas offsets, points, thicknesses and corner radii all go through here.
        /// </summary>
        public static float ParseCultureFloat(string value)
        {
            float f = 0;
            float.TryParse(value,
            NumberStyles.AllowDecimalPoint |
            NumberStyles.AllowLeadingWhite |
            NumberStyles.AllowTrailingWhite |
            NumberStyles.AllowTrailingSign |
            NumberStyles.AllowThousands |
            NumberStyles.AllowLeadingSign |
            NumberStyles.AllowCurrencySymbol |
            NumberStyles.AllowParentheses |
            NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out f
            );
            return f;
        }

        /// <summary>
        /// Copies attribute values onto the instance's public properties, matching by exact name in
        /// the order reflection lists the properties. Canvas.Left and Canvas.Top are the only
        /// dotted names mapped, onto Left and Top; other dotted names match nothing. Each value is
        /// converted according to the property's type in the chain below. The whole loop sits in
        /// one try block, so the first conversion that throws silently stops all remaining
        /// properties of this instance.
        /// </summary>
        private void LoadDataOnProperties(XmlData xml, object instance)
        {
            try
            {
                PropertyInfo[] properties = instance.GetType().GetProperties();
                foreach (PropertyInfo property in properties)
                {
                    foreach (NameValuePair nameValue in xml.NameValues)
                    {
                        if (property.Name == "Left" && nameValue.Name == "Canvas.Left")
                        {
                            property.SetValue(instance, Application.ParseCultureFloat(nameValue.Value), null);
                        }
                        else if (property.Name == "Top" && nameValue.Name == "Canvas.Top")
                        {
                            property.SetValue(instance, Application.ParseCultureFloat(nameValue.Value), null);
                        }
                        else if (property.Name == nameValue.Name)
                        {
                            // Enum names match case-insensitively; an unknown name throws and ends
                            // loading for this instance.
                            if (property.PropertyType.IsEnum)
                            {
                                property.SetValue(instance, Enum.Parse(property.PropertyType, nameValue.Value, true), null);
                            }
                            else if (property.PropertyType == typeof(string))
                            {
                                property.SetValue(instance, nameValue.Value, null);
                            }
                            else if (property.PropertyType == typeof(int))
                            {
                                // int, uint and byte parse with the current culture and throw on
                                // text that is not a plain number, so "Auto" on such a property
                                // ends loading for this instance.
                                property.SetValue(instance, int.Parse(nameValue.Value), null);
                            }
                            else if (property.PropertyType == typeof(uint))
                            {
                                property.SetValue(instance, uint.Parse(nameValue.Value), null);
                            }
                            else if (property.PropertyType == typeof(byte))
                            {
                                property.SetValue(instance, byte.Parse(nameValue.Value), null);
                            }
                            else if (property.PropertyType == typeof(double) || property.PropertyType == typeof(float))
                            {
                                if (property.PropertyType == typeof(double))
                                {
                                    double d = 0;
                                    double.TryParse(nameValue.Value,
                                    NumberStyles.AllowDecimalPoint |
                                    NumberStyles.AllowLeadingWhite |
                                    NumberStyles.AllowTrailingWhite |
                                    NumberStyles.AllowTrailingSign |
                                    NumberStyles.AllowThousands |
                                    NumberStyles.AllowLeadingSign |
                                    NumberStyles.AllowCurrencySymbol |
                                    NumberStyles.AllowParentheses |
                                    NumberStyles.AllowExponent,
                                    CultureInfo.InvariantCulture, out d
                                    );
                                    property.SetValue(instance, d, null);
                                }
                                else
                                {
                                    float f = 0;
                                    float.TryParse(nameValue.Value,
                                    NumberStyles.AllowDecimalPoint |
                                    NumberStyles.AllowLeadingWhite |
                                    NumberStyles.AllowTrailingWhite |
                                    NumberStyles.AllowTrailingSign |
                                    NumberStyles.AllowThousands |
                                    NumberStyles.AllowLeadingSign |
                                    NumberStyles.AllowCurrencySymbol |
                                    NumberStyles.AllowParentheses |
                                    NumberStyles.AllowExponent,
                                    CultureInfo.InvariantCulture, out f
                                    );
                                    property.SetValue(instance, f, null);
                                }
                                if (property.Name == "Width" && nameValue.Value != "Auto")
                                {
                                    ((FrameworkElement)instance).AutoWidth = false;
                                }
                                if (property.Name == "Height" && nameValue.Value != "Auto")
                                {
                                    ((FrameworkElement)instance).AutoHeight = false;
                                }
                            }
                            else if (property.PropertyType == typeof(Point))
                            {
                                // Expects "x,y", so "3,4" gives the point (3,4); fewer than two
                                // numbers make the index throw and end loading for this instance.
                                Point p = new Point();
                                string[] split = nameValue.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                p.X = Application.ParseCultureFloat(split[0]);
                                p.Y = Application.ParseCultureFloat(split[1]);
                                property.SetValue(instance, p, null);
                            }
                            else if (property.PropertyType == typeof(BitmapImage))
                            {
                                string file = ConvertSilverlightToNormal(nameValue.Value);
                                ImageBrush imageBrush = instance as ImageBrush;
                                if (imageBrush != null)
                                {
                                    DarkQuestSilverlight.PresentatorHelpers.LoadImage(imageBrush, "..\\" + file);
                                }
                                else
                                {
                                    DarkQuestSilverlight.PresentatorHelpers.LoadImage((Image)instance, "..\\" + file);
                                }
                            }
                            else if (property.PropertyType == typeof(FontWeight))
                            {
                                // Any FontWeight attribute stores a default FontWeight; the text
                                // value is not read.
                                property.SetValue(instance, new FontWeight(), null);
                            }
                            else if (property.PropertyType == typeof(bool))
                            {
                                // bool.Parse accepts True or False in any letter case and throws
                                // on anything else.
                                property.SetValue(instance, bool.Parse(nameValue.Value), null);
                            }
                            else if (property.PropertyType == typeof(Thickness))
                            {
                                // One value gives a uniform thickness. Two values give left/right,
                                // then top/bottom. Three or four values fill left, top, right and
                                // bottom in that order; missing sides keep the values the new
                                // Thickness had. "5,10" gives left and right 5, top and bottom 10;
                                // "1,2,3,4" gives left 1, top 2, right 3, bottom 4.
                                Thickness t = new Thickness();
                                string[] split = nameValue.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                if (split.Length == 1)
                                {
                                    t = new Thickness(Application.ParseCultureFloat(split[0]));
                                }
                                else if (split.Length == 2)
                                {
                                    t.Left = t.Right = Application.ParseCultureFloat(split[0]);
                                    t.Top = t.Bottom = Application.ParseCultureFloat(split[1]);
                                }
                                else
                                {
                                    if (split.Length > 0)
                                    {
                                        t.Left = Application.ParseCultureFloat(split[0]);
                                    }

                                    if (split.Length > 1)
                                    {
                                        t.Top = Application.ParseCultureFloat(split[1]);
                                    }

                                    if (split.Length > 2)
                                    {
                                        t.Right = Application.ParseCultureFloat(split[2]);
                                    }

                                    if (split.Length > 3)
                                    {
                                        t.Bottom = Application.ParseCultureFloat(split[3]);
                                    }
                                }
                                property.SetValue(instance, t, null);
                            }
                            else if (property.PropertyType == typeof(CornerRadius))
                            {
                                // Corner values are assigned by position to BottomLeft,
                                // BottomRight, TopLeft and TopRight. A single value such as "4"
                                // sets only BottomLeft and leaves the other corners as the new
                                // CornerRadius had them.
                                CornerRadius t = new CornerRadius();
                                string[] split = nameValue.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                if (split.Length > 0)
                                {
                                    t.BottomLeft = Application.ParseCultureFloat(split[0]);
                                }

                                if (split.Length > 1)
                                {
                                    t.BottomRight = Application.ParseCultureFloat(split[1]);
                                }

                                if (split.Length > 2)
                                {
                                    t.TopLeft = Application.ParseCultureFloat(split[2]);
                                }

                                if (split.Length > 3)
                                {
                                    t.TopRight = Application.ParseCultureFloat(split[3]);
                                }

                                property.SetValue(instance, t, null);
                            }
                            else if (property.PropertyType == typeof(Color))
                            {
                                property.SetValue(instance, GetColorFromText(nameValue.Value), null);
                            }
                            else if (property.PropertyType == typeof(Brush))
                            {
                                property.SetValue(instance, GetSolidColorBrushFromText(nameValue.Value), null);
                            }
                            else
                            {
                                try
                                {
                                    property.SetValue(instance, nameValue.Value, null);
                                }
                                catch (Exception)
                                {

                                }
                            }
                            // Stops at the first attribute with this property's name, so a
                            // duplicate attribute later in the element is ignored. The Canvas
                            // branches have no break, so the scan continues past them.
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates one node under parent and recurses into its children. A property-element node
        /// such as Border.Background is built from its first child onto the parent property named
        /// by its last segment. Otherwise the node's type is instantiated, given its Parent, filled
        /// from its attributes, and attached as UserControl Content, a Panel child or a Border
        /// Child. Inline nodes go into a parent TextBlock's Inlines, and their children are not
        /// built. An unresolved type or any exception drops the node and its subtree silently.
        /// </summary>
        private void BuildXaml(UIElement parent, XmlData xml)
        {
            UserControl uicElement = parent as UserControl;
            Panel pnElement = parent as Panel;
            Border borderElement = parent as Border;

            string element = xml.Type;
            object addElement = null;
            try
            {
                if (xml.IsProperty)
                {
                    PropertyInfo[] properties = parent.GetType().GetProperties();
                    foreach (PropertyInfo property in properties)
                    {
                        if (property.Name == xml.Type)
                        {
                            try
                            {
                                // Only the first child is used; a property element without
                                // children throws here and is skipped.
                                LoadXmlOnProperty(parent, property, xml.Children[0]);
                            }
                            catch (Exception)
                            {
                            }
                            break;
                        }
                    }
                }
                else
                {
                    // Type.GetType resolves the full names recorded by
                    // LoadXmlDataFromFileContents; a name it cannot find returns null and the node
                    // is dropped.
                    Type t = Type.GetType(element);
                    if (t != null)
                    {
                        addElement = Activator.CreateInstance(t, null);
                        UIElement FrameworkElement = addElement as UIElement;
                        if (FrameworkElement != null)
                        {
                            // Layout reads Parent for restricted sizes, Canvas placement and
                            // alignment, so it is set here as the element is created.
                            FrameworkElement.Parent = parent;
                        }
                        LoadDataOnProperties(xml, addElement);
                        Inline inlineElement = addElement as Inline;
                        if (inlineElement != null)
                        {
                            if (parent.GetType() == typeof(TextBlock))
                            {
                                ((TextBlock)parent).Inlines.Add(inlineElement);
                            }
                        }
                        // A TextBlock whose FontFamily ends with the font name checked here
                        // switches to OrangeFont, which GetFont and GetTextSize handle separately
                        // from the flag-based fonts.
                        TextBlock formattedTextElemenet = addElement as TextBlock;
                        if (formattedTextElemenet != null)
                        {
                            if (formattedTextElemenet.FontFamily != null)
                            {
                                if (formattedTextElemenet.FontFamily.EndsWith("Kingthings Organica"))
                                {
                                    formattedTextElemenet.FontType = EngineFontType.OrangeFont;
                                }
                            }
                        }
                        // A parent that is none of the three container types leaves the new
                        // element unattached, though the element's own children are still built
                        // under it.
                        if (inlineElement == null)
                        {
                            if (uicElement != null)
                            {
                                uicElement.Content = (UIElement)addElement;
                            }
                            else if (pnElement != null)
                            {
                                pnElement.Children.Add((UIElement)addElement);
                            }
                            else if (borderElement != null)
                            {
                                borderElement.Child = (UIElement)addElement;
                            }
                            for (int i = 0; i < xml.Children.Count; i++)
                            {
                                BuildXaml((UIElement)addElement, xml.Children[i]);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads an XAML file into XmlData nodes and returns the root. XmlReader streams elements,
        /// so the parent of each new node is tracked by depth. When an element is deeper than the
        /// last depth seen, the current parent moves down to its own last child. An end tag
        /// shallower than that depth moves it back up one level. Self-closing elements produce no
        /// end tag, so they never move the current parent.
        /// </summary>
        public XmlData LoadXmlDataFromFileContents(string xaml)
            {
                XmlData rootXMLData = null;
                XmlData currentProccessingXmlData = null;

                using (Stream stream = Microsoft.Xna.Framework.TitleContainer.OpenStream(xaml))
                {
                    XmlReader reader = XmlReader.Create(stream);
                    int depth = 0;
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Trace for <Grid><Border><TextBlock/></Border></Grid>. Grid becomes
                            // root and current. Border at depth 1 raises depth to 1, but Grid has
                            // no children yet, so Border is added to Grid. TextBlock at depth 2
                            // moves current to Grid's last child, Border, and is added there.
                            // </Border> at depth 1 moves current back to Grid.
                            if (reader.Depth > depth)
                            {
                                depth = reader.Depth;
                                if (currentProccessingXmlData.Children.Count > 0)
                                {
                                    currentProccessingXmlData = currentProccessingXmlData.Children[currentProccessingXmlData.Children.Count - 1];
                                }
                            }
                            XmlData currentXmlData = new XmlData();
                            try
                            {
                                // A prefixed name maps to the game's own control namespace using
                                // the part after the colon, so "p:Meter" becomes
                                // DarkQuestSilverlight.Controls.Meter.
                                if (reader.Name.Contains(":"))
                                {
                                    string[] split = reader.Name.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                                    currentXmlData.Type = "DarkQuestSilverlight.Controls." + split[1];
                                }
                                else
                                {
                                    // Unprefixed names are tried in these six namespaces and the
                                    // first one Type.GetType resolves is kept, so a name present
                                    // in two of them gets the earlier namespace.
                                    string[] typesToTest = new string[6] {"System.Windows." + reader.Name,
                                            "System.Windows.Controls." + reader.Name,
                                            "System.Windows.Documents." + reader.Name,
                                            "System.Windows.Shapes." + reader.Name,
                                            "System.Windows.Media." + reader.Name,
                                            "System.Windows.Media.Effects." + reader.Name};

                                    for (int i = 0; i < typesToTest.Length; i++)
                                    {
                                        Type t = Type.GetType(typesToTest[i]);
                                        if (t != null)
                                        {
                                            currentXmlData.Type = typesToTest[i];
                                            break;
                                        }
                                    }

                                    // A name that resolves nowhere is taken as a property element:
                                    // "Grid.ColumnDefinitions" is stored with IsProperty set and
                                    // Type "ColumnDefinitions", which BuildXaml then looks up on
                                    // the parent. A misspelled element name also lands here.
                                    if (currentXmlData.Type == null)
                                    {
                                        string[] split = reader.Name.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                                        currentXmlData.IsProperty = true;
                                        currentXmlData.Type = split[split.Length - 1];
                                    }
                                }
                                currentXmlData.Parent = currentProccessingXmlData;

                                // Each attribute is stored as a name/value pair. A name starting
                                // with '{' loses its first and last characters, and an x: or d:
                                // prefix is removed, so x:Name becomes Name and matches a Name
                                // property in LoadDataOnProperties. Namespace declarations are
                                // stored as well and only matter if a property has their name.
                                for (int i = 0; i < reader.AttributeCount; i++)
                                {
                                    reader.MoveToNextAttribute();
                                    string str = reader.Name;
                                    //Some cheap fixes for using column definitions and row definitions
                                    if (str.StartsWith("{"))
                                    {
                                        str = str.Remove(0, 1);
                                        str = str.Remove(str.Length - 1, 1);
                                    }

                                    if (str.StartsWith("x:"))
                                    {
                                        str = str.Substring(2, str.Length - 2);
                                    }
                                    else if (str.StartsWith("d:"))
                                    {
                                        str = str.Substring(2, str.Length - 2);
                                    }

                                    //End cheap fix
                                    currentXmlData.NameValues.Add(new NameValuePair(str, reader.Value));
                                }
                            }
                            catch (Exception)
                            {
                            }
                            // The node is added even when reading its name or attributes failed,
                            // keeping whatever was filled in. The root has no current parent yet,
                            // so it is not added as anyone's child.
                            if (currentProccessingXmlData != null)
                                currentProccessingXmlData.Children.Add(currentXmlData);
                            // The first element becomes the root and the starting parent; every
                            // later node records that root.
                            if (rootXMLData == null)
                            {
                                rootXMLData = currentXmlData;
                                currentProccessingXmlData = rootXMLData;
                            }
                            else
                            {
                                currentXmlData.Root = rootXMLData;
                            }
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement)
                        {
                            // An end tag at the same depth as the last element closes a sibling
                            // and leaves the current parent unchanged.
                            if (reader.Depth < depth)
                            {
                                depth = reader.Depth;
                                currentProccessingXmlData = currentProccessingXmlData.Parent;
                            }
                        }
                    }
                    reader.Close();
                    return rootXMLData;
                }
            }

        public Application()
        { 
        }
        /// <summary>
        /// Recomputes the whole layout from the root's Content. Sizes come first because
        /// positioning reads the widths and heights the sizing pass writes. RootVisual must be a
        /// UserControl with FrameworkElement content. The root itself is not resized; its
        /// ScreenCoordinates and restricted sizes bound its content.
        /// </summary>
        public void Transform(float backbufferWidth, float backbufferHeight)
        {
            CalculateAllSizes((FrameworkElement)((UserControl)RootVisual).Content, 1);
            CalculatePosition((FrameworkElement)((UserControl)RootVisual).Content, null, 1);
        }

        /// <summary>
        /// Shared instance through which LoadComponent and AcquiteTextBoxInputClick reach the
        /// loader and the text input state.
        /// </summary>
        public static Application Current;

        /// <summary>
        /// Top of the visual tree: layout starts at its Content, key events fall back to it, and it
        /// is the default hover target.
        /// </summary>
        public UIElement RootVisual;

        /// <summary>
        /// Places an element and its visible subtree in screen space, using the Width and Height
        /// already set by CalculateAllSizes. Inside a Canvas the element sits at the parent origin
        /// plus its scaled Left and Top. Otherwise it starts at the parent origin, or at 0,0
        /// without a parent, and is moved by alignment and margins. StackPanel children then also
        /// get the extents of the visible siblings before them added. Children are placed
        /// afterwards with the container's Scale multiplied into parentScale.
        /// </summary>
        public void CalculatePosition(FrameworkElement element, FrameworkElement parentElement, float parentScale)
        {
            if (element.Visibility == Visibility.Collapsed || element.Culled)
            {
                return;
            }
            // Canvas placement is decided by the element's own Parent, while the other placements
            // read the parentElement argument; the recursion passes the same container for both.
            Canvas elementIsPanel = element.Parent as Canvas;
            FrameworkElement frameworkElement = element as FrameworkElement;

            ScreenCoordinates coord = element.ScreenCoordinates;

            if (elementIsPanel == null)
            {
                if (parentElement != null)
                {
                    coord.X = parentElement.ScreenCoordinates.X;
                    coord.Y = parentElement.ScreenCoordinates.Y;
                }
                else
                {
                    coord.X = 0;
                    coord.Y = 0;
                }
                if (frameworkElement != null)
                {
                    switch (frameworkElement.HorizontalAlignment)
                    {
                        case HorizontalAlignment.Left:
                            // Left and Stretch both just add the scaled left margin; a stretched
                            // element's width was already reduced by its margins during sizing.
                            coord.X += frameworkElement.Margin.Left * ScaleFactor * parentScale;
                            break;
                        // Example: a parent at X 100 with width 400, an element of width 100,
                        // margins 20 left and 0 right, and scale 1 give 100 + 300/2 + 10 = 260.
                        case HorizontalAlignment.Center:
                            {
                                float targetWidth = parentElement.ScreenCoordinates.Width - element.ScreenCoordinates.Width;
                                coord.X = parentElement.ScreenCoordinates.X + targetWidth / 2 + (element.Margin.Left / 2 - element.Margin.Right / 2) * ScaleFactor * parentScale;
                            }
                            break;
                        // Right alignment ignores the start value and measures back from the
                        // parent's right edge by the element's width and its scaled right margin.
                        case HorizontalAlignment.Right:
                            coord.X = parentElement.ScreenCoordinates.X + parentElement.ScreenCoordinates.Width - coord.Width;
                            coord.X -= frameworkElement.Margin.Right * ScaleFactor * parentScale;
                            break;
                        case HorizontalAlignment.Stretch:
                            coord.X += frameworkElement.Margin.Left * ScaleFactor * parentScale;
                            break;
                    }
                    // Vertical alignment mirrors the horizontal cases, with Top and Stretch adding
                    // the scaled top margin.
                    switch (frameworkElement.VerticalAlignment)
                    {
                        case VerticalAlignment.Top:
                            coord.Y += frameworkElement.Margin.Top * ScaleFactor * parentScale;
                            break;
                        case VerticalAlignment.Center:
                            {
                                float targetWidth = parentElement.ScreenCoordinates.Height - element.ScreenCoordinates.Height;
                                coord.Y = parentElement.ScreenCoordinates.Y + targetWidth / 2 + (element.Margin.Top / 2 - element.Margin.Bottom / 2) * ScaleFactor * parentScale;
                            }
                            break;
                        case VerticalAlignment.Bottom:
                            coord.Y = parentElement.ScreenCoordinates.Y + parentElement.ScreenCoordinates.Height - coord.Height;
                            coord.Y -= frameworkElement.Margin.Bottom * ScaleFactor * parentScale;
                            break;
                        case VerticalAlignment.Stretch:
                            coord.Y += frameworkElement.Margin.Top * ScaleFactor * parentScale;
                            break;
                    }
                }
            }
            else
            {
                coord.X = parentElement.ScreenCoordinates.X + element.Left * ScaleFactor * parentScale;
                coord.Y = parentElement.ScreenCoordinates.Y + element.Top * ScaleFactor * parentScale;
            }

            // In a StackPanel, the extents of the visible earlier siblings are summed along the
            // stacking axis. Example: a vertical panel holds child A (height 50, margins 5 above
            // and below) and then child B (top margin 10), at scale 1. B reaches the sum 5 + 50 +
            // 5 + 10 = 70 and moves down 70 - 10 = 60, since alignment already added its own top
            // margin.
            StackPanel parentStackPanel = parentElement as StackPanel;
            if (parentStackPanel != null)
            {
                if (parentStackPanel.Orientation == Orientation.Vertical)
                {
                    float targetHeight = 0;
                    for (int i = 0; i < parentStackPanel.Children.Count; i++)
                    {
                        if (parentStackPanel.Children[i].Visibility != Visibility.Collapsed)
                        {
                            targetHeight += ((FrameworkElement)parentStackPanel.Children[i]).Margin.Top * ScaleFactor;
                            if (parentStackPanel.Children[i] == frameworkElement)
                            {
                                coord.Y += targetHeight - (((FrameworkElement)parentStackPanel.Children[i]).Margin.Top * ScaleFactor * parentScale);
                            }
                            targetHeight += parentStackPanel.Children[i].ScreenCoordinates.Height;
                            targetHeight += ((FrameworkElement)parentStackPanel.Children[i]).Margin.Bottom * ScaleFactor * parentScale;
                        }
                    }
                }
                else
                {
                    float targetWidth = 0;
                    for (int i = 0; i < parentStackPanel.Children.Count; i++)
                    {
                        if (parentStackPanel.Children[i].Visibility != Visibility.Collapsed)
                        {
                            targetWidth += ((FrameworkElement)parentStackPanel.Children[i]).Margin.Left * ScaleFactor * parentScale;
                            if (parentStackPanel.Children[i] == frameworkElement)
                            {
                                coord.X += targetWidth - (((FrameworkElement)parentStackPanel.Children[i]).Margin.Left * ScaleFactor * parentScale);
                            }
                            targetWidth += parentStackPanel.Children[i].ScreenCoordinates.Width;
                            targetWidth += ((FrameworkElement)parentStackPanel.Children[i]).Margin.Right * ScaleFactor * parentScale;
                        }
                    }
                }
            }
            // The coordinates are written back before the children run, because each child reads
            // this element's X and Y as its origin.
            element.ScreenCoordinates = coord;


            // Collapsed children are skipped here as well as at the top of the call, so a
            // collapsed subtree keeps its old coordinates.
            Panel panel = element as Panel;
            if (panel != null)
            {
                for (int i = 0; i < panel.Children.Count; i++)
                {
                    if (panel.Children[i].Visibility != Visibility.Collapsed)
                    {
                        CalculatePosition((FrameworkElement)panel.Children[i], panel, panel.Scale * parentScale);
                    }
                }
            }
            UserControl userControl = element as UserControl;
            if (userControl != null)
            {
                CalculatePosition((FrameworkElement)userControl.Content, userControl, userControl.Scale * parentScale);
            }
            Border border = element as Border;
            if (border != null)
            {
                if (border.Child != null)
                {
                    CalculatePosition((FrameworkElement)border.Child, border, border.Scale * parentScale);
                }
            }
        }

        /// <summary>
        /// Sets one element's screen Width and Height and its RestrictedWidth and RestrictedHeight,
        /// the space its own children may use. Auto-sized elements take their size from measured
        /// text, from the parent when stretched, or start at 0 and are grown by their children.
        /// Fixed sizes are scaled and clamped to the parent's restricted space minus margins. When
        /// allowed, the outer size is then pushed up into auto-sized ancestors. Because it reads
        /// the parent's size and restrictions, parents must be sized first.
        /// </summary>
        private void CalculateSizeOfElement(FrameworkElement element, bool allowParentResizing, float parentScale)
        {
            float calculatedWidth = 0; float calculatedHeight = 0;

            TextBlock textElement = element as TextBlock;

            // A TextBlock keeps a formatted StringBuilder alongside Text, and RequiresRebuild is
            // set when the two no longer match. Null Text with a non-empty builder counts as a
            // mismatch, as does a length difference once LineBreakCount is subtracted.
            if (textElement != null)
            {
                if (textElement.Text == null)
                {
                    if (textElement.StringBuilder.Length != 0)
                    {
                        textElement.RequiresRebuild = true;
                    }
                }
                else
                {
                    if (textElement.Text.Length != textElement.StringBuilder.Length - textElement.LineBreakCount)
                    {
                        textElement.RequiresRebuild = true;
                    }
                    else
                    {
                        // The walk steps over two builder characters at each '\r', so inserted
                        // line breaks are not compared against Text; any other difference flags a
                        // rebuild.
                        int skipIndex = 0;
                        for (int i = 0; i < textElement.Text.Length; i++)
                        {
                            if (textElement.StringBuilder[skipIndex] == '\r')
                            {
                                skipIndex+= 2;
                            }
                            if (textElement.Text[i] != textElement.StringBuilder[skipIndex])
                            {
                                textElement.RequiresRebuild = true;
                                break;
                            }
                            skipIndex++;
                        }
                        // A walk that matched every character but did not end exactly at the
                        // builder's length only logs a warning.
                        if (!textElement.RequiresRebuild && textElement.StringBuilder.Length != skipIndex)
                        {
                            UnityEngine.Debug.Log("WARNING: SERIOUS ERROR MIGHT OCCUR, INVESTIGATE, RUSHED IMPLEMENTATION!!");
                        }
                    }
                }
            }

            Image imageElement = element as Image;
            StackPanel parentStackPanel = element.Parent as StackPanel;
            // For auto width, text is measured against the parent's restricted width minus scaled
            // margins; other elements start at 0.
            if (element.AutoWidth)
            {
                float parentAllocatedWidth = element.Parent.ScreenCoordinates.Width;

                if (textElement != null)
                {
                    textElement.MeasureSize(element.Parent.RestrictedWidth - (element.Margin.Left + element.Margin.Right) * ScaleFactor * parentScale,
                        element.Parent.RestrictedHeight - (element.Margin.Top + element.Margin.Bottom) * ScaleFactor * parentScale * element.Scale, out calculatedWidth, out calculatedHeight, parentScale);
                }

                element.RestrictedWidth = element.Parent.RestrictedWidth;
                // For Left, Right and Center, both branches leave RestrictedWidth at the parent's
                // restricted width minus scaled margins; only the measured width is clamped to
                // that value. Example: a parent restriction of 300, margins 10 and 10, scale 1 and
                // text measuring 350 make both the width and the restriction 280.
                switch (element.HorizontalAlignment)
                {
                    case HorizontalAlignment.Left:
                    case HorizontalAlignment.Right:
                        {                            
                            float parentRestrictedWidth = element.Parent.RestrictedWidth - (element.Margin.Left + element.Margin.Right) * ScaleFactor * parentScale;
                            if (calculatedWidth > parentRestrictedWidth)
                            {
                                calculatedWidth = parentRestrictedWidth;
                                element.RestrictedWidth = calculatedWidth;
                            }
                            else
                            {
                                element.RestrictedWidth -= element.Margin.Right * ScaleFactor * parentScale;
                                element.RestrictedWidth -= element.Margin.Left * ScaleFactor * parentScale;
                            }
                            break;
                        }
                    case HorizontalAlignment.Center:
                        {
                            float parentRestrictedWidth = element.Parent.RestrictedWidth - (element.Margin.Left + element.Margin.Right) * ScaleFactor * parentScale;
                            if (calculatedWidth > parentRestrictedWidth)
                            {
                                calculatedWidth = parentRestrictedWidth;
                                element.RestrictedWidth = calculatedWidth;
                            }
                            else
                            {
                                element.RestrictedWidth -= element.Margin.Right * ScaleFactor * parentScale;
                                element.RestrictedWidth -= element.Margin.Left * ScaleFactor * parentScale;
                            }
                            break;
                        }
                    // Stretch takes the parent's current screen width minus margins, ignoring any
                    // measured text width. Inside a horizontal StackPanel it starts at 0 instead,
                    // because AutoGrowShrinkParent builds that panel's width as the sum of its
                    // children.
                    case HorizontalAlignment.Stretch:
                        {
                            //The reason why this exists is because textElement pre-calculates size.....
                            calculatedWidth = parentAllocatedWidth;

                            element.RestrictedWidth = element.Parent.RestrictedWidth - (element.Margin.Left + element.Margin.Right) * ScaleFactor * parentScale;

                            calculatedWidth -= element.Margin.Right * ScaleFactor * parentScale;
                            calculatedWidth -= element.Margin.Left * ScaleFactor * parentScale;



                            if (parentStackPanel != null)
                            {
                                if (parentStackPanel.Orientation == Orientation.Horizontal)
                                {
                                    calculatedWidth = 0;
                                }
                            }

                            break;
                        }
                }
                // A negative result from margins wider than the available space is clamped to 0.
                if (calculatedWidth < 0)
                {
                    calculatedWidth = 0;
                }
            }
            else
            {
                // For a fixed width, Width 200 with ScaleFactor 1.5 gives 300. Outside a Canvas, a
                // parent restriction of 250 with margins 10 and 10 clamps it to 230; Canvas
                // children keep their full size.
                calculatedWidth = (float)element.Width * ScaleFactor * parentScale;

                if (!(element.Parent is Canvas))
                {
                    if (calculatedWidth > (element.Parent.RestrictedWidth - (element.Margin.Left + element.Margin.Right) * ScaleFactor * parentScale))
                    {
                        calculatedWidth = (element.Parent.RestrictedWidth - (element.Margin.Left + element.Margin.Right) * ScaleFactor * parentScale);
                    }
                }
                element.RestrictedWidth = calculatedWidth;
            }

            // Auto height follows the width logic. The text is measured again with the final width
            // and the element's own Scale included, and that height is used.
            if (element.AutoHeight)
            {
                float parentAllocatedHeight = element.Parent.ScreenCoordinates.Height;

                if (textElement != null)
                {
                    float w = 0, h = 0;
                    textElement.MeasureSize(calculatedWidth,
                        element.Parent.RestrictedHeight - (element.Margin.Top + element.Margin.Bottom) * ScaleFactor * parentScale, out w, out h, parentScale * element.Scale);
                    calculatedHeight = h;
                }

                // Without a parent, the screen height is the limit.
                if (element.Parent != null)
                {
                    element.RestrictedHeight = element.Parent.RestrictedHeight;
                }
                else
                {
                    element.RestrictedHeight = ScreenHeight;
                }
                // VerticalAlignment.Bottom has no case here, so a bottom-aligned auto element
                // keeps its measured height and the parent's full restricted height.
                switch (element.VerticalAlignment)
                {
                    case VerticalAlignment.Top:
                        {
                            float parentRestrictedHeight = element.Parent.RestrictedHeight - (element.Margin.Top + element.Margin.Bottom) * ScaleFactor * parentScale;
                            if (calculatedHeight > parentRestrictedHeight)
                            {
                                calculatedHeight = parentRestrictedHeight;
                                element.RestrictedHeight = parentRestrictedHeight;
                            }
                            else
                            {
                                element.RestrictedHeight -= element.Margin.Top * ScaleFactor * parentScale;
                                element.RestrictedHeight -= element.Margin.Bottom * ScaleFactor * parentScale;
                            }
                            break;
                        }
                    case VerticalAlignment.Center:
                        {
                            float parentRestrictedHeight = element.Parent.RestrictedHeight - (element.Margin.Top + element.Margin.Bottom) * ScaleFactor * parentScale;
                            if (calculatedHeight > parentRestrictedHeight)
                            {
                                calculatedHeight = parentRestrictedHeight;
                                element.RestrictedHeight = parentRestrictedHeight;
                            }
                            else
                            {
                                element.RestrictedHeight -= element.Margin.Top * ScaleFactor * parentScale;
                                element.RestrictedHeight -= element.Margin.Bottom * ScaleFactor * parentScale;
                            }
                            break;
                        }
                    // Stretch mirrors the width case; inside a vertical StackPanel the height
                    // starts at 0 and is grown by the children.
                    case VerticalAlignment.Stretch:
                        {
                            calculatedHeight = parentAllocatedHeight;
                            element.RestrictedHeight = element.Parent.RestrictedHeight - (element.Margin.Top + element.Margin.Bottom) * ScaleFactor * parentScale;
                            calculatedHeight -= element.Margin.Top * ScaleFactor * parentScale;
                            calculatedHeight -= element.Margin.Bottom * ScaleFactor * parentScale;
                            if (parentStackPanel != null)
                            {
                                if (parentStackPanel.Orientation == Orientation.Vertical)
                                {
                                    calculatedHeight = 0;
                                }
                            }

                            break;
                        }
                }
                if (calculatedHeight < 0)
                {
                    calculatedHeight = 0;
                }
            }
            else
            {
                // Fixed height is scaled and clamped the same way as fixed width.
                calculatedHeight = (float)element.Height * ScaleFactor * parentScale;

                if (!(element.Parent is Canvas))
                {
                    if (calculatedHeight > (element.Parent.RestrictedHeight - (element.Margin.Top + element.Margin.Bottom) * ScaleFactor * parentScale))
                    {
                        calculatedHeight = (element.Parent.RestrictedHeight - (element.Margin.Top + element.Margin.Bottom) * ScaleFactor * parentScale);
                    }
                }
                element.RestrictedHeight = calculatedHeight;
            }

            // The size is written before the image adjustment and before ancestors grow;
            // CalculatePosition later reads these values.
            element.ScreenCoordinates.Width = calculatedWidth;
            element.ScreenCoordinates.Height = calculatedHeight;

            // MaxWidth and MaxHeight only cap the space handed to children; the element's own size
            // written above is not limited by them.
            if (element.MaxWidth > 0)
            {
                element.RestrictedWidth = Math.Min(element.MaxWidth, (element.RestrictedWidth));
            }
            if (element.MaxHeight > 0)
            {
                element.RestrictedHeight = Math.Min(element.MaxHeight, (element.RestrictedHeight));
            }

            float widthTarget = calculatedWidth;
            float heightTarget = calculatedHeight;
            // Uniform images keep the source aspect ratio by recomputing one side. When the target
            // is at least as wide as it is tall, height becomes width × pixel height / pixel
            // width: a 200 by 100 target with a 100 by 100 image gives 200 by 200. Otherwise width
            // is recomputed from height the same way. Only the screen size changes; the values
            // passed to ancestors stay unadjusted.
            if (imageElement != null)
            {
                if (imageElement.Stretch == Stretch.Uniform)
                {
                    if (imageElement.Source.PixelWidth != widthTarget || imageElement.Source.PixelHeight != heightTarget)
                    {
                        if (widthTarget >= heightTarget)
                        {
                            float ratioHeight = (imageElement.Source.PixelHeight / (float)imageElement.Source.PixelWidth);
                            ratioHeight = ratioHeight * (widthTarget / heightTarget);
                            heightTarget = heightTarget * ratioHeight;
                        }
                        else
                        {
                            float ratioWidth = (imageElement.Source.PixelWidth / (float)imageElement.Source.PixelHeight);
                            ratioWidth = ratioWidth * (heightTarget / widthTarget);
                            widthTarget = widthTarget * ratioWidth;
                        }
                        element.ScreenCoordinates.Width = widthTarget;
                        element.ScreenCoordinates.Height = heightTarget;
                    }
                }
            }

            // The formatted text is built only once the element's size and restrictions are
            // settled.
            if (textElement != null)
            {
                textElement.BuildFormatedText(parentScale);
            }
            // The outer size, including scaled margins, is offered to an auto-sized parent.
            // AutoGrowShrinkChildren passes false so that re-measuring children does not add to a
            // parent's size a second time.
            if (allowParentResizing)
            {
                if (element.Parent != null)
                {
                    if (((FrameworkElement)element.Parent).AutoWidth || ((FrameworkElement)element.Parent).AutoHeight)
                    {
                        AutoGrowShrinkParent(element.Parent, calculatedWidth + (element.Margin.Left + element.Margin.Right) * ScaleFactor * parentScale, calculatedHeight + (element.Margin.Top + element.Margin.Bottom) * ScaleFactor * parentScale);
                    }
                }
            }
        }


        /// <summary>
        /// Grows an auto-sized container from one child's outer size, then continues up while
        /// ancestors are auto-sized. A StackPanel adds the child along its stacking axis and takes
        /// the largest child across it; other containers take the largest child in both directions.
        /// The container is then clamped to its own restriction. Example: a horizontal panel sized
        /// to 0 by CalculateSizeOfElement, with children of outer widths 50 and 70, ends at 120.
        /// </summary>
        private void AutoGrowShrinkParent(UIElement element, float newChildWidth, float newChildHeight)
        {
            FrameworkElement frameworkElement = element as FrameworkElement;
            StackPanel stackPanel = element as StackPanel;
            StackPanel parentStackPanel = element.Parent as StackPanel;

            if (frameworkElement.AutoWidth)
            {
                if (stackPanel != null)
                {
                    if (stackPanel.Orientation == Orientation.Horizontal)
                    {
                        frameworkElement.ScreenCoordinates.Width += newChildWidth;
                    }
                    else
                    {
                        if (frameworkElement.ScreenCoordinates.Width < newChildWidth)
                        {
                            frameworkElement.ScreenCoordinates.Width = newChildWidth;
                        }
                    }
                }
                else
                {
                    if (frameworkElement.ScreenCoordinates.Width < newChildWidth)
                    {
                        frameworkElement.ScreenCoordinates.Width = newChildWidth;
                    }
                }
            }
            if (frameworkElement.AutoHeight)
            {
                if (stackPanel != null)
                {
                    if (stackPanel.Orientation == Orientation.Vertical)
                    {
                        frameworkElement.ScreenCoordinates.Height += newChildHeight;
                    }
                    else
                    {
                        if (frameworkElement.ScreenCoordinates.Height < newChildHeight)
                        {
                            frameworkElement.ScreenCoordinates.Height = newChildHeight;
                        }
                    }
                }
                else
                {
                    if (frameworkElement.ScreenCoordinates.Height < newChildHeight)
                    {
                        frameworkElement.ScreenCoordinates.Height = newChildHeight;
                    }
                }
            }
            if (frameworkElement.ScreenCoordinates.Width > frameworkElement.RestrictedWidth)
            {
                frameworkElement.ScreenCoordinates.Width = frameworkElement.RestrictedWidth;
            }
            if (frameworkElement.ScreenCoordinates.Height > frameworkElement.RestrictedHeight)
            {
                frameworkElement.ScreenCoordinates.Height = frameworkElement.RestrictedHeight;
            }
            // The container's own outer size goes to its parent, with margins scaled by
            // ScaleFactor alone. A StackPanel nested directly in another StackPanel passes the
            // incoming child value along its own stacking axis instead. That way an outer panel
            // stacking the same way adds only the new child's share, not the whole inner panel
            // again.
            float newNewChildWidth = frameworkElement.ScreenCoordinates.Width + (frameworkElement.Margin.Left + frameworkElement.Margin.Right) * ScaleFactor;
            float newNewChildHeight = frameworkElement.ScreenCoordinates.Height + (frameworkElement.Margin.Top + frameworkElement.Margin.Bottom) * ScaleFactor;
            if (stackPanel != null)
            {
                if (stackPanel.Orientation == Orientation.Vertical)
                {
                    if (parentStackPanel != null)
                    {
                        newNewChildHeight = newChildHeight;
                    }
                }
                else
                {
                    if (parentStackPanel != null)
                    {
                        newNewChildWidth = newChildWidth;
                    }
                }
            }
            if (element.Parent != null)
            {
                if (((FrameworkElement)element.Parent).AutoWidth || ((FrameworkElement)element.Parent).AutoHeight)
                {
                    AutoGrowShrinkParent(element.Parent, newNewChildWidth, newNewChildHeight);
                }
            }
        }

        /// <summary>
        /// Re-sizes only the direct children of a container, each with scale 1 and without growing
        /// ancestors. Grandchildren are not visited and positions are not recomputed.
        /// </summary>
        public void AutoGrowShrinkChildren(UIElement element)
        {
            Panel panelElement = element as Panel;
            UserControl uicElement = element as UserControl;
            Border borderElement = element as Border;

            if (panelElement != null)
            {
                for (int i = 0; i < panelElement.Children.Count; i++)
                {
                    CalculateSizeOfElement((FrameworkElement)panelElement.Children[i], false, 1);
                }
            }
            if (uicElement != null)
            {
                CalculateSizeOfElement((FrameworkElement)uicElement.Content, false, 1);
            }
            if (borderElement != null)
            {
                if (borderElement.Child != null)
                {
                    CalculateSizeOfElement((FrameworkElement)borderElement.Child, false, 1);
                }
            }
        }

        /// <summary>
        /// Sizes an element and then its children, so each child reads its parent's fresh size and
        /// restriction. The element's own Scale multiplies into its size, and each container passes
        /// its Scale times parentScale down to its children. Collapsed or culled elements are
        /// skipped with their subtree and never grow an auto-sized parent.
        /// </summary>
        public void CalculateAllSizes(FrameworkElement element, float parentScale)
        {
            if (element.Visibility == Visibility.Collapsed || element.Culled)
            {
                return;
            }
            Panel panelElement = element as Panel;
            UserControl uicElement = element as UserControl;
            Border borderElement = element as Border;

            // Parent resizing is allowed here, so each child's size flows up into auto-sized
            // ancestors as the walk proceeds.
            CalculateSizeOfElement(element, true, parentScale * element.Scale);

            if (panelElement != null)
            {
                for (int i = 0; i < panelElement.Children.Count; i++)
                {
                    CalculateAllSizes((FrameworkElement)panelElement.Children[i], panelElement.Scale * parentScale);
                }
            }
            if (uicElement != null)
            {
                CalculateAllSizes((FrameworkElement)uicElement.Content, uicElement.Scale * parentScale);
            }
            if (borderElement != null)
            {
                if (borderElement.Child != null)
                {
                    CalculateAllSizes((FrameworkElement)borderElement.Child, borderElement.Scale * parentScale);
                }
            }
        }
    }
}
