/*
 * Code-behind for the employee payroll details view; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls.EmployeeDetails;

public partial class EmployeeDetailsPayrollControl : UserControl
{
    public EmployeeDetailsPayrollControl()
    {
        InitializeComponent();
    }
}
