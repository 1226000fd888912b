/*
 * Supplies the rows of the grade-remark editor. RemarkScopeOption returns its name from ToString,
 * so list and combo box controls can show it without a template. RemarkBandViewModel holds one
 * GradeRemark as editable text. StartValue parses the start back into a number, and ToRemark
 * builds a new model with trimmed text and IsActive set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.CodeDom.Compiler;
using ZalsaRen.Library.Models;
using ZalsaRen.Windows.Infrastructure;
using System.Globalization;
using System.Windows.Input;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>One selectable row of the remark editor: a class, or "School-wide".</summary>
/// <param name="ClassId">The class, or null for the school-wide scope.</param>
/// <param name="Name">The display name shown in the list and the combo box.</param>
public sealed record RemarkScopeOption(long? ClassId, string Name)
{
	/// <inheritdoc />
	public override string ToString() => Name;
}

/// <summary>One editable grade-remark band in the remark editor.</summary>
public sealed class RemarkBandViewModel : ViewModelBase
{
	/// <summary>
	/// Only the From setter calls this. Edits to Code or either remark text do not notify the
	/// owner.
	/// </summary>
	private readonly Action _changed;
	/// <summary>
	/// The start is kept as raw text so half-typed input survives. StartValue trims it and turns
	/// commas into dots, so " 12,5 " gives 12.5. "abc" or an empty field gives null, which ToRemark
	/// stores as NaN.
	/// </summary>
	private string _from;
	private string _code;
	private string _remarkEn;
	private string _remarkFr;
	/// <summary>
	/// Starts empty and is only set from outside this class.
	/// </summary>
	private string _range = string.Empty;

	/// <summary>Initialises a new <see cref="RemarkBandViewModel"/> instance.</summary>
	/// <param name="remark">The grade remark to edit.</param>
	/// <param name="changed">The callback invoked when the band changes.</param>
	/// <param name="delete">The callback invoked to delete the band.</param>
	public RemarkBandViewModel(GradeRemark remark, Action changed, Action<RemarkBandViewModel> delete)
	{
		_changed = changed;
		Id = remark.Id;
		// Uses at most two decimals in the invariant culture: 12.5 becomes "12.5", 10 becomes "10"
		// and 9.999 becomes "10". The dot separator is what StartValue parses back.
		_from = Number(remark.MinAverage);
		_code = remark.Code;
		_remarkEn = remark.RemarkEn;
		_remarkFr = remark.RemarkFr;
		// The command parameter is ignored. The band passes itself so the owner knows which row to
		// remove.
		DeleteCommand = new RelayCommand(_ => delete(this));
	}

	/// <summary>Gets the remark identifier.</summary>
	public long Id { get; }

	/// <summary>Gets or sets the start value of the band.</summary>
	public string From
	{
		get => _from;
		set
		{
			// The owner is notified only when SetFieldChanged returns true.
			if (SetFieldChanged(ref _from, value))
			{
				_changed();
			}
		}
	}

	/// <summary>Gets or sets the remark code.</summary>
	public string Code
	{
		get => _code;
		set => SetField(ref _code, value);
	}

	/// <summary>Gets or sets the English remark text.</summary>
	public string RemarkEn
	{
		get => _remarkEn;
		set => SetField(ref _remarkEn, value);
	}

	/// <summary>Gets or sets the French remark text.</summary>
	public string RemarkFr
	{
		get => _remarkFr;
		set => SetField(ref _remarkFr, value);
	}

	/// <summary>Gets or sets the computed band range.</summary>
	public string Range
	{
		get => _range;
		set => SetField(ref _range, value);
	}

	/// <summary>Gets the delete command.</summary>
	public ICommand DeleteCommand { get; }

	/// <summary>Converts this band to a grade-remark model.</summary>
	public GradeRemark ToRemark() => new()
	{
		Id = Id,
		MinAverage = StartValue ?? double.NaN,
		Code = (Code ?? string.Empty).Trim(),
		RemarkEn = (RemarkEn ?? string.Empty).Trim(),
		RemarkFr = (RemarkFr ?? string.Empty).Trim(),
		IsActive = true,
	};

	/// <summary>Formats a number using the invariant culture.</summary>
	/// <param name="value">The value to format.</param>
	/// <returns>The formatted number.</returns>
	internal static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

	/// <summary>Gets the parsed start value of the band, or null when it is not a number.</summary>
	public double? StartValue => double.TryParse(
		(From ?? string.Empty).Trim().Replace(',', '.'),
		NumberStyles.Float,
		CultureInfo.InvariantCulture,
		out var value) ? value : null;
}
