using System.Windows.Controls;

namespace DarkQuestSilverlight.Controls
{
    // Panel in GameControl.xaml holding the in-game popups (EncyclopediaGrid); PresentatorFunctions casts EncyclopediaGrid.Parent to it.
    public class PausePopupsControl : Grid
    {
    }
}
