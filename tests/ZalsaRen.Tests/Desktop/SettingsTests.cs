/*
 * Desktop jobs (Management ▸ Settings): school information, logo and report branding,
 * the grade-remark scale, promotion rules, report designs and the designer, and the teaching
 * structure workbook. Sections whose commands need WPF are tested at the calls they make.
 */
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services.DataTransfer;
using ZalsaRen.Library.Services.Reports;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Services.StructureTransfer;
using ZalsaRen.Windows.ViewModels.Settings;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Desktop;

/// <summary>
/// Exercises the Settings jobs against a local test database that each test creates and disposes,
/// so no state is shared between tests. Each test saves through the repository or service a
/// settings screen uses, then reads the result back through a second path to prove the write
/// landed. The paths covered are the school row and its sync log, the logo and stamp as seen by the
/// branding provider, the remark scale, promotion rules, report designs, and the structure
/// workbook. View-model commands are run by name through DesktopApp.Run.
/// </summary>
public class SettingsTests
{
    [Fact]
    public async Task SchoolCard_LogoAndBranding_AreSaved_AndTheNextReportTakesThem()
    {
        using var db = new LocalSchool();
        // SaveSchoolInfoAsync: the school row, logged for sync.
        var schools = db.Get<ISchoolRepository>();
        // The fixture seeds school 1; the null-forgiving operator asserts the row is there.
        var school = (await schools.GetSchoolByIdAsync(1))!;
        school.Motto = "Work and light";
        school.Telephone = "+237 670 00 00 00";
        Assert.True(await schools.UpdateSchoolAsync(school));
        // The change is logged as an UPDATE of the schools row, and the next line expects that
        // same row to be pending for school 1.
        await db.Get<ISyncTracker>().LogChangeAsync("schools", "UPDATE", 1, 1, school);
        Assert.True(await db.Get<ISynchronizationService>().IsChangePendingAsync(1, "schools", 1));

        var logos = db.Create<LogoService>();
        var file = Path.Combine(db.Folder, "logo.png");
        // A real 300×300 navy PNG file gives ImportAsync an image to take; a null result would
        // mean the import was refused.
        File.WriteAllBytes(file, Images.Png(300, 300, SKColors.Navy));
        Assert.NotNull(await logos.ImportAsync(file, 1));

        // ReportBrandingViewModel.SaveAsync / SaveSignatoryAsync.
        var profiles = db.Get<ISchoolReportProfileRepository>();
        var profile = await profiles.GetOrCreateAsync(1);
        profile.SchoolNameFr = "École de Test";
        profile.ThemePrimary = "#2E7D32";
        await profiles.UpdateAsync(1, profile);
        var signatories = db.Get<ISchoolSignatoryRepository>();
        var stamp = new SchoolSignatory { Kind = "Stamp", Name = "School stamp" };
        // The stamp gets its 40×40 image through SignatureImageProtector before SaveAsync, which
        // returns the id that GetStampAsync must then hand back for school 1.
        db.Create<SignatureImageProtector>().Protect(stamp, Images.Png(40, 40, SKColors.Blue), 40, 40);
        var stampId = await signatories.SaveAsync(1, stamp);
        Assert.Equal(stampId, (await signatories.GetStampAsync(1))!.Id);

        // The provider is given the same LogoService instance, cast to ILogoService, so it reads
        // the logo imported above; its other dependencies come from the container.
        var branding = ActivatorUtilities.CreateInstance<SchoolBrandingProvider>(db.Services, (ILogoService)logos);
        var identity = (await branding.GetAsync()).Identity;
        // The motto comes from the school row and the French name from the report profile, so one
        // read proves both saves reached the branding.
        Assert.Equal(("Work and light", "École de Test"), (identity.Motto, identity.NameFr));
        Assert.NotNull(identity.Logo);

        Assert.True(await logos.RemoveAsync(1));
        Assert.True(await signatories.DeleteAsync(1, stampId));
        // Invalidate comes after the removals and before the re-read, whose identity must then
        // carry no logo.
        branding.Invalidate();
        Assert.Null((await branding.GetAsync()).Identity.Logo);
        Assert.Null(await signatories.GetStampAsync(1));
    }

    [Fact]
    public async Task RemarkScale_StandardBandsAreOffered_ACheckStopsABadScale_AndAClassCanHaveItsOwn()
    {
        using var db = new LocalSchool().WithClass();
        // The confirm delegate answers yes to every question the view model asks, so no dialog is
        // needed.
        var remarks = new GradeRemarksViewModel(db.Services, new DesktopApp.Untranslated(), confirm: _ => true);
        await remarks.LoadAsync();
        Assert.Equal(new[] { "Whole school", "Form 1", "Form 2" }, remarks.Scopes.Select(s => s.Name));
        // The seeded school starts with no scale of its own.
        Assert.True(remarks.HasNoScale);

        await DesktopApp.Run(remarks, "UseStandard");
        Assert.Equal("18 – 20", remarks.Bands[0].Range);
        // Giving band 2 the same start as band 1 makes the scale ambiguous. SaveAsync must report
        // this in Status and write nothing, as the empty school-wide read then shows.
        remarks.Bands[1].From = remarks.Bands[0].From;
        await remarks.SaveAsync();
        Assert.StartsWith("Band 2 from the top starts at the same average", remarks.Status);
        Assert.Empty(await db.Get<IGradeRemarkRepository>().GetScaleAsync(1, null));

        // What SaveAsync writes once the scale is sound: the whole school's, and one for Form 1.
        var repository = db.Get<IGradeRemarkRepository>();
        // A null class writes the whole school's scale; the standard set is built for school 1.
        await repository.ReplaceScaleAsync(1, null, GradeRemarkScale.Standard(1));
        await repository.ReplaceScaleAsync(1, Seeded.Form1, [new GradeRemark { MinAverage = 10, RemarkEn = "Pass" }, new GradeRemark { MinAverage = 0, RemarkEn = "Fail" }]);
        Assert.Equal(GradeRemarkScale.Standard(1).Count, (await repository.GetScaleAsync(1, null)).Count);
        // Form 1's bands were given with Pass first but are read back Fail then Pass, so the read
        // does not keep the order of the write.
        Assert.Equal(new[] { "Fail", "Pass" }, (await repository.GetScaleAsync(1, Seeded.Form1)).Select(r => r.RemarkEn));
        await repository.ReplaceScaleAsync(1, Seeded.Form1, []); // "This class now uses the school's scale."
        Assert.Empty(await repository.GetScaleAsync(1, Seeded.Form1));
    }

    [Fact]
    public async Task PromotionRules_AreKeptInOrderPerClass_AndReadInPlainWords()
    {
        using var db = new LocalSchool().WithClass();
        // The arguments are a minimum average of 10, at least 6 papers passed, joined by AND,
        // ending in promotion, with a padded comment.
        var strict = new PromotionRuleDraft(10, 6, UseOr: false, IsPromoted: true, " Good standing ");
        // With both thresholds null the rule catches everyone else; IsPromoted false is worded as
        // repeating the class.
        var rest = new PromotionRuleDraft(null, null, UseOr: false, IsPromoted: false, "");
        // T ignores the translation key and returns the English text, so the wording is checked in
        // English.
        string T(string _, string english) => english;
        Assert.Equal("Average 10 or more and 6 papers passed or more  →  Promoted", PromotionRuleWording.Summary(strict, T));
        Assert.Equal("Everyone else  →  Repeats the class", PromotionRuleWording.Summary(rest, T));

        var rules = db.Get<IPromotionRuleRepository>();
        await rules.ReplaceForClassAsync(1, Seeded.Form1, [strict.ToRule(), rest.ToRule()]);
        var saved = await rules.GetByClassAsync(1, Seeded.Form1);
        // Outcomes are stored as Promoted and Repeat, in the order the rules were given.
        Assert.Equal(new[] { "Promoted", "Repeat" }, saved.Select(r => r.Outcome));
        // The draft survives ToRule, save and Of unchanged, except that its comment comes back
        // without the surrounding spaces.
        Assert.Equal(strict with { Comment = "Good standing" }, PromotionRuleDraft.Of(saved[0]));

        // MoveAsync: the same rules in the new order, ids kept.
        await rules.ReplaceForClassAsync(1, Seeded.Form1, [PromotionRuleDraft.Of(saved[1]).ToRule(saved[1].Id), PromotionRuleDraft.Of(saved[0]).ToRule(saved[0].Id)]);
        // The second write passes the same ids in swapped order, and the read follows that order
        // rather than the ids.
        Assert.Equal(new[] { "Repeat", "Promoted" }, (await rules.GetByClassAsync(1, Seeded.Form1)).Select(r => r.Outcome));
        var bySchool = await rules.GetBySchoolAsync(1);
        // Rules come back grouped by class, and Form 2, which has none, has no key at all.
        Assert.Equal(2, bySchool[Seeded.Form1].Count);
        Assert.False(bySchool.ContainsKey(Seeded.Form2));
    }

    [Fact]
    public async Task ReportDesigns_ChoicesAreReadBack_AndADesignIsCustomisedSavedAndReverted()
    {
        using var app = new ReportApp();
        var designs = app.Get<IReportDesignService>();
        Assert.Contains(await designs.GetReportTypesAsync(), t => t.Code == "StaffList");
        // Single fails the test unless StaffList has exactly one design coded Classic.
        var classic = (await designs.GetDesignsAsync("StaffList")).Single(d => d.Code == "Classic");
        await designs.SetSelectedDesignAsync("StaffList", classic.Id);
        // The letterhead is chosen on its own: Modern is set as the letterhead while Classic stays
        // the design.
        await designs.SetLetterheadAsync("StaffList", "Modern");
        Assert.Equal(classic.Id, (await designs.GetSelectedDesignAsync("StaffList")).Id);
        Assert.Equal("Modern", (await designs.GetLetterheadAsync("StaffList")).Code);

        // ReportDesignerViewModel: open, change an element, check, save, revert.
        var designer = ActivatorUtilities.CreateInstance<ReportDesignerService>(app.Services);
        // An unknown design code yields null rather than an exception.
        Assert.Null(await designer.OpenAsync("StaffList", "NoSuchDesign"));
        var draft = (await designer.OpenAsync("StaffList", "Classic"))!;
        Assert.False(draft.IsCustomised);
        var element = draft.Elements.First(e => e.CanEdit).Name;
        // Hiding the first editable element is the customisation under test.
        draft.Patch.Elements[element] = new() { Hidden = true };
        // Check must report the patch as applied cleanly before the draft is saved.
        Assert.True(designer.Check(draft).AppliedCleanly);
        await designer.SaveAsync(draft);
        // Reopening reads the saved state, which now counts as customised and is listed among the
        // customised looks.
        Assert.True((await designer.OpenAsync("StaffList", "Classic"))!.IsCustomised);
        Assert.NotEmpty(await designer.CustomisedLooksAsync());

        // Reverting removes the customisation, so the design reopens plain and the customised list
        // is empty.
        await designer.RevertAsync("StaffList", "Classic");
        Assert.False((await designer.OpenAsync("StaffList", "Classic"))!.IsCustomised);
        Assert.Empty(await designer.CustomisedLooksAsync());
    }

    [Fact]
    public async Task StructureWorkbook_IsWrittenReadBackAndBringsTheClassesToAnotherSchool()
    {
        using var db = new LocalSchool().WithClass();
        var service = db.Create<SubjectStructureService>(); // registered by the desktop (AddTransient<ISubjectStructureService, SubjectStructureService>)
        var file = Path.Combine(db.Folder, "structure.xlsx");
        // School 1's structure is exported and written as a workbook titled with the school name.
        new SubjectStructureWriter().Write(await service.ExportAsync(1), file, "Test School");

        var read = new SubjectStructureReader().Read(file);
        Assert.False(read.HasProblems);
        // Order() sorts the codes, so the test does not depend on the order in which the reader
        // returns classes.
        Assert.Equal(new[] { "F1", "F2" }, read.Structure.Classes.Select(c => c.Code).Order());
        // A second school, added directly in SQL, is the import target.
        db.Execute("INSERT INTO schools (Id, SchoolCode, SchoolName, IsActive) VALUES (2, 'TWO', 'Second School', 1)");
        // Only F1 is chosen, so the counts expected are one class, with its two subjects and two
        // registrations.
        var result = await service.ImportAsync(2, read.Structure, new HashSet<string> { "F1" });
        Assert.Equal((1, 2, 2), (result.ClassesCreated, result.SubjectsCreated, result.RegistrationsCreated));
    }
}
