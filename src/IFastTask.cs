namespace Quest.FastData
{
    /// <summary>
    /// A piece of work that runs for a while and can report its progress.
    /// </summary>
    public interface IFastTask
    {
        string Description { get; }

        bool CanCancel { get; }

        /// <summary>
        /// Gets the number of steps of the work, or -1 when it isn't known
        /// </summary>
        int TotalSteps { get; }

        bool Processing { get; }

        int FinishedSteps { get; }

        void Cancel();
    }
}
