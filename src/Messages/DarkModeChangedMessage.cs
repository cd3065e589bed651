using CommunityToolkit.Mvvm.Messaging.Messages;

namespace VelteTec.Mobile.Messages;

/// <summary>
/// Sent by App when the requested theme changes; the value is true for dark.
/// </summary>
public sealed class DarkModeChangedMessage(bool isDark) : ValueChangedMessage<bool>(isDark);
