/*
 * One entry of the function catalogue shown in the designer's help panel.
 */
namespace ZalsaRen.Windows.Reporting.Core.Expressions;

/// <summary>A function an expression may call: its name, how it is written and what it gives.</summary>
public sealed record FunctionInfo(string Name, string Signature, string Description);
