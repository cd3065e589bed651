/*
 * Keeps a local queue of operations in step with a server: SynchronizeAsync runs only when
 * internet access is reported and no other SynchronizeAsync run holds the gate, then pushes queued
 * operations before pulling changed work orders. The push step marks due rows Syncing and sends
 * them in one request. It then records each operation's outcome on its row as Synced, Failed, or
 * Pending with a backed-off retry time. The pull step resumes from a stored sync token.
 */
using System.Text.Json;
using VelteTec.Mobile.Data;
using VelteTec.Mobile.Models;

namespace VelteTec.Mobile.Services;

public sealed class SyncEngine
{
    private readonly ApiClient _api;
    private readonly LocalStore _store;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncEngine(ApiClient api, LocalStore store)
    {
        _api = api;
        _store = store;
    }

    public async Task SynchronizeAsync(bool manual = false, CancellationToken cancellationToken = default)
    {
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            return;

        // A zero timeout means an overlapping call returns at once instead of waiting for the
        // running sync.
        if (!await _gate.WaitAsync(0, cancellationToken))
            return;

        try
        {
            // PushAsync rethrows transport failures, so a failed push leaves the try before
            // PullAsync runs.
            await PushAsync(manual, cancellationToken);
            await PullAsync(cancellationToken);
        }
        catch (HttpRequestException)
        {
        }
        catch (ApiException)
        {
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task PullAsync(CancellationToken cancellationToken = default)
    {
        var since = await _store.GetTokenAsync(cancellationToken);
        // With no stored token the whole set is pulled; otherwise the token is URL-escaped into
        // the since query.
        var path = string.IsNullOrWhiteSpace(since) ? "/sync/pull" : $"/sync/pull?since={Uri.EscapeDataString(since)}";
        var pull = await _api.GetAsync<PullResponse>(path, cancellationToken);
        // The next token is handed over with the work orders, so the following pull starts from
        // it.
        await _store.ApplyPullAsync(pull.WorkOrders, pull.NextSyncToken, cancellationToken);
    }

    private async Task PushAsync(bool manual, CancellationToken cancellationToken)
    {
        var due = await _store.ListDueAsync(manual, cancellationToken);
        if (due.Count == 0)
            return;

        var items = new List<SyncOperationItem>();
        foreach (var row in due)
        {
            // Each row is saved as Syncing before the request is sent.
            row.Status = "Syncing";
            await _store.UpdateQueueAsync(row, cancellationToken);
            items.Add(ToItem(row));
        }

        PushResponse response;
        try
        {
            response = await _api.PostAsync<PushResponse>("/sync/push", new PushRequest(items), cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or ApiException or TaskCanceledException)
        {
            // On a transport failure every due row goes back to Pending with one more attempt and
            // a new retry time.
            foreach (var row in due)
            {
                row.Status = "Pending";
                row.Attempts += 1;
                row.Error = "Sem rede. A fila tenta de novo.";
                row.NextAttemptAt = NextAttempt(row.Attempts);
                await _store.UpdateQueueAsync(row, cancellationToken);
            }
            throw;
        }

        foreach (var row in due)
        {
            var result = response.Results.FirstOrDefault(item => item.OperationId == Guid.Parse(row.OperationId));
            // Rows the response does not mention are retried later, and their existing error text
            // is kept.
            if (result is null)
            {
                row.Status = "Pending";
                row.Attempts += 1;
                row.NextAttemptAt = NextAttempt(row.Attempts);
                await _store.UpdateQueueAsync(row, cancellationToken);
                continue;
            }

            if (result.StatusCode is >= 200 and < 300)
            {
                row.Status = "Synced";
                row.Error = null;
                row.NextAttemptAt = null;
            }
            else if (result.Rejected || result.StatusCode == 409)
            {
                // A rejection or a 409 is final: the attempt count is left as is and no retry time
                // is set.
                row.Status = "Failed";
                row.Error = result.Message ?? "O servidor recusou esta ação.";
                row.NextAttemptAt = null;
            }
            else
            {
                row.Status = "Pending";
                row.Attempts += 1;
                row.Error = result.Message ?? "Falha ao sincronizar.";
                row.NextAttemptAt = NextAttempt(row.Attempts);
            }

            await _store.UpdateQueueAsync(row, cancellationToken);
        }
    }

    private static SyncOperationItem ToItem(SyncOperationRow row)
    {
        object? payload = string.IsNullOrWhiteSpace(row.PayloadJson)
            ? null
            : JsonSerializer.Deserialize<JsonElement>(row.PayloadJson, ApiClient.Json);

        string? contentBase64 = null;
        // An attached file is read whole and sent as base64; if the file is absent, no content is
        // sent.
        if (!string.IsNullOrWhiteSpace(row.LocalFilePath) && File.Exists(row.LocalFilePath))
            contentBase64 = Convert.ToBase64String(File.ReadAllBytes(row.LocalFilePath));

        return new SyncOperationItem(
            Guid.Parse(row.OperationId),
            row.Type,
            Guid.Parse(row.WorkOrderId),
            payload,
            contentBase64,
            row.FileName,
            row.ContentType);
    }

    private static DateTime NextAttempt(int attempts)
    {
        // Delay doubles from 30 seconds and is capped at 900: attempts 1, 2 and 5 give 30, 60 and
        // 480 seconds, and attempt 6 would give 960, so it is capped to 900.
        var seconds = Math.Min(30 * Math.Pow(2, Math.Max(0, attempts - 1)), 900);
        return DateTime.UtcNow.AddSeconds(seconds);
    }
}
