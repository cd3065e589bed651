namespace VelteTec.Mobile;

public static class TaskExtensions
{
    /// <summary>
    /// Runs a task from an event handler without awaiting it; a failure is dropped instead of
    /// crashing the app.
    /// </summary>
    public static async void SafeFireAndForget(this Task task)
    {
        try { await task; }
        catch (Exception) { }
    }
}
