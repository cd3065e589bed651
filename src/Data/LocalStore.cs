/*
 * Reads and writes the signed-in user's cached orders, the pull sync token and the queue of
 * pending changes. Each call asks LocalDatabase for its current connection through DbAsync, so
 * after a user switch it works on the new user's file. Orders are stored whole as JSON, with a few
 * copied columns used only to filter and sort. Reads deserialize that JSON with ApiClient's
 * options.
 */
using System.Text.Json;
using SQLite;
using VelteTec.Mobile.Models;
using VelteTec.Mobile.Services;

namespace VelteTec.Mobile.Data;

/// <summary>
/// The signed-in user's cached orders, sync token and queue. Every call throws
/// InvalidOperationException while no user's store is open.
/// </summary>
public sealed class LocalStore
{
    /// <summary>
    /// The single SyncStateRow key under which the next pull token is kept.
    /// </summary>
    private const string TokenKey = "sync.token";
    private readonly LocalDatabase _database;

    public LocalStore(LocalDatabase database) => _database = database;

    /// <summary>
    /// Awaits any open still in progress, so a call made right after OpenAsync gets the new
    /// connection instead of failing.
    /// </summary>
    private async Task<SQLiteAsyncConnection> DbAsync() =>
        await _database.ConnectionAsync() ?? throw new InvalidOperationException("Nenhum usuário conectado. Entre novamente.");

    public async Task<string?> GetTokenAsync(CancellationToken cancellationToken = default) =>
        (await (await DbAsync()).FindAsync<SyncStateRow>(TokenKey))?.Value;

    public async Task ApplyPullAsync(IReadOnlyList<WorkOrderDetail> workOrders, string nextSyncToken, CancellationToken cancellationToken = default)
    {
        var db = await DbAsync();
        // Each pulled order replaces its cached row by Id. The token is written only after every
        // order is saved, so a failure partway leaves the old token in place.
        foreach (var order in workOrders)
            await SaveOrderAsync(order);
        await db.InsertOrReplaceAsync(new SyncStateRow { Key = TokenKey, Value = nextSyncToken });
    }

    /// <summary>
    /// Pending rows, and Syncing rows left by an interrupted push, oldest first; an automatic run
    /// skips rows whose back-off has not passed.
    /// </summary>
    public async Task<List<SyncOperationRow>> ListDueAsync(bool manual, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        var rows = await (await DbAsync()).Table<SyncOperationRow>()
            .Where(row => row.Status == "Pending" || row.Status == "Syncing")
            .OrderBy(row => row.CreatedAt).ToListAsync();
        // The back-off filter runs in memory after the query, and a manual run ignores
        // NextAttemptAt. A row due a minute from now is skipped automatically but returned on a
        // manual run.
        return rows.Where(row => manual || row.NextAttemptAt is null || row.NextAttemptAt <= now).ToList();
    }

    public async Task EnqueueAsync(SyncOperationRow row) => await (await DbAsync()).InsertAsync(row);

    public async Task UpdateQueueAsync(SyncOperationRow row, CancellationToken cancellationToken = default) =>
        await (await DbAsync()).UpdateAsync(row);

    public async Task<IReadOnlyList<SyncOperationRow>> ListQueueAsync(CancellationToken cancellationToken = default) =>
        await (await DbAsync()).Table<SyncOperationRow>().OrderByDescending(row => row.CreatedAt).ToListAsync();

    public async Task<(int Pending, int Failed)> CountsAsync(CancellationToken cancellationToken = default)
    {
        var table = (await DbAsync()).Table<SyncOperationRow>();
        // Syncing rows count as pending, matching what ListDueAsync picks up; Synced rows are in
        // neither count.
        return (await table.CountAsync(row => row.Status == "Pending" || row.Status == "Syncing"),
            await table.CountAsync(row => row.Status == "Failed"));
    }

    public async Task<WorkOrderDetail?> GetOrderAsync(Guid id)
    {
        // Rows are keyed by the Guid's default string form, the same form SaveOrderAsync writes.
        var row = await (await DbAsync()).FindAsync<WorkOrderRow>(id.ToString());
        return row is null ? null : JsonSerializer.Deserialize<WorkOrderDetail>(row.Json, ApiClient.Json);
    }

    public async Task SaveOrderAsync(WorkOrderDetail order) =>
        await (await DbAsync()).InsertOrReplaceAsync(new WorkOrderRow
        {
            Id = order.Id.ToString(),
            Number = order.Number,
            Status = order.Status,
            ScheduledDate = order.ScheduledDate?.ToString("yyyy-MM-dd"),
            ScheduledTime = order.ScheduledTime?.ToString("HH:mm"),
            Json = JsonSerializer.Serialize(order, ApiClient.Json)
        });

    /// <summary>
    /// Today's cached orders by time, then number; page is 1-based.
    /// </summary>
    public async Task<PagedResult<WorkOrderListItem>> ListTodayAsync(int page, int pageSize)
    {
        // Uses the device's local date, as the same yyyy-MM-dd text SaveOrderAsync writes, so
        // plain string equality matches the day.
        var today = DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd");
        var query = (await DbAsync()).Table<WorkOrderRow>().Where(row => row.ScheduledDate == today);
        // ScheduledTime is HH:mm text, so sorting it as a string is chronological. Page 2 with
        // pageSize 10 skips the first 10 rows.
        var rows = await query.OrderBy(row => row.ScheduledTime).ThenBy(row => row.Number)
            .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();
        return new PagedResult<WorkOrderListItem>(rows.Select(ToItem).ToArray(), await query.CountAsync());
    }

    /// <summary>
    /// The order the technician is on the way to or working on, if any.
    /// </summary>
    public async Task<WorkOrderListItem?> GetInProgressAsync()
    {
        var row = await (await DbAsync()).Table<WorkOrderRow>()
            .Where(row => row.Status == "ACaminho" || row.Status == "EmAtendimento")
            .OrderBy(row => row.ScheduledDate).FirstOrDefaultAsync();
        return row is null ? null : ToItem(row);
    }

    private static WorkOrderListItem ToItem(WorkOrderRow row) =>
        WorkOrderListItem.From(JsonSerializer.Deserialize<WorkOrderDetail>(row.Json, ApiClient.Json)!);
}
