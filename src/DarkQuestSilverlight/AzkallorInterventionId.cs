/*
 * Enumerates Azkallor intervention outcomes, from NothingHappens through health, gold, turn and
 * RiseDead effects, plus Custom and a closing Count.
 */
using System.Collections.Generic;

namespace DarkQuestSilverlight
{
    /// <summary>
    /// List of default Ids
    /// </summary>
    public enum AzkallorInterventionId
    {
        None = 0,
        NothingHappens,
        Lose1Health,
        Lose2Health,
        Gain1HealthPoint,
        LoseGold,
        LoseTurn,
        GainExtraAction,
        LoseTurnActions,
        RiseDead,
        Custom,
        Count,       
    }
}
