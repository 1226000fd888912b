/*
 * Wraps a user for the parent-search list. The constructor copies id, names and contact fields
 * into read-only properties, derives the initials and takes an accent brush from the user id.
 * IsSelected is the only changing state, and the owning panel uses it to mark the chosen row.
 */
using System;
using System.Windows.Media;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Windows.ViewModels.Controls
{
    /// <summary>
    /// A lightweight row view-model wrapping a <see cref="User"/> model object.
    /// </summary>
    public sealed class UserRowViewModel : ViewModelBase
    {
        public UserRowViewModel(
            User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            UserId = user.Id;
            UserName = user.UserName;
            FullName = user.FullName;
            // Email and telephone are turned into empty strings so substring searches on them need
            // no null check.
            Email = user.Email ?? string.Empty;
            Telephone = user.Telephone ?? string.Empty;
            Initials = BuildInitials(user.FirstName, user.LastName);
            // The brush is picked by AccentBrushPalette from the user id alone.
            AccentBrush = Infrastructure.AccentBrushPalette.Resolve(user.Id);
        }

        // ─── Model-backed identity ──────────────────────────────────────
        public long UserId { get; }
        public string UserName { get; }
        public string FullName { get; }
        public string Email { get; }
        public string Telephone { get; }
        public string Initials { get; }
        public Brush AccentBrush { get; }

        // ─── UI state ───────────────────────────────────────────────────
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetField(ref _isSelected, value);
        }

        // ─── Private ────────────────────────────────────────────────────
        private static string BuildInitials(string firstName, string lastName)
        {
            // Takes the upper-cased first letter of each non-blank name. For example, "ann" and
            // "lee" give "AL", a blank last name gives "A", and both blank give an empty string.
            var f = string.IsNullOrWhiteSpace(firstName) ? "" : firstName[0].ToString().ToUpperInvariant();
            var l = string.IsNullOrWhiteSpace(lastName) ? "" : lastName[0].ToString().ToUpperInvariant();
            return string.IsNullOrEmpty(l) ? f : f + l;
        }
    }
}
