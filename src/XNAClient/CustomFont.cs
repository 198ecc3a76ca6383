/*
 * Builds a bitmap font from a guide texture in which a magenta (255,0,255,255) background
 * separates glyphs, then measures and draws text by sampling a second texture at the same pixel
 * rectangles. The constructor finds the first non-magenta column, scans it downward to split the
 * image into lines of glyphs, then scans each line's top row left to right to cut glyph spans,
 * giving them consecutive character codes from 32 upward. MeasureString and DrawString walk text
 * the same way: they skip '\r', start a new line on '\n' using the space glyph's height, and
 * advance by each glyph's width adjusted by the spacing factors. DrawString writes two triangles
 * per glyph into a shared static vertex array and submits them through Game1.Singleton in one draw
 * call.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

using DarkQuestSilverlight;

using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace XNAClient
{
    public sealed class CustomFont {
        /// <summary>
        /// Pixel rectangle of one glyph; Top, Bottom and Height are copied from the line the glyph
        /// sits on.
        /// </summary>
        class CharacterSizeData {
            public int Left;         //X pos in texture
            public int Top;          //Y pos in texture
            public int Bottom;
            public int Right;        //X pos end in texture
            public int Width;
            public int Height;
            public CharacterSizeData() { }
        }
        /// <summary>
        /// One horizontal band of glyphs, bounded by magenta rows above and below.
        /// </summary>
        class CharacterLineData {
            public int Top;
            public int Bottom;
            public int Height;
            public List<CharacterSizeData> CharactersPerLine = new List<CharacterSizeData>();
            public CharacterLineData() { }
        }
        /// <summary>
        /// Indexed by character code; slots below 32 and after the last glyph found stay null and
        /// fall back to the space glyph.
        /// </summary>
        private CharacterSizeData[] CharacterSizes = new CharacterSizeData[255];
        private Texture2D Texture;
        /// <summary>
        /// Scales the space glyph's height to give the step between lines.
        /// </summary>
        public float LineHeightFactor = 1f;
        /// <summary>
        /// A glyph's horizontal advance is Width * CharacterWidthPercentSpaceFactor +
        /// CharacterWidthFlatSpaceFactor.
        /// </summary>
        public float CharacterWidthFlatSpaceFactor;
        public float CharacterWidthPercentSpaceFactor = 1f;

        /// <summary>
        /// fontTexture is read only for its layout; renderFont is the texture sampled when drawing,
        /// and texture coordinates divide by its size.
        /// </summary>
        public CustomFont(Texture2D fontTexture, Texture2D renderFont) {
            Texture = renderFont;
            Color[] FontData = new Color[fontTexture.Width * fontTexture.Height];
            fontTexture.GetData<Color>(FontData);
            // Left becomes the column of the first non-magenta pixel in row-major order, or 0 if
            // the whole image is magenta.
            int Left = 0;
            bool OuterLoopBreakVar = false;
            for (int Y = 0; Y < fontTexture.Height; Y++) {
                for (int X = 0; X < fontTexture.Width; X++) {
                    Color TempColor = FontData[Y * fontTexture.Width + X];
                    if (TempColor.R != 255 || TempColor.G != 0 || TempColor.B != 255 || TempColor.A != 255) {
                        Left = X;
                        OuterLoopBreakVar = true;
                        break;
                    }
                }
                if (OuterLoopBreakVar) { break; }
            }
            List<CharacterLineData> FontLineDatas = new List<CharacterLineData>();
            // True while the previous pixel in the column was magenta, so the next non-magenta
            // pixel opens a new line.
            bool TempCandidate = true;
            // Example: rows 0-1 magenta, rows 2-9 not, row 10 magenta gives a line with Top 2,
            // Bottom 10, Height 8.
            for (int Y = 0; Y < fontTexture.Height; Y++) {
                Color TempColor = FontData[Y * fontTexture.Width + Left];
                if (TempColor.R == 255 && TempColor.G == 0 && TempColor.B == 255 && TempColor.A == 255) {
                    if (!TempCandidate) {
                        FontLineDatas[FontLineDatas.Count - 1].Bottom = Y;
                        FontLineDatas[FontLineDatas.Count - 1].Height = FontLineDatas[FontLineDatas.Count - 1].Bottom - FontLineDatas[FontLineDatas.Count - 1].Top;
                    }
                    TempCandidate = true;
                } else {
                    if (TempCandidate) {
                        FontLineDatas.Add(new CharacterLineData() { Top = Y, Bottom = 0, Height = 0 });
                    }
                    TempCandidate = false;
                }
            }
            {
                // Codes start at 32, so the first glyph found becomes the space, which every other
                // method uses for line height and as the fallback glyph.
                int CharIndex = 32;
                for (int FontLineDataIndex = 0; FontLineDataIndex < FontLineDatas.Count; FontLineDataIndex++) {
                    bool TempCand = true;
                    for (int X = 0; X < fontTexture.Width; X++) {
                        // Only the line's top row is scanned, so glyph edges are taken from that
                        // row alone. Example: columns 5-11 non-magenta and column 12 magenta give
                        // Left 5, Right 12, Width 7.
                        Color TempColor = FontData[FontLineDatas[FontLineDataIndex].Top * fontTexture.Width + X];
                        if (TempColor.R == 255 && TempColor.G == 0 && TempColor.B == 255 && TempColor.A == 255) {
                            if (!TempCand) {
                                CharacterSizeData TempSize = FontLineDatas[FontLineDataIndex].CharactersPerLine[FontLineDatas[FontLineDataIndex].CharactersPerLine.Count - 1];
                                TempSize.Right = X;
                                TempSize.Width = X - TempSize.Left;
                            }
                            TempCand = true;
                        } else {
                            if (TempCand) {
                                FontLineDatas[FontLineDataIndex].CharactersPerLine.Add(new CharacterSizeData() { Left = X, Top = FontLineDatas[FontLineDataIndex].Top, Bottom = FontLineDatas[FontLineDataIndex].Bottom, Height = FontLineDatas[FontLineDataIndex].Height });
                                CharacterSizes[CharIndex++] = FontLineDatas[FontLineDataIndex].CharactersPerLine[FontLineDatas[FontLineDataIndex].CharactersPerLine.Count - 1];
                            }
                            TempCand = false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A positive modifier trims the glyph from the left. Example: Left 5, Width 7 with
        /// modifier 2 becomes Left 7, Width 5, leaving Right unchanged.
        /// </summary>
        public void FixSizeLeft(char character, int leftModifier) {
            CharacterSizes[character].Left += leftModifier;
            CharacterSizes[character].Width -= leftModifier;
        }
        /// <summary>
        /// Moves the right edge and changes Width by the same amount, leaving Left unchanged.
        /// </summary>
        public void FixSizeRight(char character, int leftModifier) {
            CharacterSizes[character].Right += leftModifier;
            CharacterSizes[character].Width += leftModifier;
        }

        // Characters the font has no glyph for take the space's size.
        private CharacterSizeData GetCharacterSize(char character) {
            // Codes of 255 and above, and codes whose slot was never filled, resolve to the space
            // glyph.
            CharacterSizeData Data = character < CharacterSizes.Length ? CharacterSizes[character] : null;
            return Data ?? CharacterSizes[(int)' '];
        }

        /// <summary>
        /// The result is unscaled. Height starts at one line, so empty text measures zero wide and
        /// one line high. Width is the widest line.
        /// </summary>
        public DarkQuestSilverlight.Vector2 MeasureString(StringBuilder text) {
            DarkQuestSilverlight.Vector2 Size = new DarkQuestSilverlight.Vector2(0f, 0f);
            float staticX = 0f;
            float Y2 = (CharacterSizes[(int)' '].Height * LineHeightFactor);
            for (int i = 0; i < text.Length; i++) {
                if (text[i] == '\r') { continue; }
                if (text[i] == '\n') {
                    Y2 += (CharacterSizes[(int)' '].Height * LineHeightFactor);
                    if (Size.X < staticX) { Size.X = staticX; }
                    staticX = 0f;
                    continue;
                }


                CharacterSizeData Data = GetCharacterSize(text[i]);
                // Example: Width 7, percent factor 1, flat factor 1 advances 8 pixels.
                staticX += (Data.Width * CharacterWidthPercentSpaceFactor) + CharacterWidthFlatSpaceFactor;
            }
            if (Size.X < staticX) { Size.X = staticX; }
            Size.Y = Y2;
            return Size;
        }
        /// <summary>
        /// Shared by every CustomFont instance. It grows when text needs more vertices and never
        /// shrinks.
        /// </summary>
        static VertexPositionColorTexture[] Vertices = new VertexPositionColorTexture[2000];
        public void DrawString(StringBuilder text, float x, float y, Color color, float scale, float extraWidth, float extraHeight, object techniqueMaterial) {
            // Six vertices per character. '\r' and '\n' are counted too, so the check is an upper
            // bound.
            if (Vertices.Length < text.Length * 6) { Vertices = new VertexPositionColorTexture[text.Length * 6]; }
            int Index = 0;
            float X2 = 0f;
            float Y2 = 0f;
            for (int i = 0; i < text.Length; i++) {
                if (text[i] == '\r') { continue; }
                if (text[i] == '\n') {
                    Y2 += (CharacterSizes[(int)' '].Height * LineHeightFactor) * scale;
                    X2 = 0f;
                    continue;
                }

                CharacterSizeData Data = GetCharacterSize(text[i]);
                float TLeft = (float)(Data.Left) / (float)(Texture.Width);
                float TTop = (float)(Data.Top) / (float)(Texture.Height);
                float TRight = (float)(Data.Right) / (float)(Texture.Width);
                float TBottom = (float)(Data.Bottom) / (float)(Texture.Height);
                float X = x + X2;
                float Y = y + Y2;
                // extraWidth and extraHeight stretch the quad but do not change the advance to the
                // next glyph.
                float MX = X + ((Data.Width + extraWidth) * scale);
                float MY = Y + ((Data.Height + extraHeight) * scale);
                // TBottom + (TTop - TBottom) equals TTop. The first triangle is bottom-left,
                // top-left, top-right; the second is bottom-right, bottom-left, top-right.
                Vertices[Index].TextureCoordinate = new Vector2(TLeft, TBottom);
                Vertices[Index + 1].TextureCoordinate = new Vector2(TLeft, TBottom + (TTop - TBottom));
                Vertices[Index + 2].TextureCoordinate = new Vector2(TRight, TBottom + (TTop - TBottom));
                Vertices[Index + 3].TextureCoordinate = new Vector2(TRight, TBottom);
                Vertices[Index + 4].TextureCoordinate = new Vector2(TLeft, TBottom);
                Vertices[Index + 5].TextureCoordinate = new Vector2(TRight, TBottom + (TTop - TBottom));

                Vertices[Index].Position = new Vector3(X, MY, 0f);
                Vertices[Index + 1].Position = new Vector3(X, Y, 0f);
                Vertices[Index + 2].Position = new Vector3(MX, Y, 0f);
                Vertices[Index + 3].Position = new Vector3(MX, MY, 0f);
                Vertices[Index + 4].Position = new Vector3(X, MY, 0f);
                Vertices[Index + 5].Position = new Vector3(MX, Y, 0f);

                Vertices[Index].Color = color;
                Vertices[Index + 1].Color = color;
                Vertices[Index + 2].Color = color;
                Vertices[Index + 3].Color = color;
                Vertices[Index + 4].Color = color;
                Vertices[Index + 5].Color = color;

                // Same advance as MeasureString, multiplied by scale.
                X2 += ((Data.Width * CharacterWidthPercentSpaceFactor) + CharacterWidthFlatSpaceFactor) * scale;
                Index += 6;
            }

            // Skips the draw call when the text is empty or holds only line breaks.
            if (Index > 0) {
                // The primitive count Index / 3 is two triangles per glyph. techniqueMaterial must
                // be an EffectTechnique, or the cast throws.
                Game1.Singleton.DrawUserPrimitive(Texture, 0f, Vector2.Zero, Vertices, (EffectTechnique)techniqueMaterial, Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth, Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight, Index / 3);
            }

        }
    }
}
