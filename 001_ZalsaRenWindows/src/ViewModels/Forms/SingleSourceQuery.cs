/*
 * A report query over exactly one source record: what the student details form hands a report
 * helper when it prints for the one student it shows.
 */
using System.Collections;

namespace ZalsaRen.Windows.ViewModels.Forms;

public sealed class SingleSourceQuery<T>(T source) : IReadOnlyList<T>
{
    public T this[int index] => index == 0 ? source : throw new ArgumentOutOfRangeException(nameof(index));
    public int Count => 1;
    public IEnumerator<T> GetEnumerator() { yield return source; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
