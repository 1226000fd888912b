namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// One grade band: the score range it covers, the code that is printed for
/// it, and the remark that accompanies it.
/// </summary>
public sealed record RemarkBand(double From, double To, string Code, string Text);
