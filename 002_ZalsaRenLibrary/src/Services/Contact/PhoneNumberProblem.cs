/*
 * The single problem a phone-number normalization can report; None means the number is valid.
 */
namespace ZalsaRen.Library.Services.Contact;

public enum PhoneNumberProblem
{
    None,
    Required,
    Invalid,
    WrongLength,
}
