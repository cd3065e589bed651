/*
 * Same shape as a photo record, plus a signer name that may be null.
 */
namespace VelteTec.Mobile.Models;

public sealed record SignatureItem(Guid Id, Guid FileId, string Url, string? SignerName, DateTime CreatedAt);
