/*
 * Builds display models for fee collections: one row per received payment and one summary card per
 * fee. Rows format the amount in FCFA with culture group separators, format the date, and derive
 * initials and an accent colour from the student name. Cards cycle through a fixed style list by
 * position and clamp their progress ratio to the 0–1 range.
 */
using System;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance
{
    public class CollectionRowViewModel
    {
        public long Id { get; }
        public long ReceiptNumber { get; }
        public long? StudentId { get; }
        public long? ClassId { get; }
        public string StudentName { get; }
        public string StudentInitials { get; }
        public string ClassName { get; }
        public string FeeName { get; }
        public long AmountReceived { get; }
        public string FormattedAmount { get; }
        public string FormattedDate { get; }
        public string TransactionDetails { get; }
        public string ClassNameKey { get; }
        public string FeeNameKey { get; }
        public string MonthKey { get; }
        public string AccentColor { get; }

        private static readonly string[] _palette =
        {
            "#4CAF50", "#2196F3", "#FF9800", "#9C27B0",
            "#00BCD4", "#F44336", "#3F51B5", "#009688"
        };

        public CollectionRowViewModel(
            long id, long receiptNumber, long? studentId, long? classId,
            string studentName, string className, string feeName,
            long amountReceived, DateTime transactionDate,
            string transactionDetails)
        {
            Id = id;
            ReceiptNumber = receiptNumber;
            StudentId = studentId;
            ClassId = classId;
            StudentName = studentName;
            ClassName = className;
            FeeName = feeName;
            AmountReceived = amountReceived;
            FormattedAmount = $"{amountReceived:N0} FCFA";
            FormattedDate = transactionDate.ToString("dd MMM yyyy");
            TransactionDetails = transactionDetails;
            // The raw class and fee names are kept as keys alongside the display names.
            ClassNameKey = className;
            FeeNameKey = feeName;
            // The year-month text sorts in date order when compared as a string.
            MonthKey = transactionDate.ToString("yyyy-MM");

            // Uses the first letters of the first and last words, so "Anna Marie Bell" gives "AB";
            // a single word uses its first two characters, so "Paul" gives "PA".
            var parts = studentName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            StudentInitials = parts.Length >= 2
                ? $"{parts[0][0]}{parts[^1][0]}".ToUpper()
                : studentName.Length >= 2
                    ? studentName[..2].ToUpper()
                    : studentName.ToUpper();

            // The colour comes from the name's hash; string hash codes in .NET are randomized per
            // process, so the same name keeps its colour within one run but may get a different
            // one in another run.
            AccentColor = _palette[Math.Abs(studentName.GetHashCode()) % _palette.Length];
        }
    }

    public class FeeSummaryCardViewModel
    {
        public string FeeName { get; }
        public long TotalAmount { get; }
        public string FormattedTotal { get; }
        public int TxCount { get; }
        public string Color { get; }
        public string IconKind { get; }
        public double Ratio { get; }
        public string Subtitle { get; }

        private static readonly (string Color, string Icon)[] _themes =
        {
            ("#4CAF50", "CashCheck"),
            ("#2196F3", "CurrencyUsd"),
            ("#FF9800", "FileDocumentCheck"),
            ("#9C27B0", "Bank"),
            ("#00BCD4", "Wallet"),
            ("#F44336", "CashMultiple"),
        };

        /// <summary>
        /// When displayText is given, it replaces the default "N0 FCFA" total, for example to show
        /// a custom formatted figure.
        /// </summary>
        public FeeSummaryCardViewModel(string feeName, long totalAmount, int txCount, int index, double ratio = 0, string subtitle = "", string? displayText = null)
        {
            FeeName = feeName;
            TotalAmount = totalAmount;
            TxCount = txCount;
            FormattedTotal = displayText ?? $"{totalAmount:N0} FCFA";
            // Keeps the ratio in range for a progress bar, so 1.4 becomes 1 and -0.2 becomes 0.
            Ratio = Math.Clamp(ratio, 0, 1);
            // A caller's subtitle takes priority; otherwise zero transactions give an empty
            // subtitle rather than "0 transactions".
            Subtitle = !string.IsNullOrEmpty(subtitle)
                ? subtitle
                : txCount > 0 ? $"{txCount} transactions" : string.Empty;
            (Color, IconKind) = _themes[index % _themes.Length];
        }
    }

}
