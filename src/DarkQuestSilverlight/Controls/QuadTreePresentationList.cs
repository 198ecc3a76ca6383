/*
 * Keeps a map's presentators in a quadtree over grid cells, so each frame only on-screen regions
 * are processed. Build splits each node into four until both sides are at most 8 cells, and every
 * node has its own 20 draw-layer lists. Add sends a map object down to the smallest node that
 * fully holds its footprint, and Remove and SetDrawOrderAs repeat that descent to find it. Each
 * frame Cull must run before Update: Cull flags visible nodes, and Update walks only those,
 * placing sprites and their attachments, picking textures and driving unit-interface canvases.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows;
using System.Windows.Controls;
using Color = System.Windows.Controls.Color;

namespace DarkQuestSilverlight.Controls
{
	/// <summary>
	/// One node of the tree; a presentator lives in the layer lists of the node where Add stopped,
	/// and Remove and SetDrawOrderAs must reach that node by the same rule.
	/// </summary>
	public class QuadTreePresentationList
	{
		/// <summary>
		/// Twenty lists indexed by a MapLayerId value; Build creates them, so this is null until
		/// Build runs and Add, Remove or Update on an unbuilt node throws. Presentators keep a
		/// DrawLayerRef to the list they were put in.
		/// </summary>
		public List<MapobjectPresentator>[] DrawLayers;

		/// <summary>
		/// Node rectangle in grid cells, not pixels: Cull multiplies these by the cell size and Add
		/// compares them with map-object grid positions.
		/// </summary>
		public int X, Y, Width, Height;
		public float AdjustedX, AdjustedY, AdjustedWidth, AdjustedHeight;

		/// <summary>
		/// Null on leaves. Otherwise index 0 is the quadrant at (X, Y), 1 the one at larger Y, 2
		/// the one at larger X and 3 the diagonal one; together they tile this node without gaps or
		/// overlap.
		/// </summary>
		public QuadTreePresentationList[] Children;
		/// <summary>
		/// Set by Build on each child; stays null on the root.
		/// </summary>
		public QuadTreePresentationList Parent;

		/// <summary>
		/// Written by Cull, read by Update. Descendants of a node Cull marked hidden keep last
		/// frame's value, which Update never reads because it stops at the hidden parent.
		/// </summary>
		public bool IsVisibleThisFrame;

		// Collections used during overlay-drawing.
		public static List<MapobjectPresentator> MovementOverlayLayerDots = new List<MapobjectPresentator>();
		/// <summary>
		/// Static, so a single instance of each list is shared by every node of every tree.
		/// </summary>
		public static List<MapobjectPresentator> MovementOverlayLayer = new List<MapobjectPresentator>();
		public static List<MapobjectPresentator> SpellOverlayLayer = new List<MapobjectPresentator>();

		public static object[] DrawLayerAtlas = new object[20];

		// Brushes used when drawing healthbars.
		public static SolidColorBrush RedColorBrush = new SolidColorBrush(Color.FromArgb(255, 225, 20, 20));
		public static SolidColorBrush RedInjuredColorBrush = new SolidColorBrush(Color.FromArgb(255, 80, 20, 20));
		public static SolidColorBrush GreenColorBrush = new SolidColorBrush(Color.FromArgb(255, 20, 225, 20));
		public static SolidColorBrush GreenInjuredColorBrush = new SolidColorBrush(Color.FromArgb(255, 20, 80, 20));
		public static SolidColorBrush GrayInjuredColorBrush = new SolidColorBrush(Color.FromArgb(255, 96, 96, 96));
		public static SolidColorBrush GrayColorBrush = new SolidColorBrush(Color.FromArgb(255, 164, 164, 164));
		/// <summary>
		/// Plain colour copies of the brush colours above; Update assigns these Color values to the
		/// health-bar block primitives, the Injured shades for empty blocks and the others for
		/// filled ones.
		/// </summary>
		public static Color RedColorOnly = Color.FromArgb(255, 225, 20, 20);
		public static Color RedInjuredColorOnly = Color.FromArgb(255, 80, 20, 20);
		public static Color GreenColorOnly = Color.FromArgb(255, 20, 225, 20);
		public static Color GreenInjuredColorOnly = Color.FromArgb(255, 20, 80, 20);
		public static Color GrayInjuredColorOnly = Color.FromArgb(255, 96, 96, 96);
		public static Color GrayColorOnly = Color.FromArgb(255, 164, 164, 164);

		/// <summary>
		/// Used instead of green or red for the health-bar blocks of the local player's hero in a
		/// multiplayer session.
		/// </summary>
		public static Color SkyBlueMultiplayerColorOnly = Color.FromArgb(255, 30, 144, 255);
		public static Color SkyBlueInjuredMultiplayerColorOnly = Color.FromArgb(255, 15, 72, 127);

		static int VisibleTrees;
		static int CulledTrees;

		/// <summary>
		/// Sets this node's rectangle, gives it fresh layer lists and, unless both width and height
		/// are 8 or less, builds four children recursively. A 16x16 root yields four 8x8 leaves; a
		/// 9x4 node still splits because its width exceeds 8, into 4x2, 4x2, 5x2 and 5x2 children.
		/// Thin nodes can produce zero-sized children, e.g. 20x1 splits into 10x0 and 10x1 pieces.
		/// Calling it again replaces the lists and children, dropping anything added.
		/// </summary>
		public void Build(int x, int y, int width, int height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;

			// Count and init all draw-layers.
			DrawLayers = new List<MapobjectPresentator>[20];

			for (int i = 0; i < DrawLayers.Length; i++)
			{
				// Each list starts with room for 100 entries; this only avoids early regrowth and
				// sets no limit.
				DrawLayers[i] = new List<MapobjectPresentator>(100);
			}

			// If the tree is small enough, don't split anymore.
			if (width <= 8 && height <= 8)
				return;

			// Init all the child nodes.
			Children = new QuadTreePresentationList[4];

			for (int i = 0; i < Children.Length; i++)
			{
				Children[i] = new QuadTreePresentationList();
				Children[i].Parent = this;
			}

			// Check how "odd" the width and height was. For example:
			// If the width was 9, then the left side should be 4 and the right side should be 5.
			int widthOdd = width - ((width / 2) + (width / 2));
			// Each is 0 for an even side and 1 for an odd one, the same as side % 2 for
			// non-negative sizes; the extra cell goes to the bottom and right children.
			int heightOdd = height - ((height / 2) + (height / 2));

			// Build each node.
			Children[0].Build(X, Y, width / 2, height / 2);
			// Worked case for X 0, Y 0, width 9, height 7: child 0 is (0,0,4,3), child 1
			// (0,3,4,4), child 2 (4,0,5,3) and child 3 (4,3,5,4), covering all 63 cells once.
			Children[1].Build(X, Y + height / 2, width / 2, (height / 2) + heightOdd);
			Children[2].Build(X + width / 2, Y, (width / 2) + widthOdd, height / 2);
			Children[3].Build(X + width / 2, Y + height / 2, (width / 2) + widthOdd, (height / 2) + heightOdd);
		}

		/// <summary>
		/// Projects this node's cell rectangle to screen pixels and flags it visible unless it lies
		/// wholly past one screen edge, then recurses into children of visible nodes only. Right
		/// and bottom use Width + 1 and Height + 1 cells, so each node is tested one cell larger
		/// than it is. Example with 32-pixel cells, scale 1 and scrollX -320: a node at X 0 with
		/// Width 8 gets left -320 and right -32, both below 0, so it and its subtree are hidden.
		/// </summary>
		public void Cull(float scrollX, float scrollY, float screenWidth, float screenHeight)
		{
			float left = (scrollX + X * AppConstants.GridWidth) * Application.Current.ScaleFactor;
			float top = (scrollY + Y * AppConstants.GridHeight) * Application.Current.ScaleFactor;
			float right = (scrollX + (X + 1 + Width) * AppConstants.GridWidth) * Application.Current.ScaleFactor;
			float bottom = (scrollY + (Y + 1 + Height) * AppConstants.GridHeight) * Application.Current.ScaleFactor;

			// Starts visible and the tests below can only clear the flag; a node straddling an
			// edge, with one side in range, stays visible.
			IsVisibleThisFrame = true;

			if (left < 0 && right < 0)
				IsVisibleThisFrame = false;
			else if (left > screenWidth && right > screenWidth)
				IsVisibleThisFrame = false;
			else if (top < 0 && bottom < 0)
				IsVisibleThisFrame = false;
			else if (top > screenHeight && bottom > screenHeight)
				IsVisibleThisFrame = false;

			// Hidden nodes do not recurse, leaving their descendants' flags untouched.
			if (Children != null && IsVisibleThisFrame)
			{
				for (int i = 0; i < Children.Length; i++)
				{
					Children[i].Cull(scrollX, scrollY, screenWidth, screenHeight);
				}
			}
		}

		/// <summary>
		/// Refreshes every map-object presentator in this node's layers and then its children's,
		/// for nodes Cull marked visible. Each sprite is placed from its object's grid hot spot,
		/// multi-cell offset and pixel offset, then screen-culled together with its weapon, shield,
		/// spell-icon and health-bar presentators. For on-screen objects outside the Edit layer it
		/// rebuilds the health bar and status icons, drives the unit interface, picks a texture,
		/// applies fog of war and opacity, and sets weapon and shield visibility. Several timers on
		/// the map object count down by elapsedTime here.
		/// </summary>
		public void Update(float elapsedTime, float elapsedTimeStart)
		{
			// Returning here also skips all children, because the recursive calls come at the end
			// of the method.
			if (!IsVisibleThisFrame) return;

			// Check map-scrolling.
			Vector2 mapScrolling = App.Singleton.MainPage.GameControl.MapControl.MapScrolling;

			// Check various graphics objects that we'll need in a second.
			float x, y, frameWidth, frameHeight;

			// Read once per node call and reused for every presentator below.
			float ScaleFactorReverse = Application.Current.ScaleFactorReverse;
			float ScaleFactor = Application.Current.ScaleFactor;
			float backBufferWidth = XNAClient.Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth;
			float backBufferHeight = XNAClient.Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight;

			// Handle scrolling.
			float scrollX = mapScrolling.X * ScaleFactor;
			// Scroll is converted to screen pixels here, and IsInsideScreen receives it already
			// scaled.
			float scrollY = mapScrolling.Y * ScaleFactor;

			// Go through all drawn data for this grid layer.
			for (int j = 0; j < DrawLayers.Length; j++)
			{
				for (int i = 0; i < DrawLayers[j].Count; i++)
				{
					MapobjectPresentator p = DrawLayers[j][i];
					// Presentators whose Tag is not a MapObject, such as those Add puts in the
					// Effects list, are skipped entirely by this loop.
					MapObject mapobject = p.Tag as MapObject;

					if (mapobject != null)
					{
						// Calculate the (x, y) coordinates based on the mapobject's position.
						x = mapobject.RenderHotIndex.X * AppConstants.GridWidth;
						y = mapobject.RenderHotIndex.Y * AppConstants.GridHeight;

						// If this tile is multitiled, adjust its position
						x += ((float)mapobject.Size.X * AppConstants.GridWidth) * mapobject.DrawOffset.X;
						y += ((float)mapobject.Size.Y * AppConstants.GridHeight) * mapobject.DrawOffset.Y;

						// Net result: x = VisualPosition.X - (RenderHotIndex.X * cell width +
						// Size.X * cell width * DrawOffset.X) + PixelOffset.X. With
						// RenderHotIndex.X 1, Size.X 2, DrawOffset.X 0.5, 32-pixel cells,
						// VisualPosition.X 100 and no pixel offset, x = 100 - (32 + 32) = 36.
						x = (mapobject.VisualPosition.X - x) + mapobject.PixelOffset.X;
						y = (mapobject.VisualPosition.Y - y) + mapobject.PixelOffset.Y;

						p.X = x;
						p.Y = y;
						p.RotationAngle = mapobject.RenderAngle;
						p.RotationCenterX = mapobject.RenderCenter.X;
						p.RotationCenterY = mapobject.RenderCenter.Y;

						// Final draw coordinates are recomputed only when the presentator's
						// RenderingHasChanged flag is set; position and rotation are assigned
						// first so a recompute sees this frame's values.
						if (p.RenderingHasChanged)
						{
							p.CalculateFinalDrawCoordinates(ScaleFactor, backBufferWidth, backBufferHeight);
						}

						frameWidth = backBufferWidth;
						frameHeight = backBufferHeight;

						// When the main sprite is off screen every attached presentator is culled
						// with it, whatever its Visible state; their Visible flags are left as
						// they are.
						if (!p.IsInsideScreen(frameWidth, frameHeight, scrollX, scrollY))
						{
							p.Culled = true;

							if (mapobject.PrimaryWeaponPresentator != null)
							{
								mapobject.PrimaryWeaponPresentator.Culled = true;
							}

							if (mapobject.PrimaryShieldPresentator != null)
							{
								mapobject.PrimaryShieldPresentator.Culled = true;
							}

							if (mapobject.PrimaryWeaponAttackPresentator != null)
							{
								mapobject.PrimaryWeaponAttackPresentator.Culled = true;
							}

							if (mapobject.SpellIconPresentators != null)
							{
								for (int k = 0; k < mapobject.SpellIconPresentators.Length; k++)
								{
									mapobject.SpellIconPresentators[k].Culled = true;
								}
							}

							if (mapobject.HealthBarPresentators != null)
							{
								for (int k = 0; k < mapobject.HealthBarPresentators.Length; k++)
								{
									mapobject.HealthBarPresentators[k].Culled = true;
								}
							}
						}
						else
						{
							// Attachments below are placed relative to p.X and p.Y, so this has to
							// follow the assignment of p's position above.
							p.Culled = false;

							// Handle weapon.
							if (mapobject.PrimaryWeaponPresentator != null)
							{
								mapobject.PrimaryWeaponPresentator.Culled = false;

								// w / 4 equals half the object's pixel footprint, so the weapon
								// sits half a footprint up and left of the sprite; a 1x1 object
								// with 32-pixel cells gets an offset of 16 on each axis.
								float w = (mapobject.Size.X * AppConstants.GridWidth) * 2;
								float h = (mapobject.Size.Y * AppConstants.GridHeight) * 2;

								mapobject.PrimaryWeaponPresentator.X = p.X - (w / 4.0f);
								mapobject.PrimaryWeaponPresentator.Y = p.Y - (h / 4.0f);

								if (mapobject.PrimaryWeaponPresentator.RenderingHasChanged)
								{
									mapobject.PrimaryWeaponPresentator.CalculateFinalDrawCoordinates(ScaleFactor, backBufferWidth, backBufferHeight);
								}
							}

							// Handle shield.
							if (mapobject.PrimaryShieldPresentator != null)
							{
								mapobject.PrimaryShieldPresentator.Culled = false;

								// The shield uses the same half-footprint offset as the weapon.
								mapobject.PrimaryShieldPresentator.X = p.X - ((mapobject.Size.X * AppConstants.GridWidth) / 2);
								mapobject.PrimaryShieldPresentator.Y = p.Y - ((mapobject.Size.Y * AppConstants.GridWidth) / 2);

								if (mapobject.PrimaryShieldPresentator.RenderingHasChanged)
								{
									mapobject.PrimaryShieldPresentator.CalculateFinalDrawCoordinates(ScaleFactor, backBufferWidth, backBufferHeight);
								}
							}

							// Handle primaryweaponattack.
							if (mapobject.PrimaryWeaponAttackPresentator != null)
							{
								// The attack presentator is unculled but not repositioned here.
								mapobject.PrimaryWeaponAttackPresentator.Culled = false;

								if (mapobject.PrimaryWeaponAttackPresentator.RenderingHasChanged)
								{
									mapobject.PrimaryWeaponAttackPresentator.CalculateFinalDrawCoordinates(ScaleFactor, backBufferWidth, backBufferHeight);
								}
							}

							// Handle characters representation of spells.
							if (mapobject.SpellIconPresentators != null)
							{
								for (int k = 0; k < mapobject.SpellIconPresentators.Length; k++)
								{
									// Only icons already Visible are unculled and placed; the
									// CHARACTER SPELLS block further down sets Visible for this
									// frame, so an icon switched on there is positioned on the
									// next Update of this node.
									if (mapobject.SpellIconPresentators[k].Visible)
									{
										mapobject.SpellIconPresentators[k].Culled = false;

										// Icons form a row 0.21 cells apart from the sprite's left
										// edge, 0.27 cells above the bottom of its footprint; for
										// Size.Y 1, icon k sits at p.X + 0.21k cells and p.Y +
										// 0.73 cells.
										mapobject.SpellIconPresentators[k].X = p.X + (AppConstants.GridWidth * 0.21f) * k;
										mapobject.SpellIconPresentators[k].Y = p.Y + (AppConstants.GridHeight * mapobject.Size.Y) - (AppConstants.GridHeight * 0.27f);

										if (mapobject.SpellIconPresentators[k].RenderingHasChanged)
										{
											mapobject.SpellIconPresentators[k].CalculateFinalDrawCoordinates(ScaleFactor, backBufferWidth, backBufferHeight);
										}
									}
								}
							}

							// Handle healthbars.
							if (mapobject.HealthBarPresentators != null)
							{
								for (int k = 0; k < mapobject.HealthBarPresentators.Length; k++)
								{
									// Health-bar primitives are only unculled here; their layout
									// and Visible state are redone in the HEALTH BARS block below.
									if (mapobject.HealthBarPresentators[k].Visible)
									{
										mapobject.HealthBarPresentators[k].Culled = false;
									}
								}
							}
						}

						// The rest of the per-object work runs only while the object's own
						// Presentator is on screen, and never for objects on the Edit layer.
						if (!mapobject.Presentator.Culled && mapobject.Layer != MapLayerId.Edit)
						{
							// HEALTH BARS
							// This whole method is sort of hacky.
							// To make things easier, we predraw we healthbars.
							// We can then toggle their presence and change their properties.
							if (mapobject.HealthBarPresentators != null)
							{
								// Hide all primitives by default.
								for (int k = 0; k < mapobject.HealthBarPresentators.Length; k++)
								{
									mapobject.HealthBarPresentators[k].Visible = false;
								}

								// Index into the map area's per-tile visibility; the bar is drawn
								// only when that tile is currently visible and the object is
								// alive, not hidden and still in the dungeon.
								int mapRelativeIndex = AppHelpers.GetSingleMapRelativeIndex(mapobject);

								if (!mapobject.IsDead && !mapobject.IsHidden && !mapobject.IsExitedDungeon && mapobject.MapAreaRef.TilesVisible[mapRelativeIndex])
								{
									// Taking the larger of current health and the Life attribute
									// gives health above the attribute its own blocks. Index 0 is
									// the frame and indices 1 to maxHealth are blocks, so
									// HealthBarPresentators must hold at least maxHealth + 1
									// entries.
									int maxHealth = Math.Max(mapobject.Health, AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, mapobject));

									// Each block takes 10 pixels plus a 2-pixel border: maxHealth
									// 3 gives a 32-pixel frame centred over the sprite and 5 above
									// it, with blocks at frame X + 2, + 12 and + 22, 2 below the
									// frame's top.
									mapobject.HealthBarPresentators[0].Width = (maxHealth * 10) + 2;
									mapobject.HealthBarPresentators[0].Visible = true;

									mapobject.HealthBarPresentators[0].X = p.X + (p.Width - mapobject.HealthBarPresentators[0].Width) / 2;
									mapobject.HealthBarPresentators[0].Y = p.Y - 5;

									if (mapobject.HealthBarPresentators[0].RenderingHasChanged)
									{
										mapobject.HealthBarPresentators[0].CalculateFinalDrawCoordinates(ScaleFactor, backBufferWidth, backBufferHeight);
									}

									// Draw maxhealth blocks.
									for (int k = 0; k < maxHealth; k++)
									{
										// Every block is first painted in its empty shade, then
										// the loop below repaints the first Health blocks in the
										// full shade; Health 2 of maxHealth 3 shows two bright
										// blocks and one dark. Colour priority: blinded gray, then
										// the local player's multiplayer hero in sky blue, then
										// heroes or charmed objects in green, otherwise red.
										mapobject.HealthBarPresentators[k + 1].Visible = true;

										mapobject.HealthBarPresentators[k + 1].X = 2 + mapobject.HealthBarPresentators[0].X + (k * 10);
										mapobject.HealthBarPresentators[k + 1].Y = mapobject.HealthBarPresentators[0].Y + 2;

										if (mapobject.IsBlindedThisTurn)
										{
											mapobject.HealthBarPresentators[k + 1].Color = GrayInjuredColorOnly;
										}
										else if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer && mapobject == AppData.Session.HeroRefs[(int)AppData.NetworkScript.MyPlayer.PlayerIndex])
										{
											mapobject.HealthBarPresentators[k + 1].Color = SkyBlueInjuredMultiplayerColorOnly;
										}
										else if (mapobject.CharacterType == CharacterTypeId.Hero || mapobject.IsCharmedThisTurn)
										{
											mapobject.HealthBarPresentators[k + 1].Color = GreenInjuredColorOnly;
										}
										else
										{
											mapobject.HealthBarPresentators[k + 1].Color = RedInjuredColorOnly;
										}

										if (mapobject.HealthBarPresentators[k + 1].RenderingHasChanged)
										{
											mapobject.HealthBarPresentators[k + 1].CalculateFinalDrawCoordinates(ScaleFactor, backBufferWidth, backBufferHeight);
										}
									}

									// Draw filled health blocks.
									for (int k = 0; k < mapobject.Health; k++)
									{
										// Only the colour of blocks 1 to Health changes in this
										// pass; their positions were set in the loop above, and
										// Health never exceeds maxHealth, so these indices stay in
										// range.
										if (mapobject.IsBlindedThisTurn)
										{
											mapobject.HealthBarPresentators[k + 1].Color = GrayColorOnly;
										}
										else if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer && mapobject == AppData.Session.HeroRefs[(int)AppData.NetworkScript.MyPlayer.PlayerIndex])
										{
											mapobject.HealthBarPresentators[k + 1].Color = SkyBlueMultiplayerColorOnly;
										}
										else if (mapobject.CharacterType == CharacterTypeId.Hero || mapobject.IsCharmedThisTurn)
										{
											mapobject.HealthBarPresentators[k + 1].Color = GreenColorOnly;
										}
										else
										{
											mapobject.HealthBarPresentators[k + 1].Color = RedColorOnly;
										}
									}
								}
							}

							// CHARACTER SPELLS
							// Toggle the characters spell-representation.
							if (mapobject.SpellIconPresentators != null)
							{
								// Icons are hidden, then filled into consecutive slots in a fixed
								// order: extra actions, block-magic charges, blinded, charmed,
								// power-up, extra movement, retaliation blade. count is the next
								// free slot and each step stops when slots run out, so later
								// statuses drop first. Example: ActionsRemaining 3 and
								// BlockMagicCharges 1 give the extra-action icon in slots 0 and 1
								// and the block-magic icon in slot 2.
								for (int k = 0; k < mapobject.SpellIconPresentators.Length; k++)
								{
									mapobject.SpellIconPresentators[k].Visible = false;
								}

								if (!mapobject.IsDead && !mapobject.IsHidden && !mapobject.IsExitedDungeon)
								{
									int count = 0;

									// Extra actions.
									if (mapobject.ActionsRemaining > 1)
									{
										// One icon per action beyond the first.
										for (int k = 0; k < mapobject.ActionsRemaining - 1; k++)
										{
											if (count >= mapobject.SpellIconPresentators.Length) break;

											mapobject.SpellIconPresentators[count].TextureRef = PresentatorHelpers.LoadTexture("../Content/Icons/heroism potio.png");
											mapobject.SpellIconPresentators[count].Visible = true;
											count++;
										}
									}

									// BlockMagic charges.
									if (mapobject.BlockMagicCharges > 0)
									{
										for (int k = 0; k < mapobject.BlockMagicCharges; k++)
										{
											if (count >= mapobject.SpellIconPresentators.Length) break;

											mapobject.SpellIconPresentators[count].TextureRef = PresentatorHelpers.LoadTexture("../Content/Icons/PotionInvulnerable.png");
											mapobject.SpellIconPresentators[count].Visible = true;
											count++;
										}
									}

									// Blinded.
									if (mapobject.IsBlindedThisTurn && count < mapobject.SpellIconPresentators.Length)
									{
										mapobject.SpellIconPresentators[count].TextureRef = PresentatorHelpers.LoadTexture("../Content/Icons/blind.png");
										mapobject.SpellIconPresentators[count].Visible = true;
										count++;
									}

									// Charmed.
									if (mapobject.IsCharmedThisTurn && count < mapobject.SpellIconPresentators.Length)
									{
										mapobject.SpellIconPresentators[count].TextureRef = PresentatorHelpers.LoadTexture("../Content/Icons/charm.png");
										mapobject.SpellIconPresentators[count].Visible = true;
										count++;
									}

									// PowerUp.
									if (mapobject.IsPowerUp && count < mapobject.SpellIconPresentators.Length)
									{
										mapobject.SpellIconPresentators[count].TextureRef = PresentatorHelpers.LoadTexture("../Content/Icons/Azkallors Gratitude.png");
										mapobject.SpellIconPresentators[count].Visible = true;
										count++;
									}

									// Extra movement.
									if (mapobject.MovementPoolRemaining > 0 && count < mapobject.SpellIconPresentators.Length)
									{
										mapobject.SpellIconPresentators[count].TextureRef = PresentatorHelpers.LoadTexture("../Content/Icons/leatherBootsImg.png");
										mapobject.SpellIconPresentators[count].Visible = true;
										count++;
									}

									// RetaliationBlade.
									if (mapobject.RetaliationBlade && count < mapobject.SpellIconPresentators.Length)
									{
										mapobject.SpellIconPresentators[count].TextureRef = PresentatorHelpers.LoadTexture("../Content/Icons/shortSwordImgSquare.png");
										mapobject.SpellIconPresentators[count].Visible = true;
										count++;
									}
								}
							}

							// UNIT INTERFACE (DIALOGUE)
							// Fixup the unit-tags, if needed.
							if (App.Singleton.MainPage.GameControl.MapControl.ShouldUnitInterfaceBeVisible(mapobject))
							{
								// Get the interface for this mapobject.
								Canvas unit = null;

								// UnitInterfaceActivePool maps each map object to the canvas it
								// already holds, so an object keeps the same canvas across frames.
								App.Singleton.MainPage.GameControl.MapControl.UnitInterfaceActivePool.TryGetValue(mapobject, out unit);

								// If the interface doesn't exist, create it from the interface pool.
								if (unit == null)
								{
									// Otherwise the first Collapsed child of UnitInterfaces is
									// claimed; if none is collapsed, unit stays null and no
									// interface is shown for this object this frame.
									for (int j2 = 0; j2 < App.Singleton.MainPage.GameControl.MapControl.UnitInterfaces.Children.Count; j2++)
									{
										if (App.Singleton.MainPage.GameControl.MapControl.UnitInterfaces.Children[j2].Visibility == Visibility.Collapsed)
										{
											unit = App.Singleton.MainPage.GameControl.MapControl.UnitInterfaces.Children[j2] as Canvas;

											break;
										}
									}

									if (unit != null)
									{
										// Tag and pool entry both tie the canvas to this object,
										// and making it Visible takes it out of the set the search
										// above picks from.
										unit.Tag = mapobject;

										App.Singleton.MainPage.GameControl.MapControl.UnitInterfaceActivePool.Add(mapobject, unit);

										unit.Visibility = Visibility.Visible;

										Canvas.SetLeft(unit, 0);
										Canvas.SetTop(unit, 0);
									}
								}

								// Update interface positioning and data.
								if (unit != null)
								{
									// The canvas is anchored with its bottom edge on the object's
									// top and its horizontal centre on the middle of the
									// footprint.
									float unitX = mapobject.VisualPosition.X + ((mapobject.Size.X * AppConstants.GridWidth) / 2);
									float unitY = mapobject.VisualPosition.Y;

									Canvas.SetLeft(unit, unitX - (unit.Width / 2));
									Canvas.SetTop(unit, unitY - unit.Height);

									int maxHealth = AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, mapobject);
									float healthRatio = (float)mapobject.Health / (float)maxHealth;

									// The canvas must hold a Border, a Border and an Image as its
									// first three children, in that order, or these casts throw.
									Border dialogueFrame = (Border)unit.Children[0];
									Border healthFrame = (Border)unit.Children[1];
									Image healthBar = (Image)unit.Children[2];

									// Hide the HP-bar, because we now draw them using primitives.
									healthFrame.Visibility = Visibility.Collapsed;
									healthBar.Visibility = Visibility.Collapsed;

									// Dialogue-frame.
									if (mapobject.DialogueText != null)
									{
										// A newly shown frame starts transparent and gains
										// elapsedTime * 4 opacity per update, clamped at 1, so it
										// is fully opaque once the elapsed times add up to 0.25.
										if (dialogueFrame.Visibility == Visibility.Collapsed)
										{
											dialogueFrame.Opacity = 0;
											dialogueFrame.Visibility = Visibility.Visible;
										}

										dialogueFrame.Opacity += elapsedTime * 4;

										if (dialogueFrame.Opacity >= 1)
										{
											dialogueFrame.Opacity = 1;
										}

										((TextBlock)dialogueFrame.Child).Text = "\"" + mapobject.DialogueText + "\"";

										// ActualWidth and ActualHeight are multiplied by
										// ScaleFactorReverse to bring them back to the canvas's
										// unscaled units before centring the frame and placing it
										// 6 units above the canvas bottom.
										Canvas.SetLeft(dialogueFrame, (unit.Width - dialogueFrame.ActualWidth * ScaleFactorReverse) / 2);
										Canvas.SetTop(dialogueFrame, unit.Height - dialogueFrame.ActualHeight * ScaleFactorReverse - 6);
									}
									else
									{
										dialogueFrame.Visibility = Visibility.Collapsed;
									}
								}
							}

							// FIXUP GFX
							if (AppData.Session != null && mapobject.IsDead)
							{
								// Texture choice is a priority chain: dead, hurt, attacking,
								// broken, used, open, happy, surprised, unhappy, disabled,
								// triggered, atlas tile, then plain image or tileset tile. Each
								// timer counts down only while its own branch wins, so a
								// lower-priority timer pauses while a higher branch applies.
								p.TextureRef = PresentatorHelpers.LoadTexture(mapobject.ImageDead);
							}
							else if (AppData.Session != null && mapobject.ImageHurt != null && mapobject.HurtTimer > 0)
							{
								p.TextureRef = PresentatorHelpers.LoadTexture(mapobject.ImageHurt);

								mapobject.HurtTimer -= elapsedTime;
							}
							else
							{
								// By operator precedence this reads: session exists,
								// ImageAttacking is set, and either the state is BattleAttack or
								// Projectiles with this object as attacker, or AttackingTimer is
								// still positive. The timer is decremented in both cases.
								if (AppData.Session != null && mapobject.ImageAttacking != null && ((AppData.Session.State == InGameStateId.BattleAttack || AppData.Session.State == InGameStateId.Projectiles) && AppData.Session.Data.Attacker == mapobject || mapobject.AttackingTimer > 0))
								{
									p.TextureRef = PresentatorHelpers.LoadTexture(mapobject.ImageAttacking);

									mapobject.AttackingTimer -= elapsedTime;
								}
								else if (mapobject.IsBroken && mapobject.ImageBroken != null)
								{
									p.TextureRef = PresentatorHelpers.LoadTexture(mapobject.ImageBroken);
								}
								else if (mapobject.IsUsed && mapobject.ImageUsed != null)
								{
									p.TextureRef = PresentatorHelpers.LoadTexture(mapobject.ImageUsed);
								}
								else if (mapobject.IsOpen && mapobject.ImageOpen != null)
								{
									p.TextureRef = PresentatorHelpers.LoadTexture(mapobject.ImageOpen);
								}
								else if (mapobject.HappyTimer > 0 && mapobject.ImageHappy != null)
								{
									p.TextureRef = PresentatorHelpers.LoadTexture(mapobject.ImageHappy);

									mapobject.HappyTimer -= elapsedTime;
								}
								else if (mapobject.SuprisedTimer > 0 && mapobject.ImageSuprised != null)
								{
									p.TextureRef = PresentatorHelpers.LoadTexture(mapobject.ImageSuprised);

									mapobject.SuprisedTimer -= elapsedTime;
								}
								else if (mapobject.UnhappyTimer > 0 && mapobject.ImageUnhappy != null)
								{
									p.TextureRef = PresentatorHelpers.LoadTexture(mapobject.ImageUnhappy);

									mapobject.UnhappyTimer -= elapsedTime;
								}
								else if (mapobject.ImageDisabled != null && mapobject.MovesRemaining <= 0 || mapobject.IsExitedDungeon)
								{
									// Precedence makes the condition (ImageDisabled set and no
									// moves remaining) or IsExitedDungeon; the second case alone
									// also selects this branch.
									p.TextureRef = PresentatorHelpers.LoadTexture(mapobject.ImageDisabled);
								}
								else if (mapobject.HasTriggered && mapobject.ImageTriggered != null)
								{
									p.TextureRef = PresentatorHelpers.LoadTexture(mapobject.ImageTriggered);
								}
								else if (mapobject.AtlasImage != null)
								{
									p.TextureRef = PresentatorHelpers.LoadTexture(mapobject.AtlasImage);

									// Calculate tileset-size.
									double tilesWidth = ((Texture2D)p.TextureRef).Width;
									double tilesHeight = ((Texture2D)p.TextureRef).Height;

									// (tilesWidth / AtlasWidth) / tilesWidth reduces to 1 /
									// AtlasWidth, so coordinates are normalised and the texture's
									// pixel size cancels out. With AtlasWidth 4 and TileIndex.X 2,
									// TexCoordX is 0.5 and TexCoordZ 0.75.
									p.TexCoordX = (float)(mapobject.TileIndex.X * (tilesWidth / mapobject.AtlasWidth) / tilesWidth);
									p.TexCoordY = (float)(mapobject.TileIndex.Y * (tilesHeight / mapobject.AtlasHeight) / tilesHeight);
									p.TexCoordZ = (float)(p.TexCoordX + ((tilesWidth / mapobject.AtlasWidth) / tilesWidth));
									p.TexCoordW = (float)(p.TexCoordY + ((tilesHeight / mapobject.AtlasHeight) / tilesHeight));
									p.IsAtlas = true;
								}
								else
								{
									string path = mapobject.Image;

									// With a tileset, the 1-based column and row are joined and
									// inserted before the path's last four characters: a tileset
									// path walls.png with TileIndex (0, 2) becomes walls13.png.
									// The path must be at least four characters long.
									if (mapobject.Tileset != null)
									{
										// Update path string.
										path = mapobject.Tileset;

										string tilePointer = (1 + mapobject.TileIndex.X).ToString() + (1 + mapobject.TileIndex.Y);
										path = path.Insert(path.Length - 4, tilePointer);
									}

									p.TextureRef = PresentatorHelpers.LoadTexture(path);
								}
							}

							// Draw Presentators.
							if (mapobject.DeathCheatTimer < 1)
							{
								// DeathCheatPresentator is one shared presentator: each object
								// whose DeathCheatTimer is below 1 moves it onto itself and
								// advances the timer, so when several qualify in a frame the last
								// one updated holds it. RenderingHasChanged is set before
								// recalculating because position and size were just copied from
								// this object.
								App.Singleton.MainPage.GameControl.MapControl.DeathCheatPresentator.Visible = true;
								App.Singleton.MainPage.GameControl.MapControl.DeathCheatPresentator.X = p.X;
								App.Singleton.MainPage.GameControl.MapControl.DeathCheatPresentator.Y = p.Y;
								App.Singleton.MainPage.GameControl.MapControl.DeathCheatPresentator.Width = p.Width;
								App.Singleton.MainPage.GameControl.MapControl.DeathCheatPresentator.Height = p.Height;
								App.Singleton.MainPage.GameControl.MapControl.DeathCheatPresentator.RenderingHasChanged = true;
								App.Singleton.MainPage.GameControl.MapControl.DeathCheatPresentator.CalculateFinalDrawCoordinates(ScaleFactor, backBufferWidth, backBufferHeight);
								App.Singleton.MainPage.GameControl.MapControl.DeathCheatPresentator.Scale = App.Singleton.MainPage.GameControl.StarScaleAnimator.Scale - 0.2f;

								mapobject.DeathCheatTimer += elapsedTime;
							}

							// Same pattern for the shared MagicResistPresentator driven by
							// MagicResistCheatTimer.
							if (mapobject.MagicResistCheatTimer < 1)
							{
								App.Singleton.MainPage.GameControl.MapControl.MagicResistPresentator.Visible = true;
								App.Singleton.MainPage.GameControl.MapControl.MagicResistPresentator.X = p.X;
								App.Singleton.MainPage.GameControl.MapControl.MagicResistPresentator.Y = p.Y;
								App.Singleton.MainPage.GameControl.MapControl.MagicResistPresentator.Width = p.Width;
								App.Singleton.MainPage.GameControl.MapControl.MagicResistPresentator.Height = p.Height;
								App.Singleton.MainPage.GameControl.MapControl.MagicResistPresentator.RenderingHasChanged = true;
								App.Singleton.MainPage.GameControl.MapControl.MagicResistPresentator.CalculateFinalDrawCoordinates(ScaleFactor, backBufferWidth, backBufferHeight);
								App.Singleton.MainPage.GameControl.MapControl.MagicResistPresentator.Scale = App.Singleton.MainPage.GameControl.StarScaleAnimator.Scale - 0.2f;

								mapobject.MagicResistCheatTimer += elapsedTime;
							}

							// Hidden objects are made invisible except in the editor; the
							// fog-of-war check below can still hide the rest.
							if (mapobject.IsHidden && AppData.State != AppState.Editor)
							{
								p.Visible = false;
							}
							else
							{
								p.Visible = true;
							}

							// Fog of war: a multi-cell object stays visible if any cell of its
							// footprint is discovered, so a 2x2 object with one discovered cell is
							// still drawn. This check can only turn p.Visible off.
							if (mapobject.MapAreaRef.TilesDiscovered != null)
							{
								bool discovered = false;

								for (int j2 = 0; j2 < mapobject.Size.Y; j2++)
								{
									for (int i2 = 0; i2 < mapobject.Size.X; i2++)
									{
										int tileRelativeIndexHead = AppHelpers.GetSingleMapRelativeIndex(mapobject.Position + new GridCell(i2, j2), mapobject.MapAreaRef);

										if (mapobject.MapAreaRef.TilesDiscovered[tileRelativeIndexHead]) discovered = true;
									}
								}

								if (!discovered) p.Visible = false;
							}

							// Opacity is set only in game mode for visible sprites; disarmed
							// objects are fixed at 0.4, overriding any running OpacityAnimation.
							if (AppData.State == AppState.Game && p.Visible)
							{
								// Opacity animation.
								if (mapobject.IsDisarmed)
								{
									p.Opacity = 0.4f;
								}
								else if (mapobject.OpacityAnimation.HasValue)
								{
									p.Opacity = mapobject.OpacityAnimation.Value;
								}
								else
								{
									p.Opacity = 1;
								}
							}

							// WEAPON & SHIELD RENDERING
							if (mapobject.PrimaryWeaponPresentator != null)
							{
								// These writes assume the attack and shield presentators exist
								// whenever the weapon one does, the same pairing Add relies on.
								if (!p.Visible || mapobject.IsDead)
								{
									mapobject.PrimaryWeaponPresentator.Visible = false;
									mapobject.PrimaryWeaponAttackPresentator.Visible = false;
									mapobject.PrimaryShieldPresentator.Visible = false;
								}
								else
								{
									// Outside the battle attack, result and hurt states the idle
									// weapon shows and the attack and shield sprites hide; during
									// those states this block leaves their visibility unchanged.
									if (AppData.Session.State != InGameStateId.BattleAttack && AppData.Session.State != InGameStateId.BattleResult && AppData.Session.State != InGameStateId.BattleShowHurt)
									{
										mapobject.PrimaryWeaponPresentator.Visible = true;

										mapobject.PrimaryWeaponAttackPresentator.Visible = false;
										mapobject.PrimaryShieldPresentator.Visible = false;
									}

									// Blocking overrides the above in every state: the shield
									// shows in place of the weapon.
									if (mapobject.IsBlockingAttacksThisTurn && mapobject.PrimaryShieldPresentator != null)
									{
										MapobjectPresentator c = mapobject.Presentator;

										mapobject.PrimaryShieldPresentator.Visible = true;
										mapobject.PrimaryWeaponPresentator.Visible = false;
									}
								}
							}
						}
					}
				}
			}

			// Children are processed after this node's own layers, depth first.
			if (Children != null)
			{
				for (int i = 0; i < Children.Length; i++)
				{
					Children[i].Update(elapsedTime, elapsedTimeStart);
				}
			}
		}

		/// <summary>
		/// Takes a presentator, plus a map object's shield, weapon, spell-icon and health-bar
		/// presentators, out of the node holding it. Untagged presentators are removed only from
		/// this node's Effects list. A non-character missing from this node's layer list is
		/// searched for in all four children, so it is found even if its position changed after
		/// Add; characters are removed at the node the call starts on, where Add keeps them.
		/// Removing an absent item does nothing.
		/// </summary>
		public void Remove(MapobjectPresentator presentator)
		{
			MapObject mapobject = presentator.Tag as MapObject;

			if (mapobject == null)
			{
				DrawLayers[(int)MapLayerId.Effects].Remove(presentator);
			}
			else
			{
				if (Children != null && mapobject.Type != MapObjectType.Character && !DrawLayers[(int)mapobject.Layer].Contains(presentator))
				{
					for (int i = 0; i < Children.Length; i++)
					{
						Children[i].Remove(presentator);
					}
				}
				else
				{
					// Both branches use the same list, since the first needs Layer to be Floor.
					if (mapobject.Layer == MapLayerId.Floor && mapobject.AtlasImage != null)
					{
						DrawLayers[(int)MapLayerId.Floor].Remove(presentator);
					}
					else
					{
						DrawLayers[(int)mapobject.Layer].Remove(presentator);
					}

					// Handle primtives.
					if (mapobject.PrimaryShieldPresentator != null)
					{
						// Attachments are removed from this same node, where Add placed them
						// beside their owner.
						DrawLayers[(int)MapLayerId.Shields].Remove(mapobject.PrimaryShieldPresentator);
						DrawLayers[(int)MapLayerId.Weapons].Remove(mapobject.PrimaryWeaponPresentator);
						DrawLayers[(int)MapLayerId.Weapons].Remove(mapobject.PrimaryWeaponAttackPresentator);
					}

					// Handle character spells.
					if (mapobject.SpellIconPresentators != null)
					{
						for (int i = 0; i < mapobject.SpellIconPresentators.Length; i++)
						{
							DrawLayers[(int)MapLayerId.Effects].Remove(mapobject.SpellIconPresentators[i]);
						}
					}

					// Handle healthbars.
					if (mapobject.HealthBarPresentators != null)
					{
						for (int i = 0; i < mapobject.HealthBarPresentators.Length; i++)
						{
							DrawLayers[(int)MapLayerId.Healthbars].Remove(mapobject.HealthBarPresentators[i]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Moves a presentator to the start (true) or end (false) of its layer list in the node
		/// holding it, using the same descent as Remove, and moves its attachments in their own
		/// lists the same way. Untagged presentators always go to the front of this node's Effects
		/// list, whatever the flag.
		/// </summary>
		public void SetDrawOrderAs(MapobjectPresentator presentator, bool firstTrueOrLastFalse)
		{
			MapObject mapobject = presentator.Tag as MapObject;

			if (mapobject == null)
			{
				// First remove from old place...
				DrawLayers[(int)MapLayerId.Effects].Remove(presentator);
				DrawLayers[(int)MapLayerId.Effects].Insert(0, presentator);
			}
			else
			{
				if (Children != null && mapobject.Type != MapObjectType.Character && !DrawLayers[(int)mapobject.Layer].Contains(presentator))
				{
					for (int i = 0; i < Children.Length; i++)
					{
						Children[i].SetDrawOrderAs(presentator, firstTrueOrLastFalse);
					}
				}
				else if (mapobject.Type == MapObjectType.Character || DrawLayers[(int)mapobject.Layer].Contains(presentator))
				{
					// Reached for characters or objects found in this node's list; a non-character
					// missing from a leaf matches neither branch and nothing happens.
					if (mapobject.Layer == MapLayerId.Floor && mapobject.AtlasImage != null)
					{
						DrawLayers[(int)MapLayerId.Floor].Remove(presentator);

						if (firstTrueOrLastFalse)
						{
							DrawLayers[(int)MapLayerId.Floor].Insert(0, presentator);
						}
						else
						{
							DrawLayers[(int)MapLayerId.Floor].Add(presentator);
						}
					}
					else
					{
						DrawLayers[(int)mapobject.Layer].Remove(presentator);

						if (firstTrueOrLastFalse)
						{
							DrawLayers[(int)mapobject.Layer].Insert(0, presentator);
						}
						else
						{
							DrawLayers[(int)mapobject.Layer].Add(presentator);
						}
					}

					// Handle primtives.
					if (mapobject.PrimaryShieldPresentator != null)
					{
						DrawLayers[(int)MapLayerId.Shields].Remove(mapobject.PrimaryShieldPresentator);
						DrawLayers[(int)MapLayerId.Weapons].Remove(mapobject.PrimaryWeaponPresentator);
						DrawLayers[(int)MapLayerId.Weapons].Remove(mapobject.PrimaryWeaponAttackPresentator);

						// Each Insert at 0 lands in front of the previous one, so moving to the
						// front leaves the attack presentator ahead of the weapon, and array items
						// such as health bars a, b, c end up as c, b, a.
						if (firstTrueOrLastFalse)
						{
							DrawLayers[(int)MapLayerId.Shields].Insert(0, mapobject.PrimaryShieldPresentator);
							DrawLayers[(int)MapLayerId.Weapons].Insert(0, mapobject.PrimaryWeaponPresentator);
							DrawLayers[(int)MapLayerId.Weapons].Insert(0, mapobject.PrimaryWeaponAttackPresentator);
						}
						else
						{
							DrawLayers[(int)MapLayerId.Shields].Add(mapobject.PrimaryShieldPresentator);
							DrawLayers[(int)MapLayerId.Weapons].Add(mapobject.PrimaryWeaponPresentator);
							DrawLayers[(int)MapLayerId.Weapons].Add(mapobject.PrimaryWeaponAttackPresentator);
						}
					}

					// Handle character spells.
					if (mapobject.SpellIconPresentators != null)
					{
						for (int i = 0; i < mapobject.SpellIconPresentators.Length; i++)
						{
							DrawLayers[(int)MapLayerId.Effects].Remove(mapobject.SpellIconPresentators[i]);

							if (firstTrueOrLastFalse)
							{
								DrawLayers[(int)MapLayerId.Effects].Insert(0, mapobject.SpellIconPresentators[i]);
							}
							else
							{
								DrawLayers[(int)MapLayerId.Effects].Add(mapobject.SpellIconPresentators[i]);
							}
						}
					}

					// Handle healthbars.
					if (mapobject.HealthBarPresentators != null)
					{
						for (int i = 0; i < mapobject.HealthBarPresentators.Length; i++)
						{
							DrawLayers[(int)MapLayerId.Healthbars].Remove(mapobject.HealthBarPresentators[i]);

							if (firstTrueOrLastFalse)
							{
								DrawLayers[(int)MapLayerId.Healthbars].Insert(0, mapobject.HealthBarPresentators[i]);
							}
							else
							{
								DrawLayers[(int)MapLayerId.Healthbars].Add(mapobject.HealthBarPresentators[i]);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Places a presentator in the tree. Untagged ones go to this node's Effects list. Map
		/// objects stop here if this node is a leaf, if they are characters, or if no child fully
		/// holds their footprint; otherwise the call recurses into the first child that does. Where
		/// it stops, the presentator and its shield, weapon, spell-icon and health-bar presentators
		/// join this node's lists and get DrawLayerRef set.
		/// </summary>
		public void Add(MapobjectPresentator presentator)
		{
			bool isFinalResult = false;

			// This function uses recursion.
			MapObject mapobject = presentator.Tag as MapObject;

			if (mapobject == null)
			{
				DrawLayers[(int)MapLayerId.Effects].Add(presentator);
				presentator.DrawLayerRef = DrawLayers[(int)MapLayerId.Effects];
			}
			else
			{
				// Check if this is a leaf or not.
				if (Children == null)
				{
					isFinalResult = true;
				}
				else
				{
					// ------------------------------------------------
					// This is characters. Characters ALWAYS end at the root.
					// ------------------------------------------------
					if (mapobject.Type == MapObjectType.Character)
					{
						isFinalResult = true;
					}
					else
					{
						// ------------------------------------------------
						// Non-character.
						// Check if the tile object can be put in a child tree or if it has to remain in the root.
						// ------------------------------------------------
						float width = mapobject.Size.X;
						// Footprint is Size in cells, with each positive RenderSize component
						// taking its place.
						float height = mapobject.Size.Y;

						if (mapobject.RenderSize.X > 0)
							width = mapobject.RenderSize.X;

						if (mapobject.RenderSize.Y > 0)
							height = mapobject.RenderSize.Y;

						float mapobjectLeft = mapobject.Position.X;
						float mapobjectTop = mapobject.Position.Y;
						float mapobjectRight = mapobject.Position.X + width;
						float mapobjectBottom = mapobject.Position.Y + height;

						// Go through each child.
						bool hasAddedToChildren = false;

						for (int i = 0; i < Children.Length; i++)
						{
							// Containment is inclusive on all sides and the first matching child
							// in index order wins. Example with children split at X 4: an object
							// at X 3 with width 2 ends at 5, fits neither the 0-4 nor the 4-9
							// children and stays here, while one at X 4 with width 1 goes to a
							// right-hand child.
							if (mapobjectLeft >= Children[i].X && mapobjectTop >= Children[i].Y && mapobjectRight <= Children[i].X + Children[i].Width && mapobjectBottom <= Children[i].Y + Children[i].Height)
							{
								hasAddedToChildren = true;

								Children[i].Add(presentator);

								break;
							}
						}

						// ------------------------------------------------
						// If the mapobject could not be placed in a child, put it here in the parent node.
						// This is known as a "spanning node", because it "spans" across the origin of the tree, which
						// cannot be placed inside a child node, only parent nodes.
						// ------------------------------------------------
						if (!hasAddedToChildren)
						{
							isFinalResult = true;
						}
					}
				}
			}

			// Since we're putting mapobjects here, store the draw-layer in the presentators.
			if (isFinalResult)
			{
				if (mapobject.Layer == MapLayerId.Floor && mapobject.AtlasImage != null)
				{
					presentator.DrawLayerRef = DrawLayers[(int)MapLayerId.Floor];
				}
				else
				{
					presentator.DrawLayerRef = DrawLayers[(int)mapobject.Layer];
				}

				// DrawLayerRef is set before the add, so the presentator records the list of the
				// node it ended up in.
				presentator.DrawLayerRef.Add(presentator);

				// Add primtives.
				if (mapobject.PrimaryShieldPresentator != null)
				{
					// Attachments join this node too, so Remove and SetDrawOrderAs find them
					// beside their owner.
					DrawLayers[(int)MapLayerId.Shields].Add(mapobject.PrimaryShieldPresentator);
					DrawLayers[(int)MapLayerId.Weapons].Add(mapobject.PrimaryWeaponPresentator);
					DrawLayers[(int)MapLayerId.Weapons].Add(mapobject.PrimaryWeaponAttackPresentator);

					mapobject.PrimaryShieldPresentator.DrawLayerRef = DrawLayers[(int)MapLayerId.Shields];
					mapobject.PrimaryWeaponPresentator.DrawLayerRef = DrawLayers[(int)MapLayerId.Weapons];
					mapobject.PrimaryWeaponAttackPresentator.DrawLayerRef = DrawLayers[(int)MapLayerId.Weapons];
				}

				// Add character spells.
				if (mapobject.SpellIconPresentators != null)
				{
					for (int i = 0; i < mapobject.SpellIconPresentators.Length; i++)
					{
						DrawLayers[(int)MapLayerId.Effects].Add(mapobject.SpellIconPresentators[i]);
						mapobject.SpellIconPresentators[i].DrawLayerRef = DrawLayers[(int)MapLayerId.Effects];
					}
				}

				// Add healthbars.
				if (mapobject.HealthBarPresentators != null)
				{
					for (int i = 0; i < mapobject.HealthBarPresentators.Length; i++)
					{
						DrawLayers[(int)MapLayerId.Healthbars].Add(mapobject.HealthBarPresentators[i]);
						mapobject.HealthBarPresentators[i].DrawLayerRef = DrawLayers[(int)MapLayerId.Effects];
					}
				}
			}
		}
	}
}
