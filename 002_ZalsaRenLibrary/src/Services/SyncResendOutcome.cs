namespace ZalsaRen.Library.Services;

/// <summary>Whether a resend went through, with a message for the user.</summary>
public sealed record SyncResendOutcome(bool Sent, string Message);
