/*
 * Maps each printable report to its visual designs and picks the template file to render from a
 * report type, a design code, a school level or a template path already in hand. All lookups scan
 * one private static array in catalogue order, compare names with case-insensitive ordinal
 * matching, and return the first match, so where two entries qualify the earlier one wins. A
 * design can carry a second layout of the same look and a separate primary-school template, and
 * several lookups go from one of these paths back to the others. The array is built once by the
 * static initialiser and never changed afterwards, so callers need no set-up and no particular
 * order of calls. Design codes in the catalogue go beyond the three in Looks, such as Banner,
 * Bilingual, Bold, Letter and Detailed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalsaRen.Windows.Reporting.Hosting
{
    /// <summary>
    /// Which template each report uses, and which looks are offered for it.
    /// </summary>
    public static class ReportCatalog
    {
        /// <summary>The looks that are offered anywhere. Not every report has all of them — <see cref="For"/> says which.</summary>
        public static readonly IReadOnlyList<string> Looks = new[] { "Default", "Classic", "Modern" };

        /// <summary>Every design, in catalogue order.</summary>
        public static IReadOnlyList<CatalogDesign> All => Designs;

        /// <summary>The template a report uses in a school of that level, for a look.</summary>
        public static string? TemplateFor(string reportType, string designCode, string? schoolLevel)
        {
            // This uses the same predicate as Find, scanning the whole array in catalogue order
            // and keeping the first entry whose report type and design code both match, ignoring
            // case, so "feereceipt" and "BOLD" find the FeeReceipt Bold entry. A null reportType
            // or designCode matches nothing, because the static string.Equals returns false when
            // only one side is null. That null then falls through to the early return below.
            var design = Designs.FirstOrDefault(d =>
                string.Equals(d.ReportType, reportType, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.DesignCode, designCode, StringComparison.OrdinalIgnoreCase));
            // Null means the pair is not in the catalogue. Every report type listed here has
            // Default, Classic and Modern entries, so this happens for an unknown report type or
            // for a code only some reports have, such as "Bold" asked of "Payslip" or "Letter"
            // asked of "FeeReceipt". Callers must handle the null instead of assuming a template
            // exists.
            if (design == null) return null;

            // This parses as IsPrimary ? (PrimaryTemplatePath ?? TemplatePath) : TemplatePath,
            // because the conditional operator binds more loosely than ??. A primary school gets
            // the primary template when the design has one and the ordinary template when it does
            // not. Any other level, including null, always gets TemplatePath, even when a primary
            // template exists. For example, a level of " primary " is trimmed and matched, so a
            // design with a primary path returns that path. The same design asked with "Secondary"
            // returns its ordinary template.
            return IsPrimary(schoolLevel) ? design.PrimaryTemplatePath ?? design.TemplatePath : design.TemplatePath;
        }

        /// <summary>The template to switch to when a report of that look is offered for a primary school's student.</summary>
        public static string? PrimaryFor(string templatePath)
            => Designs.FirstOrDefault(d => string.Equals(d.TemplatePath, templatePath, StringComparison.OrdinalIgnoreCase))?.PrimaryTemplatePath;

        /// <summary>Whether a school is a primary school by its levels.</summary>
        public static bool IsPrimary(string? schoolLevel)
            => string.Equals(schoolLevel?.Trim(), "Primary", StringComparison.OrdinalIgnoreCase);

        /// <summary>Whether a report has been migrated — turned from a hand-drawn PDF onto the renderer.</summary>
        public static bool IsMigrated(string reportType)
            => Designs.Any(d => string.Equals(d.ReportType, reportType, StringComparison.OrdinalIgnoreCase));

        /// <summary>A design, by report type and design code.</summary>
        public static CatalogDesign? Find(string reportType, string designCode)
            => Designs.FirstOrDefault(d =>
                string.Equals(d.ReportType, reportType, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.DesignCode, designCode, StringComparison.OrdinalIgnoreCase));

        /// <summary>The template paired with this one — its other layout — by either name.</summary>
        public static string? AlternateFor(string templatePath)
        {
            // Paths are compared exactly as given apart from case, with no Path normalisation as
            // in FindByTemplate. A name written with backslashes or surrounding spaces therefore
            // matches nothing here and yields null. Only TemplatePath is searched in this first
            // pass, and the first design in catalogue order that has it is taken.
            var design = Designs.FirstOrDefault(d => string.Equals(d.TemplatePath, templatePath,
                StringComparison.OrdinalIgnoreCase));
            // Once a design's own template matches, its AlternateTemplatePath is returned as it
            // stands, even when that is null, as for a design with no second layout. The reverse
            // search below is not tried in that case, so null here means the design has no other
            // layout, not that the name is unknown.
            if (design != null) return design.AlternateTemplatePath;

            // Looked up the other way round too, so a caller need not know which name comes first.
            return Designs.FirstOrDefault(d => string.Equals(d.AlternateTemplatePath, templatePath,
                StringComparison.OrdinalIgnoreCase))?.TemplatePath;
        }

        /// <summary>The designs of a report, in catalogue order.</summary>
        public static IReadOnlyList<CatalogDesign> For(string reportType)
            => Designs.Where(d => string.Equals(d.ReportType, reportType, StringComparison.OrdinalIgnoreCase)).ToList();

        /// <summary>Which design a template file is, for any layout of it — its look, its level and its orientation.</summary>
        public static CatalogDesign? FindByTemplate(string? templatePath)
        {
            // The guard comes before Path because Path calls Replace on its argument and would
            // throw on null. An empty or blank name would normalise to an empty string and could
            // only be compared pointlessly, so it returns null at once as well.
            if (string.IsNullOrWhiteSpace(templatePath)) return null;

            // The wanted name is normalised once, outside the lambda, instead of once per design.
            // Path is still applied to each stored path below, so a name written with backslashes
            // and one written with forward slashes both match. For example,
            // "FeeReceipt\FeeReceipt.Modern.Portrait.smrt.json" becomes
            // "FeeReceipt/FeeReceipt.Modern.Portrait.smrt.json".
            var wanted = Path(templatePath);
            // For each design in catalogue order, the main template, then the alternate layout,
            // then the primary template is checked. The null checks are needed because Path would
            // throw on a design that lacks either optional path. The first design that owns the
            // file in any of the three roles is returned, so a caller can tell from the result
            // which look the file belongs to. The returned design alone does not say which role
            // matched. Where two entries list the same file, as the ReportCard Default and
            // Detailed entries do with "ReportCard/ReportCard.Default.smrt.json", the earlier
            // entry is returned.
            return Designs.FirstOrDefault(d =>
                Path(d.TemplatePath).Equals(wanted, StringComparison.OrdinalIgnoreCase) ||
                (d.AlternateTemplatePath != null && Path(d.AlternateTemplatePath).Equals(wanted, StringComparison.OrdinalIgnoreCase)) ||
                (d.PrimaryTemplatePath != null && Path(d.PrimaryTemplatePath).Equals(wanted, StringComparison.OrdinalIgnoreCase)));
        }

        // Backslashes to slashes, and nothing else, so a file is not "missing" for its name's sake.
        internal static string Path(string path) => path.Replace('\\', '/').Trim();

        // ── The migrated reports' looks ──

        /// <summary>The looks the migrated reports show, report by report.</summary>
        private static readonly CatalogDesign[] Designs = new[]
        {
            new CatalogDesign(
                "StudentIdCard",
                "Default",
                "StudentIdCard/StudentIdCard.Default.smrt.json",
                "Default",
                "Deep side panel with the logo, photo and student code; identity details on white; holder's signature line. Double-sided CR80, printed from PDF."),
            new CatalogDesign(
                "StudentIdCard",
                "Classic",
                "StudentIdCard/StudentIdCard.Classic.smrt.json",
                "Classic",
                "Formal letterhead with contact details, framed photo, ruled details and a slate footer; double-ruled back. Double-sided CR80, printed from PDF."),
            new CatalogDesign(
                "StudentIdCard",
                "Modern",
                "StudentIdCard/StudentIdCard.Modern.smrt.json",
                "Modern",
                "Curved gradient header, rounded photo and QR code on the front; rules, barcode and signature on the back. Double-sided CR80, printed from PDF."),
            new CatalogDesign(
                "StudentIdCard",
                "Banner",
                "StudentIdCard/StudentIdCard.Banner.smrt.json",
                "Banner",
                "The school's name across a banner that sweeps down in a curve, a rounded badge beneath it, labelled particulars beside a photo with rounded corners, and the principal's stamp and signature next to a curved strip carrying the class and validity. Double-sided CR80, printed from PDF."),
            new CatalogDesign(
                "StudentIdCard",
                "Bilingual",
                "StudentIdCard/StudentIdCard.Bilingual.smrt.json",
                "Bilingual",
                "Angled navy and crimson banners carrying the school's name, address and motto; every label said in English with the French beneath it; a rounded photo in a crimson frame, and the telephone lines across the foot. Double-sided CR80, printed from PDF."),

            new CatalogDesign(
                "AccessCard",
                "Default",
                "AccessCard/AccessCard.Default.smrt.json",
                "Default",
                "Coloured header with logo and school name, centred photo, name, class and a barcode of the student code for the gate. Portrait CR80, one side."),
            new CatalogDesign(
                "AccessCard",
                "Classic",
                "AccessCard/AccessCard.Classic.smrt.json",
                "Classic",
                "Slate header inside a double rule, framed photo, ruled class and student code, and a barcode for the gate. Portrait CR80, one side."),
            new CatalogDesign(
                "AccessCard",
                "Modern",
                "AccessCard/AccessCard.Modern.smrt.json",
                "Modern",
                "Curved gradient header, round photo, name and class, and a QR code of the student code for the gate. Portrait CR80, one side."),

            new CatalogDesign(
                "UserCredentialSlip",
                "Default",
                "UserCredentialSlip/UserCredentialSlip.Default.smrt.json",
                "Default",
                "School details beside the person's username and temporary password in a highlighted box, with what to do next. Four to an A4 portrait sheet, three to a landscape one."),
            new CatalogDesign(
                "UserCredentialSlip",
                "Classic",
                "UserCredentialSlip/UserCredentialSlip.Classic.smrt.json",
                "Classic",
                "Formal slip inside a double rule: centred letterhead, ruled details and the credentials in a framed box. Four to an A4 portrait sheet, three to a landscape one."),
            new CatalogDesign(
                "UserCredentialSlip",
                "Modern",
                "UserCredentialSlip/UserCredentialSlip.Modern.smrt.json",
                "Modern",
                "Coloured side band, the username and password as large chips, and three numbered steps for the first sign-in. Four to an A4 portrait sheet, three to a landscape one."),

            new CatalogDesign(
                "FeeReceipt",
                "Default",
                "FeeReceipt/FeeReceipt.Default.smrt.json",
                "Default",
                "The title, copy and receipt number, the student's fee statement in a table, and the amount paid in figures and words. Original and duplicate on one A4 sheet: A5 landscape on a portrait sheet, A5 portrait on a landscape one.",
                "FeeReceipt/FeeReceipt.Default.Portrait.smrt.json"),
            new CatalogDesign(
                "FeeReceipt",
                "Classic",
                "FeeReceipt/FeeReceipt.Classic.smrt.json",
                "Classic",
                "Formal receipt inside a double rule: the title and copy, ruled details and a plain fee table above the cashier's signature. Original and duplicate on one A4 sheet: A5 landscape on a portrait sheet, A5 portrait on a landscape one.",
                "FeeReceipt/FeeReceipt.Classic.Portrait.smrt.json"),
            new CatalogDesign(
                "FeeReceipt",
                "Modern",
                "FeeReceipt/FeeReceipt.Modern.smrt.json",
                "Modern",
                "The title and copy pill, the fees in a clean table, and the amount paid on a bold card beside the balance. Original and duplicate on one A4 sheet: A5 landscape on a portrait sheet, A5 portrait on a landscape one.",
                "FeeReceipt/FeeReceipt.Modern.Portrait.smrt.json"),
            new CatalogDesign(
                "FeeReceipt",
                "Bold",
                "FeeReceipt/FeeReceipt.Bold.smrt.json",
                "Bold",
                "A heavy, boxed receipt in a school's own house style: a blue title bar, the total in a ruled box, the particulars on ruled lines with blue italic captions, a bordered table, and the verification code beside the balance in words. Original and duplicate on one A4 sheet: A5 landscape on a portrait sheet, A5 portrait on a landscape one.",
                "FeeReceipt/FeeReceipt.Bold.Portrait.smrt.json"),

            new CatalogDesign(
                "ServiceReceipt",
                "Default",
                "ServiceReceipt/ServiceReceipt.Default.smrt.json",
                "Default",
                "The title, copy and receipt number, the services the student subscribes to, and the amount paid in figures and words. Original and duplicate on one A4 sheet: A5 landscape on a portrait sheet, A5 portrait on a landscape one.",
                "ServiceReceipt/ServiceReceipt.Default.Portrait.smrt.json"),
            new CatalogDesign(
                "ServiceReceipt",
                "Classic",
                "ServiceReceipt/ServiceReceipt.Classic.smrt.json",
                "Classic",
                "Formal service receipt inside a double rule: the title and copy, ruled details and a plain table of services. Original and duplicate on one A4 sheet: A5 landscape on a portrait sheet, A5 portrait on a landscape one.",
                "ServiceReceipt/ServiceReceipt.Classic.Portrait.smrt.json"),
            new CatalogDesign(
                "ServiceReceipt",
                "Modern",
                "ServiceReceipt/ServiceReceipt.Modern.smrt.json",
                "Modern",
                "The title and copy pill, the services in a clean table, and the amount paid on a bold card beside the balance. Original and duplicate on one A4 sheet: A5 landscape on a portrait sheet, A5 portrait on a landscape one.",
                "ServiceReceipt/ServiceReceipt.Modern.Portrait.smrt.json"),
            new CatalogDesign(
                "ServiceReceipt",
                "Bold",
                "ServiceReceipt/ServiceReceipt.Bold.smrt.json",
                "Bold",
                "A heavy, boxed receipt in a school's own house style: a blue title bar, the total in a ruled box, the particulars on ruled lines with blue italic captions, a bordered table, and the verification code beside the balance in words. Original and duplicate on one A4 sheet: A5 landscape on a portrait sheet, A5 portrait on a landscape one.",
                "ServiceReceipt/ServiceReceipt.Bold.Portrait.smrt.json"),

            new CatalogDesign(
                "OtherIncomeReceipt",
                "Default",
                "OtherIncomeReceipt/OtherIncomeReceipt.Default.smrt.json",
                "Default",
                "The title, copy and receipt number, who paid and into which account, and what the money was for. Original and duplicate on one A4 sheet: A5 landscape on a portrait sheet, A5 portrait on a landscape one.",
                "OtherIncomeReceipt/OtherIncomeReceipt.Default.Portrait.smrt.json"),
            new CatalogDesign(
                "OtherIncomeReceipt",
                "Classic",
                "OtherIncomeReceipt/OtherIncomeReceipt.Classic.smrt.json",
                "Classic",
                "Formal receipt inside a double rule: the title and copy, the payer and the account, and the total above the signature. Original and duplicate on one A4 sheet: A5 landscape on a portrait sheet, A5 portrait on a landscape one.",
                "OtherIncomeReceipt/OtherIncomeReceipt.Classic.Portrait.smrt.json"),
            new CatalogDesign(
                "OtherIncomeReceipt",
                "Modern",
                "OtherIncomeReceipt/OtherIncomeReceipt.Modern.smrt.json",
                "Modern",
                "The title and copy pill, what the money was for in a clean table, and the total on a bold card. Original and duplicate on one A4 sheet: A5 landscape on a portrait sheet, A5 portrait on a landscape one.",
                "OtherIncomeReceipt/OtherIncomeReceipt.Modern.Portrait.smrt.json"),
            new CatalogDesign(
                "OtherIncomeReceipt",
                "Bold",
                "OtherIncomeReceipt/OtherIncomeReceipt.Bold.smrt.json",
                "Bold",
                "A heavy, boxed receipt in a school's own house style: a blue title bar, the total in a ruled box, the particulars on ruled lines with blue italic captions, a bordered table, and the verification code beside the balance in words. Original and duplicate on one A4 sheet: A5 landscape on a portrait sheet, A5 portrait on a landscape one.",
                "OtherIncomeReceipt/OtherIncomeReceipt.Bold.Portrait.smrt.json"),

            new CatalogDesign(
                "AdmissionLetter",
                "Default",
                "AdmissionLetter/AdmissionLetter.Default.smrt.json",
                "Default",
                "The title and reference, the student's details in a panel, and the statement in English and French. One A4 page per student."),
            new CatalogDesign(
                "AdmissionLetter",
                "Classic",
                "AdmissionLetter/AdmissionLetter.Classic.smrt.json",
                "Classic",
                "Formal certificate inside a double rule: the title between rules, ruled student details and the bilingual statement. One A4 page per student."),
            new CatalogDesign(
                "AdmissionLetter",
                "Modern",
                "AdmissionLetter/AdmissionLetter.Modern.smrt.json",
                "Modern",
                "The title with the reference beside it, the student on a light card with their photo, and the bilingual statement side by side. One A4 page per student."),

            new CatalogDesign(
                "StudentAttendance",
                "Default",
                "StudentAttendance/StudentAttendance.Default.smrt.json",
                "Default",
                "Certificate of attendance: the title and reference, the student's details in a panel, and the bilingual statement. One A4 page per student."),
            new CatalogDesign(
                "StudentAttendance",
                "Classic",
                "StudentAttendance/StudentAttendance.Classic.smrt.json",
                "Classic",
                "Certificate of attendance inside a double rule: the title between rules, ruled student details and the bilingual statement. One A4 page per student."),
            new CatalogDesign(
                "StudentAttendance",
                "Modern",
                "StudentAttendance/StudentAttendance.Modern.smrt.json",
                "Modern",
                "Certificate of attendance: the title with the reference beside it, the student on a light card, and the bilingual statement. One A4 page per student."),

            new CatalogDesign(
                "FeeRequest",
                "Default",
                "FeeRequest/FeeRequest.Default.smrt.json",
                "Default",
                "Letter to the parent: the student and class, what each fee costs and what is left on it, and the balance owed in figures and words. One A4 page per student."),
            new CatalogDesign(
                "FeeRequest",
                "Classic",
                "FeeRequest/FeeRequest.Classic.smrt.json",
                "Classic",
                "Formal request inside a double rule: the title and subject, a plain table of fees and the balance in a framed box. One A4 page per student."),
            new CatalogDesign(
                "FeeRequest",
                "Modern",
                "FeeRequest/FeeRequest.Modern.smrt.json",
                "Modern",
                "The title with the date beside it, the fees in a clean table and the balance owed on a bold card. One A4 page per student."),

            new CatalogDesign(
                "MarkReminderLetter",
                "Default",
                "MarkReminderLetter/MarkReminderLetter.Default.smrt.json",
                "Default",
                "Reminder to one teacher: the assessment and deadline, the classes and subjects whose marks are missing, and a line to sign on receipt. One A4 page per teacher."),
            new CatalogDesign(
                "MarkReminderLetter",
                "Classic",
                "MarkReminderLetter/MarkReminderLetter.Classic.smrt.json",
                "Classic",
                "Formal reminder inside a double rule: the deadline in a framed box and a plain table of outstanding marks. One A4 page per teacher."),
            new CatalogDesign(
                "MarkReminderLetter",
                "Modern",
                "MarkReminderLetter/MarkReminderLetter.Modern.smrt.json",
                "Modern",
                "The title with the date beside it, the deadline on a bold card and the outstanding marks in a clean table. One A4 page per teacher."),

            new CatalogDesign(
                "Payslip",
                "Default",
                "Payslip/Payslip.Default.smrt.json",
                "Default",
                "The title with the period beside it, the employee and bank details, and one table from the basic salary through the gross down to the net salary on a highlighted row. One A4 page per employee."),
            new CatalogDesign(
                "Payslip",
                "Classic",
                "Payslip/Payslip.Classic.smrt.json",
                "Classic",
                "Formal payslip inside a double rule: the title and period centred, ruled details, and one plain table ending in the net salary, with the amount in words below. One A4 page per employee."),
            new CatalogDesign(
                "Payslip",
                "Modern",
                "Payslip/Payslip.Modern.smrt.json",
                "Modern",
                "The title with the period beside it, the employee and bank details on light cards, one clean table down to the net salary, and the net again on a bold card. One A4 page per employee."),

            new CatalogDesign(
                "ClassStudentList",
                "Default",
                "ClassStudentList/ClassStudentList.Default.smrt.json",
                "Default",
                "Each class on its own page under a coloured band with its numbers of students, boys and girls, and a striped table whose header repeats on every page."),
            new CatalogDesign(
                "ClassStudentList",
                "Classic",
                "ClassStudentList/ClassStudentList.Classic.smrt.json",
                "Classic",
                "A formal register: the title centred between rules, each class headed by its name and numbers, and a ruled table with column lines."),
            new CatalogDesign(
                "ClassStudentList",
                "Modern",
                "ClassStudentList/ClassStudentList.Modern.smrt.json",
                "Modern",
                "Summary cards for classes, students, boys and girls, each class on a card with number pills, and a clean airy table."),

            new CatalogDesign(
                "ClassSubjectList",
                "Default",
                "ClassSubjectList/ClassSubjectList.Default.smrt.json",
                "Default",
                "Each class on its own page with its number of subjects, total coefficient and subjects still without a teacher, in a striped table."),
            new CatalogDesign(
                "ClassSubjectList",
                "Classic",
                "ClassSubjectList/ClassSubjectList.Classic.smrt.json",
                "Classic",
                "A formal subject register: the title centred between rules, and a ruled table with column lines and the coefficient total."),
            new CatalogDesign(
                "ClassSubjectList",
                "Modern",
                "ClassSubjectList/ClassSubjectList.Modern.smrt.json",
                "Modern",
                "Each class on a card with pills for its subjects, total coefficient and subjects without a teacher, and a clean airy table."),

            new CatalogDesign(
                "StaffList",
                "Default",
                "StaffList/StaffList.Default.smrt.json",
                "Default",
                "Staff by department, each department under a coloured heading with its numbers, and the totals with the principal's signature at the end."),
            new CatalogDesign(
                "StaffList",
                "Classic",
                "StaffList/StaffList.Classic.smrt.json",
                "Classic",
                "A formal staff register: departments under ruled headings, a table with column lines, and the totals in a framed close."),
            new CatalogDesign(
                "StaffList",
                "Modern",
                "StaffList/StaffList.Modern.smrt.json",
                "Modern",
                "Summary cards for staff, men, women and departments, each department on a card with number pills, and clean airy tables."),

            new CatalogDesign(
                "UserCredentials",
                "Default",
                "UserCredentials/UserCredentials.Default.smrt.json",
                "Default",
                "The passwords issued in one sitting: a confidentiality warning, each account with its temporary password, and a space to sign on receipt."),
            new CatalogDesign(
                "UserCredentials",
                "Classic",
                "UserCredentials/UserCredentials.Classic.smrt.json",
                "Classic",
                "A formal register of passwords issued, with the warning in a framed box and a ruled table to sign on receipt."),
            new CatalogDesign(
                "UserCredentials",
                "Modern",
                "UserCredentials/UserCredentials.Modern.smrt.json",
                "Modern",
                "The passwords on a clean sheet with a warning card, each password in bold beside its account, and a space to sign on receipt."),

            new CatalogDesign(
                "FeeControl",
                "Default",
                "FeeControl/FeeControl.Default.smrt.json",
                "Default",
                "What every student owes and has paid, class after class under a coloured heading, with the class totals and how much of the fees it has collected."),
            new CatalogDesign(
                "FeeControl",
                "Classic",
                "FeeControl/FeeControl.Classic.smrt.json",
                "Classic",
                "A formal fee register: classes under ruled headings, a table with column lines, and the school totals in a framed close."),
            new CatalogDesign(
                "FeeControl",
                "Modern",
                "FeeControl/FeeControl.Modern.smrt.json",
                "Modern",
                "Each class on a card with an accent bar, a clean airy table, and the school totals on cards at the end."),

            new CatalogDesign(
                "FeeSummary",
                "Default",
                "FeeSummary/FeeSummary.Default.smrt.json",
                "Default",
                "A column for each fee the class is charged and what every student has paid against it, with the class totals. One class per page, on A4 landscape."),
            new CatalogDesign(
                "FeeSummary",
                "Classic",
                "FeeSummary/FeeSummary.Classic.smrt.json",
                "Classic",
                "The same fee by fee breakdown as a formal ruled register with column lines, on A4 landscape."),
            new CatalogDesign(
                "FeeSummary",
                "Modern",
                "FeeSummary/FeeSummary.Modern.smrt.json",
                "Modern",
                "The fee by fee breakdown on a clean airy table, each class on a card with an accent bar, on A4 landscape."),

            new CatalogDesign(
                "IncomeStatement",
                "Default",
                "IncomeStatement/IncomeStatement.Default.smrt.json",
                "Default",
                "Money received month by month, each month under a coloured heading with its total, and the grand total at the end."),
            new CatalogDesign(
                "IncomeStatement",
                "Classic",
                "IncomeStatement/IncomeStatement.Classic.smrt.json",
                "Classic",
                "A formal income statement: months under ruled headings, a table with column lines, and the grand total in a framed close."),
            new CatalogDesign(
                "IncomeStatement",
                "Modern",
                "IncomeStatement/IncomeStatement.Modern.smrt.json",
                "Modern",
                "Money received on a clean airy table, each month on a card with an accent bar, and the grand total on a bold band."),

            new CatalogDesign(
                "ExpenditureStatement",
                "Default",
                "ExpenditureStatement/ExpenditureStatement.Default.smrt.json",
                "Default",
                "Money spent month by month, each month under a coloured heading with its total, and the grand total at the end."),
            new CatalogDesign(
                "ExpenditureStatement",
                "Classic",
                "ExpenditureStatement/ExpenditureStatement.Classic.smrt.json",
                "Classic",
                "A formal expenditure statement: months under ruled headings, a table with column lines, and the grand total in a framed close."),
            new CatalogDesign(
                "ExpenditureStatement",
                "Modern",
                "ExpenditureStatement/ExpenditureStatement.Modern.smrt.json",
                "Modern",
                "Money spent on a clean airy table, each month on a card with an accent bar, and the grand total on a bold band."),

            new CatalogDesign(
                "IncomeExpenditureStatement",
                "Default",
                "IncomeExpenditureStatement/IncomeExpenditureStatement.Default.smrt.json",
                "Default",
                "Money in and money out, month by month on each side, with the totals and the net balance at the end."),
            new CatalogDesign(
                "IncomeExpenditureStatement",
                "Classic",
                "IncomeExpenditureStatement/IncomeExpenditureStatement.Classic.smrt.json",
                "Classic",
                "A formal statement of income and expenditure: months under ruled headings and the net balance in a framed close."),
            new CatalogDesign(
                "IncomeExpenditureStatement",
                "Modern",
                "IncomeExpenditureStatement/IncomeExpenditureStatement.Modern.smrt.json",
                "Modern",
                "Income and expenditure on clean tables, the two totals on cards and the net balance on a bold band."),

            new CatalogDesign(
                "PayrollRegister",
                "Default",
                "PayrollRegister/PayrollRegister.Default.smrt.json",
                "Default",
                "Every payslip of a pay run on one list, period by period, with base, gross, deductions, net pay, a column to sign in, and the run totals. A4 landscape."),
            new CatalogDesign(
                "PayrollRegister",
                "Classic",
                "PayrollRegister/PayrollRegister.Classic.smrt.json",
                "Classic",
                "A formal salary register: periods under ruled headings, a table with column lines, and the run totals in a framed close. A4 landscape."),
            new CatalogDesign(
                "PayrollRegister",
                "Modern",
                "PayrollRegister/PayrollRegister.Modern.smrt.json",
                "Modern",
                "Each period on a card with an accent bar, a clean airy table, and the run totals on cards at the end. A4 landscape."),

            new CatalogDesign(
                "PayrollBankTransfer",
                "Default",
                "PayrollBankTransfer/PayrollBankTransfer.Default.smrt.json",
                "Default",
                "The schedule for the bank: who to pay, into which account and how much, with the total, a note of anyone left off for want of an account, and a line to authorise it."),
            new CatalogDesign(
                "PayrollBankTransfer",
                "Classic",
                "PayrollBankTransfer/PayrollBankTransfer.Classic.smrt.json",
                "Classic",
                "A formal transfer schedule: periods under ruled headings, ruled columns, and the total to transfer in a framed close."),
            new CatalogDesign(
                "PayrollBankTransfer",
                "Modern",
                "PayrollBankTransfer/PayrollBankTransfer.Modern.smrt.json",
                "Modern",
                "Each period on a card with an accent bar, a clean airy table, and the total to transfer on a bold band."),
            new CatalogDesign(
                "PayrollBankTransfer",
                "Letter",
                "PayrollBankTransfer/PayrollBankTransfer.Letter.smrt.json",
                "Letter",
                "A letter to the bank manager asking for the salaries to be transferred into the accounts listed below: the reference and date, the bank addressed by name, the account to debit with the total in figures and in words, then the schedule and a signed close."),
            new CatalogDesign(
                "MarkCompletion",
                "Default",
                "MarkCompletion/MarkCompletion.Default.smrt.json",
                "Default",
                "Every subject and assessment class by class: who holds it, marks expected, entered, missing and approved, and a status. Unstarted and unfinished lines are tinted. A4 landscape."),
            new CatalogDesign(
                "MarkCompletion",
                "Classic",
                "MarkCompletion/MarkCompletion.Classic.smrt.json",
                "Classic",
                "A formal register of mark entry: each class above a ruled table, unstarted lines named in bold, and the school totals in a framed box. A4 landscape."),
            new CatalogDesign(
                "MarkCompletion",
                "Modern",
                "MarkCompletion/MarkCompletion.Modern.smrt.json",
                "Modern",
                "The school's progress on cards at the top, each class on a light band, and a clean table tinting what is behind. A4 landscape."),

            new CatalogDesign(
                "MarkTeacherProgress",
                "Default",
                "MarkTeacherProgress/MarkTeacherProgress.Default.smrt.json",
                "Default",
                "Every teacher ranked by how much mark entry they still owe, furthest behind first, with subjects held, done and outstanding, and how complete."),
            new CatalogDesign(
                "MarkTeacherProgress",
                "Classic",
                "MarkTeacherProgress/MarkTeacherProgress.Classic.smrt.json",
                "Classic",
                "A formal ranking under a double rule, in a ruled table from the teacher furthest behind, with a line for whoever checked it."),
            new CatalogDesign(
                "MarkTeacherProgress",
                "Modern",
                "MarkTeacherProgress/MarkTeacherProgress.Modern.smrt.json",
                "Modern",
                "The staff's progress on cards, then a clean ranking tinted where work is outstanding."),

            new CatalogDesign(
                "SuspiciousMarks",
                "Default",
                "SuspiciousMarks/SuspiciousMarks.Default.smrt.json",
                "Default",
                "Marks unlikely to be genuine — out of range, all identical or all zero — with the class, subject, teacher, the rule broken and the figures behind it. A4 landscape."),
            new CatalogDesign(
                "SuspiciousMarks",
                "Classic",
                "SuspiciousMarks/SuspiciousMarks.Classic.smrt.json",
                "Classic",
                "A formal verification list: a framed note that findings are to be checked, and a ruled table of each one. A4 landscape."),
            new CatalogDesign(
                "SuspiciousMarks",
                "Modern",
                "SuspiciousMarks/SuspiciousMarks.Modern.smrt.json",
                "Modern",
                "Findings counted on cards, a soft note, and a clean table flagging marks out of range. A4 landscape."),

            new CatalogDesign(
                "Marksheet",
                "Default",
                "Marksheet/Marksheet.Default.smrt.json",
                "Default",
                "One class in one subject: a line per student, a column for every assessment chosen, the average out of 20, and the class average under each column."),
            new CatalogDesign(
                "Marksheet",
                "Classic",
                "Marksheet/Marksheet.Classic.smrt.json",
                "Classic",
                "A formal marksheet: the details in a ruled box and a ruled table of marks closing on the class averages."),
            new CatalogDesign(
                "Marksheet",
                "Modern",
                "Marksheet/Marksheet.Modern.smrt.json",
                "Modern",
                "The subject on a card, the coefficient, total and class average on chips, and a clean table of marks."),

            new CatalogDesign(
                "Broadsheet",
                "Default",
                "Broadsheet/Broadsheet.Default.smrt.json",
                "Default",
                "A class's results for a term or one exam: students in rank order with a column for every subject, their average and papers passed, each subject's pass rate, the top and bottom of the class, the best and weakest subjects and signatures. A4 landscape."),
            new CatalogDesign(
                "Broadsheet",
                "Classic",
                "Broadsheet/Broadsheet.Classic.smrt.json",
                "Classic",
                "A formal ruled broadsheet with framed summary boxes; failing marks in italics for monochrome printing. A4 landscape."),
            new CatalogDesign(
                "Broadsheet",
                "Modern",
                "Broadsheet/Broadsheet.Modern.smrt.json",
                "Modern",
                "A light table of marks, soft summary cards and the class figures on a coloured card. A4 landscape."),

            new CatalogDesign(
                "Transcript",
                "Default",
                "Transcript/Transcript.Default.smrt.json",
                "Default",
                "One student's record across the years chosen: every exam mark and term average by subject, each year's average, rank and totals, the cumulative average, and lines for the registrar and the principal. A4 landscape."),
            new CatalogDesign(
                "Transcript",
                "Classic",
                "Transcript/Transcript.Classic.smrt.json",
                "Classic",
                "A formal transcript: particulars in a ruled box, each year under a ruled heading with a ruled table of marks, and the cumulative average framed. A4 landscape."),
            new CatalogDesign(
                "Transcript",
                "Modern",
                "Transcript/Transcript.Modern.smrt.json",
                "Modern",
                "The student on a soft card, each year under a coloured heading with tinted term averages, and the cumulative average on a coloured card. A4 landscape."),

            new CatalogDesign(
                "StudentFormB",
                "Default",
                "StudentFormB/StudentFormB.Default.smrt.json",
                "Default",
                "A student's course registration record: each term's subjects with code, coefficient and teacher, the year's totals, and lines for the student and the school to sign."),
            new CatalogDesign(
                "StudentFormB",
                "Classic",
                "StudentFormB/StudentFormB.Classic.smrt.json",
                "Classic",
                "A formal registration record: particulars in a ruled box, each term under a ruled heading, and the declaration and signatures in a framed close."),
            new CatalogDesign(
                "StudentFormB",
                "Modern",
                "StudentFormB/StudentFormB.Modern.smrt.json",
                "Modern",
                "The student on a card with the year's totals on chips, each term on a light band, and a declaration with signature lines."),

            new CatalogDesign(
                "StaffDetails",
                "Default",
                "StaffDetails/StaffDetails.Default.smrt.json",
                "Default",
                "One page per member of staff: photo or initials, name, department and grade, particulars and contacts, and every subject taught class by class."),
            new CatalogDesign(
                "StaffDetails",
                "Classic",
                "StaffDetails/StaffDetails.Classic.smrt.json",
                "Classic",
                "A formal staff record: the photo framed beside a ruled table of particulars, and a ruled table of subjects class by class."),
            new CatalogDesign(
                "StaffDetails",
                "Modern",
                "StaffDetails/StaffDetails.Modern.smrt.json",
                "Modern",
                "A profile band with a round photo, particulars on light tiles, subjects and classes counted on chips, and a clean table of what they teach."),

            new CatalogDesign(
                "GeneralTimetable",
                "Default",
                "GeneralTimetable/GeneralTimetable.Default.smrt.json",
                "Default",
                "The week as a grid: periods and times down the side, a column per school day, the group, subject and teacher in each cell, breaks across the week and clashes marked. A4 landscape."),
            new CatalogDesign(
                "GeneralTimetable",
                "Classic",
                "GeneralTimetable/GeneralTimetable.Classic.smrt.json",
                "Classic",
                "A formal timetable: a fully ruled grid of periods against school days, with breaks written across the week. A4 landscape."),
            new CatalogDesign(
                "GeneralTimetable",
                "Modern",
                "GeneralTimetable/GeneralTimetable.Modern.smrt.json",
                "Modern",
                "An airy week grid with light day headings, breaks as soft bands and clashes tinted. A4 landscape."),

            new CatalogDesign(
                "TeacherTimetable",
                "Default",
                "TeacherTimetable/TeacherTimetable.Default.smrt.json",
                "Default",
                "One teacher's week as a grid: the class, subject and room in each lesson, with their lessons and classes counted. A4 landscape."),
            new CatalogDesign(
                "TeacherTimetable",
                "Classic",
                "TeacherTimetable/TeacherTimetable.Classic.smrt.json",
                "Classic",
                "A formal teacher's timetable: a fully ruled grid of their lessons with class, subject and room. A4 landscape."),
            new CatalogDesign(
                "TeacherTimetable",
                "Modern",
                "TeacherTimetable/TeacherTimetable.Modern.smrt.json",
                "Modern",
                "The teacher and their weekly figures at the top, then an airy grid of their lessons. A4 landscape."),

            new CatalogDesign(
                "ReportCard",
                "Default",
                "ReportCard/ReportCard.Default.smrt.json",
                "Default",
                "The report card schools know, on one page: the student with photo and QR code, marks by subject group with sub-averages and grand totals (below average in red), averages, rank and grade, and the discipline, competence, class council and principal panels. A primary school gets the primary card in this look, which leaves the per-group averages out so that two dozen subjects still fit on one page — Classic and Modern keep them.",
                null,
                "ReportCard/Primary/ReportCard.Primary.Default.smrt.json"),
            new CatalogDesign(
                "ReportCard",
                "Classic",
                "ReportCard/ReportCard.Classic.smrt.json",
                "Classic",
                "A formal, fully ruled report card: the same structure in ruled boxes, with the fees still owed shown beside the class average. A primary school gets the primary card in this look, with an average printed for each subject group.",
                null,
                "ReportCard/Primary/ReportCard.Primary.Classic.smrt.json"),
            new CatalogDesign(
                "ReportCard",
                "Modern",
                "ReportCard/ReportCard.Modern.smrt.json",
                "Modern",
                "An airy report card with each subject's competence under its title, the result on a bold card, and the panels on light headings. A primary school gets the primary card in this look, with an average printed for each subject group.",
                null,
                "ReportCard/Primary/ReportCard.Primary.Modern.smrt.json"),
            new CatalogDesign(
                "ReportCard",
                "Detailed",
                "ReportCard/ReportCard.Default.smrt.json",
                "Detailed",
                "Two pages for a primary school: the pupil, the result and the panels a parent reads and signs on the first, with room to write in them, and the marks subject by subject on the second with an average for each subject group. A secondary school gets the one-page Default card.",
                null,
                "ReportCard/Primary/ReportCard.Primary.Detailed.smrt.json"),
        };
    }
}
