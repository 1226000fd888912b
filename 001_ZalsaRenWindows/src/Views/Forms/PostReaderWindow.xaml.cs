/*
 * Read-only notice viewer. The notice body is converted to a FlowDocument and styled to match the
 * window before the viewer gets it, while other fields bind to the notice card.
 */
using ZalsaRen.Windows.Services.Content;
using ZalsaRen.Windows.ViewModels.Pages;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

public partial class PostReaderWindow : Window
{
    public PostReaderWindow(NoticeCardViewModel notice)
    {
        InitializeComponent();
        DataContext = notice;

        var document = RichDocumentFlow.ToFlowDocument(notice.Body);
        document.FontSize = 14;
        // The window's font family keeps the body consistent with the surrounding text, and zero
        // page padding removes the document's default margin.
        document.FontFamily = FontFamily;
        document.PagePadding = new Thickness(0);
        BodyViewer.Document = document;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
