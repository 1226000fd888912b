/*
 * Collects error and warning messages. Only errors make IsValid false, and BuildErrorMessage joins
 * just the errors, one per line.
 */
namespace ZalsaRen.Windows.Services.DemoData;

/// <summary>
/// Aggregated validation outcome. Errors are blocking; warnings do not abort the import.
/// </summary>
public sealed class ValidationResult
{
    private readonly List<string> _errors = new();
    private readonly List<string> _warnings = new();

    public bool IsValid => _errors.Count == 0;
    public IReadOnlyList<string> Errors => _errors;
    public IReadOnlyList<string> Warnings => _warnings;

    /// <summary>
    /// Returns the same instance so calls can be chained.
    /// </summary>
    public ValidationResult AddError(string message)
    {
        _errors.Add(message);
        return this;
    }

    public ValidationResult AddWarning(string message)
    {
        _warnings.Add(message);
        return this;
    }

    public string BuildErrorMessage() => string.Join(Environment.NewLine, _errors);

    public static ValidationResult Success() => new();
}
