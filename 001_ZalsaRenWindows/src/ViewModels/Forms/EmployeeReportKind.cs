/*
 * The two employee reports. StaffDetails is the unset, zero value.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>Which employee report an EmployeeReportWindow prints.</summary>
public enum EmployeeReportKind
{
    StaffDetails,

    Marksheets,
}
