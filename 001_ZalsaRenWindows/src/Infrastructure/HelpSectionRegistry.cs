/*
 * Holds the static help navigation data: Groups gives the sidebar's groups in display order, each
 * with its own array of topic entries, and AnchorToElementName turns a topic anchor into the name
 * of the element to scroll to. Both are built once, when the class is first used, and are exposed
 * through read-only interfaces. The two tables share nothing but the anchor strings, so adding a
 * topic means adding it in both places. Element names are "sec_" plus the anchor with dots turned
 * into underscores and hyphens dropped, so "finance.other-income" becomes
 * "sec_finance_otherincome". Anchor lookups ignore case.
 */
using System;
using System.Collections.Generic;
using ZalsaRen.Windows.Models;

namespace ZalsaRen.Windows.Infrastructure;

// ---------------------------------------------------------------------------
// Sidebar group order
// ---------------------------------------------------------------------------

public static class HelpSectionRegistry
{
    /// <summary>
    /// Each group is built from an anchor, a Help_Nav_ key, an icon name and its array of entries,
    /// and each entry is built from the same first three values. A group's anchor is always the
    /// anchor of its first entry; for example, the registration group uses "registration.students".
    /// Keys and icons may repeat: the dashboard group and its entry both use "Help_Nav_Dashboard",
    /// and "CashMultiple" appears on several entries. Every entry anchor here has a key in
    /// AnchorToElementName, and the dictionary also holds "forms.department", which no group lists.
    /// </summary>
    public static readonly IReadOnlyList<HelpSectionGroup> Groups = new[]
    {
        new HelpSectionGroup("overview", "Help_Nav_GettingStarted", "RocketLaunchOutline",
            new[]
            {
                new HelpSectionEntry("overview", "Help_Nav_Overview", "InformationOutline"),
            }),
        new HelpSectionGroup("home", "Help_Nav_Dashboard", "ViewDashboardOutline",
            new[]
            {
                new HelpSectionEntry("home", "Help_Nav_Dashboard", "Home"),
            }),
        new HelpSectionGroup("registration.students", "Help_Nav_Registration", "AccountMultiplePlusOutline",
            new[]
            {
                new HelpSectionEntry("registration.students", "Help_Nav_Reg_Students", "AccountSchoolOutline"),
                new HelpSectionEntry("registration.classes", "Help_Nav_Reg_Classes", "GoogleClassroom"),
                new HelpSectionEntry("registration.employees", "Help_Nav_Reg_Employees", "AccountTieOutline"),
                new HelpSectionEntry("registration.subjects", "Help_Nav_Reg_Subjects", "BookOpenPageVariantOutline"),
                new HelpSectionEntry("registration.records", "Help_Nav_Reg_Records", "ClipboardListOutline"),
            }),
        new HelpSectionGroup("finance.fees", "Help_Nav_Finance", "CurrencyUsdCircleOutline",
            new[]
            {
                new HelpSectionEntry("finance.fees", "Help_Nav_Fin_Fees", "CashMultiple"),
                new HelpSectionEntry("finance.services", "Help_Nav_Fin_Services", "CartOutline"),
                new HelpSectionEntry("finance.payments", "Help_Nav_Fin_Payments", "CashRegister"),
                new HelpSectionEntry("finance.other-income", "Help_Nav_Fin_OtherIncome", "CashMultiple"),
                new HelpSectionEntry("finance.accounts", "Help_Nav_Fin_Accounts", "Bank"),
            }),
        new HelpSectionGroup("finance-report.analysis", "Help_Nav_FinanceReports", "ChartBoxOutline",
            new[]
            {
                new HelpSectionEntry("finance-report.analysis", "Help_Nav_FinRep_Analysis", "ChartLineVariant"),
                new HelpSectionEntry("finance-report.statements", "Help_Nav_FinRep_Statements", "FileDocumentOutline"),
                new HelpSectionEntry("finance-report.fee-control", "Help_Nav_FinRep_FeeControl", "CheckboxMarkedCircleOutline"),
                new HelpSectionEntry("finance-report.personnel", "Help_Nav_FinRep_Personnel", "AccountGroupOutline"),
            }),
        new HelpSectionGroup("academics.marks", "Help_Nav_Academics", "SchoolOutline",
            new[]
            {
                new HelpSectionEntry("academics.marks", "Help_Nav_Aca_Marks", "Pencil"),
                new HelpSectionEntry("academics.enrollment", "Help_Nav_Aca_Enrollment", "ClipboardAccountOutline"),
                new HelpSectionEntry("academics.timetable", "Help_Nav_Aca_Timetable", "CalendarMonthOutline"),
                new HelpSectionEntry("academics.discipline", "Help_Nav_Aca_Discipline", "AlertCircleOutline"),
            }),
        new HelpSectionGroup("academic-report.results", "Help_Nav_AcademicReports", "FileChartOutline",
            new[]
            {
                new HelpSectionEntry("academic-report.results", "Help_Nav_AcaRep_Results", "TrophyOutline"),
                new HelpSectionEntry("academic-report.cards", "Help_Nav_AcaRep_Cards", "CardAccountDetailsOutline"),
                new HelpSectionEntry("academic-report.timetable", "Help_Nav_AcaRep_Timetable", "TableLarge"),
                new HelpSectionEntry("academic-report.transcripts", "Help_Nav_AcaRep_Transcripts", "FileDocumentMultipleOutline"),
            }),
        new HelpSectionGroup("management.users", "Help_Nav_Management", "CogOutline",
            new[]
            {
                new HelpSectionEntry("management.users", "Help_Nav_Mgmt_Users", "ShieldAccountOutline"),
                new HelpSectionEntry("management.students", "Help_Nav_Mgmt_Students", "AccountEditOutline"),
                new HelpSectionEntry("management.employees", "Help_Nav_Mgmt_Employees", "AccountWrenchOutline"),
                new HelpSectionEntry("management.payroll", "Help_Nav_Mgmt_Payroll", "CashMultiple"),
                new HelpSectionEntry("management.settings", "Help_Nav_Mgmt_Settings", "TuneVariant"),
                new HelpSectionEntry("management.promotion", "Help_Nav_Mgmt_Promotion", "ArrowUpBoldBoxOutline"),
            }),
        new HelpSectionGroup("forms.student", "Help_Nav_Forms_Registration", "AccountMultiple",
            new[]
            {
                new HelpSectionEntry("forms.student", "Help_Nav_FormReg_Student", "AccountPlusOutline"),
                new HelpSectionEntry("forms.student-details", "Help_Nav_FormReg_StudentDetails", "CardAccountDetailsOutline"),
                new HelpSectionEntry("forms.student-registration", "Help_Nav_FormReg_StudentReg", "AccountCheckOutline"),
                new HelpSectionEntry("forms.register-old-students", "Help_Nav_FormReg_RegisterOld", "AccountConvertOutline"),
                new HelpSectionEntry("forms.class", "Help_Nav_FormReg_Class", "GoogleClassroom"),
                new HelpSectionEntry("forms.class-details", "Help_Nav_FormReg_ClassDetails", "FolderInformationOutline"),
                new HelpSectionEntry("forms.quick-edit-students", "Help_Nav_FormReg_QuickEditStudents", "PencilBoxMultipleOutline"),
                new HelpSectionEntry("forms.student-import", "Help_Nav_FormReg_StudentImport", "FileImportOutline"),
                new HelpSectionEntry("forms.class-import", "Help_Nav_FormReg_ClassImport", "GoogleClassroom"),
            }),
        new HelpSectionGroup("forms.employee", "Help_Nav_Forms_Employees", "AccountTie",
            new[]
            {
                new HelpSectionEntry("forms.employee", "Help_Nav_FormEmp_Employee", "AccountTieOutline"),
                new HelpSectionEntry("forms.employee-details", "Help_Nav_FormEmp_EmployeeDetails", "AccountDetailsOutline"),
                new HelpSectionEntry("forms.quick-add-employee", "Help_Nav_FormEmp_QuickAdd", "AccountPlusOutline"),
                new HelpSectionEntry("forms.employee-import", "Help_Nav_FormEmp_Import", "FileImportOutline"),
            }),
        new HelpSectionGroup("forms.subject", "Help_Nav_Forms_Subjects", "BookOpenVariant",
            new[]
            {
                new HelpSectionEntry("forms.subject", "Help_Nav_FormSub_Subject", "BookOutline"),
                new HelpSectionEntry("forms.subject-import", "Help_Nav_FormSub_Import", "FileImportOutline"),
                new HelpSectionEntry("forms.subject-category", "Help_Nav_FormSub_Category", "TagOutline"),
                new HelpSectionEntry("forms.subject-competences", "Help_Nav_FormSub_Competences", "CheckboxMarkedOutline"),
                new HelpSectionEntry("forms.subject-registration", "Help_Nav_FormSub_Registration", "BookPlusOutline"),
                new HelpSectionEntry("forms.clone-subjects", "Help_Nav_FormSub_Clone", "ContentDuplicate"),
                new HelpSectionEntry("forms.subject-teacher-manager", "Help_Nav_FormSub_TeacherManager", "AccountGroupOutline"),
                new HelpSectionEntry("forms.subject-teachers", "Help_Nav_FormSub_Teachers", "AccountTieOutline"),
                new HelpSectionEntry("forms.subject-details", "Help_Nav_FormSub_Details", "FolderInformationOutline"),
            }),
        new HelpSectionGroup("forms.fee", "Help_Nav_Forms_Finance", "CashMultiple",
            new[]
            {
                new HelpSectionEntry("forms.fee", "Help_Nav_FormFin_Fee", "CashMultiple"),
                new HelpSectionEntry("forms.service", "Help_Nav_FormFin_Service", "CartOutline"),
                new HelpSectionEntry("forms.account", "Help_Nav_FormFin_Account", "Bank"),
                new HelpSectionEntry("forms.discount", "Help_Nav_FormFin_Discount", "PercentOutline"),
                new HelpSectionEntry("forms.collect-fees", "Help_Nav_FormFin_CollectFees", "CashPlus"),
                new HelpSectionEntry("forms.collect-service", "Help_Nav_FormFin_CollectService", "CashRefund"),
                new HelpSectionEntry("forms.payment", "Help_Nav_FormFin_Payment", "CreditCardOutline"),
                new HelpSectionEntry("forms.fee-collection-details", "Help_Nav_FormFin_FeeDetails", "ReceiptTextOutline"),
            }),
        new HelpSectionGroup("forms.timetable", "Help_Nav_Forms_Timetable", "CalendarEdit",
            new[]
            {
                new HelpSectionEntry("forms.timetable", "Help_Nav_FormTt_Timetable", "CalendarEditOutline"),
                new HelpSectionEntry("forms.timetable-entry", "Help_Nav_FormTt_Entry", "TableRowPlusAfter"),
                new HelpSectionEntry("forms.timetable-generate", "Help_Nav_FormTt_Generate", "CalendarSyncOutline"),
                new HelpSectionEntry("forms.teaching-groups", "Help_Nav_FormTt_TeachingGroups", "AccountGroupOutline"),
                new HelpSectionEntry("forms.timeslots", "Help_Nav_FormTt_TimeSlots", "ClockOutline"),
                new HelpSectionEntry("forms.rooms", "Help_Nav_FormTt_Rooms", "DoorOpen"),
                new HelpSectionEntry("forms.teacher-availability", "Help_Nav_FormTt_Availability", "CalendarCheckOutline"),
                new HelpSectionEntry("forms.exam", "Help_Nav_FormTt_Exam", "ClipboardTextOutline"),
                new HelpSectionEntry("forms.manage-exams", "Help_Nav_FormTt_ManageExams", "ClipboardListOutline"),
                new HelpSectionEntry("forms.standard-exams", "Help_Nav_FormTt_StandardExams", "AutoFix"),
                new HelpSectionEntry("forms.mark-entry", "Help_Nav_FormTt_MarkEntry", "Pencil"),
            }),
        new HelpSectionGroup("forms.enrollment", "Help_Nav_Forms_ReportsSetup", "FileDocument",
            new[]
            {
                new HelpSectionEntry("forms.enrollment", "Help_Nav_FormRS_Enrollment", "ClipboardPlusOutline"),
                new HelpSectionEntry("forms.payroll-period", "Help_Nav_FormRS_PayrollPeriod", "CalendarRangeOutline"),
                new HelpSectionEntry("forms.payroll-settings", "Help_Nav_FormRS_PayrollSettings", "CogOutline"),
                new HelpSectionEntry("forms.report-class-list", "Help_Nav_FormRS_ClassList", "FormatListBulletedSquare"),
                new HelpSectionEntry("forms.report-payslip", "Help_Nav_FormRS_Payslip", "FileDocumentOutline"),
                new HelpSectionEntry("forms.school-setup", "Help_Nav_FormRS_SchoolSetup", "OfficeBuildingCogOutline"),
            }),
    };

    // -------------------------------------------------------------------
    // Anchor → ScrollTarget element-Name mapping
    //
    // Maps a topic anchor ("finance.fees") to the element name of the
    // section that is the scroll target for that anchor.
    // -------------------------------------------------------------------

    public static readonly IReadOnlyDictionary<string, string> AnchorToElementName =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        // Getting Started
        ["overview"]                     = "sec_overview",
        // Dashboard
        ["home"]                         = "sec_home",
        // Registration
        ["registration.classes"]         = "sec_registration_classes",
        ["registration.students"]        = "sec_registration_students",
        ["registration.employees"]       = "sec_registration_employees",
        ["registration.subjects"]        = "sec_registration_subjects",
        ["registration.records"]         = "sec_registration_records",
        // Finance
        ["finance.fees"]                 = "sec_finance_fees",
        ["finance.services"]             = "sec_finance_services",
        ["finance.payments"]             = "sec_finance_payments",
        ["finance.other-income"]         = "sec_finance_otherincome",
        ["finance.accounts"]             = "sec_finance_accounts",
        // Finance Reports
        ["finance-report.analysis"]      = "sec_financereport_analysis",
        ["finance-report.statements"]    = "sec_financereport_statements",
        ["finance-report.fee-control"]   = "sec_financereport_feecontrol",
        ["finance-report.personnel"]     = "sec_financereport_personnel",
        // Academics
        ["academics.marks"]              = "sec_academics_marks",
        ["academics.enrollment"]         = "sec_academics_enrollment",
        ["academics.timetable"]          = "sec_academics_timetable",
        ["academics.discipline"]         = "sec_academics_discipline",
        // Academic Reports
        ["academic-report.results"]      = "sec_academicreport_results",
        ["academic-report.cards"]        = "sec_academicreport_cards",
        ["academic-report.timetable"]    = "sec_academicreport_timetable",
        ["academic-report.transcripts"]  = "sec_academicreport_transcripts",
        // Management
        ["management.users"]             = "sec_management_users",
        ["management.students"]          = "sec_management_students",
        ["management.employees"]         = "sec_management_employees",
        ["management.payroll"]           = "sec_management_payroll",
        ["management.settings"]          = "sec_management_settings",
        ["management.promotion"]         = "sec_management_promotion",
        // Registration Forms
        ["forms.student"]                = "sec_forms_student",
        ["forms.student-details"]        = "sec_forms_studentdetails",
        ["forms.student-registration"]   = "sec_forms_studentregistration",
        ["forms.register-old-students"]  = "sec_forms_registeroldstudents",
        ["forms.class"]                  = "sec_forms_class",
        ["forms.class-details"]          = "sec_forms_classdetails",
        ["forms.quick-edit-students"]    = "sec_forms_quickeditstudents",
        ["forms.student-import"]         = "sec_forms_studentimport",
        ["forms.class-import"]           = "sec_forms_classimport",
        // Employee Forms
        ["forms.employee"]               = "sec_forms_employee",
        ["forms.employee-details"]       = "sec_forms_employeedetails",
        ["forms.quick-add-employee"]     = "sec_forms_quickaddemployee",
        ["forms.employee-import"]        = "sec_forms_employeeimport",
        ["forms.department"]             = "sec_forms_department",
        // Subject Forms
        ["forms.subject"]                = "sec_forms_subject",
        ["forms.subject-import"]         = "sec_forms_subjectimport",
        ["forms.subject-category"]       = "sec_forms_subjectcategory",
        ["forms.subject-competences"]    = "sec_forms_subjectcompetences",
        ["forms.subject-registration"]   = "sec_forms_subjectregistration",
        ["forms.clone-subjects"]         = "sec_forms_clonesubjects",
        ["forms.subject-teacher-manager"]= "sec_forms_subjectteachermanager",
        ["forms.subject-teachers"]       = "sec_forms_subjectteachers",
        ["forms.subject-details"]        = "sec_forms_subjectdetails",
        // Finance Forms
        ["forms.fee"]                    = "sec_forms_fee",
        ["forms.service"]                = "sec_forms_service",
        ["forms.account"]                = "sec_forms_account",
        ["forms.discount"]               = "sec_forms_discount",
        ["forms.collect-fees"]           = "sec_forms_collectfees",
        ["forms.collect-service"]        = "sec_forms_collectservice",
        ["forms.payment"]                = "sec_forms_payment",
        ["forms.fee-collection-details"] = "sec_forms_feecollectiondetails",
        // Timetable Forms
        ["forms.timetable"]              = "sec_forms_timetable",
        ["forms.timetable-entry"]        = "sec_forms_timetableentry",
        ["forms.timetable-generate"]     = "sec_forms_timetablegenerate",
        ["forms.teaching-groups"]        = "sec_forms_teachinggroups",
        ["forms.timeslots"]              = "sec_forms_timeslots",
        ["forms.rooms"]                  = "sec_forms_rooms",
        ["forms.teacher-availability"]   = "sec_forms_teacheravailability",
        ["forms.exam"]                   = "sec_forms_exam",
        ["forms.manage-exams"]           = "sec_forms_manageexams",
        ["forms.standard-exams"]         = "sec_forms_standardexams",
        ["forms.mark-entry"]             = "sec_forms_markentry",
        // Reports / Setup Forms
        ["forms.enrollment"]             = "sec_forms_enrollment",
        ["forms.payroll-period"]         = "sec_forms_payrollperiod",
        ["forms.payroll-settings"]       = "sec_forms_payrollsettings",
        ["forms.report-class-list"]      = "sec_forms_reportclasslist",
        ["forms.report-payslip"]         = "sec_forms_reportpayslip",
        ["forms.school-setup"]           = "sec_forms_schoolsetup",
    };
}
