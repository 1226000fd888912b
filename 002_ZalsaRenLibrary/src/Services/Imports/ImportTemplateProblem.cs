/*
 * Why a workbook could not be read as an import template.
 */
namespace ZalsaRen.Library.Services.Imports;

public enum ImportTemplateProblem
{
    NotOurTemplate,
    NoSheet,
    MissingNameColumn,
}
