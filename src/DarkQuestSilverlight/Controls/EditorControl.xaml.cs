/*
 * Exposes handlers for key input, mouse buttons, mouse movement and per-frame updates through
 * IUpdateVisuals and public methods, but every method body, the constructor's included, is empty,
 * so the control reacts to none of them.
 */
namespace DarkQuestSilverlight.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public partial class EditorControl : UserControl, IUpdateVisuals
    {
        public EditorControl()
        {
        }

        public void OnAppKeyDown(UnityEngine.KeyCode key)
        {

        }

        public void OnAppKeyUp(UnityEngine.KeyCode key)
        {

        }

        public void OnLeftButtonDown(MouseButtonEventArgs e)
        {

        }

        public void OnLeftButtonUp(MouseButtonEventArgs e)
        {
        }

        public void OnDoubleLeftButtonUp(MouseButtonEventArgs e)
        {
        }

        public void OnMouseMove(MouseButtonEventArgs e)
        {

        }

        public void OnRightButtonDown(MouseButtonEventArgs e)
        {
        }

        public void OnRightButtonUp(MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Both time arguments are ignored, so a frame update leaves the control unchanged.
        /// </summary>
        public void UpdateVisuals(float elapsed_time, float elapsed_time_start)
        {

        }
    }
}
