/*
 * Per-game rule choices: experience and gold ruleset ids plus two boolean party options.
 */
namespace DarkQuestSilverlight
{
    public class GameRuleset
    {
        public PartyExperienceAdvacementId ExperienceRuleset;
        public PartyGoldAdvacementId GoldRuleset;
        public bool SharedPartyMovement;
        public bool AutoselectNextCharacter;
    }
}
