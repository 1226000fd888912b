/*
 * Positional record of one student's ids, code, name, class and option.
 */
namespace ZalsaRen.Windows.Reporting.Hosting;

public sealed record FormBStudentSource(
    long StudentId,
    long ClassId,
    string FullName,
    string StudentCode,
    string ClassName,
    string OptionName);
