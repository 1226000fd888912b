using System;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Reports;

/// <summary>
/// What an signatory's picture costs the database, and where it cannot be read back
/// (the old form's signature "anti-loss" rule): the client
/// re-encodes the drawn picture to PNG and fits it in <see cref="MaxImageBytes"/> before handing it here, and
/// protecting it is one device-identity seal over the exact bytes (the platform's
/// <c>ISecureStorage</c> seal) — so the server, and any other device's copy of the database or its backup,
/// holds an envelope it can store and pass on and not one it can show. The identity is the device's own, so
/// no account change and no new computer reads it. A record is sealed before its insert and on
/// <i>every</i> save: the signatory's form saved the
/// raw pixels straight into the row, and the first slice to edit a row this way has to seal it — otherwise
/// the editor would be the hole in the rule.
/// </summary>
public interface ISignatureImageProtector
{
    /// <summary>What a signatory's picture may weigh once re-encoded. The client shrinks the
    /// picture itself and re-encodes it to PNG ahead of <see cref="Protect"/>; the store refuses anything
    /// over this bound regardless, so a caller that skips that step fails in a named way rather than
    /// uploading an arbitrarily large body.</summary>
    int MaxImageBytes { get; }

    /// <summary>Re-encodes nothing itself: <paramref name="png"/> is already re-encoded PNG at
    /// <paramref name="width"/> × <paramref name="height"/>.
    /// Stores the envelope in <see cref="SchoolSignatory.Image"/> and leaves a value already present in
    /// <see cref="SchoolSignatory.ImageProtected"/> alone — one image one seal, re-sealed never.
    /// Over <see cref="MaxImageBytes"/>, non-PNG, or a picture already protected is an
    /// <c>ArgumentException</c>.</summary>
    void Protect(SchoolSignatory signatory, byte[] png, int width, int height);

    /// <summary>Empties both the bytes and the dimensions — "no picture" is absence, a zero
    /// <c>ImageProtected</c> means a picture whose dimensions are unknown.</summary>
    void ClearImage(SchoolSignatory signatory);

    /// <summary>The PNG bytes back on a device that holds the identity secret, or <c>false</c> where it
    /// doesn't — a device that cannot read the seal is told plainly instead of drawing nothing, so the
    /// screen can say the real reason.</summary>
    bool TryUnprotect(SchoolSignatory signatory, out byte[] png);
}
