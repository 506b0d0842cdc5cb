/*
 * Carries a SQL condition, written without the WHERE keyword, together with the named parameter
 * values that the condition refers to.
 */
namespace DorviLia.Appliance.Core.Library.Database
{
    public sealed class PostgreSqlFilter
    {
        public PostgreSqlFilter(string whereClause,
            IReadOnlyDictionary<string, object> parameters)
        {
            WhereClause = whereClause;
            Parameters = parameters;
        }

        public string WhereClause { get; }
        
        public IReadOnlyDictionary<string, object> Parameters { get; }
    }
}
