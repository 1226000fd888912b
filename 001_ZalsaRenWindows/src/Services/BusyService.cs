/*
 * Shows a delayed, minimum-duration busy veil over the active window's content while any wait is
 * running, and hides it while dialogs opened during a wait are up. Begin adds a Scope to a locked
 * list and asks the UI thread to schedule the veil. A timer then shows an adorner over the window
 * content, and each Scope's Report, Describe and Cancel redraw it from the newest scope. Suspend
 * handles and per-window suspensions keep a count that must reach zero before the veil can
 * reappear. Ending the last scope removes the veil, or first lingers until StayAtLeast has passed.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

using ZalsaRen.Windows.Controls;
using ZalsaRen.Windows.Infrastructure;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// The <see cref="IBusyService"/> behind the real window: a veil layered over the window's own content (not over the
/// window chrome, which stays live), with a spinner and a message. Reference-counted, so a save that opens a confirm
/// dialog or two dialogs in a row never flashes the veil off between them; and delayed, so a fast call shows nothing
/// at all and the screen never twitches.
/// </summary>
/// <remarks>
/// All the UI work happens on the UI thread. <see cref="Begin"/>, <see cref="IsBusy"/> and a scope's Report and
/// Describe may be called off it (an importer's progress callback is the obvious case); the scope itself is
/// <see cref="IDisposable"/>d from the awaiting code.
/// </remarks>
public sealed class BusyService : IBusyService
{
    /// <summary>Not before a wait has been around this long, so a fast call paints nothing at all.</summary>
    public static readonly TimeSpan AppearAfter = TimeSpan.FromMilliseconds(250);

    /// <summary>Not less than this, once shown, so a call that ends a moment late does not blink.</summary>
    public static readonly TimeSpan StayAtLeast = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Ordered oldest to newest, so the last entry is what the veil shows. Guarded by _gate because
    /// Begin, IsBusy and End may run off the UI thread.
    /// </summary>
    private readonly List<Scope> _scopes = [ ];
    /// <summary>
    /// Touched only on the UI thread, from the Loaded class handler, Closed handlers and End's UI
    /// callback, so it is not guarded by _gate.
    /// </summary>
    private readonly List<WindowSuspension> _windowSuspensions = [ ];
    private readonly object _gate = new( );
    private readonly Dispatcher _dispatcher;
    private readonly Func<Window?> _findWindow;

    /// <summary>
    /// _overlay, _adorner and _layer are set together in Show and cleared together in Remove. A
    /// non-null _overlay means the veil is up.
    /// </summary>
    private ZalsaRenLoadingOverlay? _overlay;
    private OverlayAdorner? _adorner;
    private AdornerLayer? _layer;
    /// <summary>
    /// Non-null only while an appearance is pending.
    /// </summary>
    private DispatcherTimer? _appearTimer;
    /// <summary>
    /// UTC time the adorner was added; End measures StayAtLeast from here.
    /// </summary>
    private DateTime _shownAt;

    /// <summary>
    /// UI-thread count of open suspensions; the veil can only be shown while it is zero.
    /// </summary>
    private int _suspensions;

    /// <summary>The shell: its dispatcher, and the active window a wait drapes its veil over.</summary>
    public BusyService()
        : this( Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher, ActiveWindow )
    {
        // Only this constructor watches windows. A class handler cannot be unregistered, so it
        // stays for the life of the process.
        WatchForWindowsOpenedDuringAWait( );
    }

    /// <remarks>Injectable — a scheme can stand a different host up, and a test can stand nothing up at all.</remarks>
    public BusyService( Dispatcher dispatcher, Func<Window?> findWindow )
    {
        _dispatcher = dispatcher;
        _findWindow = findWindow;
    }

    /// <inheritdoc/>
    public bool IsBusy
    {
        get
        {
            lock ( _gate ) return _scopes.Count > 0;
        }
    }

    /// <inheritdoc/>
    public IBusyScope Begin( string message, bool cancellable = false )
    {
        // The scope is added before the veil is scheduled, so the timer tick or Refresh already
        // sees it.
        var scope = new Scope( this, message, cancellable );
        lock ( _gate ) _scopes.Add( scope );
        OnUi( ScheduleAppear );
        return scope;
    }

    /// <inheritdoc/>
    public IDisposable Suspend( )
    {
        OnUi(
            ( ) =>
            {
                // Counting first makes any later ScheduleAppear or Show return early. Scopes are
                // left alone, so IsBusy stays true throughout.
                ++_suspensions;
                StopAppearTimer( );
                Remove( );
            }
        );
        // Returned at once, even when the increment is still queued on the dispatcher.
        return new Suspension( this );
    }

    /// <summary>Reopens one suspension. Reopens only the <em>veil</em>, never the scopes themselves.</summary>
    private void Resume( )
    {
        OnUi(
            ( ) =>
            {
                // Keeps the count from going below zero.
                if ( _suspensions > 0 )
                    --_suspensions;

                if ( _suspensions > 0 || !IsBusy )
                    return;

                ScheduleAppear( ); // A wait that is still in flight paints over whatever is asking now.
            }
        );
    }

    /// <summary>
    /// A window just opened. If a wait is in flight, the veil is suspended until the window closes or the waits it
    /// covers have all ended.
    /// </summary>
    internal void NoteWindowOpened( Window window )
    {
        Scope[] waits;
        // Snapshot under the lock, so a window suspension covers only the waits running when it
        // opened; later waits do not extend it.
        lock ( _gate ) waits = _scopes.ToArray( );

        if ( waits.Length == 0 )
            return; // The common case, and it should stay a genuine no-op.

        // Takes the veil down so the new window is not drawn beneath it.
        var pending = new WindowSuspension( window, waits, Suspend( ) );
        _windowSuspensions.Add( pending );

        EventHandler? onClosed = null;
        // The handler removes itself from Closed before releasing the suspension.
        onClosed = ( _, _ ) =>
        {
            window.Closed -= onClosed;
            Release( pending );
        };
        window.Closed += onClosed;
    }

    private void Release( WindowSuspension pending )
    {
        // Returns false when the end-of-wait sweep already released this holder, so the handle is
        // disposed only once either way.
        if ( !_windowSuspensions.Remove( pending ) )
            return;

        pending.Handle.Dispose( );
    }

    /// <summary>
    /// Hands back the window-scoped suspensions whose waits have all ended. Windows that closed of their own accord
    /// unregister themselves; this sweeps up the few that stayed open the whole time the veil did.
    /// </summary>
    private void ReleaseSpentWindowSuspensions( )
    {
        if ( _windowSuspensions.Count == 0 )
            return;

        // Copied because Release removes entries from the list during the loop.
        foreach ( WindowSuspension holder in _windowSuspensions.ToArray( ) )
        {
            bool spent;
            // Any is true while at least one covered wait is still running; the holder is released
            // only once none remain.
            lock ( _gate ) spent = holder.Covered.Any( _scopes.Contains );

            if ( !spent )
                Release( holder );
        }
    }

    /// <summary>
    /// A class handler on <see cref="Window"/> — registered once, run for every window the shell ever opens.
    /// </summary>
    private void WatchForWindowsOpenedDuringAWait( )
    {
        // Runs on every Window's Loaded event, dialogs included, on the UI thread.
        EventManager.RegisterClassHandler(
            typeof( Window ),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(
                ( sender, _ ) =>
                {
                    if ( sender is Window window )
                        NoteWindowOpened( window );
                }
            )
        );
    }

    private void ScheduleAppear( )
    {
        if ( _suspensions > 0 )
            return; // The veil is suspended; it comes back at Resume.

        // Already pending or shown, so a nested Begin only updates the text and does not restart
        // the delay.
        if ( _appearTimer is not null || _overlay is not null )
        {
            Refresh( );
            return;
        }

        _appearTimer = new DispatcherTimer( DispatcherPriority.Normal, _dispatcher ) { Interval = AppearAfter };
        _appearTimer.Tick += ( _, _ ) =>
        {
            // One-shot. IsBusy is checked again before showing.
            StopAppearTimer( );

            if ( IsBusy )
                Show( );
        };
        _appearTimer.Start( );
    }

    private void StopAppearTimer( )
    {
        _appearTimer?.Stop( );
        _appearTimer = null;
    }

    private void Show( )
    {
        if ( _suspensions > 0 )
            return; // The veil is suspended; it comes back at Resume.

        // The active window's content, not the window: the chrome stays live.
        var target = _findWindow( )?.Content as UIElement;
        if ( target is null )
            return;

        // Null when no adorner layer lies above the content, in which case the veil simply does
        // not appear.
        _layer = AdornerLayer.GetAdornerLayer( target );
        if ( _layer is null )
            return;

        _overlay = new ZalsaRenLoadingOverlay( );
        _adorner = new OverlayAdorner( target, _overlay );

        _layer.Add( _adorner );
        _shownAt = DateTime.UtcNow;
        // Fills message, progress and cancel from the newest scope straight away.
        Refresh( );
    }

    /// <summary>
    /// The newest scope accounts: it is the one asking right now.
    /// </summary>
    private void Refresh( )
    {
        // With no veil up, the state stays in the scopes and is read when the veil appears.
        if ( _overlay is null )
            return;

        Scope? top;
        lock ( _gate ) top = _scopes.Count > 0 ? _scopes[ ^1 ] : null;
        if ( top is null )
            return;

        // A blank message keeps the overlay's current text.
        if ( !string.IsNullOrWhiteSpace( top.Message ) )
            _overlay.Message = top.Message;

        // Null until the scope's first Report.
        _overlay.Progress = top.Percent;
        // Rebuilt on every refresh. After Cancel, IsCancelled is true, so the new command's
        // can-execute is false and the button disables.
        _overlay.CancelCommand = top.Cancellable
            ? new RelayCommand( _ => top.Cancel( ), _ => !top.IsCancelled )
            : null;
    }

    private void End( Scope scope )
    {
        // Removed at once under the lock, so IsBusy reflects the end on any thread before the UI
        // work runs.
        lock ( _gate ) _scopes.Remove( scope );

        OnUi(
            ( ) =>
            {
                // Sweeps first, so dialogs that covered only ended waits give back their
                // suspension.
                ReleaseSpentWindowSuspensions( );

                if ( IsBusy )
                {
                    Refresh( ); // The nested work ended; the caller underneath is still waiting.
                    return;
                }

                // Cancels an appearance that has not happened yet.
                StopAppearTimer( );

                if ( _overlay is null )
                    return; // A wait so short it never became the veil — nothing to take down.

                // Linger if it just appeared — a brief flash reads as a flicker, not as a wait that has ended.
                TimeSpan settled = DateTime.UtcNow - _shownAt;

                // Example: shown at 0 ms and ended at 500 ms gives settled 500 ≥ 400, so the veil
                // is removed immediately.
                if ( settled >= StayAtLeast )
                {
                    Remove( );
                    return;
                }

                // Example: shown at 0 ms and ended at 150 ms gives a 250 ms timer, so the veil is
                // up for 400 ms in all.
                var rest = new DispatcherTimer( DispatcherPriority.Normal, _dispatcher )
                {
                    Interval = StayAtLeast - settled
                };

                rest.Tick += ( _, _ ) =>
                {
                    rest.Stop( );

                    // A Begin during the linger refreshes the existing veil instead, so removal is
                    // skipped while busy.
                    if ( !IsBusy )
                        Remove( );
                };

                rest.Start( );
            }
        );
    }

    private void Remove( )
    {
        // With nothing shown, this only clears the fields.
        if ( _adorner is not null )
            _layer?.Remove( _adorner );

        _adorner = null;
        _overlay = null;
        _layer = null;
    }

    /// <summary>
    /// The window the user is working in, falling back to the main window.
    /// </summary>
    private static Window? ActiveWindow( )
    {
        Application? app = Application.Current;
        if ( app is null )
            return null;

        // IsActive is false for every window when the app is not in the foreground. Falling back
        // to a visible main window covers that case; otherwise the result is null.
        Window? window = app.Windows.OfType<Window>( ).FirstOrDefault( w => w.IsActive && w.IsVisible );
        window ??= app.MainWindow is { IsVisible: true } main ? main : null;
        return window;
    }

    /// <summary>On the UI thread: the call can come off it, and the caller cannot be relied on to bring it onto it.</summary>
    private void OnUi( Action work )
    {
        // Runs inline on the UI thread; otherwise it is queued and runs later, asynchronously.
        if ( _dispatcher.CheckAccess( ) )
            work( );
        else
            _dispatcher.BeginInvoke( work );
    }

    /// <summary>One wait: its message, its progress, and its cancellation.</summary>
    private sealed class Scope( BusyService owner, string message, bool cancellable ) : IBusyScope
    {
        /// <summary>
        /// Token is exposed so the work can observe Cancel.
        /// </summary>
        private readonly CancellationTokenSource _cts = new( );
        private bool _ended;

        public string? Message { get; private set; } = message;

        public double? Percent { get; private set; }

        public bool Cancellable { get; } = cancellable;

        public bool IsCancelled => _cts.IsCancellationRequested;

        public CancellationToken Token => _cts.Token;

        public void Cancel( )
        {
            // After Dispose the source is disposed, so cancelling is skipped, but the redraw still
            // happens.
            if ( !_ended )
                _cts.Cancel( );

            owner.OnUi( owner.Refresh ); // Refresh disables Cancel once it is spent.
        }

        public void Report( double percent, string? message = null )
        {
            // Example: 120 becomes 100 and -5 becomes 0.
            Percent = Math.Clamp( percent, 0, 100 );

            if ( message is not null )
                Message = message;

            owner.OnUi( owner.Refresh );
        }

        public void Describe( string message )
        {
            Message = message;
            owner.OnUi( owner.Refresh );
        }

        public void Dispose( )
        {
            // Repeated Dispose calls end the scope only once.
            if ( _ended )
                return;

            _ended = true;
            // End runs before the token source is disposed.
            owner.End( this );
            _cts.Dispose( );
        }
    }

    /// <summary>
    /// One window-scoped suspension, together with the waits it covers. When a window closes the holder is released,
    /// and with it whatever <see cref="Suspend"/> handle it was given. Held in a list <em>beside</em> the scope list.
    /// </summary>
    private sealed record WindowSuspension( Window Window, Scope[] Covered, IDisposable Handle );

    /// <summary>One suspension handle; disposing it more than once resumes only once.</summary>
    private sealed class Suspension( BusyService owner ) : IDisposable
    {
        private bool _released;

        public void Dispose( )
        {
            // Only the first Dispose resumes; extra calls leave other suspensions untouched.
            if ( _released )
                return;

            _released = true;
            owner.Resume( );
        }
    }

    /// <summary>The veil WPF's adorner mechanism draws over the target — the content, not the window around it.</summary>
    private sealed class OverlayAdorner : Adorner
    {
        private readonly VisualCollection _children;
        private readonly ZalsaRenLoadingOverlay _overlay;

        public OverlayAdorner( UIElement adorned, ZalsaRenLoadingOverlay overlay )
            : base( adorned )
        {
            _overlay = overlay;
            _children = new VisualCollection( this ) { overlay };
            // Clicks land on the overlay rather than on the content beneath it.
            IsHitTestVisible = true;
        }

        protected override int VisualChildrenCount => _children.Count;

        protected override Visual GetVisualChild( int index ) => _children[ index ];

        protected override Size MeasureOverride( Size constraint )
        {
            // Sized to the adorned content's rendered size, ignoring the constraint.
            _overlay.Measure( AdornedElement.RenderSize );
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride( Size finalSize )
        {
            _overlay.Arrange( new Rect( AdornedElement.RenderSize ) );
            return AdornedElement.RenderSize;
        }
    }
}
