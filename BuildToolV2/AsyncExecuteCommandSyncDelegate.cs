namespace BuildToolV2
{
    /// <summary>
    /// Callback shape for running a command asynchronously; the command goes in and its text
    /// output comes back.
    /// </summary>
    public delegate string AsyncExecuteCommandSyncDelegate(ref object cmdPromptProcess);
}
