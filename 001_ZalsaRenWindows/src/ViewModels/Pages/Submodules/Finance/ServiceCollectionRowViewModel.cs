/*
 * Holds one service fee collection as a row, with every value fixed in the constructor. It keeps
 * nullable links to the student, class and service registration. The service and class names
 * double as filter keys, and the student name drives the avatar initials and colour.
 */
namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;

public class ServiceCollectionRowViewModel
{
    private static readonly string[] _palette =
    {
        "#4CAF50", // green
        "#2196F3", // blue
        "#FF9800", // orange
        "#9C27B0", // purple
        "#00BCD4", // teal
        "#F44336", // red
        "#3F51B5", // indigo
        "#009688", // sea-green
    };

    // ── Raw identity fields for CRUD ──────────────────────────────────────
    public long Id { get; }
    public long ReceiptNumber { get; }
    /// <summary>
    /// These ids are nullable, so a collection need not be linked to a student, class or
    /// registration.
    /// </summary>
    public long? StudentId { get; }
    public long? ClassId { get; }
    public long? ServiceRegistrationId { get; }

    // ── Display-ready strings ──────────────────────────────────────────────
    public string StudentName { get; }
    public string StudentInitials { get; }
    public string ClassName { get; }
    public string ServiceName { get; }
    public long AmountReceived { get; }
    public string FormattedAmount { get; }
    public string FormattedDate { get; }
    public string TransactionDetails { get; }
    public string ServiceNameKey { get; }
    public string ClassNameKey { get; }
    public string MonthKey { get; }
    public string AccentColor { get; }

    public ServiceCollectionRowViewModel(
        long id,
        long receiptNumber,
        long? studentId,
        long? classId,
        long? serviceRegistrationId,
        string studentName,
        string className,
        string serviceName,
        long amountReceived,
        DateTime transactionDate,
        string transactionDetails)
    {
        Id = id;
        ReceiptNumber = receiptNumber;
        StudentId = studentId;
        ClassId = classId;
        ServiceRegistrationId = serviceRegistrationId;
        StudentName = studentName;
        ClassName = className;
        ServiceName = serviceName;
        AmountReceived = amountReceived;
        FormattedAmount = $"{amountReceived:N0} FCFA";
        FormattedDate = transactionDate.ToString("dd MMM yyyy");
        TransactionDetails = transactionDetails;
        // Filter keys are exact copies of the names, so rows group by the displayed text. Any
        // change in spelling or case puts a row in a different group.
        ServiceNameKey = serviceName;
        ClassNameKey = className;
        MonthKey = transactionDate.ToString("yyyy-MM");
        // A name such as "First Last" gives "FL", and an empty student name gives empty initials.
        string[] parts = studentName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        StudentInitials = parts.Length >= 2
            ? $"{parts[0][0]}{parts[parts.Length - 1][0]}".ToUpper()
            : studentName.Length >= 2
                ? studentName.Substring(0, 2).ToUpper()
                : studentName.ToUpper();
        // The colour follows the student name, so one student's collections share a colour within
        // a run.
        AccentColor = _palette[Math.Abs(studentName.GetHashCode()) % _palette.Length];
    }
}
