// Stand-in of ServiceStack's AdminDatabaseFeature (ServiceStack is not served here): no admin UI,
// only for an admin session the names of the database's tables and a table's rows as JSON.
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Extensions.DependencyInjection;
using ServiceStack.Data;

namespace ServiceStack
{
    public class AdminDatabaseFeature : IPlugin
    {
        public void Register(IAppHost appHost) => ((ServiceStackHost)appHost).ExtraServices.Add(typeof(AdminDatabaseService));
    }

    [Route("/admin-ui/database", "GET")]
    [Route("/admin-ui/database/{Table}", "GET")]
    public class AdminDatabase : IReturn<AdminDatabaseResponse>, IGet
    {
        public string Table { get; set; }
    }

    public class AdminDatabaseResponse
    {
        public List<string> Tables { get; set; }
        public List<Dictionary<string, object>> Rows { get; set; }
    }

    [RequiredRole("Admin")]
    internal class AdminDatabaseService : Service
    {
        public AdminDatabaseResponse Get(AdminDatabase request)
        {
            var dbFactory = ((NetCoreRequest)Request).Context.RequestServices.GetRequiredService<IDbConnectionFactory>();
            using var db = dbFactory.OpenDbConnection();
            var tables = new List<string>();
            foreach (var row in Query(db, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name"))
                tables.Add((string)row["name"]);
            if (request.Table == null) return new AdminDatabaseResponse { Tables = tables };

            // A table name can't be a parameter: only a listed one is used, quoted.
            var table = tables.Find(t => string.Equals(t, request.Table, StringComparison.OrdinalIgnoreCase))
                        ?? throw HttpError.NotFound($"Table {request.Table} not found");
            // Every row of the table comes back at once, whereas ServiceStack's AdminDatabase
            // request takes Skip, Take, OrderBy and Fields.
            return new AdminDatabaseResponse { Tables = new List<string> { table }, Rows = Query(db, $"SELECT * FROM \"{table}\"") };
        }

        private static List<Dictionary<string, object>> Query(IDbConnection db, string sql)
        {
            using var command = db.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var rows = new List<Dictionary<string, object>>();
            while (reader.Read())
            {
                var row = new Dictionary<string, object>();
                for (var i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
            return rows;
        }
    }
}
