// Stand-in of ServiceStack.OrmLite's query calls (ServiceStack is not served here): the few calls the
// GalbeRia repositories make, as small reflection-based SQL over SQLite. One table per POCO, named
// after the type; [AutoIncrement]/[PrimaryKey]/[Index]/[Ignore] are read; complex properties are
// stored as JSON text (ServiceStack.Text); enums as their names; values always go as parameters.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ServiceStack.DataAnnotations;
using ServiceStack.Text;

namespace ServiceStack.OrmLite
{
    /// <summary>A query on one table: WHERE with {0}-style placeholders bound as parameters, ORDER BY, LIMIT/OFFSET.</summary>
    public class SqlExpression<T>
    {
        internal string WhereSql;
        internal string OrderBySql;
        internal int? Skip, Rows;
        internal readonly List<object> Params = new();

        public SqlExpression<T> Where(string sqlFilter, params object[] filterParams)
        {
            var offset = Params.Count;
            var sql = Regex.Replace(sqlFilter, @"\{(\d+)\}", m => "@p" + (offset + int.Parse(m.Groups[1].Value)));
            Params.AddRange(filterParams.Select(x => OrmLiteModel.ToDbValue(x, x?.GetType())));
            WhereSql = WhereSql == null ? sql : $"({WhereSql}) AND ({sql})";
            return this;
        }

        public SqlExpression<T> OrderBy(string orderBy)
        {
            OrderBySql = orderBy;
            return this;
        }

        public SqlExpression<T> Limit(int? skip, int? rows)
        {
            Skip = skip;
            Rows = rows;
            return this;
        }
    }

    internal class OrmLiteModel
    {
        private static readonly Dictionary<Type, OrmLiteModel> Cache = new();

        public string Table;
        public PropertyInfo[] Columns;
        public PropertyInfo PrimaryKey;
        public bool AutoIncrement;

        public static OrmLiteModel Get(Type type)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue(type, out var model)) return model;
                var columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.GetCustomAttribute<IgnoreAttribute>() == null).ToArray();
                var pk = columns.FirstOrDefault(p => p.GetCustomAttribute<PrimaryKeyAttribute>() != null || p.GetCustomAttribute<AutoIncrementAttribute>() != null)
                         ?? columns.FirstOrDefault(p => p.Name == "Id") ?? columns[0];
                return Cache[type] = new OrmLiteModel
                {
                    Table = type.Name, Columns = columns, PrimaryKey = pk,
                    AutoIncrement = pk.GetCustomAttribute<AutoIncrementAttribute>() != null,
                };
            }
        }

        public static string Quote(string name) => "\"" + name + "\"";

        private static Type Plain(Type type) => Nullable.GetUnderlyingType(type) ?? type;

        public static string ColumnType(Type type)
        {
            type = Plain(type);
            if (type.IsEnum) return "TEXT";
            if (type == typeof(bool) || type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long)) return "INTEGER";
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal)) return "REAL";
            if (type == typeof(byte[])) return "BLOB";
            return "TEXT";
        }

        public static object ToDbValue(object value, Type type)
        {
            if (value == null) return DBNull.Value;
            type = Plain(type);
            // Every enum is stored by name here. OrmLite itself stores [Flags] enums and
            // [EnumAsInt] ones as integers.
            if (type.IsEnum) return value.ToString();
            if (type == typeof(DateTime)) return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (type == typeof(Guid)) return value.ToString();
            if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(byte[])) return value;
            return JsonSerializer.SerializeToString(value, type);
        }

        public static object FromDbValue(object value, Type type)
        {
            if (value == null || value is DBNull) return null;
            type = Plain(type);
            if (type.IsEnum) return value is string s ? Enum.Parse(type, s) : Enum.ToObject(type, value);
            if (type == typeof(DateTime)) return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(Guid)) return Guid.Parse((string)value);
            if (type == typeof(string) || type == typeof(byte[])) return value;
            if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            return JsonSerializer.DeserializeFromString((string)value, type);
        }
    }

    public static class OrmLiteExtensions
    {
        private static int Execute(IDbConnection db, string sql, IList<object> values)
        {
            using var cmd = Command(db, sql, values);
            return cmd.ExecuteNonQuery();
        }

        internal static IDbCommand Command(IDbConnection db, string sql, IList<object> values)
        {
            var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            for (var i = 0; i < values.Count; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@p" + i;
                p.Value = values[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>Creates the POCO's table and the indexes of its [Index] properties; false when the table was there.</summary>
        public static bool CreateTableIfNotExists<T>(this IDbConnection db)
        {
            var m = OrmLiteModel.Get(typeof(T));
            using (var check = Command(db, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @p0", new object[] { m.Table }))
            {
                if (Convert.ToInt64(check.ExecuteScalar()) > 0) return false;
            }

            // No column gets NOT NULL here. OrmLite makes non-nullable value-type columns and
            // [Required] ones NOT NULL.
            var columns = m.Columns.Select(p => OrmLiteModel.Quote(p.Name) + " " + (p == m.PrimaryKey
                ? (m.AutoIncrement ? "INTEGER PRIMARY KEY AUTOINCREMENT" : OrmLiteModel.ColumnType(p.PropertyType) + " PRIMARY KEY")
                : OrmLiteModel.ColumnType(p.PropertyType)));
            Execute(db, $"CREATE TABLE {OrmLiteModel.Quote(m.Table)} ({string.Join(", ", columns)})", Array.Empty<object>());

            foreach (var p in m.Columns)
            {
                var index = p.GetCustomAttribute<IndexAttribute>();
                if (index == null) continue;
                Execute(db, $"CREATE {(index.Unique ? "UNIQUE " : "")}INDEX {OrmLiteModel.Quote("idx_" + m.Table + "_" + p.Name)} ON {OrmLiteModel.Quote(m.Table)} ({OrmLiteModel.Quote(p.Name)})", Array.Empty<object>());
            }
            return true;
        }

        /// <summary>Inserts a row (an [AutoIncrement] key is left to the database); with selectIdentity returns the new row id.</summary>
        public static long Insert<T>(this IDbConnection db, T obj, bool selectIdentity = false)
        {
            var m = OrmLiteModel.Get(typeof(T));
            var columns = m.Columns.Where(p => !(m.AutoIncrement && p == m.PrimaryKey)).ToArray();
            var values = columns.Select(p => OrmLiteModel.ToDbValue(p.GetValue(obj), p.PropertyType)).ToArray();
            var sql = $"INSERT INTO {OrmLiteModel.Quote(m.Table)} ({string.Join(", ", columns.Select(p => OrmLiteModel.Quote(p.Name)))}) " +
                      $"VALUES ({string.Join(", ", columns.Select((_, i) => "@p" + i))})";
            var count = Execute(db, sql, values);
            if (!selectIdentity) return count;
            using var cmd = Command(db, "SELECT last_insert_rowid()", Array.Empty<object>());
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        public static SqlExpression<T> From<T>(this IDbConnection db) => new();

        public static List<T> Select<T>(this IDbConnection db, SqlExpression<T> q)
        {
            var m = OrmLiteModel.Get(typeof(T));
            var values = new List<object>(q.Params);
            var sql = $"SELECT {string.Join(", ", m.Columns.Select(p => OrmLiteModel.Quote(p.Name)))} FROM {OrmLiteModel.Quote(m.Table)}";
            if (q.WhereSql != null) sql += " WHERE " + q.WhereSql;
            if (q.OrderBySql != null) sql += " ORDER BY " + q.OrderBySql;
            if (q.Rows != null || q.Skip != null)
            {
                sql += $" LIMIT @p{values.Count} OFFSET @p{values.Count + 1}";
                values.Add(q.Rows ?? -1);
                values.Add(q.Skip ?? 0);
            }

            var list = new List<T>();
            using var cmd = Command(db, sql, values);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var row = Activator.CreateInstance<T>();
                for (var i = 0; i < m.Columns.Length; i++)
                {
                    var value = OrmLiteModel.FromDbValue(reader.GetValue(i), m.Columns[i].PropertyType);
                    if (value != null) m.Columns[i].SetValue(row, value);
                }
                list.Add(row);
            }
            return list;
        }

        public static T Single<T>(this IDbConnection db, SqlExpression<T> q) => db.Select(q.Limit(null, 1)).FirstOrDefault();

        public static T SingleById<T>(this IDbConnection db, object idValue) =>
            db.Single(db.From<T>().Where(OrmLiteModel.Quote(OrmLiteModel.Get(typeof(T)).PrimaryKey.Name) + " = {0}", idValue));

        /// <summary>Writes the named fields of the row with the object's primary key; returns the rows changed.</summary>
        public static int UpdateOnlyFields<T>(this IDbConnection db, T obj, string[] onlyFields)
        {
            var m = OrmLiteModel.Get(typeof(T));
            var columns = m.Columns.Where(p => onlyFields.Contains(p.Name) && p != m.PrimaryKey).ToArray();
            var values = columns.Select(p => OrmLiteModel.ToDbValue(p.GetValue(obj), p.PropertyType)).ToList();
            values.Add(OrmLiteModel.ToDbValue(m.PrimaryKey.GetValue(obj), m.PrimaryKey.PropertyType));
            var sql = $"UPDATE {OrmLiteModel.Quote(m.Table)} SET {string.Join(", ", columns.Select((p, i) => OrmLiteModel.Quote(p.Name) + " = @p" + i))} " +
                      $"WHERE {OrmLiteModel.Quote(m.PrimaryKey.Name)} = @p{columns.Length}";
            return Execute(db, sql, values);
        }

        /// <summary>Writes every field of the row with the object's primary key.</summary>
        public static int Update<T>(this IDbConnection db, T obj) =>
            db.UpdateOnlyFields(obj, OrmLiteModel.Get(typeof(T)).Columns.Select(p => p.Name).ToArray());

        public static int DeleteById<T>(this IDbConnection db, object id)
        {
            var m = OrmLiteModel.Get(typeof(T));
            return Execute(db, $"DELETE FROM {OrmLiteModel.Quote(m.Table)} WHERE {OrmLiteModel.Quote(m.PrimaryKey.Name)} = @p0",
                new[] { OrmLiteModel.ToDbValue(id, id.GetType()) });
        }

        /// <summary>Deletes the rows matching the expression's WHERE.</summary>
        public static int Delete<T>(this IDbConnection db, SqlExpression<T> q) =>
            Execute(db, $"DELETE FROM {OrmLiteModel.Quote(OrmLiteModel.Get(typeof(T)).Table)} WHERE {q.WhereSql ?? "1 = 1"}", q.Params);
    }
}
