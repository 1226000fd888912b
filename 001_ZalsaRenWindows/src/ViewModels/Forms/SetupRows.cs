/*
 * Wraps exam-setup service results into read-only display rows for the setup screens, each pairing
 * raw values with a text line built once at construction from a localized template.
 * SetupSessionRow and SetupExamRow keep the wrapped object and pass its values through.
 * SetupPreviewRow copies what it needs and keeps no reference to its source.
 */
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Windows.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    public sealed class SetupSessionRow
    {
        private readonly ExamSetupSession _row;

        public SetupSessionRow(ExamSetupSession row, ILocalizationService localization)
        {
            _row = row;
            // Built once here, so the count reflects Exams at construction time; a translated
            // template must keep the {0} placeholder or string.Format throws.
            PapersLine = string.Format(CultureInfo.CurrentCulture, localization.Translate(
                "ExamSetup_PaperCount", "{0} paper(s)"), row.Exams.Count);
        }

        public long Id => _row.Id;

        public string SessionName => _row.SessionName;

        public string SessionCode => _row.SessionCode;

        public DateTime SessionStart => _row.SessionStart;

        public DateTime SessionEnd => _row.SessionEnd;

        public IReadOnlyList<ExamSetupExam> Exams => _row.Exams;

        public string PapersLine { get; }
    }

    public sealed class SetupExamRow
    {
        private readonly ExamSetupExam _row;

        public SetupExamRow(ExamSetupExam row, ILocalizationService localization)
        {
            _row = row;
            // The 0.## format drops trailing zeros: a ratio of 1.5 shows as 1.5, 2 as 2 and 0.333
            // as 0.33.
            DetailLine = string.Format(CultureInfo.CurrentCulture, localization.Translate(
                "ExamSetup_ExamLine", "{0} · out of {1} · weighs {2:0.##}"),
                row.ExamCode, row.ExamTotal, row.ExamRatio);
            ClassesLine = string.Format(CultureInfo.CurrentCulture, localization.Translate(
                "ExamSetup_ClassCount", "{0} class(es)"), row.Classes);
        }

        public long Id => _row.Id;

        public string ExamName => _row.ExamName;

        public string DetailLine { get; }

        public string ClassesLine { get; }
    }

    public sealed class SetupPreviewRow
    {
        public SetupPreviewRow(QuickEnrolClassResult row, ILocalizationService localization)
        {
            ClassName = row.ClassName;
            Written = row.Written;
            // Written feeds both the numeric property and the text, so 3 gives "3 slot(s)" with
            // the default template.
            SlotsLine = string.Format(CultureInfo.CurrentCulture, localization.Translate(
                "ExamSetup_SlotCount", "{0} slot(s)"), row.Written);
        }

        public string ClassName { get; }

        public int Written { get; }

        public string SlotsLine { get; }
    }
}
