/*
 * Defines the contract for UI objects that are advanced each frame through UpdateVisuals. They
 * receive keyboard input as UnityEngine.KeyCode and every mouse callback, OnMouseMove included, as
 * System.Windows.Controls.MouseButtonEventArgs.
 */
using System.Windows.Controls;

namespace DarkQuestSilverlight
{
    /// <summary>
    /// Used for objects that updates ui like character sheet, inventory, tavern interactions
    /// </summary>
    public interface IUpdateVisuals
    {
        void UpdateVisuals(float elapsed_time, float elapsed_time_start);

        void OnAppKeyDown(UnityEngine.KeyCode key);
        void OnAppKeyUp(UnityEngine.KeyCode key);
        void OnLeftButtonDown(System.Windows.Controls.MouseButtonEventArgs e);
        void OnLeftButtonUp(System.Windows.Controls.MouseButtonEventArgs e);
        void OnDoubleLeftButtonUp(System.Windows.Controls.MouseButtonEventArgs e);
        void OnRightButtonDown(System.Windows.Controls.MouseButtonEventArgs e);
        void OnRightButtonUp(System.Windows.Controls.MouseButtonEventArgs e);
        void OnMouseMove(System.Windows.Controls.MouseButtonEventArgs e);
    }
}
