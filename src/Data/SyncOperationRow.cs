using SQLite;

namespace VelteTec.Mobile.Data;

/// <summary>
/// One change queued on the device until SyncEngine pushes it. Status is Pending, Syncing, Synced or
/// Failed; photo and signature bytes stay in LocalFilePath.
/// </summary>
public sealed class SyncOperationRow
{
    [PrimaryKey] public string OperationId { get; set; } = "";
    public string Type { get; set; } = "";
    public string WorkOrderId { get; set; } = "";
    public string? PayloadJson { get; set; }
    public string? LocalFilePath { get; set; }
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    public string Status { get; set; } = "Pending";
    public int Attempts { get; set; }
    public string? Error { get; set; }
    public DateTime? NextAttemptAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
