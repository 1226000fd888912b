/*
 * Maps Guid to a 16-byte binary parameter, and on reading accepts 16 bytes, a Guid or a string.
 */
using System.Data;
using Dapper;

namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// Dapper type handler for <see cref="Guid"/> (converts to/from 16-byte binary for MySQL).
/// </summary>
public class GuidTypeHandler : SqlMapper.TypeHandler<Guid>
{
    public override void SetValue(IDbDataParameter parameter, Guid value)
    {
        parameter.DbType = DbType.Binary;
        parameter.Size = 16;
        // ToByteArray and new Guid(byte[]) use the same byte order, so values round-trip, though
        // that order differs from the digit order of the textual form.
        parameter.Value = value.ToByteArray();
    }

    public override Guid Parse(object value)
    {
        // Byte arrays of any other length fall through to the throw, as does a null value.
        return value switch
        {
            byte[] bytes when bytes.Length == 16 => new Guid(bytes),
            Guid guid => guid,
            string str => Guid.Parse(str),
            _ => throw new InvalidCastException($"Cannot convert {value.GetType().Name} to Guid")
        };
    }
}
