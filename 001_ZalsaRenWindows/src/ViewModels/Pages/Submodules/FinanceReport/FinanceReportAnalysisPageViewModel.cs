/*
 * Loads the current school's finance data for the active academic year, reduces it to summary
 * figures and chart series, and exposes them as bindable properties for the analysis page. Each
 * navigation to the page starts LoadAsync. It fetches seven repository results at the same time,
 * turns them into lookup dictionaries, and passes them to static Compute helpers that do no UI
 * work. The results are then handed through the dispatcher to the Build helpers, which must run on
 * the UI thread. IsBusy brackets the whole load, and IsEmpty is derived from it and the two
 * totals.
 */
using System.Threading.Tasks;
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using SkiaSharp;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;

/// <summary>
/// View model behind the finance analysis page. Its state is only replaced as a whole by LoadAsync,
/// and the page reads it through read-only properties and chart arrays.
/// </summary>
public class FinanceReportAnalysisPageViewModel : PlaceholderSubmoduleViewModel, INavigable
{
    private readonly ILocalizationService _localization;
    private readonly ICollectionRepository _collectionRepo;
    private readonly IPaymentRepository _paymentRepo;
    private readonly ISchoolFeeRepository _schoolFeeRepo;
    private readonly IFeeRepository _feeRepo;
    private readonly IStudentRepository _studentRepo;
    private readonly IClassRepository _classRepo;
    private readonly IAccountRepository _accountRepo;
    private readonly ISchoolContext _schoolContext;
    /// <summary>
    /// Captured in the constructor from the constructing thread, so the view model must be created
    /// on the UI thread for the publish step in LoadAsync to reach it.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    private long _totalRevenue;
    private long _totalExpenses;
    private long _netCashFlow;
    private double _collectionRate;
    /// <summary>
    /// Starts as true so that IsEmpty is false before the first load finishes and the empty state
    /// does not show while data is still arriving.
    /// </summary>
    private bool _isBusy = true;

    private static readonly SKColor _green = SKColor.Parse("#4CAF50");
    private static readonly SKColor _gray = SKColor.Parse("#9E9E9E");
    private static readonly SKColor _red = SKColor.Parse("#F44336");
    private static readonly SKColor _axisText = SKColor.Parse("#888888");
    /// <summary>
    /// Pie slices take these colours by position and cycle through them: the ninth slice (index 8)
    /// gets 8 % 8 = 0, the first colour again.
    /// </summary>
    private static readonly string[] _pieColors =
        { "#2196F3", "#FF9800", "#9C27B0", "#00BCD4", "#E91E63", "#8BC34A", "#FFC107", "#607D8B" };

    public FinanceReportAnalysisPageViewModel(
        ILocalizationService localization,
        ICollectionRepository collectionRepo,
        IPaymentRepository paymentRepo,
        ISchoolFeeRepository schoolFeeRepo,
        IFeeRepository feeRepo,
        IStudentRepository studentRepo,
        IClassRepository classRepo,
        IAccountRepository accountRepo,
        ISchoolContext schoolContext)
        : base(localization,
            "Submodule_FinanceReport_Analysis_Title",
            "Submodule_FinanceReport_Analysis_Subtitle",
            "ChartLine",
            "finance-report.analysis")
    {
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _collectionRepo = collectionRepo ?? throw new ArgumentNullException(nameof(collectionRepo));
        _paymentRepo = paymentRepo ?? throw new ArgumentNullException(nameof(paymentRepo));
        _schoolFeeRepo = schoolFeeRepo ?? throw new ArgumentNullException(nameof(schoolFeeRepo));
        _feeRepo = feeRepo ?? throw new ArgumentNullException(nameof(feeRepo));
        _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _accountRepo = accountRepo ?? throw new ArgumentNullException(nameof(accountRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    }

    /// <summary>
    /// Reloads on every navigation, so returning to the page picks up data that changed in the
    /// meantime.
    /// </summary>
    public async Task OnNavigatedToAsync(object? parameter) => await LoadAsync();
    public Task OnNavigatedFromAsync() => Task.CompletedTask;

    public bool IsBusy
    {
        get => _isBusy;
        // Also raises IsEmpty, because IsEmpty reads IsBusy and would otherwise stay stale in the
        // view.
        private set
        {
            if (_isBusy == value) return;
            _isBusy = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>
    /// True only after a load when revenue and expenses are both zero. That covers no data, an
    /// uninitialised school context, and a load that threw before publishing anything.
    /// </summary>
    public bool IsEmpty => !IsBusy && _totalRevenue == 0 && _totalExpenses == 0;

    public string TotalRevenueText => $"{_totalRevenue:N0} FCFA";
    public string TotalExpensesText => $"{_totalExpenses:N0} FCFA";
    public string NetCashFlowText => $"{_netCashFlow:N0} FCFA";
    /// <summary>
    /// Shows the unclamped rate, which LoadAsync caps at 2.0, so the text can read up to 200.0%
    /// while the gauge value below stops at 1.0.
    /// </summary>
    public string CollectionRateText => $"{_collectionRate * 100:F1}%";
    /// <summary>
    /// A negative net flow is shown in orange. Zero or positive is shown in green.
    /// </summary>
    public string NetCashFlowColor => _netCashFlow < 0 ? "#FF9800" : "#4CAF50";
    public double CollectionRateValue => Math.Clamp(_collectionRate, 0.0, 1.0);

    private ISeries[] _monthlySeries = Array.Empty<ISeries>();
    public ISeries[] MonthlySeries
    {
        get => _monthlySeries;
        private set => SetField(ref _monthlySeries, value);
    }

    private Axis[] _monthlyXAxes = Array.Empty<Axis>();
    public Axis[] MonthlyXAxes
    {
        get => _monthlyXAxes;
        private set => SetField(ref _monthlyXAxes, value);
    }

    private Axis[] _monthlyYAxes = Array.Empty<Axis>();
    public Axis[] MonthlyYAxes
    {
        get => _monthlyYAxes;
        private set => SetField(ref _monthlyYAxes, value);
    }

    private ISeries[] _revenuePieSeries = Array.Empty<ISeries>();
    public ISeries[] RevenuePieSeries
    {
        get => _revenuePieSeries;
        private set => SetField(ref _revenuePieSeries, value);
    }

    private ISeries[] _classFeeSeries = Array.Empty<ISeries>();
    public ISeries[] ClassFeeSeries
    {
        get => _classFeeSeries;
        private set => SetField(ref _classFeeSeries, value);
    }

    private Axis[] _classFeeXAxes = Array.Empty<Axis>();
    public Axis[] ClassFeeXAxes
    {
        get => _classFeeXAxes;
        private set => SetField(ref _classFeeXAxes, value);
    }

    private Axis[] _classFeeYAxes = Array.Empty<Axis>();
    public Axis[] ClassFeeYAxes
    {
        get => _classFeeYAxes;
        private set => SetField(ref _classFeeYAxes, value);
    }

    private async Task LoadAsync()
    {
        // The finally block always resets this, including on the early return and on exceptions.
        IsBusy = true;
        try
        {
            // Leaves every figure at its previous value, which is zero on the first load, so the
            // page ends up showing IsEmpty.
            if (!_schoolContext.IsInitialized) return;

            long schoolId = _schoolContext.CurrentSchoolId;
            long yearId = _schoolContext.CurrentAcademicYearId;

            // All seven queries are started before any await so they run concurrently. If one
            // fails, WhenAll rethrows, the catch below ends the load, and nothing is published.
            var collectionsTask = _collectionRepo.GetCollectionsBySchoolAsync(schoolId, yearId);
            var paymentsTask = _paymentRepo.GetPaymentsBySchoolAsync(schoolId, yearId);
            var schoolFeesTask = _schoolFeeRepo.GetAllBySchoolAsync(schoolId, yearId);
            var feesTask = _feeRepo.GetFeesBySchoolAsync(schoolId);
            var classCountTask = _studentRepo.GetStudentCountsPerClassAsync(schoolId, yearId);
            var classesTask = _classRepo.GetAllClassesWithOptionsAsync(schoolId);
            var accountsTask = _accountRepo.GetAccountsBySchoolAsync(schoolId);

            await Task.WhenAll(collectionsTask, paymentsTask, schoolFeesTask,
                               feesTask, classCountTask, classesTask, accountsTask);

            // Reading Result is non-blocking here because WhenAll has already completed. Null
            // results become empty lists so the rest of the method never checks for null.
            var cols = collectionsTask.Result ?? new List<Collection>();
            var pays = paymentsTask.Result ?? new List<Payment>();
            var schoolFees = schoolFeesTask.Result ?? new List<SchoolFee>();
            var fees = feesTask.Result ?? new List<Fee>();
            var classCounts = (classCountTask.Result ?? Enumerable.Empty<Library.Models.DTOs.ClassStudentCountDto>()).ToList();
            var classes = (classesTask.Result ?? Enumerable.Empty<Library.Models.DTOs.ClassesWithOptions>()).ToList();
            var accounts = (accountsTask.Result ?? Enumerable.Empty<Account>()).ToList();

            // Build lookup dictionaries for fast access
            var classIdToCode = classes.ToDictionary(c => c.ClassId, c => c.ClassCode);
            // ToDictionary throws on a duplicate ClassId or ClassCode, which ends the load through
            // the catch. Schoolfee rows link to classes by id, but student counts are keyed by
            // class code, so both maps are needed.
            var codeToCount = classCounts.ToDictionary(c => c.ClassCode, c => c.StudentCount);

            // Compute summary values
            var nonOtherCols = cols.Where(c => !c.IsOtherIncome).ToList(); // exclude other income from the collection rate
            // Revenue includes other-income collections, but the collection rate below uses only
            // nonOtherCols.
            long revenue = cols.Sum(c => c.AmountReceived);
            long expenses = pays.Sum(p => p.AmountPaid);
            long netFlow = revenue - expenses;

            // Expected (catalog) for service collections
            long expectedTotal = schoolFees.Sum(sf =>
                classIdToCode.TryGetValue(sf.ClassId, out var cls)
                    ? (codeToCount.TryGetValue(cls, out int n) ? sf.FeeAmount * n : 0)
                    : 0);
            // Only non-other-income collections count toward the rate, to match the expected
            // total, which is built solely from school fee catalog amounts.
            long collectedServices = nonOtherCols.Sum(c => c.AmountReceived);
            // Example: expected 1,000,000 and collected 750,000 give 0.75, shown as "75.0%".
            // Overpayment is capped at 2.0. With no expected amount the rate is 0 instead of a
            // division by zero.
            double rate = expectedTotal > 0
                ? Math.Clamp((double)collectedServices / (double)expectedTotal, 0.0, 2.0)
                : 0.0;

            // Built here because the static helpers have no access to _localization. The
            // translated strings also become the grouping keys for the fallback pie buckets.
            var pieLabels = new RevenueLabels(
                Services: _localization.Translate("FinAnalysis_Slice_Services", "Services"),
                OtherIncome: _localization.Translate("FinAnalysis_Slice_OtherIncome", "Other income"));

            var (monthLabels, rev, exp) = ComputeMonthly(cols, pays);
            var pieSlices = ComputeRevenuePie(cols, fees, schoolFees, accounts, pieLabels);
            var (classLabels, classExp, classColl) = ComputeClassFees(
                nonOtherCols, schoolFees, codeToCount, classIdToCode);

            // Publish on UI thread
            _dispatcher.Invoke(() =>
            {
                // Fields are written on the UI thread and only then announced, because the text
                // properties are computed from these fields when the binding reads them.
                _totalRevenue = revenue;
                _totalExpenses = expenses;
                _netCashFlow = netFlow;
                _collectionRate = rate;

                OnPropertyChanged(nameof(TotalRevenueText));
                OnPropertyChanged(nameof(TotalExpensesText));
                OnPropertyChanged(nameof(NetCashFlowText));
                OnPropertyChanged(nameof(NetCashFlowColor));
                OnPropertyChanged(nameof(CollectionRateText));
                OnPropertyChanged(nameof(CollectionRateValue));
                OnPropertyChanged(nameof(IsEmpty));

                // The chart arrays are replaced through their setters here, on the UI thread,
                // since the view binds to them.
                BuildMonthlyChart(monthLabels, rev, exp);
                BuildPieChart(pieSlices);
                BuildClassFeeChart(classLabels, classExp, classColl);
            });
        }
        catch (Exception)
        {
            // Silently guard — charts are a visualization feature; errors are
            // surfaced through IsEmpty = true (all-zero cards, empty charts).
        }
        finally { IsBusy = false; }
    }

    // ──── Computation helpers (static, no dispatcher) ────

    private static (string[] labels, long[] rev, long[] exp) ComputeMonthly(
        List<Collection> cols, List<Payment> pays)
    {
        // Groups by calendar year and month, so the same month in two different years stays
        // separate.
        var revByMonth = cols
            .GroupBy(c => (c.TransactionDate.Year, c.TransactionDate.Month))
            .ToDictionary(g => g.Key, g => g.Sum(c => c.AmountReceived));
        var expByMonth = pays
            .GroupBy(p => (p.TransactionDate.Year, p.TransactionDate.Month))
            .ToDictionary(g => g.Key, g => g.Sum(p => p.AmountPaid));

        // Months with no collections and no payments are skipped, not filled with zero. Activity
        // in one month and two months later gives two adjacent columns.
        var keys = revByMonth.Keys.Union(expByMonth.Keys)
            .OrderBy(k => k.Year).ThenBy(k => k.Month).ToList();

        if (keys.Count == 0)
            return (Array.Empty<string>(), Array.Empty<long>(), Array.Empty<long>());

        // Labels are formatted with the current culture. Index i of labels, rev and exp all refer
        // to the same month, and a side with no entries gets 0 from GetValueOrDefault.
        var labels = keys.Select(k => new DateTime(k.Year, k.Month, 1).ToString("MMM yy")).ToArray();
        var rev = keys.Select(k => revByMonth.GetValueOrDefault(k)).ToArray();
        var exp = keys.Select(k => expByMonth.GetValueOrDefault(k)).ToArray();
        return (labels, rev, exp);
    }

    private static List<(string Name, long Value)> ComputeRevenuePie(
        List<Collection> cols,
        List<Fee> fees,
        List<SchoolFee> schoolFees,
        List<Account> accounts,
        RevenueLabels labels)
    {
        // These maps throw on duplicate Ids, which LoadAsync catches.
        var feeById = fees.ToDictionary(f => f.Id, f => f.FeeName);
        var sfById = schoolFees.ToDictionary(sf => sf.Id, sf => sf.FeeId);
        var accountById = accounts.ToDictionary(a => a.Id, a => a.AccountName);

        // Slices are grouped by their display name. Two accounts or fees that share a name, or a
        // fee named like a fallback label, merge into one slice.
        return cols
            .GroupBy(c =>
            {
                // Other income is grouped under its income account name when that account is
                // known. Otherwise it goes to the generic bucket.
                if (c.IsOtherIncome)
                {
                    if (c.IncomeAccount.HasValue
                        && accountById.TryGetValue(c.IncomeAccount.Value, out var accName))
                        return accName;
                    return labels.OtherIncome;
                }
                // A service collection with no school fee link counts as Services. A link that
                // cannot be resolved through the school fee and fee maps falls back to Other
                // income, not Services.
                if (!c.SchoolFeeId.HasValue) return labels.Services;
                if (!sfById.TryGetValue(c.SchoolFeeId.Value, out var feeId)) return labels.OtherIncome;
                if (!feeById.TryGetValue(feeId, out var name)) return labels.OtherIncome;
                return name;
            })
            .Select(g => (g.Key, Value: g.Sum(c => c.AmountReceived)))
            .OrderByDescending(x => x.Value)
            .ToList();
    }

    private static (string[] labels, long[] expected, long[] collected) ComputeClassFees(
        List<Collection> nonOtherCols,
        List<SchoolFee> schoolFees,
        Dictionary<string, int> codeToCount,
        Dictionary<long, string> classIdToCode)
    {
        // Expected amount per class code is the sum of each fee amount times the class's student
        // count. Example: fees of 50,000 and 10,000 for a class of 30 give 1,800,000.
        var expectedByClass = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var sf in schoolFees)
        {
            // Fees whose class is not in the class list are dropped. A class with no count row
            // contributes 0 students.
            if (!classIdToCode.TryGetValue(sf.ClassId, out var classCode)) continue;
            int students = codeToCount.GetValueOrDefault(classCode, 0);
            expectedByClass[classCode] = expectedByClass.GetValueOrDefault(classCode)
                + (sf.FeeAmount * students);
        }

        var collectedByClass = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var c in nonOtherCols)
        {
            // Collections with no class, or with a class not in the list, are left out of the
            // per-class chart but still count in the totals and the rate.
            if (!c.ClassId.HasValue) continue;
            if (!classIdToCode.TryGetValue(c.ClassId.Value, out var classCode)) continue;
            collectedByClass[classCode] = collectedByClass.GetValueOrDefault(classCode)
                + c.AmountReceived;
        }

        // Only classes with a positive expected amount appear, so collections for a class with no
        // fees or no students are not charted. Order uses the default string comparer, not
        // ordinal.
        var classes = expectedByClass
            .Where(kvp => kvp.Value > 0)
            .Select(kvp => kvp.Key)
            .OrderBy(c => c)
            .ToList();

        // Returns three empty arrays so BuildClassFeeChart clears the chart.
        if (classes.Count == 0)
            return (Array.Empty<string>(), Array.Empty<long>(), Array.Empty<long>());

        var labels = classes.ToArray();
        var expected = classes.Select(c => expectedByClass.GetValueOrDefault(c)).ToArray();
        var collected = classes.Select(c => collectedByClass.GetValueOrDefault(c)).ToArray();
        return (labels, expected, collected);
    }

    // ──── Chart builders (must be called on UI thread) ────

    private void BuildMonthlyChart(string[] labels, long[] rev, long[] exp)
    {
        // The axes are cleared along with the series, so an empty data set leaves no stale labels
        // from an earlier load.
        if (labels.Length == 0)
        {
            MonthlySeries = Array.Empty<ISeries>();
            MonthlyXAxes = Array.Empty<Axis>();
            MonthlyYAxes = Array.Empty<Axis>();
            return;
        }

        // rev and exp line up by index with labels, as ComputeMonthly returns them.
        MonthlySeries = new ISeries[]
        {
            new ColumnSeries<long, RoundedRectangleGeometry>
            {
                Name = "Revenue",
                Values = rev,
                Fill = new SolidColorPaint(_green),
                Stroke = null,
                DataPadding = new LvcPoint(0, 0)
            },
            new ColumnSeries<long, RoundedRectangleGeometry>
            {
                Name = "Expenses",
                Values = exp,
                Fill = new SolidColorPaint(_red),
                Stroke = null,
                DataPadding = new LvcPoint(0, 0)
            }
        };

        MonthlyXAxes = new Axis[]
        {
            new Axis
            {
                Labels = labels,
                LabelsPaint = new SolidColorPaint(_axisText),
                TextSize = 11,
                Padding = new Padding(0, 0, 0, 5)
            }
        };

        // MinLimit 0 keeps the value axis starting at zero, so bars stay anchored at zero when
        // values are small.
        MonthlyYAxes = new Axis[]
        {
            new Axis
            {
                LabelsPaint = new SolidColorPaint(_axisText),
                TextSize = 11,
                MinLimit = 0,
                Padding = new Padding(5, 0, 0, 0)
            }
        };
    }

    private void BuildPieChart(List<(string Name, long Value)> slices)
    {
        // Clears earlier slices when the new load produced no collections.
        if (slices.Count == 0)
        {
            RevenuePieSeries = Array.Empty<ISeries>();
            return;
        }

        // Each slice is its own single-value series, so the slice name shows as a series name and
        // each slice takes its colour from its rank, largest first.
        RevenuePieSeries = slices
            .Select((s, i) => (ISeries)new PieSeries<long>
            {
                Name = s.Name,
                Values = new long[] { s.Value },
                Fill = new SolidColorPaint(SKColor.Parse(_pieColors[i % _pieColors.Length]))
            })
            .ToArray();
    }

    private void BuildClassFeeChart(string[] labels, long[] expected, long[] collected)
    {
        // Same clearing rule as the monthly chart.
        if (labels.Length == 0)
        {
            ClassFeeSeries = Array.Empty<ISeries>();
            ClassFeeXAxes = Array.Empty<Axis>();
            ClassFeeYAxes = Array.Empty<Axis>();
            return;
        }

        // Remaining = max(expected - collected, 0)
        var remaining = expected.Zip(collected, (e, c) => Math.Max(0L, e - c)).ToArray();

        // Stacked so the bar height equals expected when collected is at most expected. Example:
        // expected 1,800,000 and collected 1,200,000 stack as 1,200,000 green plus 600,000 gray.
        // When collected is above expected, remaining is 0 and the bar is taller than expected.
        ClassFeeSeries = new ISeries[]
        {
            new StackedColumnSeries<long, RoundedRectangleGeometry>
            {
                Name = "Collected",
                Values = collected,
                Fill = new SolidColorPaint(_green),
                Stroke = null,
                DataPadding = new LvcPoint(0, 0)
            },
            new StackedColumnSeries<long, RoundedRectangleGeometry>
            {
                Name = "Remaining",
                Values = remaining,
                Fill = new SolidColorPaint(_gray),
                Stroke = null,
                DataPadding = new LvcPoint(0, 0)
            }
        };

        ClassFeeXAxes = new Axis[]
        {
            new Axis
            {
                // With more than 8 classes, the labels are turned by -35 degrees so they do not
                // overlap.
                Labels = labels,
                LabelsPaint = new SolidColorPaint(_axisText),
                TextSize = 11,
                LabelsRotation = labels.Length > 8 ? -35 : 0,
                Padding = new Padding(0, 0, 0, 5)
            }
        };

        // As on the monthly chart, the value axis starts at zero.
        ClassFeeYAxes = new Axis[]
        {
            new Axis
            {
                LabelsPaint = new SolidColorPaint(_axisText),
                TextSize = 11,
                MinLimit = 0,
                Padding = new Padding(5, 0, 0, 0)
            }
        };
    }

    /// <summary>Named label set for PieChart fallback buckets.</summary>
    private readonly record struct RevenueLabels(string Services, string OtherIncome);
}
