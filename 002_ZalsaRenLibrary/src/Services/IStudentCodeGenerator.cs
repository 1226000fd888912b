/*
 * Declares the issuing of new student codes, one at a time or as a block for an import.
 */
namespace ZalsaRen.Library.Services
{
    public interface IStudentCodeGenerator
    {
        Task<string> GenerateAsync();
        Task<IReadOnlyList<string>> GenerateBatchAsync(int count);
    }
}
