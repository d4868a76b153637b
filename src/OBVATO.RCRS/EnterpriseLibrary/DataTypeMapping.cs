/*
 * Maps a CLR type to a SqlDbType, unwrapping Nullable first so that int? resolves the same way as
 * int.
 */
using System;
using System.Data;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    ///DataTypeMap 的类型映射。
    /// </summary>
    public class DataTypeMapping
    {

        /// <summary>
        /// 获取数据库类型。
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public static SqlDbType GetSqlDbType(Type dataType)
        {
            dataType = Nullable.GetUnderlyingType(dataType) ?? dataType;
            // Checked before the name switch, so every enum maps to SmallInt whatever its
            // underlying type, even one backed by long.
            if (dataType.IsEnum)
                return SqlDbType.SmallInt;
            
            // Matches on the full type name; a byte array prints as System.Byte[], which is why
            // that case can be matched as a string.
            switch (dataType.ToString())
            {
                case "System.String":
                    return SqlDbType.NVarChar;
                case "System.Guid":
                    return SqlDbType.UniqueIdentifier;
                case "System.Int16":
                    return SqlDbType.SmallInt;
                case "System.Int32":
                    return SqlDbType.Int;
                case "System.Int64":
                    return SqlDbType.BigInt;
                case "System.Decimal":
                    return SqlDbType.Decimal;
                case "System.DateTime":
                    return SqlDbType.DateTime;
                case "System.Boolean":
                    return SqlDbType.Bit;
                case "System.Double":
                    return SqlDbType.Float;
                case "System.Byte[]":
                    return SqlDbType.VarBinary;
                // Any type not listed, such as float (System.Single), byte or char, falls back to
                // Text.
                default:
                    return SqlDbType.Text;
            }
        }


    }
}
