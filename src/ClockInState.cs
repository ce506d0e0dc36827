namespace TMSApp
{
    /// <summary>
    /// The steps of ClockInPage; SetState shows only what each step needs.
    /// </summary>
    public enum ClockInState
    {
        SelectWorker,
        Loading,
        WorkerSelected,
        Submitting
    }
}
