/*
 * Records for an API error body and for the sign-in response with its tokens and user.
 */
namespace VelteTec.Mobile.Models;

public sealed record ApiError(string Message, string? Code = null);
public sealed record UserDto(Guid Id, string Name, string Email, IReadOnlyList<string> Roles);
public sealed record AuthResponse(string AccessToken, string RefreshToken, UserDto User);
