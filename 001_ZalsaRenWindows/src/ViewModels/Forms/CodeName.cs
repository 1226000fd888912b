/*
 * A code with its display name, as the class import's department and option pickers list them.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

public sealed record CodeName(string Code, string Name);
