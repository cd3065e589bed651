/*
 * Wraps the work-order API with an offline fallback. When the device reports internet, calls go to
 * the API and the returned order is cached in LocalStore. A transport failure falls back to the
 * cache. Offline, ChangeAsync queues a SyncOperationRow, copies any file into a queue folder and
 * applies the same change to the cached order. History and agenda are API-only.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using VelteTec.Mobile.Data;
using VelteTec.Mobile.Models;

namespace VelteTec.Mobile.Services;

/// <summary>
/// The work-order calls. Online, a change goes to the API and the returned order is cached; with no
/// network (or a transport failure) it is queued for SyncEngine, applied to the cached order and
/// returned, so the screen moves on. API errors (409, 422) still reach the caller.
/// </summary>
public sealed class WorkOrderService
{
    private readonly ApiClient _api;
    private readonly LocalStore _store;

    public WorkOrderService(ApiClient api, LocalStore store)
    {
        _api = api;
        _store = store;
    }

    /// <summary>
    /// Only full internet access counts; a captive or local-only connection is treated as offline.
    /// </summary>
    private static bool IsOnline => Connectivity.Current.NetworkAccess == NetworkAccess.Internet;

    /// <summary>
    /// Raised as a 503 ApiException, so view models catch it alongside the API's own errors.
    /// </summary>
    private static ApiException NoNetwork(string message = "Sem rede. Conecte-se e tente de novo.") =>
        new(HttpStatusCode.ServiceUnavailable, message);

    public async Task<WorkOrderDetail> GetAsync(Guid id)
    {
        if (IsOnline)
        {
            try
            {
                // Only a transport failure (HttpRequestException) falls through to the cache; any
                // other exception reaches the caller.
                var order = await _api.GetAsync<WorkOrderDetail>($"/work-orders/{id}");
                await _store.SaveOrderAsync(order);
                return order;
            }
            catch (HttpRequestException) { }
        }
        // An order never cached on this device has nothing to fall back on, so it fails with the
        // no-network error.
        return await _store.GetOrderAsync(id) ?? throw NoNetwork("Sem rede. Esta OS não está salva no aparelho.");
    }

    public Task<WorkOrderDetail> EnRouteAsync(Guid id, int version) =>
        ChangeAsync(id, SyncOperationTypes.EnRouteWorkOrder, $"/work-orders/{id}/en-route", new VersionRequest(version),
            order => order with { Status = "ACaminho" });

    public Task<WorkOrderDetail> StartAsync(Guid id, int version) =>
        ChangeAsync(id, SyncOperationTypes.StartWorkOrder, $"/work-orders/{id}/start", new VersionRequest(version),
            order => order with { Status = "EmAtendimento", StartedAt = DateTime.Now });

    public Task<WorkOrderDetail> CompleteAsync(Guid id, int version) =>
        ChangeAsync(id, SyncOperationTypes.CompleteWorkOrder, $"/work-orders/{id}/complete", new VersionRequest(version),
            order => order with { Status = "Concluida", CompletedAt = DateTime.Now });

    public Task<WorkOrderDetail> AddObservationAsync(Guid id, string text)
    {
        // One id goes into the request payload, the queue row and the locally added observation,
        // so all three match.
        var operationId = Guid.NewGuid();
        return ChangeAsync(id, SyncOperationTypes.AddObservation, $"/work-orders/{id}/observations",
            new ObservationRequest(text, operationId.ToString()),
            order => order with { Observations = [.. order.Observations ?? [], new ObservationItem(operationId, text, DateTime.Now, "")] },
            operationId);
    }

    public Task<WorkOrderDetail> AddExpenseAsync(Guid id, string category, decimal amount, DateOnly date, string? notes)
    {
        var operationId = Guid.NewGuid();
        return ChangeAsync(id, SyncOperationTypes.AddExpense, $"/work-orders/{id}/expenses",
            new ExpenseRequest(category, amount, date, notes, operationId.ToString()),
            order => order with { Expenses = [.. order.Expenses ?? [], new ExpenseItem(operationId, category, amount, date, notes, null)] },
            operationId);
    }

    public async Task<WorkOrderDetail> AddPhotoAsync(Guid id, Stream stream, string fileName, string contentType)
    {
        var operationId = Guid.NewGuid();
        // The stream is read into memory first: if the online attempt fails, the same bytes still
        // have to be written to the queue folder.
        var file = new QueuedFile(await ReadAllAsync(stream), fileName, contentType);
        return await ChangeAsync(id, SyncOperationTypes.AddPhoto, $"/work-orders/{id}/photos", null,
            order => order with { Photos = [.. order.Photos ?? [], new PhotoItem(operationId, operationId, file.LocalPath!, DateTime.Now)] },
            operationId, file);
    }

    public async Task<WorkOrderDetail> AddSignatureAsync(Guid id, Stream stream, string signerName, string fileName, string contentType)
    {
        var operationId = Guid.NewGuid();
        var file = new QueuedFile(await ReadAllAsync(stream), fileName, contentType, signerName);
        // The anonymous signerName payload is used only for the queue row. Online, the signer
        // travels as a multipart field instead.
        return await ChangeAsync(id, SyncOperationTypes.AddSignature, $"/work-orders/{id}/signature", new { signerName },
            order => order with { Signature = new SignatureItem(operationId, operationId, file.LocalPath!, signerName, DateTime.Now) },
            operationId, file);
    }

    public Task<PagedResult<WorkOrderListItem>> ListHistoryAsync(int page, int pageSize) =>
        ReadAsync(() => _api.GetAsync<PagedResult<WorkOrderListItem>>($"/work-orders/history?page={page}&pageSize={pageSize}"));

    public Task<AgendaResponse> GetAgendaAsync() => ReadAsync(() => _api.GetAsync<AgendaResponse>("/agenda"));

    /// <summary>
    /// API-only reads: a missing network reaches the view models as ApiException, the one they catch.
    /// </summary>
    private static async Task<T> ReadAsync<T>(Func<Task<T>> call)
    {
        // Fails at once when offline, and turns transport failures into the same no-network error.
        if (!IsOnline) throw NoNetwork();
        try { return await call(); }
        catch (HttpRequestException) { throw NoNetwork(); }
    }

    private async Task<WorkOrderDetail> ChangeAsync(Guid id, string type, string path, object? payload,
        Func<WorkOrderDetail, WorkOrderDetail> applyLocally, Guid? operationId = null, QueuedFile? file = null)
    {
        var opId = operationId ?? Guid.NewGuid();
        if (IsOnline)
        {
            try
            {
                var order = file is null
                    ? await _api.PostAsync<WorkOrderDetail>(path, payload)
                    : await _api.PostMultipartAsync<WorkOrderDetail>(path, () => file.ToContent(opId));
                await _store.SaveOrderAsync(order);
                return order;
            }
            catch (HttpRequestException) { }
        }

        // The cached copy is read before anything is queued, so an uncached order fails without
        // leaving a queue row or file behind.
        var cached = await _store.GetOrderAsync(id) ?? throw NoNetwork("Sem rede. Esta OS não está salva no aparelho.");
        var row = new SyncOperationRow
        {
            OperationId = opId.ToString(),
            Type = type,
            WorkOrderId = id.ToString(),
            PayloadJson = payload is null ? null : JsonSerializer.Serialize(payload, ApiClient.Json),
            CreatedAt = DateTime.UtcNow
        };
        if (file is not null)
        {
            var folder = Directory.CreateDirectory(Path.Combine(FileSystem.AppDataDirectory, "queue")).FullName;
            // The file is named after the operation id plus the original extension, so photo.jpg
            // is saved as the 32-digit opId followed by .jpg. LocalPath is set here, before
            // applyLocally reads it.
            file.LocalPath = row.LocalFilePath = Path.Combine(folder, $"{opId:N}{Path.GetExtension(file.FileName)}");
            await File.WriteAllBytesAsync(file.LocalPath, file.Bytes);
            row.FileName = file.FileName;
            row.ContentType = file.ContentType;
        }
        // The row is stored only after the file is written, so a queued photo or signature has its
        // bytes on disk.
        await _store.EnqueueAsync(row);
        // The server bumps Version once per change, so later queued changes carry the version it will have.
        var updated = applyLocally(cached) with { Version = cached.Version + 1 };
        // A cached order at Version 3 is saved as 4, so the next change the screen sends carries
        // 4.
        await _store.SaveOrderAsync(updated);
        return updated;
    }

    private static async Task<byte[]> ReadAllAsync(Stream stream)
    {
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private sealed record QueuedFile(byte[] Bytes, string FileName, string ContentType, string? SignerName = null)
    {
        public string? LocalPath { get; set; }

        /// <summary>
        /// A new body is built on every call, with the operation id as its own form field next to
        /// the file.
        /// </summary>
        public MultipartFormDataContent ToContent(Guid operationId)
        {
            var file = new ByteArrayContent(Bytes);
            file.Headers.ContentType = MediaTypeHeaderValue.Parse(ContentType);
            var content = new MultipartFormDataContent { { file, "file", FileName }, { new StringContent(operationId.ToString()), "operationId" } };
            if (SignerName is not null)
                content.Add(new StringContent(SignerName), "signerName");
            return content;
        }
    }

    /// <summary>
    /// Opens the address as a geo: query, which the platform hands to a maps app; a blank address
    /// does nothing.
    /// </summary>
    public static Task NavigateAsync(string? address) => string.IsNullOrWhiteSpace(address)
        ? Task.CompletedTask
        : Launcher.Default.OpenAsync(new Uri($"geo:0,0?q={Uri.EscapeDataString(address)}"));

    /// <summary>
    /// Keeps only digits and plus signs, so "(11) 2345-6789" dials 1123456789.
    /// </summary>
    public static Task CallAsync(string? phone) => string.IsNullOrWhiteSpace(phone)
        ? Task.CompletedTask
        : Launcher.Default.OpenAsync(new Uri($"tel:{new string(phone.Where(c => char.IsDigit(c) || c == '+').ToArray())}"));

    /// <summary>
    /// Keeps digits only, dropping a leading plus, since the wa.me link takes a bare number.
    /// </summary>
    public static Task WhatsAppAsync(string? number) => string.IsNullOrWhiteSpace(number)
        ? Task.CompletedTask
        : Launcher.Default.OpenAsync(new Uri($"https://wa.me/{new string(number.Where(char.IsDigit).ToArray())}"));
}
