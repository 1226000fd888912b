/*
 * Lists the UI languages; English, being zero, is the default.
 */
namespace ZalsaRen.Library.Models;

// Accepted UI languages.
public enum Language
{
    English,
    French
}
