/*
 * Runs the home-screen slideshow: up to five bundled pictures crossfade every six seconds, each
 * with a translated heading and subheading. Two stacked images make the crossfade work: the
 * incoming frame fades in on TopImage, then moves to BottomImage while TopImage goes back to
 * transparent. The caption fades out, takes the new text, then fades in while sliding up. Setup
 * waits for Loaded, and Unloaded stops the timer and detaches from language changes. A language
 * switch re-translates the caption of the slide on screen.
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

public partial class DashboardCarouselControl : UserControl
{
    /// <summary>
    /// Resource keys for each slide's heading and subheading; ApplyTexts picks a pair by slide
    /// index modulo the array length.
    /// </summary>
    private static readonly (string Main, string Sub)[] Slides =
    [
        ("Home_Carousel_1_Main", "Home_Carousel_1_Sub"),
        ("Home_Carousel_2_Main", "Home_Carousel_2_Sub"),
        ("Home_Carousel_3_Main", "Home_Carousel_3_Sub"),
        ("Home_Carousel_4_Main", "Home_Carousel_4_Sub"),
        ("Home_Carousel_5_Main", "Home_Carousel_5_Sub")
    ];

    /// <summary>
    /// Holds only the frames that loaded, in file order; its count sets the number of dots, the
    /// wrap-around point and whether the slideshow starts at all.
    /// </summary>
    private readonly List<BitmapImage> _images = new();
    private readonly List<Ellipse> _dots = new();
    private readonly DispatcherTimer _timer;
    private readonly ILocalizationService? _localization;
    /// <summary>
    /// Shared by ShowSlide, Timer_Tick and the language handler, so a language switch re-translates
    /// the caption that is on screen.
    /// </summary>
    private int _currentIndex;

    public DashboardCarouselControl()
    {
        InitializeComponent();

        // If either the provider or the service is absent, the field stays null and captions show
        // their raw keys.
        _localization = App.Services?.GetService<ILocalizationService>();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _timer.Tick += Timer_Tick;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Keeps the clip at the control's current size, so UniformToFill images larger than the
        // control are cut at its edges.
        RootClip.Rect = new Rect(0, 0, ActualWidth, ActualHeight);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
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

    private void OnLanguageChanged(object? sender, ZalsaRen.Library.Models.Language e)
    {
        ApplyTexts(_currentIndex);
    }

    /// <summary>
    /// Passes the key as both arguments, and returns the key itself when there is no service or the
    /// result is null.
    /// </summary>
    private string L(string key) => _localization?.Translate(key, key) ?? key;

    private void ApplyTexts(int index)
    {
        var (main, sub) = Slides[index % Slides.Length];
        MainText.Text = L(main);
        SubText.Text = L(sub);
    }

    private void LoadImages()
    {
        _images.Clear();

        // Each failing frame is skipped, so with two frames missing the list holds three images
        // and the dots and wrap-around adapt to that count.
        for (var i = 1; i <= 5; i++)
        {
            try
            {
                var uri = new Uri($"pack://application:,,,/Assets/AppImages/DashboardImg00{i}.jpg");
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

        // Wraps to the first slide: with five images, index 4 advances to (4 + 1) % 5 = 0.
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

        // The first slide goes straight onto BottomImage, with the caption fully visible and not
        // offset.
        if (!animate)
        {
            BottomImage.Source = _images[index];
            ApplyTexts(index);
            CaptionSlide.Y = 0;
            CaptionPanel.Opacity = 1;
            return;
        }

        // Set image for the incoming slide, fade from 0 to 1
        TopImage.Source = _images[index];

        var fadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromSeconds(1.2),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };

        // The animation must be removed before the reset, because a finished animation keeps
        // holding its final value of 1 and would override the local opacity of 0.
        fadeIn.Completed += (_, _) =>
        {
            BottomImage.Source = _images[index];
            TopImage.BeginAnimation(OpacityProperty, null);
            TopImage.Opacity = 0;
        };

        TopImage.BeginAnimation(OpacityProperty, fadeIn);

        // Animate caption: fade out, then update text and fade + slide back in
        var captionOut = new DoubleAnimation
        {
            From = CaptionPanel.Opacity,
            To = 0,
            Duration = TimeSpan.FromSeconds(0.5),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };

        // The text changes only while the caption is invisible; the 0.5 s fade-out plus the 0.9 s
        // fade-in ends well within the 6 s interval.
        captionOut.Completed += (_, _) =>
        {
            ApplyTexts(index);

            var fadeInCaption = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.9),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var slideUp = new DoubleAnimation
            {
                From = 12,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.9),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            CaptionPanel.BeginAnimation(OpacityProperty, fadeInCaption);
            CaptionSlide.BeginAnimation(TranslateTransform.YProperty, slideUp);
        };

        CaptionPanel.BeginAnimation(OpacityProperty, captionOut);
    }
}
