/*
 * Turns account records into list rows and per-type summary cards, giving each account type a hex
 * colour and a Material Design icon name. The row and card classes keep the same type-to-style
 * table in two places, so a change to one must be copied to the other to keep them matching. Type
 * names match exactly and are case-sensitive, and any other type gets grey with a help icon.
 */
using System.Collections.Generic;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance
{
    public class AccountRowViewModel
    {
        public long Id { get; }
        public string AccountType { get; }
        public int AccountCode { get; }
        public string AccountName { get; }
        public string TypeColor { get; }
        public string TypeIcon { get; }

        public AccountRowViewModel(Library.Models.Account account)
        {
            Id = account.Id;
            AccountType = account.AccountType;
            AccountCode = account.AccountCode;
            AccountName = account.AccountName;

            var (color, icon) = ResolveTypeStyle(account.AccountType);
            TypeColor = color;
            TypeIcon = icon;
        }

        /// <summary>
        /// The switch compares the type text exactly, so "assets" or a value with trailing spaces
        /// falls to the default style.
        /// </summary>
        private static (string color, string icon) ResolveTypeStyle(string accountType) =>
            accountType switch
            {
                "Assets" => ("#2196F3", "BankOutline"),
                "Liability" => ("#F44336", "FileDocumentOutline"),
                "Third Party" => ("#9C27B0", "AccountGroupOutline"),
                "Cash" => ("#4CAF50", "CashMultiple"),
                "Expense" => ("#FF9800", "TrendingDown"),
                "Revenue" => ("#00BCD4", "TrendingUp"),
                _ => ("#9E9E9E", "HelpCircleOutline"),
            };
    }

    public class AccountTypeSummaryCardViewModel
    {
        private static readonly Dictionary<string, (string Color, string Icon)> _themes = new()
        {
            ["Assets"] = ("#2196F3", "BankOutline"),
            ["Liability"] = ("#F44336", "FileDocumentOutline"),
            ["Third Party"] = ("#9C27B0", "AccountGroupOutline"),
            ["Cash"] = ("#4CAF50", "CashMultiple"),
            ["Expense"] = ("#FF9800", "TrendingDown"),
            ["Revenue"] = ("#00BCD4", "TrendingUp"),
        };

        public string TypeName { get; }
        public int Count { get; }
        public string CountLabel { get; }
        public string Color { get; }
        public string IconKind { get; }

        /// <summary>
        /// The count is joined with the caller's label; for example, 3 and "accounts" give "3
        /// accounts".
        /// </summary>
        public AccountTypeSummaryCardViewModel(string typeName, int count, string accountsLabel)
        {
            TypeName = typeName;
            Count = count;
            CountLabel = $"{count} {accountsLabel}";

            // The dictionary uses the default ordinal comparer, so this lookup is case-sensitive
            // just like the row switch.
            if (_themes.TryGetValue(typeName, out var style))
            {
                Color = style.Color;
                IconKind = style.Icon;
            }
            else
            {
                Color = "#9E9E9E";
                IconKind = "HelpCircleOutline";
            }
        }
    }
}
