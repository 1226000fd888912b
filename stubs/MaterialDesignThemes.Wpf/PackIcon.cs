/*
 * Stand-in for MaterialDesignThemes' PackIcon: draws the icon of its Kind, filled with its
 * Foreground and scaled into its size (16 by 16 unless set). The path data comes from the
 * Material.Icons package; a kind it lacks draws a plain square. PackIconKind holds the kinds that
 * the program names, in one list; PackIconDataFactory hands the same data per kind to the
 * report editor's icon source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Material.Icons;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Only a small subset of the package's kinds is listed, so XAML or code that names any other kind
/// fails to parse or compile here, whereas the package accepts its full icon set.
/// </summary>
public enum PackIconKind
{
    Account, AccountCheckOutline, AccountCircle, AccountConvertOutline, AccountDetailsOutline,
    AccountEditOutline, AccountGroup, AccountGroupOutline, AccountMinusOutline, AccountMultiple,
    AccountMultiplePlus, AccountMultiplePlusOutline, AccountOff, AccountPlus, AccountPlusOutline,
    AccountSchool, AccountSchoolOutline, AccountTie, AccountTieOutline, AccountWrenchOutline, Alert,
    AlertCircle, AlertCircleOutline, ArrowDown, ArrowLeft, ArrowRight, ArrowUp,
    ArrowUpBoldBoxOutline, AutoFix, Bank, BankOutline, BankTransfer, BarChart, Bell, BookOpen,
    BookOpenPageVariant, BookOpenPageVariantOutline, BookOpenVariant, BookOutline, BookPlusOutline, Calendar,
    CalendarCheckOutline, CalendarClock, CalendarEdit, CalendarEditOutline, CalendarMonthOutline,
    CalendarRangeOutline, CalendarSyncOutline, CalendarWeekOutline, Cancel,
    CardAccountDetailsOutline, CardText, CartOutline, CashCheck, CashMultiple, CashPlus, CashRefund,
    CashRegister, ChartBar, ChartBoxOutline, ChartLine, ChartLineVariant, ChartTimelineVariant,
    Check, CheckCircle, CheckboxMarkedCircleOutline, CheckboxMarkedOutline, ChevronDown,
    ChevronLeft, ChevronRight, ChevronUp, Circle, ClipboardAccountOutline, ClipboardCheck,
    ClipboardCheckOutline, ClipboardList, ClipboardListOutline, ClipboardPlusOutline, ClipboardTextOutline,
    ClockOutline, Close, CloudAlert, CloudCheck, CloudOff, CloudSync, CloudSyncOutline, Cog,
    CogOutline, CommentCheckOutline, ContentCopy, ContentDuplicate, ContentSave, CreditCardOutline,
    CurrencyUsd, CurrencyUsdCircleOutline, Database, DatabaseArrowRightOutline, Delete, DoorOpen,
    DotsHorizontal, DotsVertical, Download, DownloadOutline, Export, Eye, EyeOff, FileChart,
    FileChartOutline, FileDocument, FileDocumentCheck, FileDocumentMultipleOutline,
    FileDocumentOutline, FileExcel, FileImportOutline, FilePdfBox, Filter, FilterRemove, Folder,
    FolderInformationOutline, FormatBold, FormatItalic, FormatListBulleted,
    FormatListBulletedSquare, FormatListNumbered, FormatPaint, FormatUnderline, Gavel,
    GoogleClassroom, HandshakeOutline, HelpCircle, HelpCircleOutline, Home, Image, Import,
    Information, InformationOutline, Key, LinkVariant, Lock, Logout, Magnify, Menu, Newspaper,
    OfficeBuildingCogOutline, PaletteOutline, Pencil, PencilBoxMultipleOutline, PercentOutline,
    PersonAdd, Plus, Printer, Receipt, ReceiptTextOutline, Redo, Refresh, RocketLaunchOutline,
    School, SchoolOutline, Send, ShieldAccountOutline, Sync, TableEmpty, TableLarge,
    TableRowPlusAfter, TagOutline, ThemeLightDark, Translate, TrendingDown, TrendingUp,
    TrophyOutline, TuneVariant, Undo, Upload, ViewDashboard, ViewDashboardOutline, ViewList, Wallet,
    WeatherNight, WhiteBalanceSunny, WifiOff,
}

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    static PackIcon()
    {
        ForegroundProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(
            SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override Size MeasureOverride(Size constraint) => new(16, 16);

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Icon data is drawn on a 24 by 24 canvas, scaled uniformly and centred in the render size.
        double scale = Math.Min(ActualWidth, ActualHeight) / 24;
        if (scale <= 0) return;
        var geometry = Geometry.Parse(PackIconDataFactory.DataFor(Kind)).Clone();
        var transform = new TransformGroup();
        transform.Children.Add(new ScaleTransform(scale, scale));
        transform.Children.Add(new TranslateTransform((ActualWidth - 24 * scale) / 2, (ActualHeight - 24 * scale) / 2));
        geometry.Transform = transform;
        drawingContext.DrawGeometry(Foreground, null, geometry);
    }
}

public static class PackIconDataFactory
{
    private const string Placeholder = "M4,4H20V20H4Z";

    public static IDictionary<PackIconKind, string> Create() =>
        Enum.GetValues<PackIconKind>().ToDictionary(kind => kind, DataFor);

    internal static string DataFor(PackIconKind kind) =>
        Enum.TryParse<MaterialIconKind>(kind.ToString(), out var icon)
            ? MaterialIconDataProvider.GetData(icon)
            : Placeholder;
}
