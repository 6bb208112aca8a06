using System.Collections.Generic;

namespace Server76.Common.Storage
{
    // A predicate rendered as SQL text with its literals lifted into parameters.
    // No string concatenation of values into the statement text.
    public sealed class SqlPredicate
    {
        public SqlPredicate(string sql, List<object> parameters)
        {
            Sql = sql;
            Parameters = parameters;
        }

        public string Sql { get; }
        public List<object> Parameters { get; }
    }
}
