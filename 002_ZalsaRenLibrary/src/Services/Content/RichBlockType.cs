/*
 * The block kinds a RichDocument can hold; anything else is read as Paragraph.
 */
namespace ZalsaRen.Library.Services.Content;

public enum RichBlockType
{
    Paragraph,
    Heading,
    Bullets,
    Numbers,
    Quote,
}
