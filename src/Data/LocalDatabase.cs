using SQLite;

namespace VelteTec.Mobile.Data;

/// <summary>
/// One SQLite file per user under the app's data folder, so a second user never sees the first
/// user's orders or queue.
/// </summary>
public sealed class LocalDatabase
{
    private Task<SQLiteAsyncConnection?> _open = Task.FromResult<SQLiteAsyncConnection?>(null);

    /// <summary>
    /// Waits for an open that is still running; null while no user's store is open.
    /// </summary>
    public Task<SQLiteAsyncConnection?> ConnectionAsync() => _open;

    public Task OpenAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var previous = _open;
        _open = OpenCoreAsync(previous, userId);
        return _open;
    }

    public async Task CloseAsync()
    {
        var previous = _open;
        _open = Task.FromResult<SQLiteAsyncConnection?>(null);
        if (await previous is { } connection)
            await connection.CloseAsync();
    }

    private static async Task<SQLiteAsyncConnection?> OpenCoreAsync(Task<SQLiteAsyncConnection?> previous, Guid userId)
    {
        if (await previous is { } old)
            await old.CloseAsync();
        var connection = new SQLiteAsyncConnection(Path.Combine(FileSystem.AppDataDirectory, $"veltetec-{userId:N}.db3"));
        await connection.CreateTablesAsync<WorkOrderRow, SyncOperationRow, SyncStateRow>();
        return connection;
    }
}

/// <summary>
/// A cached WorkOrderDetail as JSON, with the columns the Home queries filter and sort on.
/// </summary>
public sealed class WorkOrderRow
{
    [PrimaryKey] public string Id { get; set; } = "";
    public int Number { get; set; }
    public string Status { get; set; } = "";
    [Indexed] public string? ScheduledDate { get; set; }
    public string? ScheduledTime { get; set; }
    public string Json { get; set; } = "";
}

public sealed class SyncStateRow
{
    [PrimaryKey] public string Key { get; set; } = "";
    public string? Value { get; set; }
}
