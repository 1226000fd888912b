/*
 * Builds the link that a sample's QR code carries. For and ForReceipt each fill a DocumentStamp
 * describing the sample and have DocumentCode.Encode encode it with Key. VerificationLink.For then
 * joins that code to the BaseUrl of a newly created DocumentVerificationOptions. For places the
 * subject inside the sample school's id block through SchoolIdPartition.BlockLow, while ForReceipt
 * stamps the receipt number as given. Both stamp today's date, so the same sample's link changes
 * from one day to the next.
 */
using System;
using System.Linq;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Verification;

namespace ZalsaRen.Windows.Reporting.Documents;

/// <summary>A signed verification link for a sample document, so the QR code points at a real check.</summary>
internal static class SampleVerification
{
    // A fixed key is fine for previews — the samples are never issued for real.
    private static readonly byte[] Key = Enumerable.Repeat((byte)0x5a, 32).ToArray();

    /// <summary>
    /// The school id every sample is stamped with. BlockLow of it is also the base added to the
    /// subject and to the fixed ids, so For with subject 7 stamps BlockLow(1) + 7 as the subject.
    /// </summary>
    private const long SampleSchool = 1;

    /// <summary>A signed link for one sample against the given subject id.</summary>
    public static string For(VerifiableDocument kind, long subject, long headline) =>
        VerificationLink.For(
            new DocumentVerificationOptions().BaseUrl,
            DocumentCode.Encode(
                new DocumentStamp(
                    kind,
                    1,
                    SampleSchool,
                    SchoolIdPartition.BlockLow(SampleSchool) + subject,
                    SchoolIdPartition.BlockLow(SampleSchool) + 20_000_002,
                    DateOnly.FromDateTime(DateTime.Today),
                    headline),
                Key));

    /// <summary>A signed link for a financial sample, keyed by its receipt number.</summary>
    public static string ForReceipt(VerifiableDocument kind, long receiptNumber, long amount) =>
        VerificationLink.For(
            new DocumentVerificationOptions().BaseUrl,
            DocumentCode.Encode(
                new DocumentStamp(
                    kind,
                    1,
                    SampleSchool,
                    receiptNumber,
                    SchoolIdPartition.BlockLow(SampleSchool) + 30_000_001,
                    DateOnly.FromDateTime(DateTime.Today),
                    amount),
                Key));
}
