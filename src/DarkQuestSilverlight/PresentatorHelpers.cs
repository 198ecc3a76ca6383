/*
 * Text-building, image-loading and screen-visibility helpers for the Silverlight-style
 * presentation layer running inside the XNA game. Image paths are turned into content-pipeline
 * names and loaded as XNA textures through one shared cache keyed by the original path, so
 * LoadTexture, LoadBitmap and the LoadImage overloads all reuse what any of them loaded first.
 * LoadBitmap wraps a cached texture in a BitmapImage that records only the path and pixel size.
 * The visibility helpers map grid cells or map objects to screen space by multiplying by the grid
 * size, adding the map scrolling and then applying a scale.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DarkQuestSilverlight;
using XNAClient;

namespace DarkQuestSilverlight
{
    public static class PresentatorHelpers
    {
        //mystubs and other display controls may try to apply text colors to themselves
        //however, it would be better to create all of the text in a generic fashion
        //and then style them from external style files
        public static SolidColorBrush OrangeHighlight = new SolidColorBrush(Color.FromArgb(255, 255, 230, 0));
        /// <summary>
        /// White and Gray are opaque shared brushes like the one above; being static fields, every
        /// run or control given one of them holds the same instance.
        /// </summary>
        public static SolidColorBrush White = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        public static SolidColorBrush Gray = new SolidColorBrush(Color.FromArgb(255, 128, 128, 128));

        /// <summary>
        /// Appends a coloured run to the block and returns it so the caller can adjust it further;
        /// weight and family are copied from the block so mixed-colour runs keep its typeface, and
        /// only brush and size vary.
        /// </summary>
        public static Run AddInline(TextBlock textblock, string text, Brush brush, float fontSize)
        {
            Run run = new Run();
            run.Text = text;
            run.Foreground = brush;
            run.FontWeight = textblock.FontWeight;
            run.FontSize = fontSize;
            run.FontFamily = textblock.FontFamily;
            textblock.Inlines.Add(run);
            return run;
        }

        public static string ResolveFullnameFromId(string id)
        {
            // Looks up the MapObject template for the id and joins two of its values, so Name "A"
            // and Class "B" give "A the B".
            var data = AppData.Templates.FindTemplate("MapObject", id);
            return data.GetValue("Name") + " the " + data.GetValue("Class");
        }

        public static Run AddInline(TextBlock textblock, string text, Brush brush)
        {
            // Uses the block's own font size, narrowed to float, for callers that only want a
            // different colour.
            return AddInline(textblock, text, brush, (float)textblock.FontSize);
        }

		public static void BuyNow()
		{
            // Opens the purchase screen for the gamepad that the game currently treats as active.
            XNAClient.Game1.Singleton.ShowBuyGame(Game1.Singleton.Gamepad.Index);
		}

        /// <summary>
        /// Keyed by the full path exactly as callers pass it, not by the derived content name, so
        /// LoadTexture and LoadBitmap must be given identical strings to share entries.
        /// </summary>
        public static Dictionary<string, Microsoft.Xna.Framework.Graphics.Texture2D> TextureCache =
            new Dictionary<string, Microsoft.Xna.Framework.Graphics.Texture2D>();


		/// <summary>
		/// Returns the texture as object, or null when any step throws; a failed path is not
		/// cached, so each later call tries the load again.
		/// </summary>
		public static object LoadTexture(string path)
		{
            try
            {
                Microsoft.Xna.Framework.Graphics.Texture2D texture;
                if (!TextureCache.TryGetValue(path, out texture))
                {
                    //Resources that are scheduled for load via preload clauses will be taken from cache
                    //so no stress for this code block
                    string testPath;
                    // The first 11 characters are dropped and slashes become backslashes, so 11
                    // prefix characters followed by "x/y.png" give "Content\x\y.png"; a path
                    // shorter than 11 characters throws here and ends as null.
                    testPath = @"Content\" + path.Substring(11).Replace('/', '\\');
                    // Strips the last 4 characters, the extension in the example, leaving
                    // "Content\x\y", the name the content manager loads.
                    testPath = testPath.Remove(testPath.Length - 4, 4);

                    texture = Game1.Singleton.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>(testPath);
                    // Only reached after a successful load, so the cache holds real textures only.
                    TextureCache.Add(path, texture);
                }
                return texture;
            }
            catch (Exception)
            {
            }
            return null;
		}
		
		/// <summary>
		/// Warms the cache for each image path the map object sets, so later LoadBitmap calls for
		/// them are dictionary hits; null paths are skipped and failed loads are silently ignored.
		/// </summary>
		public static void LoadTexturesForMapobject(MapObject mapObject)
		{
			if (mapObject.AtlasImage != null)
				LoadTexture(mapObject.AtlasImage);
			if (mapObject.Image != null)
				LoadTexture(mapObject.Image);
			if (mapObject.ImageAttacking != null)
				LoadTexture(mapObject.ImageAttacking);
			if (mapObject.ImageBroken != null)
				LoadTexture(mapObject.ImageBroken);
			if (mapObject.ImageCastSpell != null)
				LoadTexture(mapObject.ImageCastSpell);
			if (mapObject.ImageDead != null)
				LoadTexture(mapObject.ImageDead);
			if (mapObject.ImageDisabled != null)
				LoadTexture(mapObject.ImageDisabled);
			if (mapObject.ImageGrayed != null)
				LoadTexture(mapObject.ImageGrayed);
			if (mapObject.ImageHappy != null)
				LoadTexture(mapObject.ImageHappy);
			if (mapObject.ImageHurt != null)
				LoadTexture(mapObject.ImageHurt);
			if (mapObject.ImageOpen != null)
				LoadTexture(mapObject.ImageOpen);
			if (mapObject.ImageSuprised != null)
				LoadTexture(mapObject.ImageSuprised);
			if (mapObject.ImageTriggered != null)
				LoadTexture(mapObject.ImageTriggered);
			if (mapObject.ImageUnhappy != null)
				LoadTexture(mapObject.ImageUnhappy);
			if (mapObject.ImageUsed != null)
				LoadTexture(mapObject.ImageUsed);
		}

        public static void LoadImage(ImageBrush image, string path)
        {
            var oldSource = image.ImageSource;

            // Reloads only when there is no image yet or it came from another path; the comparison
            // works because LoadBitmap sets UriSource to the path string itself.
            if (image.ImageSource == null || oldSource.UriSource.OriginalString != path)
            {
                image.ImageSource = LoadBitmap(path);
            }
        }

        public static void UnloadExpensiveTextures()
        {
            List<string> names = new List<string>();
            foreach (var pair in TextureCache)
            {
                if (pair.Key.EndsWith("scroll6_2.png") || pair.Key.EndsWith("village2.png") || pair.Key.EndsWith("cg.png") || pair.Key.EndsWith("eld-cg5_3.png") || pair.Key.EndsWith("wizardSkullCG.png") || pair.Key.EndsWith("village_interface1.png"))
                {
                    names.Add(pair.Key);
                }
            }
        }

        public static void LoadImage(Image image, string path)
        {
            var oldSource = image.Source;

            if (image.Source == null || oldSource.UriSource.OriginalString != path)
            {
                BitmapImage newSource = LoadBitmap(path);
                // On a failed load the image keeps its previous source and size.
                if (newSource == null)
                    return;

                image.Source = newSource;
                // The image is sized to the texture's pixel dimensions rather than to any size set
                // elsewhere.
                image.ActualHeight = image.Height = newSource.PixelHeight;
                image.ActualWidth = image.Width = newSource.PixelWidth;
            }
        }

        /// <summary>
        /// The returned BitmapImage carries only the path and pixel size; the pixels live in the
        /// cached XNA texture, loaded by the same path mapping as LoadTexture. Any failure returns
        /// null.
        /// </summary>
        public static BitmapImage LoadBitmap(string path)
        {
            try
            {
                BitmapImage infoImage = new BitmapImage();
                infoImage.CreateOptions = BitmapCreateOptions.None;
                infoImage.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);

                Microsoft.Xna.Framework.Graphics.Texture2D texture;
                if (!TextureCache.TryGetValue(path, out texture))
                {
                    //Resources that are scheduled for load via preload clauses will be taken from cache
                    //so no stress for this code block
                    string testPath;
                    testPath = @"Content\" + path.Substring(11).Replace('/', '\\');
                    testPath = testPath.Remove(testPath.Length - 4, 4);

                    texture = Game1.Singleton.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>(testPath);
                    TextureCache.Add(path, texture);
                }
                infoImage.PixelWidth = texture.Width;
                infoImage.PixelHeight = texture.Height;

                return infoImage;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsOnScreen(GridCell cell, Vector2 scrolling, double screenWidth, double screenHeight, float scale, float widthExtraOffset, float heightExtraOffset)
        {
            // Cell position in map units is grid index times grid size plus scrolling, and scale
            // applies afterwards: with a grid width of 32, X 3, scroll X -50 and scale 2, left is
            // (96 - 50) * 2 = 92.
            double left = cell.X * AppConstants.GridWidth + scrolling.X;
            double top = cell.Y * AppConstants.GridHeight + scrolling.Y;
            left *= scale;
            top *= scale;
            // The extra offsets are compared after scaling, so they are screen units that widen
            // the visible area on every side.
            if (left > screenWidth + widthExtraOffset)
                return false;
            if (top > screenHeight + heightExtraOffset)
                return false;
            if (left < -widthExtraOffset)
                return false;
            if (top < -heightExtraOffset)
                return false;
            return true;
        }

        public static bool IsMapObjectOnScreen(MapObject mapObject, Vector2 scrolling, double screenWidth, double screenHeight, float scale)
        {
            // Same mapping as IsOnScreen but from the object's Position, with no extra margin.
            double left = mapObject.Position.X * AppConstants.GridWidth + scrolling.X;
            double top = mapObject.Position.Y * AppConstants.GridHeight + scrolling.Y;
            left *= scale;
            top *= scale;
            if (left > screenWidth)
                return false;
            if (top > screenHeight)
                return false;
            // The object's extent, Size in cells times grid size, is added before the test against
            // 0, so an object whose top-left lies left of or above the screen still counts while
            // part of it may show.
            if (left + mapObject.Size.X * AppConstants.GridWidth < 0)
                return false;
            if (top + mapObject.Size.Y * AppConstants.GridHeight < 0)
                return false;
            return true;
        }

        public static Vector2 GetGridCellScreenCoordinates(GridCell cell)
        {
            // Same formula as IsOnScreen, but scrolling is read from the live map control and
            // scale from the application, so it needs the main page and map control to exist.
            double left = cell.X * AppConstants.GridWidth + App.Singleton.MainPage.GameControl.MapControl.MapScrolling.X;
            double top = cell.Y * AppConstants.GridHeight + App.Singleton.MainPage.GameControl.MapControl.MapScrolling.Y;
            left *= Application.Current.ScaleFactor;
            top *= Application.Current.ScaleFactor;
            return new Vector2(left, top);
        }
    }
}
