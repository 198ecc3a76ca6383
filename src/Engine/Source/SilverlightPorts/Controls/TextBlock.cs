/*
 * Lays out text by word-wrapping either the Inlines list or, when that list is empty, Text into a
 * string builder with CRLF breaks. Each step is sized through Application.Current.GetTextSize.
 * MeasureSize wraps to a width and height given by the caller into a private builder and caches
 * the resulting size. BuildFormatedText wraps to the screen bounds into the public StringBuilder
 * and records FormatedWidth, FormatedHeight and FormatedScale. Both methods share BuildText and
 * the same cache check: they redo work only when RequiresRebuild is set or the screen size differs
 * from the one stored by the last BuildFormatedText, which alone clears the flag and stores that
 * size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DarkQuestSilverlight;
using System.Windows.Documents;

namespace System.Windows.Controls
{
    public class TextBlock : FrameworkElement
    {
        /// <summary>
        /// Size from the last full MeasureSize, returned unchanged when no rebuild is due.
        /// </summary>
        private float optMeasureMaxWidth;
        private float optMeasureMaxHeight;
        /// <summary>
        /// Screen width and height at the last BuildFormatedText; a mismatch with ScreenCoordinates
        /// forces both methods to rebuild.
        /// </summary>
        private float optBuildMaxWidth;
        private float optBuildMaxHeight;
        
        public EngineFontType FontType;
        /// <summary>
        /// This is the out target of every GetTextSize call in BuildText, so measuring also
        /// overwrites it.
        /// </summary>
        public float FormatedScale;
        public float FormatedWidth;
        public float FormatedHeight;
        /// <summary>
        /// Only whether this is null matters: any non-null list, even an empty one, turns on
        /// underlining.
        /// </summary>
        public List<object> TextDecorations;
        /// <summary>
        /// When this list holds any items, Text is ignored, and entries that are neither Run nor
        /// LineBreak add nothing.
        /// </summary>
        public List<Inline> Inlines = new List<Inline>();
        /// <summary>
        /// Output of BuildFormatedText: the wrapped text with CRLF line breaks, refilled on each
        /// rebuild.
        /// </summary>
        public StringBuilder StringBuilder = new StringBuilder();

        public float FontSize
        { 
            get;
            set;
        }

        public TextWrapping TextWrapping
        { 
            get;
            set;
        }

        public TextAlignment TextAlignment
        {
            get;
            set;
        }

        public string Text
        {
            get;
            set;
        }

        public Thickness Padding
        {
            get;
            set;
        }

        public float LineHeight
        {
            get;
            set;
        }

        public Brush Foreground
        { 
            get;
            set;
        }

        public FontWeight FontWeight
        { 
            get;
            set;
        }

        public string FontStyle
        { 
            get;
            set;
        }

        public string FontFamily
        { 
            get;
            set;
        }

        public bool IsItalic
        {
            get
            {
                // The match is exact and case-sensitive, so any other spelling leaves the text
                // upright.
                return FontStyle == "Italic";
            }
        }

        public bool IsShadow
        {
            get
            {
                // Any Effect counts as a shadow, not only DropShadowEffect.
                return Effect != null;
            }
        }

        public bool IsUnderline
        {
            get
            {
                return TextDecorations != null;
            }
        }

        /// <summary>
        /// Counts wraps made by BuildText and, in MeasureSize, LineBreak inlines as well.
        /// </summary>
        public int LineBreakCount;
        /// <summary>
        /// Starts true so the first calls rebuild even if the stored screen size happens to match
        /// the current one.
        /// </summary>
        public bool RequiresRebuild = true;

        public TextBlock()
        {
            // The default foreground has alpha 255 and all three color channels at zero.
            Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
            this.FontSize = 11;
        }

        /// <summary>
        /// Reused buffer for the current word; its capacity is only a starting size and grows as
        /// needed.
        /// </summary>
        private StringBuilder TempBuilder = new StringBuilder(10000);

        /// <summary>
        /// Finds the first space or '\n' at or after start and puts its index in endIndex, or
        /// returns false and leaves endIndex untouched when none is left. For "ab cd" starting at
        /// 0, endIndex becomes 2.
        /// </summary>
        private bool GetNextWord(string text, int start, ref int endIndex)
        {
            for (int i = start; i < text.Length; i++)
            {
                if (text[i] == ' ' || text[i] == '\n')
                {
                    endIndex = i;
                    return true;
                }
            }
            return false;
        }

        private StringBuilder sizeBuilder = new StringBuilder(3000);

        /// <summary>
        /// Appends text word by word, each word with its trailing delimiter, and measures the whole
        /// builder after each word. A word that pushes the width past maxWidth is moved after a new
        /// CRLF. Words are never split, so a word wider than maxWidth on its own still goes past
        /// that width. Once the height exceeds maxHeight, this pass's additions are removed and the
        /// rest of text is dropped.
        /// </summary>
        private void BuildText(string text, StringBuilder builder, float maxWidth, float maxHeight, float parentScale)
        {
            // Treats the two-character sequence backslash-n as a real newline delimiter.
            text = text.Replace("\\n", "\n");
                        
            bool shadow = false;
            if (this.Effect != null)
            {
                shadow = true;
            }

            for (int i = 0; i < text.Length; i++)
            {
                //record where the building started
                int builderLength = builder.Length;

                int endIndex = 0;
                
                TempBuilder.Remove(0, TempBuilder.Length);
                if (GetNextWord(text, i, ref endIndex))
                {
                    TempBuilder.Append(text, i, endIndex - i);
                    // Moves i onto the delimiter, and the loop's i++ then steps past it. For "ab
                    // cd" from 0, TempBuilder gets "ab " and the next pass starts at 3.
                    i += endIndex - i;
                    if (i < text.Length)
                    {
                        TempBuilder.Append(text[endIndex]);
                    }
                }
                else
                {
                    // With no delimiter left, the rest of the text becomes the last word and i
                    // moves to the end so the loop stops.
                    TempBuilder.Append(text, i, text.Length - i);
                    i += text.Length - i;
                }
                builder.Append(TempBuilder);

                Vector2 sz = Application.Current.GetTextSize(
                            builder, FontType, shadow, IsItalic, IsUnderline, FontSize, parentScale, out FormatedScale);

                //go to next line if needed
                if (sz.X > maxWidth)
                {
                    // Removes the word, adds it back after a CRLF so it starts a new line, and
                    // measures again for the height test.
                    builder.Remove(builderLength, builder.Length - builderLength);
                    
                    builder.Append('\r');
                    builder.Append('\n');

                    builder.Append(TempBuilder);

                    LineBreakCount++;

                    sz = Application.Current.GetTextSize(
                          builder, FontType, shadow, IsItalic, IsUnderline, FontSize, parentScale, out FormatedScale);
                }

                // Trimming back to builderLength also removes a break added in this pass, leaving
                // the builder as it was before this word.
                if (sz.Y > maxHeight)
                {
                    builder.Remove(builderLength, builder.Length - builderLength);
                    return;
                }                
            }
        }

        /// <summary>
        /// Reports the size the text takes when wrapped to restrictedWidth and restrictedHeight.
        /// When no rebuild is due, it returns the cached size even if the limits or parentScale
        /// have changed.
        /// </summary>
        public void MeasureSize(float restrictedWidth, float restrictedHeight, out float newWidth, out float newHeight, float parentScale)
        {
            bool shadow = false;
            if (this.Effect != null)
            {
                shadow = true;
            }

            // Loads the cache into the outputs first so that the early return still assigns both
            // out parameters.
            newWidth = optMeasureMaxWidth;
            newHeight = optMeasureMaxHeight;

            // This method never clears RequiresRebuild, so every call measures again until
            // BuildFormatedText runs for the current screen size.
            bool rebuild = false;
            if (optBuildMaxWidth == ScreenCoordinates.Width
                && optBuildMaxHeight == ScreenCoordinates.Height)
            {
                if (RequiresRebuild)
                {
                    rebuild = true;
                }
            }
            else
            {
                rebuild = true;
            }

            if (!rebuild)
            {
                return;
            }
            
            this.LineBreakCount = 0;

            if (sizeBuilder.Length > 0)
            {
                sizeBuilder.Remove(0, sizeBuilder.Length);
            }

            if (Inlines.Count > 0)
            {
                for (int i = 0; i < Inlines.Count; i++)
                {
                    Run run = Inlines[i] as Run;
                    if (run != null)
                    {
                        if (run.Text != null && run.Text != string.Empty)
                        {
                            BuildText(run.Text, sizeBuilder, restrictedWidth, restrictedHeight, parentScale);
                        }
                    }

                    // Each LineBreak adds a CRLF and counts toward LineBreakCount.
                    LineBreak lineB = Inlines[i] as LineBreak;
                    if (lineB != null)
                    {
                        sizeBuilder.Append('\r');
                        sizeBuilder.Append('\n');
                        LineBreakCount++;
                    }
                }
            }
            else if (Text != null)
            {
                BuildText(Text, sizeBuilder, restrictedWidth, restrictedHeight, parentScale); 
            }

            float scale;
            // Measures the final wrapped text; scale goes to a local variable and is discarded.
            Vector2 size = Application.Current.GetTextSize(sizeBuilder,
                FontType, shadow, IsItalic, IsUnderline, FontSize, parentScale, out scale);

            newWidth = size.X;
            newHeight = size.Y;
            optMeasureMaxWidth = newWidth;
            optMeasureMaxHeight = newHeight;
        }

        /// <summary>
        /// Wraps the content to the full screen size into StringBuilder and stores its measured
        /// width, height and scale. Clearing RequiresRebuild and storing the screen size here lets
        /// later calls to either method skip their work.
        /// </summary>
        public void BuildFormatedText(float parentScale)
        {
            bool shadow = false;
            if (this.Effect != null)
            {
                shadow = true;
            }
            
            bool rebuild = false;
            if (optBuildMaxWidth == ScreenCoordinates.Width
                && optBuildMaxHeight == ScreenCoordinates.Height)
            {
                if (RequiresRebuild)
                {
                    rebuild = true;
                    RequiresRebuild = false;
                }
            }
            else
            {
                rebuild = true;
                RequiresRebuild = false;
            }

            if (!rebuild)
            {
                return;
            }
                        
            // StringBuilder is cleared only when a rebuild happens, so between rebuilds it keeps
            // the last formatted text.
            StringBuilder.Remove(0, StringBuilder.Length);
            
            if (Inlines.Count > 0)
            {
                for (int i = 0; i < Inlines.Count; i++)
                {
                    Run run = Inlines[i] as Run;
                    if (run != null)
                    {
                        if (run.Text != null && run.Text != string.Empty)
                        {
                            BuildText(run.Text, StringBuilder, ScreenCoordinates.Width, ScreenCoordinates.Height, parentScale);
                        }
                    }

                    // Here a LineBreak adds a CRLF but does not touch LineBreakCount.
                    LineBreak lineB = Inlines[i] as LineBreak;
                    if (lineB != null)
                    {
                        StringBuilder.Append('\r');
                        StringBuilder.Append('\n');
                    }
                }
            }
            else if (Text != null)
            {
                BuildText(Text, StringBuilder, ScreenCoordinates.Width, ScreenCoordinates.Height, parentScale);
            }            

            Vector2 size = Application.Current.GetTextSize(StringBuilder,
                FontType, shadow, IsItalic, IsUnderline, FontSize, parentScale, out FormatedScale);

            this.FormatedWidth = size.X;
            this.FormatedHeight = size.Y;
            // The flag and the two stored screen dimensions form the cache key checked at the top
            // of both methods.
            RequiresRebuild = false;
            optBuildMaxWidth = ScreenCoordinates.Width;
            optBuildMaxHeight = ScreenCoordinates.Height;
        }
    }
}
