/*
 * A text entry keyed by a string id.
 */
namespace DarkQuestSilverlight
{
    public class TextHeader
    {
        public string Id;
        public string Text;
    }
}
