/*
 * Lists the UI languages; English, being zero, is the default.
 */
namespace ZalsaRen.Library.Models;

// Accepted UI languages.
public enum Language
{
    English,
    French,

    // Other names the desktop uses for the same two languages.
    En = English,
    Fr = French,
    Francais = French
}
