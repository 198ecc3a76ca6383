/*
 * Plain data holder that pairs a map object with a color and a show-name flag.
 */
namespace DarkQuestSilverlight.Controls
{
    public class HighlightObjectData
    {
        public MapObject MapObject;
        public System.Windows.Controls.Color Color; 
        public bool ShowName;
    }
}
