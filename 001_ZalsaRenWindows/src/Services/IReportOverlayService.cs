/*
 * One shared overlay state, IsVisible and Message, exposed through INotifyPropertyChanged so bound
 * views update. Show and Hide drive it.
 */
using System.ComponentModel;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Process-wide busy overlay for off-thread work (report build, export,
/// import, deployment). Bound by MainWindow, so any view can light the one
/// glass panel over whichever page is current.
/// </summary>
public interface IReportOverlayService : INotifyPropertyChanged
{
    bool IsVisible { get; }
    string Message { get; }

    void Show(string message);
    void Hide();
}
