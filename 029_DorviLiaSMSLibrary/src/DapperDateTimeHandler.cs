using Dapper;
using System;
using System.Data;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// A handler for properly setting the DateTimeKind of DateTime objects returned by Dapper.
    /// This fixes an issue where DateTime objects are incorrectly set as 'Local' instead of 'Utc',
    /// which can lead to issues with time comparisons and conversions.
    /// See https://github.com/DapperLib/Dapper/issues/996#issuecomment-254771958
    /// </summary>
    public class DapperDateTimeHandler : SqlMapper.TypeHandler<DateTime>
    {
        public override DateTime Parse(object value)
        {
            // Local and Unspecified kinds are shifted by the host's UTC offset. Utc values come
            // back unchanged.
            return ((DateTime)value).ToUniversalTime();
        }

        public override void SetValue(IDbDataParameter parameter, DateTime value)
        {
            // Written as is, with no conversion on the way in.
            parameter.Value = value;
        }
    }
}
