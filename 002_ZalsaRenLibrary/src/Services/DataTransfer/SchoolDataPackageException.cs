/*
 * Sealed exception that carries only a caller-supplied message and no inner exception.
 */
namespace ZalsaRen.Library.Services.DataTransfer;

public sealed class SchoolDataPackageException : Exception
{
    public SchoolDataPackageException(string message) : base(message) { }
}
