/*
 * Draws a dungeon map, scrolls its camera and plays short visual signals on top of it. The
 * constructor wires the canvas layers, preloads shared textures and pooled overlay and text
 * objects, then calls LoadSettings to size everything for the current hardware. OnMapAreaActivated
 * rebuilds QuadTreePresentation and creates one presenter per map object through
 * OnCreateMapObject. Each frame UpdateVisuals positions the highlight and layer container,
 * advances the camera blend and the scale and alpha signals, then culls and updates the quad tree,
 * projectiles, unit interfaces and floating text. CenterToObject and ScrollAmountdistance only set
 * up camera targets, which UpdateVisuals moves toward, and EnsureOutofBounds clamps MapScrolling
 * into the map's bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Vector2XNA = Microsoft.Xna.Framework.Vector2;
using CyroRix;
using XNAClient;

namespace DarkQuestSilverlight.Controls
{
    public partial class MapControl : UserControl
    {
        /// <summary>
        /// Extra margin, in grid cells, that EnsureOutofBounds allows the camera to scroll past
        /// each edge of the current map area.
        /// </summary>
        const int FogBorderRadius = 5;
        /// <summary>
        /// Replaced wholesale by OnMapAreaActivated, so presenters added before a map change are
        /// dropped with the old tree.
        /// </summary>
        public QuadTreePresentationList QuadTreePresentation = new QuadTreePresentationList();
        /// <summary>
        /// Indexed by the integer value of DrawLayerId; the constructor fills only the slots for
        /// the layers it knows, and the rest stay null.
        /// </summary>
        public Canvas[] CanvasLayers = new Canvas[20];
        /// <summary>
        /// Pending bounce animations; UpdateVisuals advances each one every frame and removes it
        /// once its scale has returned to 1.
        /// </summary>
        public List<ScaleSignalData> ScaleSignalAnimators = new List<ScaleSignalData>();
        /// <summary>
        /// Pending opacity pulses started by SignalAlpha; UpdateVisuals removes each one after its
        /// seventh segment completes.
        /// </summary>
        public List<AlphaSignalData> AlphaSignalAnimators = new List<AlphaSignalData>();
        /// <summary>
        /// Text blocks currently floating; UpdateTextEffects moves them back to
        /// AnimatedTextEffectsPool once their opacity reaches zero.
        /// </summary>
        private List<TextBlock> AnimatedTextEffectsPlaying = new List<TextBlock>();
        private List<TextBlock> AnimatedTextEffectsPool = new List<TextBlock>();
        /// <summary>
        /// Maps each map object to the unit-interface canvas shown for it; UpdateInterfaces and
        /// ClearMapObjects collapse canvases and remove their entries.
        /// </summary>
        public Dictionary<MapObject, Canvas> UnitInterfaceActivePool = new Dictionary<MapObject, Canvas>(1000);
        public List<Border> PathEngineVisuals = new List<Border>();
        /// <summary>
        /// Each of the three overlay arrays holds 150 presenters created in the constructor, so no
        /// more than 150 cells of that overlay kind can exist at once.
        /// </summary>
        public MapobjectPresentator[] MovementDotOverlays = new MapobjectPresentator[150];
        public MapobjectPresentator[] MovementOverlays = new MapobjectPresentator[150];
        public MapobjectPresentator[] SpellOverlays = new MapobjectPresentator[150];
        private bool IsRightButtonDown = false;
        public bool IsLeftButtonDown = false;
        public Point LeftButtonDownPosition;
        /// <summary>
        /// Pixel offset applied to LayerContainer with Canvas.SetLeft and Canvas.SetTop; values are
        /// usually zero or negative once the map is scrolled right or down.
        /// </summary>
        public Vector2XNA MapScrolling;
        private Vector2XNA ScrollingMeasure;
        public GridCell MouseGridPosition;
        private int LastFogMapWidth;
        private int LastFogMapHeight;
        public bool IsShowingAllUnitInfo;
        private Vector2XNA MapLocation;
        private Vector2XNA MapDimensions;
        public MapArea LastMapUpdated;
        public UIElement HighlightedElement;
        public bool HasMouseMovedWhileLeftButtonDown;
        public MapobjectPresentator DeathCheatPresentator;
        public MapobjectPresentator MagicResistPresentator;
        public object MovementOverlayTextures;
        public object SpellOverlayTextures;
        public object MovementDotOverlayGreenDotTexture;
        public object MovementDotOverlayGreenXTexture;
        public object MovementDotOverlayRedDotTexture;
        public object MovementDotOverlayRedXTexture;
        /// <summary>
        /// Four sub-rectangles of the shared path-dot atlas; each one spans half the texture along
        /// both axes.
        /// </summary>
        public TextureCoordinate[] MovementOverlayTextureCoordinates = new TextureCoordinate[4];
        public bool IsMultipleTouch;
        /// <summary>
        /// Start and target scroll offsets for the camera blend; UpdateVisuals interpolates
        /// MapScrolling between them using CameraSinusAnimator.LerpValue.
        /// </summary>
        private Vector2XNA CameraStartBlendPoint;
        private Vector2XNA CameraStartEndPoint;
        public GridCell CameraEndCell;
        public bool CameraIsBlending;
        /// <summary>
        /// Set to 1 by both camera methods and multiplied into the lerp value each frame, so the
        /// blend's length depends only on the duration passed to CameraSinusAnimator.Begin.
        /// </summary>
        private float CameraBlendSpeed;
        private float CameraBlendDistance;
        private float CameraDistanceTraveled;
        public SmoothSinusAnimator CameraSinusAnimator = new SmoothSinusAnimator();

        public MapControl()
        {
            // Required to initialize variables
            InitializeComponent();

            // Each named canvas is stored under its DrawLayerId so that other code can look layers
            // up by id instead of by name.
            CanvasLayers[(int)DrawLayerId.Floors] = FloorLayer;
            CanvasLayers[(int)DrawLayerId.Debris] = GroundDebrisLayer;
            CanvasLayers[(int)DrawLayerId.FloorShared] = FloorAtlasLayer;
            CanvasLayers[(int)DrawLayerId.Specials] = SpecialLayer;
            CanvasLayers[(int)DrawLayerId.Characters] = UnitsLayer;
            CanvasLayers[(int)DrawLayerId.Loots] = LootLayer;
            CanvasLayers[(int)DrawLayerId.LootGold] = LootGoldLayer;
            CanvasLayers[(int)DrawLayerId.Edit] = EditLayer;
            CanvasLayers[(int)DrawLayerId.Fog] = FogLayer;
            CanvasLayers[(int)DrawLayerId.Effects] = EffectsLayer;
            CanvasLayers[(int)DrawLayerId.Walls] = WallLayer;
            CanvasLayers[(int)DrawLayerId.SpecialAfterObject] = SpecialAfterUnits;
            CanvasLayers[(int)DrawLayerId.SpecialBeforeObject] = SpecialBeforeUnits;
            // These throwaway map objects are created only so their textures load ahead of time;
            // the objects themselves are not kept.
            PresentatorHelpers.LoadTexture("../Content/Effects/spellBolt.png");
            MapObject goldCoinsMapObject = AppSupportFunctions.CreateMapObjectFromTemplate("GoldCoins", null, new GridCell(0, 0));
            PresentatorHelpers.LoadTexturesForMapobject(goldCoinsMapObject);

            MapObject potionToughnessMapObject = AppSupportFunctions.CreateMapObjectFromTemplate("PotionLifeDeath", null, new GridCell(0, 0));
            PresentatorHelpers.LoadTexturesForMapobject(potionToughnessMapObject);

            MapObject skullHeadMapObject = AppSupportFunctions.CreateMapObjectFromTemplate("FortuneTeller", null, new GridCell(0, 0));
            PresentatorHelpers.LoadTexturesForMapobject(skullHeadMapObject);

            MapObject golumnGoldMapObject = AppSupportFunctions.CreateMapObjectFromTemplate("GolumnGold", null, new GridCell(0, 0));
            PresentatorHelpers.LoadTexturesForMapobject(golumnGoldMapObject);

            MapObject foolGoldMapObject = AppSupportFunctions.CreateMapObjectFromTemplate("FoolGold", null, new GridCell(0, 0));
            PresentatorHelpers.LoadTexturesForMapobject(foolGoldMapObject);
            MapObject azkallorGratitudePickupMapObject = AppSupportFunctions.CreateMapObjectFromTemplate("AzkallorGratitudePickup", null, new GridCell(0, 0));
            PresentatorHelpers.LoadTexturesForMapobject(azkallorGratitudePickupMapObject);

            MapObject potionLifeMapObject = AppSupportFunctions.CreateMapObjectFromTemplate("ElixirOfLife", null, new GridCell(0, 0));
            PresentatorHelpers.LoadTexturesForMapobject(potionLifeMapObject);

            MapObject skeletonMapObject = AppSupportFunctions.CreateMapObjectFromTemplate("Skeleton", null, new GridCell(0, 0));
            PresentatorHelpers.LoadTexturesForMapobject(skeletonMapObject);

            MovementOverlayTextures = PresentatorHelpers.LoadTexture("..\\Content\\Images\\pathDotsShared.png");
            SpellOverlayTextures = PresentatorHelpers.LoadTexture("..\\Content\\Images\\spellDotsShared.png");
            MovementDotOverlayGreenDotTexture = PresentatorHelpers.LoadTexture("..\\Content\\Images\\pathDotGreen.png");
            MovementDotOverlayGreenXTexture = PresentatorHelpers.LoadTexture("..\\Content\\Images\\pathGreenX.png");
            MovementDotOverlayRedDotTexture = PresentatorHelpers.LoadTexture("..\\Content\\Images\\pathDot.png");
            MovementDotOverlayRedXTexture = PresentatorHelpers.LoadTexture("..\\Content\\Images\\pathRedX.png");
            MovementOverlayTextureCoordinates[0] = new TextureCoordinate(0.0f, 0.5f, 0.5f, 1.0f);
            MovementOverlayTextureCoordinates[1] = new TextureCoordinate(0.5f, 1.0f, 0.0f, 0.5f);
            MovementOverlayTextureCoordinates[2] = new TextureCoordinate(0.0f, 0.0f, 0.5f, 0.5f);
            MovementOverlayTextureCoordinates[3] = new TextureCoordinate(0.5f, 0.5f, 1.0f, 1.0f);
            // DrawLayerAtlas is reached through the type name, so these atlas textures are shared
            // by every QuadTreePresentationList instance, including ones rebuilt later.
            QuadTreePresentationList.DrawLayerAtlas[(int)DrawLayerId.OverlayShared] = MovementOverlayTextures;
            QuadTreePresentationList.DrawLayerAtlas[(int)DrawLayerId.OverlayShared2] = SpellOverlayTextures;
            QuadTreePresentationList.DrawLayerAtlas[(int)DrawLayerId.FloorShared] = PresentatorHelpers.LoadTexture("..\\Content\\Images\\Tilesets\\blueGrayDungeonTilesetFloor.png");
            QuadTreePresentationList.DrawLayerAtlas[(int)DrawLayerId.Debris] = PresentatorHelpers.LoadTexture("..\\Content\\Images\\Enviroment\\debrisShared.png");
            QuadTreePresentationList.DrawLayerAtlas[(int)DrawLayerId.Walls] = PresentatorHelpers.LoadTexture("..\\Content\\Images\\Tilesets\\blueGrayDungeonTilesetWalls.png");
            QuadTreePresentationList.DrawLayerAtlas[(int)DrawLayerId.LootGold] = PresentatorHelpers.LoadTexture("..\\Content\\Images\\goldCoins.png");
            // Health bars share the plain white texture, so their look comes from the presenter's
            // Color and size, as set in OnCreateMapObject.
            QuadTreePresentationList.DrawLayerAtlas[(int)DrawLayerId.HealthBars] = Game1.Singleton.WhiteTexture;

            DeathCheatPresentator = new MapobjectPresentator();
            DeathCheatPresentator.TextureRef = PresentatorHelpers.LoadTexture("..\\Content\\Images\\Special\\reaper head.png");
            MagicResistPresentator = new MapobjectPresentator();
            MagicResistPresentator.TextureRef = PresentatorHelpers.LoadTexture("..\\Content\\Images\\Special\\sheld.png");

            // The overlays are sized with the grid dimensions in effect at construction, and
            // LoadSettings at the end of the constructor resizes them again; LoadSettings writes
            // into these array slots, so it must run after these loops.
            for (int i = 0; i < MovementDotOverlays.Length; i++)
            {
                MovementDotOverlays[i] = new MapobjectPresentator();
                MovementDotOverlays[i].Width = AppConstants.GridWidth;
                MovementDotOverlays[i].Height = AppConstants.GridHeight;
                MovementDotOverlays[i].Visible = true;
            }
            for (int i = 0; i < MovementOverlays.Length; i++)
            {
                MovementOverlays[i] = new MapobjectPresentator();
                MovementOverlays[i].Width = AppConstants.GridWidth;
                MovementOverlays[i].Height = AppConstants.GridHeight;
                MovementOverlays[i].Visible = true;
            }
            for (int i = 0; i < SpellOverlays.Length; i++)
            {
                SpellOverlays[i] = new MapobjectPresentator();
                SpellOverlays[i].Width = AppConstants.GridWidth;
                SpellOverlays[i].Height = AppConstants.GridHeight;
                SpellOverlays[i].Visible = true;
            }
            // All unit-interface canvases start collapsed and are shown only for the objects that
            // use them.
            for (int i = 0; i < UnitInterfaces.Children.Count; i++)
            {
                UnitInterfaces.Children[i].Visibility = Visibility.Collapsed;
            }
            // These handlers track the hovered grid cell and the right-button state on the root
            // element rather than on a single layer.
            LayoutRoot.MouseMove += new MouseEventHandler(MapControl_MouseMove);
            LayoutRoot.MouseRightButtonDown += new MouseButtonEventHandler(FloorLayer_MouseRightButtonDown);
            LayoutRoot.MouseRightButtonUp += new MouseButtonEventHandler(FloorLayer_MouseRightButtonUp);
            
            // The layout must define elements named PathEngineVisual0 through PathEngineVisual15,
            // because each result is cast and used immediately.
            for (int i = 0; i < 16; i++)
            {
                PathEngineVisuals.Add((Border)FindName("PathEngineVisual" + i.ToString()));
                PathEngineVisuals[i].Visibility = Visibility.Collapsed;
            }
            // Twenty reusable floating-text blocks are prepared up front; PlayNewTextEffect takes
            // one from the end of this pool and UpdateTextEffects returns it.
            for (int i = 0; i < 20; i++)
            {
                TextBlock text = new TextBlock();
                text.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 200, 10));
                text.FontWeight = FontWeights.Bold;
                text.Text = "Test";
                text.Effect = new System.Windows.Media.Effects.DropShadowEffect();
                text.TextAlignment = TextAlignment.Center;
                Canvas.SetLeft(text, 3 * AppConstants.GridWidth);
                Canvas.SetTop(text, 3 * AppConstants.GridHeight);
                AnimatedTextEffectsPool.Add(text);
                text.FontType = EngineFontType.TextEffect;
            }

            // Runs last because it resizes the overlay presenters and scales unit-interface text
            // that the steps above have already set up.
            LoadSettings(AppData.SettingsId);
        }

        /// <summary>
        /// Sets the grid size and interface scale factors for the target hardware, then resizes
        /// overlays, unit-interface text and the grid highlight to match. For PC, GridWidth 70
        /// gives InterfaceScaleFactor 70 / 72 ≈ 0.972 and the inverse ≈ 1.029.
        /// </summary>
        public void LoadSettings(HardwareSettings settings)
        {
            switch (settings)
            {
                case HardwareSettings.IPad:
                    AppConstants.GridWidth = 72;
                    AppConstants.GridHeight = 72;
                    AppConstants.InterfaceScaleFactor = AppConstants.GridWidth / 72.0f;
                    AppConstants.InverseInterfaceScaleFactor = 72.0f / AppConstants.GridWidth;
                    break;
                case HardwareSettings.PC:
                    AppConstants.GridWidth = 70;
                    AppConstants.GridHeight = 70;
                    AppConstants.InterfaceScaleFactor = AppConstants.GridWidth / 72.0f;
                    AppConstants.InverseInterfaceScaleFactor = 72.0f / AppConstants.GridWidth;
                    break;
                case HardwareSettings.Xbox:
                    AppConstants.GridWidth = 70;
                    AppConstants.GridHeight = 70;
                    AppConstants.InterfaceScaleFactor = AppConstants.GridWidth / 72.0f;
                    AppConstants.InverseInterfaceScaleFactor = 72.0f / AppConstants.GridWidth;
                    break;
                case HardwareSettings.IPhone:
                    AppConstants.GridWidth = 92;
                    AppConstants.GridHeight = 92;
                    // Unlike the other cases these are fixed constants; they are reciprocals of
                    // each other, 1.1666666 × 0.85714287 ≈ 1.
                    AppConstants.InterfaceScaleFactor = 1.1666666f;
                    AppConstants.InverseInterfaceScaleFactor = 0.85714287f;
                    // The multiplication is applied in place, so each call to LoadSettings with
                    // IPhone grows ArrowHelper1 again.
                    ArrowHelper1.Width *= AppConstants.InterfaceScaleFactor;
                    ArrowHelper1.Height *= AppConstants.InterfaceScaleFactor;
                    break;
            }
            float scalefactor = AppConstants.InterfaceScaleFactor;
            for (int i = 0; i < MovementDotOverlays.Length; i++)
            {
                MovementDotOverlays[i].Width = AppConstants.GridWidth;
                MovementDotOverlays[i].Height = AppConstants.GridHeight;
            }
            for (int i = 0; i < MovementOverlays.Length; i++)
            {
                MovementOverlays[i].Width = AppConstants.GridWidth;
                MovementOverlays[i].Height = AppConstants.GridHeight;
            }
            for (int i = 0; i < SpellOverlays.Length; i++)
            {
                SpellOverlays[i].Width = AppConstants.GridWidth;
                SpellOverlays[i].Height = AppConstants.GridHeight;
            }
            // Xbox and IPhone enlarge unit-interface text by another 20 percent; on Xbox 0.972 ×
            // 1.2 ≈ 1.167.
            float customGridScale = scalefactor; 
            if (settings == HardwareSettings.Xbox || settings == HardwareSettings.IPhone)
            {
                customGridScale *= 1.2f;
            }
            for (int i = 0; i < UnitInterfaces.Children.Count; i++)
            {
                Canvas unitCanvas = UnitInterfaces.Children[i] as Canvas;
                Border borderDamage = unitCanvas.Children[(int)UnitInterfaceChildren.Damage] as Border;
                Border borderEvade = unitCanvas.Children[(int)UnitInterfaceChildren.Evade] as Border;
                TextBlock textDamage = borderDamage.Child as TextBlock;
                TextBlock textEvade = borderEvade.Child as TextBlock;
                // Font sizes and MaxWidth are multiplied in place, so calling LoadSettings more
                // than once compounds the scaling.
                textDamage.FontSize *= customGridScale;
                textEvade.FontSize *= customGridScale;
                borderDamage.MaxWidth *= customGridScale;
                borderEvade.MaxWidth *= customGridScale;
            }
            GridHighlight.Width = AppConstants.GridWidth * 1.2f;
            GridHighlight.Height = AppConstants.GridHeight * 1.2f;
        }

        /// <summary>
        /// Marks every presenter in every draw layer as changed so the quad tree recomputes its
        /// draw coordinates; does nothing if no quad tree or layers exist yet.
        /// </summary>
        public void FixResolutionAdjustment()
        {
            if (QuadTreePresentation != null && QuadTreePresentation.DrawLayers != null)
            {
                for (int i = 0; i < QuadTreePresentation.DrawLayers.Length; i++)
                {
                    for (int j = 0; j < QuadTreePresentation.DrawLayers[i].Count; j++)
                    {
                        MapobjectPresentator presenter = QuadTreePresentation.DrawLayers[i][j];
                        presenter.RenderingHasChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Takes the last pooled text block, places it near the cell with a random horizontal
        /// offset in [-70, 70) and a vertical offset in [0, 30), and starts it at full opacity. The
        /// pool holds 20 blocks and Count - 1 is used as an index, so no more than 20 effects may
        /// be fading at once.
        /// </summary>
        private void PlayNewTextEffect(string text, GridCell cell, int size)
        {
            float scalefactor = AppConstants.InterfaceScaleFactor;
            TextBlock textblock = AnimatedTextEffectsPool[AnimatedTextEffectsPool.Count - 1];
            AnimatedTextEffectsPool.RemoveAt(AnimatedTextEffectsPool.Count - 1);
            textblock.Text = text;
            float randomOffsetX = (float)(AppHelpers.Random.NextDouble() * 2.0 - 1.0) * 70.0f;
            float randomOffsetY = (float)(AppHelpers.Random.NextDouble()) * 30.0f;
            Canvas.SetLeft(textblock, cell.X * AppConstants.GridWidth + randomOffsetX);
            Canvas.SetTop(textblock, cell.Y * AppConstants.GridHeight + randomOffsetY);
            textblock.Opacity = 1.0f;
            // The font size follows the interface scale, so the default size 24 becomes about 23.3
            // on PC, where the scale is 70 / 72.
            textblock.FontSize = size*scalefactor;
            textblock.Parent = TextEffectsInterface;
            AnimatedTextEffectsPlaying.Add(textblock);
            TextEffectsInterface.Children.Add(textblock);
        }
        public void PlayNewTextEffect(string text, GridCell cell)
        {
            int size = 24;
            PlayNewTextEffect(text, cell, size);
        }

        /// <summary>
        /// Builds a fresh quad tree over the area's bounds, re-adds the two shared effect
        /// presenters, and creates a presenter for every object. Dead characters are reordered in a
        /// second pass because every presenter has to exist before SetDrawOrderAs is called on one.
        /// </summary>
        public void OnMapAreaActivated(MapArea mapArea)
        {
            QuadTreePresentation = new QuadTreePresentationList();
            QuadTreePresentation.Build(mapArea.X, mapArea.Y, mapArea.Width, mapArea.Height);
            QuadTreePresentation.DrawLayers[(int)DrawLayerId.Effects].Add(DeathCheatPresentator);
            QuadTreePresentation.DrawLayers[(int)DrawLayerId.Effects].Add(MagicResistPresentator);
            for (int i = 0; i < mapArea.MapObjects.Count; i++)
            {
                OnCreateMapObject(mapArea.MapObjects[i]);
            }
            for (int i = 0; i < mapArea.MapObjects.Count; i++)
            {
                if (mapArea.MapObjects[i].Type == MapObjectType.Character)
                {
                    if (mapArea.MapObjects[i].IsDead)
                    {
                        App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation.SetDrawOrderAs(mapArea.MapObjects[i].Presentator, true);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the object's main presenter and, for characters, its spell-icon, health-bar and
        /// equipment presenters, then inserts only the main presenter into the quad tree.
        /// Editor-only objects are skipped outside the editor and keep whatever presenter they had.
        /// </summary>
        public void OnCreateMapObject(MapObject mapObject)
        {
            if (mapObject.EditorOnly && AppData.State != AppState.Editor)
            {
                return;
            }
            MapobjectPresentator presenter = new MapobjectPresentator();
            mapObject.Presentator = presenter;
            presenter.Tag = mapObject;
            float width = mapObject.Size.X;
            float height = mapObject.Size.Y;
            // A positive RenderSize component overrides the matching logical Size component, so an
            // object one cell in Size can be drawn larger; a Size of (1,1) with RenderSize (0,2)
            // gives 1 × 2 cells.
            if (mapObject.RenderSize.X > 0)
            {
                width = mapObject.RenderSize.X;
            }
            if (mapObject.RenderSize.Y > 0)
            {
                height = mapObject.RenderSize.Y;
            }
            presenter.Width = AppConstants.GridWidth * width;
            presenter.Height = AppConstants.GridHeight * height;
            // Presenters start fully transparent.
            presenter.Opacity = 0.0f;
            mapObject.Initialized = true;
            float scaleFactor = Application.Current.ScaleFactor;
            int currentBackbufferWidth = Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth;
            int currentBackbufferHeight = Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight;
            if (mapObject.Type == MapObjectType.Character)
            {
                mapObject.SpellIconPresentators = new MapobjectPresentator[4];
                for (int i = 0; i < mapObject.SpellIconPresentators.Length; i++)
                {
                    mapObject.SpellIconPresentators[i] = new MapobjectPresentator();
                    mapObject.SpellIconPresentators[i].TextureRef = PresentatorHelpers.LoadTexture("../Content/Icons/PotionInvulnerable.png");
                    mapObject.SpellIconPresentators[i].Width = AppConstants.GridWidth * 0.3f;
                    mapObject.SpellIconPresentators[i].Height = AppConstants.GridHeight * 0.3f;
                    mapObject.SpellIconPresentators[i].Visible = true;
                    mapObject.SpellIconPresentators[i].CalculateFinalDrawCoordinates(scaleFactor, currentBackbufferWidth, currentBackbufferHeight);
                    mapObject.SpellIconPresentators[i].RenderingHasChanged = true;
                }
                // One bar per life point plus three more; Life 5 gives 8 presenters. Entry 0 is
                // then resized to 50 × 12 and colored black, and the other seven stay 8 × 8.
                int extraHealthBar = 3;
                int lifeAttribute = AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, mapObject);
                int totalHealthBars = (lifeAttribute) + extraHealthBar;
                mapObject.HealthBarPresentators = new MapobjectPresentator[totalHealthBars];
                for (int i = 0; i < mapObject.HealthBarPresentators.Length; i++)
                {
                    mapObject.HealthBarPresentators[i] = new MapobjectPresentator();
                    mapObject.HealthBarPresentators[i].Width = 8.0f;
                    mapObject.HealthBarPresentators[i].Height = 8.0f;
                    mapObject.HealthBarPresentators[i].Visible = true;
                    mapObject.HealthBarPresentators[i].CalculateFinalDrawCoordinates(scaleFactor, currentBackbufferWidth, currentBackbufferHeight);
                    mapObject.HealthBarPresentators[i].RenderingHasChanged = true;
                }
                mapObject.HealthBarPresentators[0].Width = 50.0f;
                mapObject.HealthBarPresentators[0].Height = 12.0f;
                mapObject.HealthBarPresentators[0].Color = Color.FromArgb(255, 0, 0, 0);
            }
            if (mapObject.Type == MapObjectType.Character)
            {
                // Equipment presenters are built only once per object, so calling this again for
                // the same character keeps its existing weapon and shield presenters.
                if (mapObject.PrimaryWeaponPresentator == null)
                {
                    mapObject.PrimaryWeaponPresentator = new MapobjectPresentator();
                    mapObject.PrimaryWeaponPresentator.TextureRef = PresentatorHelpers.LoadTexture(mapObject.PrimaryWeapon);
                    // The weapon, attack and shield sprites are twice the object's cell size in
                    // each direction and rotate about their center.
                    mapObject.PrimaryWeaponPresentator.Width = AppConstants.GridWidth * 2 * mapObject.Size.X;
                    mapObject.PrimaryWeaponPresentator.Height = AppConstants.GridHeight * 2 * mapObject.Size.Y;
                    mapObject.PrimaryWeaponPresentator.Visible = true;
                    mapObject.PrimaryWeaponPresentator.RotationCenterX = 0.5f;
                    mapObject.PrimaryWeaponPresentator.RotationCenterY = 0.5f;
                    mapObject.PrimaryWeaponPresentator.CalculateFinalDrawCoordinates(scaleFactor, currentBackbufferWidth, currentBackbufferHeight);
                    mapObject.PrimaryWeaponPresentator.RenderingHasChanged = true;

                    mapObject.PrimaryWeaponAttackPresentator = new MapobjectPresentator();
                    mapObject.PrimaryWeaponAttackPresentator.TextureRef = PresentatorHelpers.LoadTexture(mapObject.PrimaryWeaponAttack);
                    mapObject.PrimaryWeaponAttackPresentator.Width = AppConstants.GridWidth * 2 * mapObject.Size.X;
                    mapObject.PrimaryWeaponAttackPresentator.Height = AppConstants.GridHeight * 2 * mapObject.Size.Y;
                    mapObject.PrimaryWeaponAttackPresentator.Visible = false;
                    mapObject.PrimaryWeaponAttackPresentator.RotationCenterX = 0.5f;
                    mapObject.PrimaryWeaponAttackPresentator.RotationCenterY = 0.5f;
                    mapObject.PrimaryWeaponAttackPresentator.CalculateFinalDrawCoordinates(scaleFactor, currentBackbufferWidth, currentBackbufferHeight);
                    mapObject.PrimaryWeaponAttackPresentator.RenderingHasChanged = true;

                    mapObject.PrimaryShieldPresentator = new MapobjectPresentator();
                    mapObject.PrimaryShieldPresentator.TextureRef = PresentatorHelpers.LoadTexture(mapObject.PrimaryShield);
                    mapObject.PrimaryShieldPresentator.Width = AppConstants.GridWidth * 2 * mapObject.Size.X;
                    mapObject.PrimaryShieldPresentator.Height = AppConstants.GridHeight * 2 * mapObject.Size.Y;
                    mapObject.PrimaryShieldPresentator.Visible = false;
                    mapObject.PrimaryShieldPresentator.RotationCenterX = 0.5f;
                    mapObject.PrimaryShieldPresentator.RotationCenterY = 0.5f;
                    mapObject.PrimaryShieldPresentator.CalculateFinalDrawCoordinates(scaleFactor, currentBackbufferWidth, currentBackbufferHeight);
                    mapObject.PrimaryShieldPresentator.RenderingHasChanged = true;
                }
            }
            // The draw coordinates must be computed before insertion so the quad tree has final
            // bounds for culling.
            presenter.CalculateFinalDrawCoordinates(scaleFactor, currentBackbufferWidth, currentBackbufferHeight);
            presenter.RenderingHasChanged = true;
            QuadTreePresentation.Add(presenter);
        }

        /// <summary>
        /// Releasing the right button always clears the flag and stops the event from reaching
        /// other handlers.
        /// </summary>
        void FloorLayer_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            IsRightButtonDown = false;
        }

        /// <summary>
        /// While GameControl is visible, the press is ignored and not marked handled. Otherwise the
        /// press toggles IsRightButtonDown: a second press while the flag is still set clears it
        /// instead of setting it.
        /// </summary>
        void FloorLayer_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (App.Singleton.MainPage.GameControl.Visibility == Visibility.Visible)
            {
                IsRightButtonDown = false;
                return;
            }
            e.Handled = true;
            if (IsRightButtonDown)
            {
                IsRightButtonDown = false;
                return;
            }
            IsRightButtonDown = true;
        }

        /// <summary>
        /// Reports whether the hovered cell lies in the screen margin: with GridWidth 70 that means
        /// x ≤ 7 or y ≤ 7 pixels, within 35 pixels of the right edge, or within 140 pixels of the
        /// bottom, measured after undoing the application scale.
        /// </summary>
        public bool IsMouseGridOutOfBounds()
        {
            float scalefactor = Application.Current.ScaleFactorReverse;
            Vector2XNA mouseScreenPosition = PresentatorHelpers.GetGridCellScreenCoordinates(MouseGridPosition);
            Vector2XNA mouseScreenPositionInv = new Vector2XNA(mouseScreenPosition.X, mouseScreenPosition.Y) * scalefactor;
            if (mouseScreenPositionInv.X <= AppConstants.GridWidth * 0.1f)
            {
                return true;
            }
            if (mouseScreenPositionInv.Y <= AppConstants.GridHeight * 0.1f)
            {
                return true;
            }
            if (mouseScreenPositionInv.X >= ActualWidth - AppConstants.GridWidth * 0.5f)
            {
                return true;
            }
            if (mouseScreenPositionInv.Y >= ActualHeight - AppConstants.GridHeight * 2)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clamps MapScrolling so the view stays within the current map area plus FogBorderRadius
        /// cells on each side; it applies only in play with a session and a known map. Example with
        /// scale 1: a map at X 0, 20 cells wide, GridWidth 70 and ActualWidth 800 allows X only
        /// between -950 and 350.
        /// </summary>
        public void EnsureOutofBounds()
        {
            if (AppData.State != AppState.Editor)
            {
                if (AppData.Session != null)
                {
                    if (LastMapUpdated != null)
                    {
                        float scaleMatrix = LayerContainer.Scale;
                        float boundsLeft = (LastMapUpdated.X - FogBorderRadius) * AppConstants.GridWidth * scaleMatrix;
                        float boundsTop = (LastMapUpdated.Y - FogBorderRadius) * AppConstants.GridHeight * scaleMatrix;
                        float boundsRight = scaleMatrix * ((LastMapUpdated.Width + LastMapUpdated.X + FogBorderRadius) * AppConstants.GridWidth) - ActualWidth * Application.Current.ScaleFactorReverse;
                        float boundsBottom = scaleMatrix * ((LastMapUpdated.Height + LastMapUpdated.Y + FogBorderRadius) * AppConstants.GridHeight) - ActualHeight * Application.Current.ScaleFactorReverse;
                        // Rounding to one decimal before clamping keeps the offsets from
                        // accumulating tiny float drift.
                        MapScrolling.X = (float)Math.Round(MapScrolling.X, 1);
                        MapScrolling.Y = (float)Math.Round(MapScrolling.Y, 1);
                        // The bounds are negated because scrolling moves the container opposite to
                        // the view: a larger left bound allows a more negative offset.
                        if (MapScrolling.X > -boundsLeft) MapScrolling.X = -boundsLeft;
                        if (MapScrolling.Y > -boundsTop) MapScrolling.Y = -boundsTop;
                        if (MapScrolling.X < -boundsRight) MapScrolling.X = -boundsRight;
                        if (MapScrolling.Y < -boundsBottom) MapScrolling.Y = -boundsBottom;
                        Canvas.SetLeft(LayerContainer, MapScrolling.X);
                        Canvas.SetTop(LayerContainer, MapScrolling.Y);
                    }
                }
            }
        }

        /// <summary>
        /// Scrolling is blocked while the pause grid or the enemy-turn banner is visible, or while
        /// the session is in a victory, game-over, time-up or intervention state. With no session
        /// only the two visibility checks apply.
        /// </summary>
        public bool IsAllowedtoMapScroll()
        {
            if (App.Singleton.MainPage.pauseGrid.Visibility == Visibility.Visible)
            {
                return false;
            }
            if (App.Singleton.MainPage.GameControl.EnemyTurnBorder.Visibility == Visibility.Visible)
            {
                return false;
            }
            if (AppData.Session != null)
            {
                if (AppData.Session.State == InGameStateId.VictoryScreen)
                {
                    return false;
                }
                if (AppData.Session.State == InGameStateId.DeathGameOver)
                {
                    return false;
                }
                if (AppData.Session.State == InGameStateId.BeginDeathGameOver)
                {
                    return false;
                }
                if (AppData.Session.State == InGameStateId.TimeIsUp)
                {
                    return false;
                }
                if (AppData.Session.State == InGameStateId.AzkallorIntervention ||
                    AppData.Session.State == InGameStateId.AzkallorInterventionFadeIn ||
                    AppData.Session.State == InGameStateId.AzkallorInterventionRollSkull ||
                    AppData.Session.State == InGameStateId.AzkallorInterventionRollSkullProccessingResults)
                {
                    return false;
                }
            }
            return true;
        }

        void MapControl_MouseMove(object sender, MouseEventArgs e)
        {
            // Mouse pixels are converted back to unscaled units before being mapped to a grid cell
            // together with the current scroll offset.
            MouseGridPosition = AppHelpers.FindMapGridpointFromMouse(new Vector2XNA(e.X, e.Y) * Application.Current.ScaleFactorReverse, MapScrolling, new Vector2XNA(1, 1));
        }

        public void OnAppKeyDown(UnityEngine.KeyCode key)
        {
        }
        public void OnAppKeyUp(UnityEngine.KeyCode key)
        {
        }

        /// <summary>
        /// Picks at most one visible object on the clicked tile by a fixed priority and starts a
        /// bounce on it. The order is: living monsters, pickups, activate-pickups, teleporters,
        /// unsearched searchables, closed doors or chests, unbroken treasures, untriggered
        /// triggers, disarmed traps, stairs, living heroes still in the dungeon, item triggers,
        /// walls, and decorations other than DungeonStairsEntrance.
        /// </summary>
        public void CreateScaleSignalOnTiles(GridCell tileLocation, MapObject heroPerformedClick)
        {
            MapObject mapObject = null;
            List<MapObject> objects = AppSupportFunctions.TilesAt(tileLocation, heroPerformedClick.MapAreaRef);
            // A null tile list ends the method; an empty list simply finds nothing.
            if (objects == null)
            {
                return;
            }
            //Pefect for Chests. Items on top of chest get highest priority. Then doors, then generic objects
            if (mapObject == null)
            {
                // Within one priority the first matching object in list order wins, and hidden
                // objects are never chosen at any level.
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && objects[i].Type == MapObjectType.Character && objects[i].CharacterType == CharacterTypeId.Monster
                        && !objects[i].IsDead)
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && objects[i].Type == MapObjectType.Pickup)
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && objects[i].Type == MapObjectType.ActivatePickup)
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && objects[i].Type == MapObjectType.Teleporter)
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }

            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && objects[i].Type == MapObjectType.Searchable && !objects[i].HasSearched)
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && (objects[i].Type == MapObjectType.Door || objects[i].Type == MapObjectType.Chest)
                        && !objects[i].IsOpen)
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && objects[i].Type == MapObjectType.BreakableTreasure && !objects[i].IsBroken)
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && objects[i].Type == MapObjectType.Trigger && !objects[i].HasTriggered)
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && objects[i].Type == MapObjectType.Trap && objects[i].IsDisarmed)
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden
                        && (objects[i].Type == MapObjectType.Stairs))
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && objects[i].Type == MapObjectType.Character && objects[i].CharacterType == CharacterTypeId.Hero
                        && !objects[i].IsDead && !objects[i].IsExitedDungeon)
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && objects[i].Type == MapObjectType.ItemTrigger)
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && objects[i].Type == MapObjectType.Wall)
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject == null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (!objects[i].IsHidden && objects[i].Type == MapObjectType.Decoration
                        && objects[i].Id != "DungeonStairsEntrance")
                    {
                        mapObject = objects[i];
                        break;
                    }
                }
            }
            if (mapObject != null)
            {
                // Removing and re-adding moves the presenter to the end of its draw-layer list
                // before the bounce starts.
                mapObject.Presentator.DrawLayerRef.Remove(mapObject.Presentator);
                mapObject.Presentator.DrawLayerRef.Add(mapObject.Presentator);
                App.Singleton.MainPage.GameControl.MapControl.ScaleSignalAnimators.Add(new ScaleSignalData(){MapObject=mapObject});
            }
            
        }
        public void UpdateVisuals(float timeElapsed, float timeElapsedStart)
        {
            //Update positions
            Canvas.SetLeft(GridHighlight, MouseGridPosition.X * AppConstants.GridWidth + AppConstants.GridWidth * 0.3f);
            // The highlight is offset by 0.3 of a cell, and the text border is centered
            // horizontally over the cell and placed just above it.
            Canvas.SetTop(GridHighlight, MouseGridPosition.Y * AppConstants.GridHeight + AppConstants.GridHeight * 0.3f);
            Canvas.SetLeft(GridhightTextBorder, MouseGridPosition.X * AppConstants.GridWidth - (GridhightTextBorder.ActualWidth - AppConstants.GridWidth) / 2.0f);
            Canvas.SetTop(GridhightTextBorder, MouseGridPosition.Y * AppConstants.GridHeight - GridhightTextBorder.ActualHeight);
            // This uses the current offset; if a camera blend is running, the block below
            // overwrites it with the interpolated value in the same frame.
            Canvas.SetLeft(LayerContainer, MapScrolling.X);
            Canvas.SetTop(LayerContainer, MapScrolling.Y);
            if (CameraIsBlending)
            {
                CameraSinusAnimator.Update(timeElapsed, timeElapsedStart);
                // CameraBlendSpeed is 1 in both callers, so the lerp value passes through
                // unchanged; the blend ends on the first frame it reaches 1.
                CameraSinusAnimator.LerpValue = CameraSinusAnimator.LerpValue * CameraBlendSpeed;
                MapScrolling.X = Helper.Lerp(CameraStartBlendPoint.X, CameraStartEndPoint.X, CameraSinusAnimator.LerpValue);
                MapScrolling.Y = Helper.Lerp(CameraStartBlendPoint.Y, CameraStartEndPoint.Y, CameraSinusAnimator.LerpValue);

                Canvas.SetLeft(LayerContainer, MapScrolling.X);
                Canvas.SetTop(LayerContainer, MapScrolling.Y);
                if (CameraSinusAnimator.LerpValue >= 1.0f)
                {
                    CameraIsBlending = false;
                }
                // Clamping every frame stops a blend from carrying the view past the map bounds
                // even if its target lay outside them.
                EnsureOutofBounds();

            }
            else if (App.Singleton.MainPage.GameControl.MapControl.IsMouseGridOutOfBounds() && AppData.Session.HeroTurnRef != null)
            {
                // When the hovered cell falls into the screen margin during a hero turn, the hover
                // is reset to the cell under the control's center.
                App.Singleton.MainPage.GameControl.MapControl.MouseGridPosition = AppHelpers.FindMapGridpointFromMouse(new Vector2XNA(ActualWidth / 2f, ActualHeight / 2f), MapScrolling, new Vector2XNA(1, 1));
            }
            //Update adimations
            List<ScaleSignalData> finishedAnims = new List<ScaleSignalData>();
            // Each bounce grows by 2 per second until it reaches 1.13, then shrinks at the same
            // rate back to 1, where it is collected and removed after the loop so the indices stay
            // valid.
            for (int i = 0; i < ScaleSignalAnimators.Count; i++)
            {
                float threshold = 1.13f;
                if (ScaleSignalAnimators[i].IsScalingUp)
                {
                    ScaleSignalAnimators[i].Scale += timeElapsed * 2;
                    if (ScaleSignalAnimators[i].Scale >= threshold)
                    {
                        ScaleSignalAnimators[i].Scale = threshold;
                        ScaleSignalAnimators[i].IsScalingUp = false;
                    }
                }
                else
                {
                    ScaleSignalAnimators[i].Scale -= timeElapsed * 2;
                    if (ScaleSignalAnimators[i].Scale <= 1)
                    {
                        ScaleSignalAnimators[i].Scale = 1f;
                        finishedAnims.Add(ScaleSignalAnimators[i]);
                    }
                }
                ScaleSignalAnimators[i].MapObject.Presentator.Scale = ScaleSignalAnimators[i].Scale;
                ScaleSignalAnimators[i].MapObject.Presentator.RenderingHasChanged = true;
            }
            for (int i = 0; i < finishedAnims.Count; i++)
            {
                ScaleSignalAnimators.Remove(finishedAnims[i]);
            }
            List<AlphaSignalData> finishedAnims2 = new List<AlphaSignalData>();
            // Each pulse runs segments numbered by Cycle: 0, 2 and 4 fade opacity from 1 to 0.7,
            // and 1, 3 and 5 fade back to 1. Segment 6 holds at 1.
            for (int i = 0; i < AlphaSignalAnimators.Count; i++)
            {
                AlphaSignalAnimators[i].Animator.Update(timeElapsed, timeElapsedStart);
                float customValue = 1.0f;
                if (AlphaSignalAnimators[i].Cycle == 0 || AlphaSignalAnimators[i].Cycle == 2 || 
                    AlphaSignalAnimators[i].Cycle == 4)
                {
                    customValue = CyroRix.Helper.Lerp(1.0f, 0.7f, AlphaSignalAnimators[i].Animator.LerpValue);
                }
                else if (AlphaSignalAnimators[i].Cycle == 1 || AlphaSignalAnimators[i].Cycle == 3 ||
                    AlphaSignalAnimators[i].Cycle == 5)
                {
                    customValue = CyroRix.Helper.Lerp(0.7f, 1.0f, AlphaSignalAnimators[i].Animator.LerpValue);
                }
                AlphaSignalAnimators[i].MapObject.OpacityAnimation = customValue;
                if (AlphaSignalAnimators[i].Animator.LerpValue >= 1.0f)
                {
                    // When a segment completes, the next one restarts the animator with the same
                    // arguments SignalAlpha uses; after segment 6 the pulse is removed and
                    // OpacityAnimation is set to null.
                    AlphaSignalAnimators[i].Cycle++;
                    if (AlphaSignalAnimators[i].Cycle >= 7)
                    {
                        finishedAnims2.Add(AlphaSignalAnimators[i]);
                        AlphaSignalAnimators[i].MapObject.OpacityAnimation = null;
                    }
                    else
                    {
                        AlphaSignalAnimators[i].Animator.Begin(0.13f, 1);
                    }
                }
            }
            for (int i = 0; i < finishedAnims2.Count; i++)
            {
                AlphaSignalAnimators.Remove(finishedAnims2[i]);
            }
            if (AppData.State == AppState.Editor)
            {
                DebugText.Visibility = Visibility.Visible;
            }
            else
            {
                DebugText.Visibility = Visibility.Collapsed;
            }
            // The layer container is resized to the current map area's cell dimensions before the
            // per-frame updates that depend on it.
            MapLocation = new Vector2XNA(LastMapUpdated.X, LastMapUpdated.Y);
            MapDimensions = new Vector2XNA(LastMapUpdated.Width, LastMapUpdated.Height);
            LayerContainer.Width = LastMapUpdated.Width * AppConstants.GridWidth;
            LayerContainer.Height = LastMapUpdated.Height * AppConstants.GridHeight;
            // The objects are culled and updated before the interfaces, projectiles and text
            // effects are updated.
            UpdateNewAndExistingObjects(LastMapUpdated, timeElapsed, timeElapsedStart);
            UpdateInterfaces(LastMapUpdated, timeElapsed, timeElapsedStart);
            UpdateProjectiles(LastMapUpdated, timeElapsed, timeElapsedStart);
            UpdateMapRegions(LastMapUpdated, timeElapsed, timeElapsedStart);
            UpdateTextEffects(timeElapsed, timeElapsedStart);
        }
        /// <summary>
        /// Collapses every active unit-interface canvas and empties the pool. The values are copied
        /// to an array first so the dictionary is not read while being cleared.
        /// </summary>
        public void ClearMapObjects()
        {
            Canvas[] canvases = UnitInterfaceActivePool.Values.ToArray();
            foreach (Canvas canvas in canvases)
            {
                canvas.Visibility = Visibility.Collapsed;
            }
            UnitInterfaceActivePool.Clear();
        }

        public void UpdateDeadObjects(MapArea map, float timeElapsed, float timeElapsedStart)
        {
        }

        /// <summary>
        /// Tests visibility using only the container's zoom, whereas ShouldUnitInterfaceBeVisible
        /// also multiplies in the application scale factor.
        /// </summary>
        public bool IsInsideViewableArea(MapObject mapObject)
        {
            float zoomScale = 1.0f;
            zoomScale = LayerContainer.Scale;
            return PresentatorHelpers.IsMapObjectOnScreen(mapObject, MapScrolling, ActualWidth, ActualHeight, zoomScale);
        }
        /// <summary>
        /// Starts the seven-segment opacity pulse that UpdateVisuals drives on this object.
        /// </summary>
        public void SignalAlpha(MapObject mapObject)
        {
            AlphaSignalData anim = new AlphaSignalData();
            anim.MapObject = mapObject;
            anim.Animator.Begin(0.13f, 1);
            AlphaSignalAnimators.Add(anim);
        }
        public void CenterToObject(MapObject mapObject, CenterAnimationId animationType)
        {
            CenterToObject(mapObject.Position, animationType);

        }
        /// <summary>
        /// Computes the scroll offset that puts the cell's far corner at the center of the view. It
        /// then jumps there or starts a timed blend, and clamps the result either way. Example with
        /// scale 1 and factor 1: cell X 10, GridWidth 70 and ActualWidth 1000 give -(11 × 70 - 500)
        /// = -270.
        /// </summary>
        public void CenterToObject(GridCell cell, CenterAnimationId animationType)
        {
            CameraEndCell = cell;
            float scalefactor = Application.Current.ScaleFactorReverse;
            // Before the first layout both sizes are zero, so the root visual's restricted size is
            // used instead.
            if (ActualWidth == 0 && ActualHeight == 0)
            {
                ActualWidth = Application.Current.RootVisual.RestrictedWidth;
                ActualHeight = Application.Current.RootVisual.RestrictedHeight;
            }
            float scaleMatrix = LayerContainer.Scale;
            float MapScrollingX = -(float)((cell.X + 1) * AppConstants.GridWidth * scaleMatrix - ActualWidth * scalefactor / 2f);
            float MapScrollingY = -(float)((cell.Y + 1) * AppConstants.GridHeight * scaleMatrix - ActualHeight * scalefactor / 2f);
            CameraIsBlending = true;
            if (animationType == CenterAnimationId.None)
            {
                CameraIsBlending = false;
            }
            if (CameraIsBlending)
            {
                CameraStartBlendPoint = new Vector2XNA(MapScrolling.X, MapScrolling.Y);
                CameraStartEndPoint = new Vector2XNA(MapScrollingX, MapScrollingY);
                CameraBlendSpeed = 1;
                CameraBlendDistance = Vector2XNA.Distance(CameraStartBlendPoint, CameraStartEndPoint);
                CameraDistanceTraveled = 0;
                // The duration grows linearly with distance, with a floor of two cells; a distance
                // of exactly 285.78928 pixels gives 0.8165408 seconds, and the 140-pixel floor at
                // GridWidth 70 gives about 0.4 seconds before the speed multipliers.
                float distance = Vector2XNA.Distance(CameraStartBlendPoint, CameraStartEndPoint);
                if (distance <= AppConstants.GridWidth * 2)
                {
                    distance = AppConstants.GridWidth * 2;
                }
                float baseTime = 0.8165408f;
                float baseDist = 285.78928f;
                float timeResolution = distance / baseDist;
                float totalTimeToRune = baseTime * timeResolution;
                // Each animation id scales the time; None never reaches this block, and any id not
                // listed keeps the base time.
                if (animationType == CenterAnimationId.Slow)
                {
                    totalTimeToRune *= 1.9f;
                }
                else if (animationType == CenterAnimationId.DefaultSlower)
                {
                    totalTimeToRune *= 1.1f;
                }
                else if (animationType == CenterAnimationId.MediumFast)
                {
                    totalTimeToRune *= 0.8f;
                }
                else if (animationType == CenterAnimationId.Fast)
                {
                    totalTimeToRune *= 0.5f;
                }
                else if (animationType == CenterAnimationId.UltraFast)
                {
                    totalTimeToRune *= 0.2f;
                }
                else if (animationType == CenterAnimationId.VeryFast)
                {
                    totalTimeToRune *= 0.4f;
                }
                CameraSinusAnimator.Begin(totalTimeToRune, 1);
            }
            else
            {
                // An instant jump truncates to whole pixels.
                MapScrolling.X = (int)MapScrollingX;
                MapScrolling.Y = (int)MapScrollingY;
                Canvas.SetLeft(LayerContainer, MapScrolling.X);
                Canvas.SetTop(LayerContainer, MapScrolling.Y);
            }
            EnsureOutofBounds();
        }

        /// <summary>
        /// Shifts the camera by a number of cells rather than to an absolute cell, using the same
        /// distance-based timing as CenterToObject. Only Slow, Fast and UltraFast change the
        /// duration here, and Fast uses 0.6 instead of 0.5.
        /// </summary>
        public void ScrollAmountdistance(GridCell distanceCell, CenterAnimationId animationType)
        {
            if (ActualWidth == 0 && ActualHeight == 0)
            {
                ActualWidth = Application.Current.RootVisual.RestrictedWidth;
                ActualHeight = Application.Current.RootVisual.RestrictedHeight;
            }
            CameraIsBlending = true;
            if (animationType == CenterAnimationId.None)
            {
                CameraIsBlending = false;
            }
            if (CameraIsBlending)
            {
                CameraStartBlendPoint = new Vector2XNA(MapScrolling.X, MapScrolling.Y);
                // The offset is added without the container's zoom scale, unlike CenterToObject,
                // so the shift is in unscaled cell pixels.
                CameraStartEndPoint = new Vector2XNA(MapScrolling.X + (distanceCell.X * AppConstants.GridWidth), MapScrolling.Y + (distanceCell.Y * AppConstants.GridHeight));
                CameraBlendSpeed = 1;
                CameraBlendDistance = Vector2XNA.Distance(CameraStartBlendPoint, CameraStartEndPoint);
                CameraDistanceTraveled = 0;
                float distance = Vector2XNA.Distance(CameraStartBlendPoint, CameraStartEndPoint);
                if (distance <= AppConstants.GridWidth * 2)
                {
                    distance = AppConstants.GridWidth * 2;
                }
                float baseTime = 0.8165408f;
                float baseDist = 285.78928f;
                float timeResolution = distance / baseDist;
                float totalTimeToRune = baseTime * timeResolution;
                if (animationType == CenterAnimationId.Slow)
                {
                    totalTimeToRune *= 1.9f;
                }
                else if (animationType == CenterAnimationId.Fast)
                {
                    totalTimeToRune *= 0.6f;
                }
                else if (animationType == CenterAnimationId.UltraFast)
                {
                    totalTimeToRune *= 0.2f;
                }
                CameraSinusAnimator.Begin(totalTimeToRune, 1);
            }
            else
            {
                MapScrolling.X = (int)(MapScrolling.X + (distanceCell.X * AppConstants.GridWidth));
                MapScrolling.Y = (int)(MapScrolling.Y + (distanceCell.Y * AppConstants.GridHeight));
                Canvas.SetLeft(LayerContainer, MapScrolling.X);
                Canvas.SetTop(LayerContainer, MapScrolling.Y);
            }
            EnsureOutofBounds();
        }
        /// <summary>
        /// Returns false as soon as any check fails: culled or hidden objects, the editor, finished
        /// or opened interactables, dead or exited characters, objects with no information of a
        /// listed type, objects in unexplored fogged tiles, and objects off screen.
        /// </summary>
        public bool ShouldUnitInterfaceBeVisible(MapObject mapObject)
        {
            if (mapObject.Presentator.Culled)
            {
                return false;
            }
            if (mapObject.IsHidden)
            {
                return false;
            }
            if (AppData.State == AppState.Editor)
            {
                return false;
            }
            if (mapObject.Type == MapObjectType.BreakableTreasure && mapObject.IsBroken)
            {
                return false;
            }
            if (mapObject.Type == MapObjectType.Door && mapObject.IsOpen)
            {
                return false;
            }
            if (mapObject.Type == MapObjectType.Searchable && mapObject.HasSearched)
            {
                return false;
            }
            if (mapObject.Type == MapObjectType.Character)
            {
                if (mapObject.IsDead || mapObject.IsExitedDungeon)
                {
                    return false;
                }
            }
            // An object with neither InteractInfo nor Information passes only when it is one of
            // the listed interactive types.
            if (mapObject.InteractInfo == null && mapObject.Information == null && 
                mapObject.Type != MapObjectType.BreakableTreasure && mapObject.Type != MapObjectType.Character && 
                mapObject.Type != MapObjectType.Trap && mapObject.Type != MapObjectType.Pickup && 
                mapObject.Type != MapObjectType.Door && mapObject.Type != MapObjectType.Searchable &&
                mapObject.Type != MapObjectType.Chest && mapObject.Type != MapObjectType.Teleporter && 
                mapObject.Type != MapObjectType.Trigger && mapObject.Type != MapObjectType.ActivatePickup)
            {
                return false;
            }
            if (mapObject.MapAreaRef == null)
            {
                return false;
            }
            // TilesVisible is indexed by the object's position relative to its own map area; fog
            // is ignored when the map has it disabled.
            int index = AppHelpers.GetSingleMapRelativeIndex(mapObject);
            if ((mapObject.MapAreaRef.TilesVisible[index] == false) && mapObject.MapAreaRef.MapRef.FogofWarDisabled == false)
            {
                return false;
            }
            float zoomScale = 1.0f;
            zoomScale = LayerContainer.Scale * Application.Current.ScaleFactor;
            if (!PresentatorHelpers.IsMapObjectOnScreen(mapObject, MapScrolling, ActualWidth, ActualHeight, zoomScale))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only hides interfaces: each active canvas whose object no longer qualifies loses its
        /// tag, is removed from the pool and is collapsed. The values are copied to an array first
        /// because removing from a dictionary while enumerating it throws.
        /// </summary>
        void UpdateInterfaces(MapArea map, float timeElapsed, float timeElapsedStart)
        {
            if (UnitInterfaceActivePool.Count > 0)
            {
                Canvas[] invisibleCanvases = UnitInterfaceActivePool.Values.ToArray();
                for (int i = 0; i < invisibleCanvases.Length; i++)
                {
                    //Get Unit Attached
                    MapObject mapObject = (MapObject)invisibleCanvases[i].Tag;
                    //Should It Be Here?
                    if (!ShouldUnitInterfaceBeVisible(mapObject))
                    {
                        invisibleCanvases[i].Tag = null;
                        UnitInterfaceActivePool.Remove(mapObject);
                        invisibleCanvases[i].Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a one-cell presenter for the projectile and places it at the start cell;
        /// UpdateProjectiles moves it afterwards.
        /// </summary>
        public void CreateProjectile(Projectile gameObject)
        {
            gameObject.Presentator = new MapobjectPresentator();
            MapobjectPresentator presenter = gameObject.Presentator;
            presenter.Tag = gameObject;
            presenter.TextureRef = PresentatorHelpers.LoadTexture("../Content/Effects/spellBolt.png");
            presenter.Width = AppConstants.GridWidth;
            presenter.Height = AppConstants.GridHeight;
            presenter.Visible = true;
            QuadTreePresentation.Add(presenter);
            presenter.X = gameObject.StartPosition.X * AppConstants.GridWidth;
            presenter.Y = gameObject.StartPosition.Y * AppConstants.GridHeight;
        }

        /// <summary>
        /// Removes the projectile's presenter from the quad tree so it is no longer drawn.
        /// </summary>
        public void DestroyProjectile(Projectile projectile)
        {
            QuadTreePresentation.Remove(projectile.Presentator);
        }

        /// <summary>
        /// Moves each projectile that has a presenter along a straight line from start to end by
        /// elapsed time. For example, created at 2.0, length 0.5 and now 2.25 gives lerp 0.5, the
        /// midpoint; the clamp keeps it at the end once the time has passed.
        /// </summary>
        void UpdateProjectiles(MapArea map, float timeElapsed, float timeElapsedStart)
        {
            float scaleFactor = Application.Current.ScaleFactor;
            int currentBackbufferWidth = Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth;
            int currentBackbufferHeight = Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight;
            if (AppData.Session != null)
            {
                for (int i = 0; i < AppData.Session.Data.Projectiles.Count; i++)
                {
                    Projectile gameObject = AppData.Session.Data.Projectiles[i];
                    MapobjectPresentator presenter = gameObject.Presentator;
                    if (presenter != null)
                    {
                        double lerpValue = (timeElapsedStart - gameObject.TimeCreated) / gameObject.TimeLength;
                        AppHelpers.Clamp(ref lerpValue, 0.0, 1.0);
                        float startX = gameObject.StartPosition.X * AppConstants.GridWidth;
                        float startY = gameObject.StartPosition.Y * AppConstants.GridHeight;
                        float endX = gameObject.EndPosition.X * AppConstants.GridWidth;
                        float endY = gameObject.EndPosition.Y * AppConstants.GridHeight;
                        float actualX = AppHelpers.Lerp(startX, endX, (float)lerpValue);
                        float actualY = AppHelpers.Lerp(startY, endY, (float)lerpValue);
                        presenter.X = actualX;
                        presenter.Y = actualY;
                        presenter.CalculateFinalDrawCoordinates(scaleFactor, currentBackbufferWidth, currentBackbufferHeight);
                    }
                }
            }
        }
        /// <summary>
        /// Floating text rises 20 units per second and loses one unit of opacity per second, so
        /// each effect lasts about one second. Finished blocks are collected first and then
        /// returned to the pool and removed from the interface, so the loop's indices stay valid.
        /// </summary>
        void UpdateTextEffects(float timeElapsed, float timeElapsedStart)
        {
            List<TextBlock> destroyedEffects = new List<TextBlock>();
            for (int i = 0; i < AnimatedTextEffectsPlaying.Count; i++)
            {
                float yPosition = (float)Canvas.GetTop(AnimatedTextEffectsPlaying[i]);
                yPosition -= timeElapsed * 20f;
                Canvas.SetTop(AnimatedTextEffectsPlaying[i], yPosition);
                AnimatedTextEffectsPlaying[i].Opacity -= timeElapsed;
                if (AnimatedTextEffectsPlaying[i].Opacity <= 0.0f)
                {
                    destroyedEffects.Add(AnimatedTextEffectsPlaying[i]);
                }
            }
            for (int i = 0; i < destroyedEffects.Count; i++)
            {
                AnimatedTextEffectsPlaying.Remove(destroyedEffects[i]);
                AnimatedTextEffectsPool.Add(destroyedEffects[i]);
                TextEffectsInterface.Children.Remove(destroyedEffects[i]);
            }
            destroyedEffects.Clear();	
        }
        
        void UpdateMapRegions(MapArea map, float timeElapsed, float timeElapsedStart)
        {
        }

        /// <summary>
        /// The two shared effect presenters are hidden at the start of every frame. The tree is
        /// then culled against the scroll offset and the current backbuffer size, and the remaining
        /// presenters are updated.
        /// </summary>
        void UpdateNewAndExistingObjects(MapArea map, float timeElapsed, float timeElapsedStart)
        {
            int currentBackbufferWidth = Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth;
            int currentBackbufferHeight = Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight;
            DeathCheatPresentator.Visible = false;
            MagicResistPresentator.Visible = false;
            QuadTreePresentation.Cull(MapScrolling.X, MapScrolling.Y, currentBackbufferWidth, currentBackbufferHeight);
            QuadTreePresentation.Update(timeElapsed, timeElapsedStart);
        }
    }
}
