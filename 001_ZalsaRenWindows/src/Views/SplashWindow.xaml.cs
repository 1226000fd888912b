/*
 * The small window shown while the program starts and while it prepares the main window after
 * sign-in. Begin shows it with a first message, Say replaces the message, and Done closes it;
 * Done may be called more than once, and Say after Done changes nothing on screen.
 */
using System.Windows;

namespace ZalsaRen.Windows.Views;

public partial class SplashWindow : Window
{
    private bool _done;

    private SplashWindow()
    {
        InitializeComponent();
    }

    public static SplashWindow Begin(string message)
    {
        var splash = new SplashWindow();
        splash.Say(message);
        splash.Show();
        return splash;
    }

    public void Say(string message)
    {
        MessageText.Text = message;
    }

    public void Done()
    {
        if (_done) return;
        _done = true;
        Close();
    }
}
