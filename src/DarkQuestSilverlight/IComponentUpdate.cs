namespace DarkQuestSilverlight
{
    /// <summary>
    /// Used for animation system component and also for inventory items
    /// </summary>
    public interface IComponentUpdate
    {
        /// <summary>
        /// Each call passes both time values; implementers decide which one to use.
        /// </summary>
        void Update(float elapsed_time, float elapsed_time_start);
    }

    /// <summary>
    /// The setter is part of the contract, so callers may change the count.
    /// </summary>
    public interface IMovesRemaining
    {
        int MovesRemainingProperty
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Interface used by map object that requires to run a script one or multiple times
    /// Its a container alltough its name was not picked correctly for this purpose it makes things smaller
    /// </summary>
    public interface IScripts
    {
        AdvancedScript[] IScripts
        {
            get;
        }
    }
}
