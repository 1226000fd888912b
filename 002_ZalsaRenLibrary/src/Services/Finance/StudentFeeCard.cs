namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// One student's fee information: identity, class, the amount billed, the amount
/// paid and discounted, and the balance still outstanding.
/// </summary>
public sealed record StudentFeeRow(
    long StudentId,
    string FullName,
    string StudentCode,
    long ClassId,
    string ClassCode,
    string ClassName,
    long FeeDue,
    long Paid,
    long Discount)
{
    /// <summary>The amount still outstanding — what is due less what has been
    /// paid and discounted, never below zero.</summary>
    public long Balance => Math.Max(0L, FeeDue - Paid - Discount);

    /// <summary>Settled against the bill — payments plus any discount.</summary>
    public long Settled => Paid + Discount;

    /// <summary>Whether any balance is still outstanding.</summary>
    public bool HasBalance => Balance > 0;

    /// <summary>Share of the billed amount settled, on a 0–100 scale. Clamped, so
    /// overpayment never reads above 100.</summary>
    public int PercentPaid => FeeDue <= 0
        ? 0
        : (int)Math.Round(Math.Clamp((double)Settled / FeeDue, 0d, 1d) * 100d);

    /// <summary>Where the student stands against the bill.</summary>
    public FeeStanding Standing =>
        FeeDue <= 0 ? FeeStanding.NotBilled
        : Balance <= 0 ? FeeStanding.Settled
        : Settled <= 0 ? FeeStanding.Unpaid
        : FeeStanding.PartPaid;
}

/// <summary>
/// Fee totals across students: what is owed, what has been paid, what has been
/// discounted, and what is still outstanding.
/// </summary>
public sealed record FeeControlSummary(
    int StudentCount,
    long TotalDue,
    long TotalPaid,
    long TotalDiscount,
    long TotalBalance,
    int AveragePercentPaid)
{
    /// <summary>No students, no billing — every figure zero.</summary>
    public static readonly FeeControlSummary Empty = new(0, 0L, 0L, 0L, 0L, 0);

    /// <summary>Paid as a share of what is owed, on a 0–1 scale. Zero when nothing
    /// is billed.</summary>
    public double PaidRatio => TotalDue <= 0 ? 0d : (double)TotalPaid / TotalDue;

    /// <summary>Discounted as a share of what is owed, on a 0–1 scale.</summary>
    public double DiscountRatio => TotalDue <= 0 ? 0d : (double)TotalDiscount / TotalDue;

    /// <summary>Still owed as a share of the total due, on a 0–1 scale.</summary>
    public double BalanceRatio => TotalDue <= 0 ? 0d : (double)TotalBalance / TotalDue;
}

/// <summary>One school fee, with what the student has settled against it.</summary>
public sealed record StudentFeeLine(
    long SchoolFeeId,
    string FeeName,
    long Amount,
    long Paid,
    long Discount)
{
    /// <summary>The amount still outstanding, never below zero.</summary>
    public long Balance => Math.Max(0L, Amount - Paid - Discount);

    /// <summary>Share of this fee settled, on a 0–100 scale.</summary>
    public int PercentPaid => Amount <= 0
        ? 0
        : (int)Math.Round(Math.Clamp((double)(Paid + Discount) / Amount, 0d, 1d) * 100d);
}
