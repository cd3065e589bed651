/*
 * Immutable photo record pairing its own Id with a file Id, URL and creation time.
 */
namespace VelteTec.Mobile.Models;

public sealed record PhotoItem(Guid Id, Guid FileId, string Url, DateTime CreatedAt);
