/*
 * Code-behind for the payroll management view; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls.Payroll;

public partial class PayrollManagementControl : UserControl
{
    public PayrollManagementControl()
    {
        InitializeComponent();
    }
}
