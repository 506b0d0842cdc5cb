namespace  DorviLia.Appliance.Core.Library.Database
{
    /// <summary>
    /// This TypeHandler needed in order for Dapper to handle
    /// conversion back and forth between PG text[] and .NET List<string>
    /// </summary>
    public class DapperStringListTypeHandler : Dapper.SqlMapper.TypeHandler<List<string>>
    {
        /// <summary>
        /// Copies the string[] that the provider returns for a text[] column. SetValue sends the
        /// list back as an array.
        /// </summary>
        public override List<string> Parse(object value)
        {
            return new List<string>((string[])value);
        }

        public override void SetValue(System.Data.IDbDataParameter parameter, List<string> value)
        {
            parameter.Value = value.ToArray();
        }
    }
}
