// Stand-in for the SQL Server database, which can't be had here: an EF6 provider (invariant name
// Npgsql, registered in Web.config) that lets EF write its T-SQL as for SQL Server 2012, rewrites
// that text for PostgreSQL and runs it through Npgsql.
using System;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;

namespace Stubs
{
    public class SqlServerOnPostgres : DbProviderServices
    {
        public static readonly SqlServerOnPostgres Instance = new SqlServerOnPostgres();

        static readonly Regex identityInsert = new Regex(@"\s*SELECT (\[\w+\](?:, \[\w+\])*)\s+FROM \S+\s+WHERE @@ROWCOUNT > 0 AND .* = scope_identity\(\)");
        static readonly Regex tokens = new Regex(@"N?'(?:[^']|'')*'|\[dbo\]\.|\[([^\]]+)\]|\bAS bit\)|\bdatetime2\b|\b(?:INSERT|DELETE) (?=\[)|\bOUTER APPLY\b|\bCROSS APPLY\b|\bASC\b|\bDESC\b|\bLIKE\b", RegexOptions.IgnoreCase);
        static readonly Regex top = new Regex(@"SELECT TOP \(([^)]+)\) ");
        static readonly Regex outerApply = new Regex(@"LEFT JOIN LATERAL\s*\(");
        static readonly Regex lateralAlias = new Regex(@"\G\)\s*AS ""\w+""");

        /// <summary>
        /// Always gives the SQL Server 2012 manifest token without touching the connection, whereas
        /// SqlProviderServices opens the connection and reads the server version from it.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection) { return "2012"; }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return SqlProviderServices.Instance.GetProviderManifest(manifestToken);
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var sqlCommand = SqlProviderServices.Instance.CreateCommandDefinition(providerManifest, commandTree).CreateCommand();
            var command = new NpgsqlCommand(Rewrite(sqlCommand.CommandText));
            foreach (DbParameter p in sqlCommand.Parameters)
                command.Parameters.Add(new NpgsqlParameter(p.ParameterName, p.Value ?? DBNull.Value) { DbType = p.DbType });
            return CreateCommandDefinition(command);
        }

        static string Rewrite(string sql)
        {
            sql = identityInsert.Replace(sql, m => " RETURNING " + string.Join(", ", m.Groups[1].Value.Split(',')
                .Select(c => c.Trim().Trim('[', ']')).Select(c => "\"" + c.ToLowerInvariant() + "\" AS \"" + c + "\"")));
            sql = tokens.Replace(sql, m =>
            {
                var t = m.Value.ToUpperInvariant();
                if (m.Groups[1].Success) return "\"" + m.Groups[1].Value.ToLowerInvariant() + "\"";
                if (t.StartsWith("N'")) return m.Value.Substring(1);
                if (t.StartsWith("'")) return m.Value;
                if (t == "[DBO].") return "";
                if (t == "AS BIT)") return "AS boolean)";
                if (t == "DATETIME2") return "timestamp";
                if (t == "INSERT ") return "INSERT INTO ";
                if (t == "DELETE ") return "DELETE FROM ";
                if (t == "OUTER APPLY") return "LEFT JOIN LATERAL";
                if (t == "CROSS APPLY") return "CROSS JOIN LATERAL";
                // NULLS FIRST on ASC and NULLS LAST on DESC keep SQL Server's order, where NULL
                // sorts below every value; PostgreSQL by default sorts NULL above every value.
                if (t == "ASC") return "ASC NULLS FIRST";
                if (t == "DESC") return "DESC NULLS LAST";
                return "ILIKE";
            });
            for (var m = top.Match(sql); m.Success; m = top.Match(sql))
            {
                sql = sql.Remove(m.Index + 7, m.Length - 7);
                sql = sql.Insert(End(sql, m.Index + 7), " LIMIT " + m.Groups[1].Value);
            }
            for (var m = outerApply.Match(sql); m.Success; m = outerApply.Match(sql, m.Index + m.Length))
            {
                var alias = lateralAlias.Match(sql, End(sql, m.Index + m.Length));
                if (alias.Success) sql = sql.Insert(alias.Index + alias.Length, " ON TRUE");
            }
            return sql;
        }

        // The index of the parenthesis that closes the level at which start stands, or the end.
        static int End(string sql, int start)
        {
            int depth = 0;
            for (int i = start; i < sql.Length; i++)
            {
                if (sql[i] == '\'') i = sql.IndexOf('\'', i + 1);
                else if (sql[i] == '(') depth++;
                else if (sql[i] == ')' && depth-- == 0) return i;
                if (i < 0) break;
            }
            return sql.Length;
        }
    }
}
