/*
 * Holds one import structure problem, with value equality from the record, and prints it as one
 * line.
 */
namespace ZalsaRen.Library.Services.DataTransfer;

/// <summary>Một lỗi cấu trúc trong 1 sheet của file import.</summary>
public sealed record StructureProblem(string Sheet, int Row, string Message)
{
    /// <summary>
    /// Sheet "Lop", Row 4, Message "Empty" yields "Lop row 4: Empty".
    /// </summary>
    public override string ToString() => $"{Sheet} row {Row}: {Message}";
}
