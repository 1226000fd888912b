/*
 * Code-behind for the student list that replaces the list box's own mouse-wheel scrolling. The
 * wheel handler finds the first ScrollViewer inside the list box by walking the visual tree, moves
 * it by a fraction of the wheel delta, and marks the event handled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Management
{
    /// <summary>管理 – 學生名單頁面。</summary>
    public partial class ManagementStudentsPage : UserControl
    {
        public ManagementStudentsPage(ManagementStudentsPageViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            StudentsListBox.PreviewMouseWheel += OnStudentsListBoxPreviewMouseWheel;
        }

        private void OnStudentsListBoxPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var sv = FindDescendantScrollViewer(StudentsListBox);
            if (sv is null)
                return;
            double step = 3;
            // One standard wheel notch has a Delta of 120, so it moves the offset by 40; a
            // positive delta (wheel up) lowers the offset toward the top.
            var dy = sv.VerticalOffset - e.Delta / step;
            // Clamped to the range 0 to ExtentHeight minus ViewportHeight; when the content is
            // shorter than the viewport the upper bound is negative and Max yields 0.
            dy = Math.Max(0, Math.Min(dy, sv.ExtentHeight - sv.ViewportHeight));
            sv.ScrollToVerticalOffset(dy);
            // Handling the preview event stops the list box's built-in wheel scroll from also
            // running for the same notch.
            e.Handled = true;
        }

        /// <summary>
        /// Depth-first search that checks each child's subtree before its next sibling and returns
        /// the first ScrollViewer it meets, or null if there is none.
        /// </summary>
        private static ScrollViewer? FindDescendantScrollViewer(DependencyObject? root)
        {
            if (root is null)
                return null;
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv)
                    return sv;
                var deep = FindDescendantScrollViewer(child);
                if (deep is not null)
                    return deep;
            }

            return null;
        }
    }
}
