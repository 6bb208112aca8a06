/*
 * Turns a lambda predicate over one row parameter into a SQLite condition string plus an ordered
 * list of bound values. TryTranslate creates a Visitor for the TableMap and the lambda's first
 * parameter. WritePredicate then walks the body recursively, appending text to one StringBuilder
 * and values to one argument list, and Build packages both. Each placeholder is numbered from the
 * argument count at the moment it is written, so text and values stay aligned. RootFinder decides
 * which subexpressions touch the row. Those that do not are evaluated in-process and bound as
 * parameters.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace Server76.Common.Storage;

/// <summary>
/// Translates LINQ predicates into parameterized SQLite.
/// The supported set is deliberately closed: unsupported trees make TryTranslate return false.
/// </summary>
public static class SqlPredicateTranslator
{
    /// <summary>
    /// Only the first lambda parameter is treated as the row. Only NotSupportedException is caught,
    /// so other exceptions propagate to the caller, such as one raised while evaluating a captured
    /// value.
    /// </summary>
    public static bool TryTranslate(LambdaExpression predicate, TableMap map, out SqlPredicate result)
    {
        try
        {
            var visitor = new Visitor(map, predicate.Parameters[0]);
            visitor.WritePredicate(predicate.Body);
            result = visitor.Build();
            return true;
        }
        catch (NotSupportedException)
        {
            // On failure the out value is null, so callers must check the return value before
            // using it.
            result = null!;
            return false;
        }
    }

    /// <summary>
    /// Holds the state of one translation, so a new instance is needed per predicate because the
    /// text and arguments only ever grow.
    /// </summary>
    private sealed class Visitor
    {
        private readonly TableMap map;
        private readonly ParameterExpression root;
        private readonly StringBuilder sql = new();
        private readonly List<object?> args = [];

        public Visitor(TableMap map, ParameterExpression root)
        {
            this.map = map;
            this.root = root;
        }

        public SqlPredicate Build() => new(sql.ToString(), args);

        public void WritePredicate(Expression node)
        {
            // Stripping casts first lets a boxed or nullable-lifted operand be classified by its
            // real shape.
            node = Unwrap(node);
            switch (node.NodeType)
            {
                // Both the non-short-circuit and short-circuit forms map to the same SQL keyword.
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    WriteLogical((BinaryExpression)node, "AND");
                    return;
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    WriteLogical((BinaryExpression)node, "OR");
                    return;
                case ExpressionType.Not:
                    // The parentheses keep the negation applied to the whole inner condition,
                    // whatever operators it contains.
                    sql.Append("NOT (");
                    WritePredicate(((UnaryExpression)node).Operand);
                    sql.Append(')');
                    return;
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                    WriteComparison((BinaryExpression)node);
                    return;
            }

            // A constant predicate is safe to preserve as a literal. Anything else must be
            // understood exactly; otherwise translation fails.
            if (!ReferencesRoot(node))
            {
                // A row-free predicate is evaluated once. For example, a captured flag that is
                // true yields 1=1. A null result converts to false and yields 1=0.
                sql.Append(Convert.ToBoolean(Evaluate(node)) ? "1=1" : "1=0");
                return;
            }

            // A bool object/property becomes SQLite's numeric boolean convention.
            var direct = DirectColumn(node);
            // This matches bool and bool? columns. A NULL value compares as unknown against 1, so
            // such rows are excluded.
            if (direct is not null && Underlying(direct.ClrType) == typeof(bool))
            {
                sql.Append(direct.Quoted).Append(" = 1");
                return;
            }
            if (node is MethodCallExpression call)
                WriteMethodPredicate(call);
            else
                throw Unsupported(node);
        }

        /// <summary>
        /// Every AND or OR is parenthesized, so the tree's grouping survives. For example, a
        /// &amp;&amp; (b || c) becomes (A AND (B OR C)).
        /// </summary>
        private void WriteLogical(BinaryExpression node, string op)
        {
            sql.Append('(');
            WritePredicate(node.Left);
            sql.Append(' ').Append(op).Append(' ');
            WritePredicate(node.Right);
            sql.Append(')');
        }

        private void WriteComparison(BinaryExpression node)
        {
            // The compiler wraps operands in Convert nodes, such as an int constant lifted to int?
            // to match a nullable column. Unwrapping exposes the column or the value.
            var left = Unwrap(node.Left);
            var right = Unwrap(node.Right);
            var leftColumn = DirectColumn(left);
            var rightColumn = DirectColumn(right);

            // SQL three-valued logic makes "= NULL" false, while a LINQ comparison with null
            // matches null values.
            if (node.NodeType is ExpressionType.Equal or ExpressionType.NotEqual)
            {
                // The value side is evaluated only when it is row-free. For example, x.Name ==
                // null becomes the column followed by IS NULL, and != becomes IS NOT NULL. A
                // captured variable that is null at translation time takes the same path.
                if (leftColumn != null && !ReferencesRoot(right) && Evaluate(right) == null)
                {
                    sql.Append(leftColumn.Quoted).Append(node.NodeType == ExpressionType.Equal ? " IS NULL" : " IS NOT NULL");
                    return;
                }
                if (rightColumn != null && !ReferencesRoot(left) && Evaluate(left) == null)
                {
                    sql.Append(rightColumn.Quoted).Append(node.NodeType == ExpressionType.Equal ? " IS NULL" : " IS NOT NULL");
                    return;
                }
            }
            // LOWER and UPPER fold only ASCII letters, so a folded side cannot be matched with non-ASCII text.
            if ((IsCaseFold(left) || IsCaseFold(right)) && (IsNonAsciiText(left) || IsNonAsciiText(right))) throw Unsupported(node);
            // Each side is written with the opposite side's column as context, so a constant
            // compared with a column is converted by that column's ToDb.
            sql.Append('(');
            WriteValue(left, rightColumn);
            sql.Append(Operator(node.NodeType));
            WriteValue(right, leftColumn);
            sql.Append(')');
        }

        /// <summary>
        /// This is reached only from WriteComparison with its six comparison kinds, so the default
        /// arm is a guard.
        /// </summary>
        private static string Operator(ExpressionType type) => type switch
        {
            ExpressionType.Equal => " = ",
            ExpressionType.NotEqual => " <> ",
            ExpressionType.GreaterThan => " > ",
            ExpressionType.GreaterThanOrEqual => " >= ",
            ExpressionType.LessThan => " < ",
            ExpressionType.LessThanOrEqual => " <= ",
            _ => throw new NotSupportedException($"Comparison '{type}' cannot be translated to SQL.")
        };

        /// <summary>
        /// The checks run in order: direct column, row-free value, string Length, nullable Value,
        /// then the case and trim functions. Because row-free values are caught second, something
        /// like name.ToLower() on a captured string is evaluated in .NET and bound, and it never
        /// becomes SQL.
        /// </summary>
        private void WriteValue(Expression node, ColumnMap? context)
        {
            node = Unwrap(node);
            var direct = DirectColumn(node);
            if (direct != null)
            {
                sql.Append(direct.Quoted);
                return;
            }

            // Subexpressions that do not touch the row are evaluated once and bound as parameters.
            if (!ReferencesRoot(node))
            {
                AppendParameter(Evaluate(node), context);
                return;
            }

            if (node is MemberExpression member)
            {
                if (member.Member.Name == "Length")
                {
                    // Only Length on a direct string column maps to LENGTH(). Length on anything
                    // else falls through to Unsupported.
                    var inner = DirectColumn(member.Expression!);
                    if (inner != null && Underlying(inner.ClrType) == typeof(string))
                    {
                        sql.Append("LENGTH(").Append(inner.Quoted).Append(')');
                        return;
                    }
                }
                // This covers .Value on a nullable expression that is not itself a direct column,
                // by writing the inner expression unchanged.
                if (member.Member.Name == "Value" && Nullable.GetUnderlyingType(member.Expression!.Type) != null)
                {
                    WriteValue(member.Expression, context);
                    return;
                }
            }
            if (node is MethodCallExpression transform)
            {
                // Trim is accepted only without arguments. Trim with characters maps to null and
                // is rejected.
                var name = transform.Method.Name switch
                {
                    "ToLower" or "ToLowerInvariant" => "LOWER",
                    "ToUpper" or "ToUpperInvariant" => "UPPER",
                    "Trim" when transform.Arguments.Count == 0 => "TRIM",
                    _ => null,
                };
                // Requiring an instance target excludes static methods that share these names.
                if (name != null && transform.Object is not null)
                {
                    sql.Append(name).Append('(');
                    // The recursion lets transforms nest. For example, x.Name.Trim().ToLower()
                    // becomes LOWER(TRIM(column)).
                    WriteValue(transform.Object, context);
                    sql.Append(')');
                    return;
                }
            }
            throw Unsupported(node);
        }

        private void AppendParameter(object? value, ColumnMap? context)
        {
            // Null becomes DBNull. Otherwise the column context converts the value if there is
            // one, else a converter chosen by the value's runtime type.
            var converted = value is null ? DBNull.Value : context is not null ? context.ToDb(value) : SqlValue.ToDbConverter(value.GetType())(value);
            // The number is read before the value is added, so the first parameter is @p0.
            sql.Append('@').Append('p').Append(args.Count);
            args.Add(converted);
        }

        private void WriteMethodPredicate(MethodCallExpression call)
        {
            var name = call.Method.Name;
            // For example, string.IsNullOrEmpty(x.Name) becomes (column IS NULL OR column = '').
            // The argument must be a direct column.
            if (name == nameof(string.IsNullOrEmpty) && call.Arguments.Count == 1)
            {
                var column = DirectColumn(call.Arguments[0]) ?? throw Unsupported(call);
                sql.Append('(').Append(column.Quoted).Append(" IS NULL OR ").Append(column.Quoted).Append(" = '')");
                return;
            }
            // Only instance string methods with a string first argument qualify. Overloads taking
            // a char have a char argument and fall through.
            if (name is "Contains" or "StartsWith" or "EndsWith" &&
                call.Object?.Type == typeof(string) && call.Arguments.Count >= 1 && call.Arguments[0].Type == typeof(string))
            {
                WriteStringSearch(call, name);
                return;
            }
            // A two-argument call whose comparison is not an ignore-case kind is written as a
            // plain equality.
            if (name == nameof(string.Equals) && call.Object?.Type == typeof(string) && call.Arguments.Count >= 1)
            {
                var ignoreCase = call.Arguments.Count == 2 && IsIgnoreCase(call.Arguments[1]);
                sql.Append('(');
                if (ignoreCase)
                {
                    // LOWER folds only ASCII letters, so a non-ASCII row-free operand cannot be matched case-insensitively.
                    if (IsNonAsciiText(call.Object) || IsNonAsciiText(call.Arguments[0])) throw Unsupported(call);
                    sql.Append("LOWER(");
                    // The instance side gets no context, while the argument is converted with the
                    // instance's column, if it is one.
                    WriteValue(call.Object, null);
                    sql.Append(") = LOWER(");
                    WriteValue(call.Arguments[0], DirectColumn(call.Object));
                    sql.Append("))");
                }
                else
                {
                    WriteValue(call.Object, null);
                    sql.Append(" = ");
                    WriteValue(call.Arguments[0], DirectColumn(call.Object));
                    sql.Append(')');
                }
                return;
            }

            // Supports Enumerable.Contains(constants, property) as well as the equivalent
            // List.Contains(property) shape. Each element of the constant source becomes one
            // parameter.
            if (name == nameof(Enumerable.Contains))
            {
                // For list.Contains(x.Id), the source is the instance and the element is
                // Arguments[0]. For Enumerable.Contains(source, x.Id), they are Arguments[0] and
                // [1]. The three-argument comparer overload leaves both null and is rejected.
                var sourceExpression = call.Object ?? (call.Arguments.Count == 2 ? call.Arguments[0] : null);
                var elementExpression = call.Object != null ? call.Arguments[0] : call.Arguments.Count == 2 ? call.Arguments[1] : null;
                // The source must be row-free so it can be evaluated once and expanded into
                // parameters.
                if (sourceExpression != null && elementExpression != null && !ReferencesRoot(sourceExpression))
                {
                    var column = DirectColumn(elementExpression);
                    if (column != null)
                    {
                        WriteIn(column, Evaluate(sourceExpression));
                        return;
                    }
                }
            }
            throw Unsupported(call);
        }

        private void WriteIn(ColumnMap column, object? values)
        {
            // The evaluated source must be enumerable, or translation fails.
            if (values is not System.Collections.IEnumerable enumerable) throw new NotSupportedException("IN requires an enumerable source.");
            var parameters = new List<string>();
            foreach (var item in enumerable)
            {
                parameters.Add("@p" + args.Count);
                // Each element gets its own placeholder, converted by the column's ToDb, with null
                // elements bound as DBNull.
                args.Add(item is null ? DBNull.Value : column.ToDb(item));
            }
            // An empty source matches no row and emits 1=0. No arguments were added in that case,
            // so later numbering is unchanged.
            if (parameters.Count == 0) { sql.Append("1=0"); return; }
            sql.Append(column.Quoted).Append(" IN (").Append(string.Join(", ", parameters)).Append(')');
        }

        private void WriteStringSearch(MethodCallExpression call, string name)
        {
            var column = DirectColumn(call.Object!) ?? throw Unsupported(call);
            // Ignore-case comes either from a StringComparison second argument or from the
            // three-argument overload whose bool is true.
            var ignoreCase = call.Arguments.Count == 2 && IsIgnoreCase(call.Arguments[1]) ||
                call.Arguments.Count == 3 && call.Arguments[1].Type == typeof(bool) && Convert.ToBoolean(Evaluate(call.Arguments[1]));
            // A two-argument call must carry one of the six recognised StringComparison values. In
            // the three-argument form with false, the culture argument is not inspected.
            if (call.Arguments.Count == 2 && !ignoreCase && !IsOrdinalOrCulture(call.Arguments[1])) throw Unsupported(call);
            // The search text must be row-free, so searching one column for another is rejected.
            if (ReferencesRoot(call.Arguments[0])) throw Unsupported(call);
            var constant = Evaluate(call.Arguments[0]);
            var pattern = constant as string ?? Convert.ToString(constant);
            // The ASCII check applies to both the case-sensitive and the ignore-case paths.
            if (pattern is null || !IsAscii(pattern)) throw Unsupported(call);
            // Every string contains, starts with and ends with the empty string, so 1=1 is written
            // and no parameter is bound.
            if (pattern.Length == 0) { sql.Append("1=1"); return; }
            if (ignoreCase)
            {
                // For example, StartsWith("a_b") binds a\_b%. The ESCAPE clause makes backslash
                // the escape character, so a literal % or _ is not a wildcard. This path depends
                // on SQLite LIKE folding case for ASCII letters.
                var like = name switch { "Contains" => "%" + EscapeLike(pattern) + "%", "StartsWith" => EscapeLike(pattern) + "%", _ => "%" + EscapeLike(pattern) };
                sql.Append(column.Quoted).Append(" LIKE @p").Append(args.Count).Append(" ESCAPE '\\'");
                args.Add(like);
                return;
            }
            switch (name)
            {
                case "Contains":
                    // INSTR avoids LIKE wildcard semantics. Ordinals use SQLite BINARY bytes,
                    // not collation-dependent LIKE.
                    sql.Append("INSTR(").Append(column.Quoted).Append(", @p").Append(args.Count).Append(") > 0");
                    args.Add(pattern);
                    break;
                case "StartsWith":
                    // INSTR returns the 1-based position of the first match, so a value of 1 means
                    // a prefix match.
                    sql.Append("INSTR(").Append(column.Quoted).Append(", @p").Append(args.Count).Append(") = 1");
                    args.Add(pattern);
                    break;
                default:
                    // SUBSTR with a negative start takes the last n characters. For example, "ing"
                    // gives SUBSTR(column, -3). The pattern is ASCII, so its UTF-16 length equals
                    // its character count.
                    sql.Append("SUBSTR(").Append(column.Quoted).Append(", -").Append(pattern.Length).Append(") = @p").Append(args.Count);
                    args.Add(pattern);
                    break;
            }
        }

        private static bool IsIgnoreCase(Expression comparison)
        {
            if (comparison.Type != typeof(StringComparison)) return false;
            // The comparison argument is evaluated in-process, so it may be a constant or a
            // captured variable.
            var value = (StringComparison)Evaluate(comparison)!;
            return value is StringComparison.CurrentCultureIgnoreCase or StringComparison.InvariantCultureIgnoreCase or StringComparison.OrdinalIgnoreCase;
        }

        private static bool IsOrdinalOrCulture(Expression comparison)
        {
            if (comparison.Type != typeof(StringComparison)) return false;
            var value = (StringComparison)Evaluate(comparison)!;
            return value is StringComparison.CurrentCulture or StringComparison.InvariantCulture or StringComparison.Ordinal;
        }

        private static bool IsAscii(string value)
        {
            // Any UTF-16 code unit above 127 counts as non-ASCII, including each half of a
            // surrogate pair.
            foreach (var character in value)
                if (character > 127) return false;
            return true;
        }

        /// <summary>
        /// Only row-free strings are examined. Expressions that touch the row always return false.
        /// </summary>
        private bool IsNonAsciiText(Expression node) => !ReferencesRoot(node) && Evaluate(node) is string text && !IsAscii(text);

        /// <summary>
        /// This matches only instance case-fold calls, whatever their argument count.
        /// </summary>
        private static bool IsCaseFold(Expression node) =>
            node is MethodCallExpression { Object: not null, Method.Name: "ToLower" or "ToLowerInvariant" or "ToUpper" or "ToUpperInvariant" };

        /// <summary>
        /// Backslashes are escaped first, otherwise the backslashes added before % and _ would be
        /// doubled. For example, 5% becomes 5\%.
        /// </summary>
        private static string EscapeLike(string value) =>
            value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal);

        /// <summary>
        /// A column is returned only for a member read directly on the row parameter. For example,
        /// x.Address.City has x.Address as its owner and yields null.
        /// </summary>
        private ColumnMap? DirectColumn(Expression node)
        {
            node = Unwrap(node);
            if (node is not MemberExpression member) return null;
            var owner = member.Expression == null ? null : Unwrap(member.Expression);

            // Value on a nullable property maps to the same column as the property itself.
            if (member.Member.Name == "Value")
            {
                // For x.Age.Value, this steps back to x.Age so the nullable column itself is
                // resolved.
                var candidate = owner as MemberExpression;
                if (candidate != null && Nullable.GetUnderlyingType(candidate.Type) != null)
                {
                    member = candidate;
                    owner = member.Expression == null ? null : Unwrap(member.Expression);
                }
            }
            // Reference equality with the lambda parameter excludes members of captured objects or
            // of other parameters.
            return ReferenceEquals(owner, root) ? map.Column(member.Member.Name) : null;
        }

        /// <summary>
        /// The whole subtree is searched, so any nested use of the row counts.
        /// </summary>
        private bool ReferencesRoot(Expression node) => RootFinder.Contains(node, root);

        private static Expression Unwrap(Expression node)
        {
            // Quote nodes are stripped along with conversions, so nested lambdas are inspected by
            // their bodies.
            while (node is UnaryExpression u && node.NodeType is ExpressionType.Convert or ExpressionType.ConvertChecked or ExpressionType.Quote)
                node = u.Operand;
            return node;
        }

        private static Type Underlying(Type type) => Nullable.GetUnderlyingType(type) ?? type;

        private static NotSupportedException Unsupported(Expression node) => new($"Cannot translate '{node}' to SQL.");

        /// <summary>
        /// The fast paths cover constants, fields or properties on a constant owner (how captured
        /// locals appear), and static members. Everything else is compiled.
        /// </summary>
        private static object? Evaluate(Expression node)
        {
            // This is only used for closure/constant subexpressions after root references have
            // been rejected.
            node = Unwrap(node);
            if (node is ConstantExpression constant) return constant.Value;
            if (node is MemberExpression member)
            {
                if (member.Expression is ConstantExpression owner)
                {
                    if (member.Member is FieldInfo field) return field.GetValue(owner.Value);
                    if (member.Member is PropertyInfo property) return property.GetValue(owner.Value);
                }
                // Static fields and properties have no owner expression.
                else if (member.Expression is null)
                {
                    if (member.Member is FieldInfo field) return field.GetValue(null);
                    if (member.Member is PropertyInfo property) return property.GetValue(null);
                }
            }

            return Compile(node);
        }

        /// <summary>
        /// Converting to object boxes value types, so one parameterless delegate shape works for
        /// any node. Each call compiles a new delegate, and exceptions thrown inside arrive wrapped
        /// by DynamicInvoke.
        /// </summary>
        private static object? Compile(Expression node) => Expression.Lambda(Expression.Convert(node, typeof(object))).Compile().DynamicInvoke();
    }

    private sealed class RootFinder : ExpressionVisitor
    {
        /// <summary>
        /// The instance is per thread, so concurrent translations do not share target or found.
        /// Contains resets both before each walk.
        /// </summary>
        [ThreadStatic] private static RootFinder? instance;
        private ParameterExpression target = null!;
        private bool found;

        public static bool Contains(Expression node, ParameterExpression parameter)
        {
            instance ??= new RootFinder();
            instance.target = parameter;
            instance.found = false;
            instance.Visit(node);
            return instance.found;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            if (ReferenceEquals(node, target)) found = true;
            return node;
        }

        /// <summary>
        /// Once the parameter is found, nodes are returned unvisited, which ends the rest of the
        /// walk early.
        /// </summary>
        public override Expression? Visit(Expression? node)
        {
            // No further search is needed after the first hit.
            return found ? node : base.Visit(node);
        }
    }
}
