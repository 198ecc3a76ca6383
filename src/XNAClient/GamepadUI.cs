using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;


namespace XNAClient
{
    /// <summary>
    /// The GamepadUI is an interface layer between the gamepad inputs and the different UI layers that can be active.
    /// Only 1 ui layer can be active at once.
    /// The UI Layers are: main menu, in game hud, village hud, village dialogue, in game cutscene (intro), in game cutscene (outro) [and prob more layers?]
    /// </summary>
    public abstract class GamepadUI
    {
        /// <summary>
        /// Setting a GamePadUI must not pass null, because DeactivateAll is called on the new value
        /// straight away.
        /// </summary>
        public static GamepadUI ActiveUI
        {
            get { return activeUI; }
            set
            {
                // Assigning the UI that is already active only clears its highlights.
                // OnUIDeactivated and the reset to index 0 run only when switching from a
                // different, non-null UI. The very first assignment therefore keeps whatever index
                // the UI already had.
                LastActiveUI = activeUI;
                activeUI = value;
                activeUI.DeactivateAll();

                if (LastActiveUI != null && LastActiveUI != activeUI)
                {
                    LastActiveUI.OnUIDeactivated();

                    if (activeUI.DefaultToZeroIndexOnActivate)
                        activeUI.Activate(0);
                }
            }
        }
        private static GamepadUI activeUI;
        public static GamepadUI LastActiveUI;

        public bool UseLeftRightNavigator = false;
        public Color HighlightColor = Color.FromArgb(255, 255, 128, 0);
        protected bool DefaultToZeroIndexOnActivate = true;
        private int mGamePadSelectedIndex = 0;
        public List<UIElement> Elements = new List<UIElement>();

        public int GamePadSelectedIndex { get { return mGamePadSelectedIndex; } set { mGamePadSelectedIndex = value; } }

        /// <summary>
        /// Clamps at the last element instead of wrapping. An empty list ends at index 0. If any
        /// element is visible, hidden ones are skipped by recursing. A hidden last element makes it
        /// step back instead, so with three elements and the third hidden, moving from 1 ends on 1
        /// again.
        /// </summary>
        public void IncrementPadIndex()
        {
            GamePadSelectedIndex++;

            // Math.Max keeps an empty list at index 0 rather than -1.
            if (GamePadSelectedIndex >= Elements.Count)
                GamePadSelectedIndex = Math.Max(0, Elements.Count - 1);

            //ignore elements marked as hidden so the hidden element isnt used on those cutscene scenarios...
            if (Elements.Any(e => e.IsVisible()))
            {
                if (Elements[GamePadSelectedIndex].IsVisible() == false)
                {
                    if (GamePadSelectedIndex == Elements.Count - 1)
                        DecrementPadIndex();
                    else
                        IncrementPadIndex();
                }
            }
        }

        public virtual void OnUIDeactivated() { }

        /// <summary>
        /// Mirrors IncrementPadIndex. It clamps at 0 and, if index 0 is hidden, steps forward
        /// instead.
        /// </summary>
        public void DecrementPadIndex()
        {
            GamePadSelectedIndex--;

            if (GamePadSelectedIndex < 0)
                GamePadSelectedIndex = 0;

            //ignore elements marked as hidden so the hidden element isnt used on those cutscene scenarios...
            if (Elements.Any(e => e.IsVisible()))
            {
                if (Elements[GamePadSelectedIndex].IsVisible() == false)
                {
                    if (GamePadSelectedIndex == 0)
                        IncrementPadIndex();
                    else
                        DecrementPadIndex();
                }
            }
        }

        //un highlights all uiElements, used before highlighting again
        public void DeactivateAll()
        {
            for (int i = 0; i < Elements.Count; i++)
            {
                OnDehighlight(Elements[i]);
            }
        }

        //makes specified element active
        public void Activate(int index)
        {
            // The index is not range-checked. Any value outside 0..Count-1 throws when the list is
            // not empty.
            GamePadSelectedIndex = index;

            if (Elements.Count > 0)
                OnHighlight(Elements[GamePadSelectedIndex]);
        }

        public virtual void OnHighlight(UIElement element)
        {
            element.IsHighlighted = true;
            element.HighlightedColor = HighlightColor;
        }
        public virtual void OnDehighlight(UIElement element)
        {
            element.IsHighlighted = false;
        }

        /// <summary>
        /// The navigation methods only change the index. This per-frame clear and re-highlight is
        /// what moves the visible highlight to follow it.
        /// </summary>
        public virtual void Update(float elapsedTime, float elapsedTimeStart)
        {
            DeactivateAll();

            if (Elements.Count > 0)
            {
                UIElement activeElement = Elements[GamePadSelectedIndex];
                OnHighlight(Elements[GamePadSelectedIndex]);
            }
        }

        /// <summary>
        /// Moves at most one step per call. Left (or up) wins over right (or down) when both are
        /// reported.
        /// </summary>
        public virtual void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart)
        {
            if (UseLeftRightNavigator)
            {
                if (gamePad.HasUIMovementLeft())
                    DecrementPadIndex();
                else if (gamePad.HasUIMovementRight())
                    IncrementPadIndex();
            }
            else
            {
                if (gamePad.HasUIMovementUp())
                    DecrementPadIndex();
                else if (gamePad.HasUIMovementDown())
                    IncrementPadIndex();
            }
        }
    }
}
