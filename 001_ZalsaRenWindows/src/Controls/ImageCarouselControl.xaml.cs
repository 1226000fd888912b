/*
 * Runs a slideshow of faint pictures over a brand-coloured backdrop, with a translated message
 * that changes every six seconds. Each change runs in strict order: the message fades out, then
 * the image fades out, then the image and text are swapped, then both fade back in. The image
 * never rises above MaxImageOpacity. Timer and language subscriptions follow Loaded and Unloaded,
 * and a language switch re-translates the current message.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Windows.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ZalsaRen.Windows.Controls;

public partial class ImageCarouselControl : UserControl
{
    /// <summary>
    /// Ceiling for the image's opacity, 0.30 by default, so the picture stays a faint layer between
    /// the backdrop and the message; it sets both the first slide's opacity and the target of every
    /// fade-in.
    /// </summary>
    public static readonly DependencyProperty MaxImageOpacityProperty =
        DependencyProperty.Register(nameof(MaxImageOpacity), typeof(double), typeof(ImageCarouselControl), new PropertyMetadata(0.30));

    /// <summary>
    /// Shows/hides the primary-color brand backdrop behind the fading image.
    /// Disable it on surfaces that carry their own overlay/chrome — e.g. the
    /// display board, whose captures keep transparent margins around each image.
    /// </summary>
    public static readonly DependencyProperty ShowBrandBackgroundProperty =
        DependencyProperty.Register(nameof(ShowBrandBackground), typeof(bool), typeof(ImageCarouselControl),
            new PropertyMetadata(true, OnShowBrandBackgroundChanged));

    /// <summary>
    /// Applies changes as they happen; OnLoaded repeats the same mapping so the backdrop matches
    /// the property value when the control appears.
    /// </summary>
    private static void OnShowBrandBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ImageCarouselControl control)
        {
            control.BrandBackground.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
    }
    private static readonly string[] MessageKeys =
    [
        "Carousel_Message_1",
        "Carousel_Message_2",
        "Carousel_Message_3",
        "Carousel_Message_4",
        "Carousel_Message_5"
    ];

    private readonly List<BitmapImage> _images = new();
    private readonly List<Ellipse> _dots = new();
    private readonly DispatcherTimer _timer;
    private readonly ILocalizationService? _localization;
    private int _currentIndex;

    public double MaxImageOpacity
    {
        get => (double)GetValue(MaxImageOpacityProperty);
        set => SetValue(MaxImageOpacityProperty, value);
    }

    public bool ShowBrandBackground
    {
        get => (bool)GetValue(ShowBrandBackgroundProperty);
        set => SetValue(ShowBrandBackgroundProperty, value);
    }

    public ImageCarouselControl()
    {
        InitializeComponent();

        _localization = App.Services?.GetService<ILocalizationService>();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _timer.Tick += Timer_Tick;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;
    }

    /// <summary>
    /// Chooses a key by the current index modulo the key count, so index 2 uses Carousel_Message_3,
    /// and falls back to the key itself when there is no service or the translation is null.
    /// </summary>
    private string CurrentMessage() =>
        _localization?.Translate(MessageKeys[_currentIndex % MessageKeys.Length], null)
        ?? MessageKeys[_currentIndex % MessageKeys.Length];

    private void OnLanguageChanged(object? sender, ZalsaRen.Library.Models.Language e)
    {
        MessageText.Text = CurrentMessage();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ImageClip.Rect = new Rect(0, 0, ActualWidth, ActualHeight);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        BrandBackground.Visibility = ShowBrandBackground ? Visibility.Visible : Visibility.Collapsed;
        LoadImages();
        BuildDots();

        if (_localization is not null)
        {
            _localization.LanguageChanged += OnLanguageChanged;
        }

        if (_images.Count > 0)
        {
            ShowSlide(0, false);
            _timer.Start();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _timer.Stop();

        if (_localization is not null)
        {
            _localization.LanguageChanged -= OnLanguageChanged;
        }
    }

    private void LoadImages()
    {
        _images.Clear();

        // Up to five frames; any frame that fails to load is left out, which shrinks the number of
        // slides and dots.
        for (var i = 1; i <= 5; i++)
        {
            try
            {
                var uri = new Uri($"pack://application:,,,/Assets/AppImages/image00{i}.jpg");
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = uri;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                _images.Add(image);
            }
            catch
            {
                // Skip missing frame.
            }
        }
    }

    private void BuildDots()
    {
        DotPanel.Children.Clear();
        _dots.Clear();

        for (var i = 0; i < _images.Count; i++)
        {
            var dot = new Ellipse
            {
                Width = 10,
                Height = 10,
                Margin = new Thickness(4, 0, 4, 0),
                Fill = Brushes.White,
                Opacity = 0.4
            };

            _dots.Add(dot);
            DotPanel.Children.Add(dot);
        }
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        if (_images.Count == 0)
        {
            return;
        }

        // With three loaded frames, index 2 advances to (2 + 1) % 3 = 0.
        var next = (_currentIndex + 1) % _images.Count;
        ShowSlide(next, true);
    }

    private void ShowSlide(int index, bool animate)
    {
        _currentIndex = index;

        for (var i = 0; i < _dots.Count; i++)
        {
            _dots[i].Opacity = i == index ? 1.0 : 0.4;
        }

        // The first slide appears at once, with the image at MaxImageOpacity and the message fully
        // opaque.
        if (!animate)
        {
            CarouselImage.Source = _images[index];
            CarouselImage.Opacity = MaxImageOpacity;
            MessageText.Text = CurrentMessage();
            MessageText.Opacity = 1;
            return;
        }

        // Hide current content
        var msgOut = (Storyboard)Resources["MessageFadeOut"];
        // The storyboard is a shared resource, so the handler removes itself when it runs;
        // otherwise every tick would add another handler, and the callbacks of earlier slides
        // would fire again.
        msgOut.Completed += OnMessageFaded;
        msgOut.Begin(this);

        void OnMessageFaded(object? s, EventArgs _)
        {
            msgOut.Completed -= OnMessageFaded;

            // Fade image out, swap, fade in
            FadeImageOut(() =>
            {
                // Image and text are swapped while both are invisible; the image then takes 1.5 s
                // to reach MaxImageOpacity while the message fades in over 0.8 s.
                CarouselImage.Source = _images[index];
                MessageText.Text = CurrentMessage();
                FadeImageIn();
                // Show new message
                ((Storyboard)Resources["MessageFadeIn"]).Begin(this);
            });
        }
    }

    private void FadeImageOut(Action onCompleted)
    {
        // Starts from the image's current opacity, normally MaxImageOpacity, and calls onCompleted
        // only after the image reaches 0.
        var fadeOut = new DoubleAnimation
        {
            From = CarouselImage.Opacity,
            To = 0,
            Duration = TimeSpan.FromSeconds(1.0),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };

        fadeOut.Completed += (_, _) => onCompleted();
        CarouselImage.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void FadeImageIn()
    {
        var fadeIn = new DoubleAnimation
        {
            From = 0,
            To = MaxImageOpacity,
            Duration = TimeSpan.FromSeconds(1.5),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        // Removing the held animation and setting the local value lets later reads, such as the
        // next fade-out's From, see MaxImageOpacity; without this, the finished animation would
        // keep overriding any local value.
        fadeIn.Completed += (_, _) =>
        {
            CarouselImage.BeginAnimation(OpacityProperty, null);
            CarouselImage.Opacity = MaxImageOpacity;
        };
        CarouselImage.BeginAnimation(OpacityProperty, fadeIn);
    }
}
