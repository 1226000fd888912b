/*
 * Library jobs: verification codes for printed documents and their check, protected
 * signature images, the update check against the feed stand-in, school posts, phone numbers and the
 * hide-amounts preference.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.Updates;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Contact;
using ZalsaRen.Library.Services.Content;
using ZalsaRen.Library.Services.Licensing;
using ZalsaRen.Library.Services.Preferences;
using ZalsaRen.Library.Services.Reports;
using ZalsaRen.Library.Services.Updates;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Services.Updates;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Library;

/// <summary>
/// Each test builds its own LocalSchool or update feed and disposes of it through using, so no data
/// or files carry over from one test to the next.
/// </summary>
public class MiscTests
{
    /// <summary>
    /// Being a record, the snapshot has value equality, so the one read back from a verification
    /// can be compared whole with a new instance.
    /// </summary>
    private sealed record CardSnapshot(string Name, double Average);

    [Fact]
    public async Task DocumentCode_IsIssued_Verified_AndSupersededByAReprint()
    {
        using var db = new LocalSchool().WithClass();
        var verification = db.Get<IDocumentVerificationService>();
        var request = new DocumentIssueRequest(1, VerifiableDocument.ReportCard, Seeded.Alice, Seeded.Term, 3, 0, new CardSnapshot("Alice Abena", 14.0));
        var first = await verification.IssueAsync(request);

        Assert.Equal(48, first.Code.Length);
        Assert.EndsWith("/V/" + first.Code, first.Url); // upper case: the QR code's alphanumeric mode
        Assert.Equal(first.Url, verification.UrlFor(first.Code));
        Assert.StartsWith("<svg", QrSvg.Of(first.Url));
        var check = await verification.VerifyAsync(first.Url);
        Assert.Equal(VerificationOutcome.Confirmed, check.Outcome);
        Assert.Equal(new CardSnapshot("Alice Abena", 14.0), DocumentSnapshot.Read<CardSnapshot>(check.Issue!.Snapshot));

        // Issuing an unchanged request returns the existing code. Only a change such as a later
        // IssuedOn makes a new issue, and the earlier code then reports Superseded.
        Assert.Equal(first.Code, (await verification.IssueAsync(request)).Code); // the same document again
        var reprint = await verification.IssueAsync(request with { IssuedOn = DateOnly.FromDateTime(DateTime.Today).AddDays(1) });
        Assert.Equal(VerificationOutcome.Superseded, (await verification.VerifyAsync(first.Code)).Outcome);
        // The lower-cased reprint code still confirms, so the lookup ignores case.
        Assert.Equal(VerificationOutcome.Confirmed, (await verification.VerifyAsync(reprint.Code.ToLowerInvariant())).Outcome);
        // Character 20 becomes 'A', or 'B' if it already was 'A', so the length stays 48. The
        // result is Unverifiable.
        var forged = first.Code[..20] + (first.Code[20] == 'A' ? 'B' : 'A') + first.Code[21..];
        Assert.Equal(VerificationOutcome.Unverifiable, (await verification.VerifyAsync(forged)).Outcome);

        // "Alice" keeps its first three letters and the surname stays whole.
        Assert.Equal("Ali•••• Abena", VerificationPresentation.MaskName("Alice Abena"));
        // The date typed as dd/MM/yyyy unlocks; "601b" unlocks as the last four characters of
        // "TST012601B", matched without regard to case; a two-digit year does not match.
        Assert.True(VerificationPresentation.UnlockMatches("14/03/2012", new DateOnly(2012, 3, 14), "TST012601B"));
        Assert.True(VerificationPresentation.UnlockMatches("601b", null, "TST012601B"));
        Assert.False(VerificationPresentation.UnlockMatches("14/03/12", new DateOnly(2012, 3, 14), null));
        // Thousands are separated by no-break spaces, so 92500 reads as 92 500 FCFA.
        Assert.Equal("92\u00A0500\u00A0FCFA", VerificationPresentation.Money(92500));
    }

    [Fact]
    public async Task SignatureImage_IsStoredEncrypted_AndOnlyAnIntactOneComesBack()
    {
        using var db = new LocalSchool();
        var protector = new SignatureImageProtector(db.Get<IEncryptionService>());
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4, 5];
        var signatory = new SchoolSignatory { SchoolId = 1, Kind = "Signature", Name = "The Principal" };
        protector.Protect(signatory, png, 120, 40);
        // The stored cipher must not contain the image's plain base64 form.
        Assert.DoesNotContain(Convert.ToBase64String(png), signatory.ImageCipher);
        var signatories = db.Get<ISchoolSignatoryRepository>();
        // SaveAsync returns the id that GetAsync reads, so the round trip goes through the
        // repository.
        var stored = (await signatories.GetAsync(1, await signatories.SaveAsync(1, signatory)))!;

        Assert.True(protector.TryUnprotect(stored, out var back));
        Assert.Equal(png, back);
        Assert.Throws<ArgumentException>(() => protector.Protect(signatory, [1, 2, 3], 1, 1));
        // A digest that no longer matches the image makes TryUnprotect return false.
        stored.ImageSha256 = new string('0', 64);
        Assert.False(protector.TryUnprotect(stored, out _));
        // Once ClearImage runs, there is no image left to return.
        protector.ClearImage(stored);
        Assert.False(protector.TryUnprotect(stored, out _));
    }

    [Fact]
    public async Task Post_IsSanitised_Excerpted_AndGivenAFreeSlug()
    {
        using var db = new LocalSchool();
        var posts = db.Get<IPostService>();
        // The paragraph holds a javascript: link and an empty span, and the post service must
        // strip both.
        var body = new RichDocument
        {
            Blocks =
            [
                new RichBlock { Type = RichBlockType.Heading, Spans = [new RichSpan { Text = "Open day" }] },
                new RichBlock { Type = RichBlockType.Paragraph, Spans = [new RichSpan { Text = "Come and see", Href = "javascript:alert(1)" }, new RichSpan { Text = "" }] },
            ],
        };
        var first = await posts.CreateAsync(new Post { SchoolId = 1, Title = "Open Day!", PostType = "event", Visibility = "public", Status = PostStatuses.Draft }, body, 1);
        var second = await posts.CreateAsync(new Post { SchoolId = 1, Title = "Open day", PostType = "news", Visibility = "public", Status = PostStatuses.Published }, RichDocument.FromPlainText("Again"), 1);

        var stored = (await db.Get<IPostRepository>().GetPostByIdAsync(first))!;
        // The title "Open Day!" is lower-cased, with spaces becoming hyphens and the "!" dropped.
        // The excerpt joins the heading and paragraph texts with one space.
        Assert.Equal(("open-day", "Open day Come and see"), (stored.Slug, stored.Excerpt));
        var parsed = RichDocument.Parse(stored.Content);
        // The javascript: href is removed and the empty span dropped, leaving a single span.
        Assert.Null(parsed.Blocks[1].Spans.Single().Href);
        // "Open day" would also give "open-day", so the second post gets the free slug
        // "open-day-2".
        Assert.Equal("open-day-2", (await db.Get<IPostRepository>().GetPostByIdAsync(second))!.Slug);
        Assert.Equal(2, RichDocument.Parse("First\n\nSecond").Blocks.Count);
        // The first ten characters, "aaaaa bbbb", are kept and "…" is appended.
        Assert.Equal("aaaaa bbbb…", RichDocument.FromPlainText("aaaaa bbbbbbbbbbbbbbbbbbbb").Excerpt(10));

        // The first post was a Draft, so it only gets PublishedAtUtc here.
        await posts.SetStatusAsync(stored, PostStatuses.Published);
        Assert.NotNull((await db.Get<IPostRepository>().GetPostByIdAsync(first))!.PublishedAtUtc);
    }

    /// <summary>
    /// A Cameroonian number gains +237. A number typed with 00 keeps its own prefix, giving +229.
    /// The French leading 0 is dropped. Numbers that are too short or contain a letter give null.
    /// </summary>
    [Theory]
    [InlineData("CM", "6 70 00 00 00", "+237670000000")]
    [InlineData("CM", "00229 97 00 00 00", "+22997000000")]
    [InlineData("FR", "06 12 34 56 78", "+33612345678")]
    [InlineData("CM", "67000", null)]
    [InlineData("CM", "6700a", null)]
    public void PhoneNumbers_AreStoredInternationally(string country, string typed, string? expected)
    {
        var result = PhoneNumbers.Normalize(country, typed);
        Assert.Equal(expected, result.E164);
        // For rejected numbers, the display and link checks are skipped.
        if (expected is null) return;
        Assert.StartsWith("+" + result.Country.DialCode + " ", PhoneNumbers.Display(expected));
        // The link drops the leading "+" and writes the space in the text as %20.
        Assert.Equal("https://wa.me/" + expected[1..] + "?text=Hello%20you", PhoneNumbers.WhatsAppLink(expected, "Hello you"));
    }

    [Fact]
    public async Task HideAmounts_IsRemembered_AndMasksOnlyTheCoveredGroups()
    {
        using var db = new LocalSchool();
        var visibility = db.Get<ISummaryVisibility>();
        await visibility.LoadAsync(1, 1);
        // Before hiding is turned on, Mask returns its input unchanged.
        Assert.Equal("25 000", visibility.Mask("25 000"));
        await visibility.SetAsync(1, 1, hidden: true);
        await visibility.SetCoveredAsync(1, [SummaryGroup.Money, SummaryGroup.Staff], 1);
        Assert.Equal(visibility.MaskText, visibility.Mask("25 000"));
        // Students is not among the covered groups, so its figure passes through while hiding is
        // on.
        Assert.Equal("12", visibility.Mask("12", SummaryGroup.Students));

        // Clear empties only the loaded state. LoadAsync then brings back hidden and the covered
        // groups, which shows both were saved.
        visibility.Clear();
        Assert.False(visibility.IsHidden(SummaryGroup.Money));
        await visibility.LoadAsync(1, 1);
        Assert.True(visibility.IsHidden(SummaryGroup.Staff));
        Assert.False(visibility.IsHidden(SummaryGroup.Students));
    }

    [Fact]
    public async Task Update_WithABadChecksumOrAnUntrustedFeed_Fails_AndTheManifestDecidesWhatIsOffered()
    {
        using var feed = new UpdateFeed();
        var downloads = Path.Combine(StubServer.NewFolder(), "updates");
        // Builds a coordinator for one manifest on the feed, using the given HTTP client, with the
        // running version fixed at 9.0.0.0.
        UpdateCoordinator Coordinator(string manifest, HttpClient client)
        {
            var settings = new UpdateSettings { Enabled = true, FeedUrl = feed.Url + "/" + manifest, DownloadDirectory = downloads, MaxKilobytesPerSecond = 0 };
            return new UpdateCoordinator(new UpdateService(client, settings, () => new ReleaseVersion(9, 0, 0, 0)), new UpdateDownloader(client, settings), new WindowsUpdateInstaller());
        }

        // A download whose checksum is wrong ends in Failed.
        Assert.Equal(UpdateStage.Failed, (await Coordinator("bad.json", feed.Trusting).CheckAndFetchAsync()).Stage);
        using var untrusting = new HttpClient();
        // A plain HttpClient does not trust the feed, so the same good manifest also fails.
        Assert.Equal(UpdateStage.Failed, (await Coordinator("manifest.json", untrusting).CheckAndFetchAsync()).Stage);
        var service = new UpdateService(feed.Trusting, new UpdateSettings(), () => new ReleaseVersion(9, 0, 0, 0));
        var listed = new UpdateManifest { Version = "9.1.0", Url = "x.exe", Sha256 = "ab", MinimumSupported = "9.0.5" };
        Assert.Equal(UpdateAction.Required, service.Decide(listed, new ReleaseVersion(9, 0, 0, 0)).Action);
        listed.Paused = true;
        // A paused manifest offers nothing, even to a version below the minimum.
        Assert.Equal(UpdateAction.UpToDate, service.Decide(listed, new ReleaseVersion(9, 0, 0, 0)).Action);

        // The download throttle: a second allowance that arrives at once still waits out its own second.
        var throttleType = typeof(UpdateDownloader).GetNestedType("Throttle", System.Reflection.BindingFlags.NonPublic)!;
        // Throttle is a non-public nested type, so it is built through reflection with the
        // argument 1.
        var throttle = Activator.CreateInstance(throttleType, 1)!;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (var i = 0; i < 2; i++) await (Task)throttleType.GetMethod("AfterAsync")!.Invoke(throttle, [1024, CancellationToken.None])!;
        // Two calls of 1024 each must take just under two seconds in total, so the second wait
        // does not overlap the first.
        Assert.True(clock.ElapsedMilliseconds >= 1900, $"{clock.ElapsedMilliseconds} ms");
    }
}
