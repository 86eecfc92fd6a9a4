using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using CalteRo;

namespace BelroMex.Data
{
    /// <summary>Per-tenant databases are siblings of the engine's on the same
    /// SQL instance; a tenant is resolved to its database and the engine's
    /// server and credentials.</summary>
    public static class TenantCatalog
    {
        public class TenantInfo
        {
            public string Slug { get; set; }
            public string StoreName { get; set; }
            public string Server { get; set; }
            public string Database { get; set; }
            public string User { get; set; }
            public string Password { get; set; }
            public string SecretKey { get; set; }
            public string PlanKey { get; set; }
            public DateTime? ExpiryDate { get; set; }
            public int? DaysLeft { get; set; }
            public bool HasVatAudit { get; set; }
        }

        public class TenantOption
        {
            public string Slug { get; set; }
            public string Name { get; set; }
            public string Country { get; set; }
        }

        /// <summary>The master-catalog connection string; none is configured,
        /// so it is always empty.</summary>
        public static string MasterConnString(string database)
        {
            return "";
        }

        /// <summary>
        /// Slug, StoreName and Database all carry the database name. Under Windows authentication,
        /// User and Password stay empty rather than copying the configured ones.
        /// </summary>
        private static TenantInfo Info(EngineConfig.Conf c, string database)
        {
            return new TenantInfo
            {
                Slug = database,
                StoreName = database,
                Server = c.Server,
                Database = database,
                User = c.Windows ? "" : c.User,
                Password = c.Windows ? "" : c.Password,
                SecretKey = "",
                PlanKey = "",
                HasVatAudit = true,
            };
        }

        /// <summary>The tenant for a slug: the engine's own database when the
        /// slug is empty or names it, else an online, accessible database on
        /// this server that holds dbo.tblUsers. Async, bounded 15s.</summary>
        public static Task<TenantInfo> ResolveAsync(string slug)
        {
            return Task.Run(delegate
            {
                EngineConfig.Conf c = EngineConfig.Current;
                // With no engine configuration there is no tenant, and the caller gets null, as
                // for an unknown slug.
                if (c == null) return null;
                string s = (slug ?? "").Trim();
                // The engine's own database is matched case-insensitively and never reaches the
                // catalog query, so it resolves even without dbo.tblUsers.
                if (s.Length == 0 || s.Equals(c.Database, StringComparison.OrdinalIgnoreCase))
                    return Info(c, c.Database);
                // Database names are sysname, at most 128 characters, so a longer slug can match
                // nothing and is refused without a round trip.
                if (s.Length > 128) return null;
                // state = 0 keeps only online databases, and HAS_DBACCESS drops ones this login
                // cannot open. The OBJECT_ID test requires dbo.tblUsers, so a sibling database
                // without that table is not treated as a tenant.
                using (SqlConnection cn = new SqlConnection(EngineConfig.Cs(c, null, 15)))
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT name FROM sys.databases WHERE name = @n AND state = 0"
                    + " AND HAS_DBACCESS(name) = 1"
                    + " AND OBJECT_ID(QUOTENAME(name) + N'.dbo.tblUsers', N'U') IS NOT NULL", cn))
                {
                    cmd.CommandTimeout = 30;
                    cmd.Parameters.AddWithValue("@n", s);
                    cn.Open();
                    object db = cmd.ExecuteScalar();
                    // The name comes back from sys.databases, so Database holds the stored
                    // spelling rather than the caller's.
                    return db == null || db == DBNull.Value ? null : Info(c, Convert.ToString(db));
                }
            });
        }

        /// <summary>The tenant picker: every database the engine configuration
        /// lists on this server, named by its database name.</summary>
        public static Task<List<TenantOption>> ListAsync()
        {
            return Task.Run(delegate
            {
                EngineConfig.Conf c = EngineConfig.Current;
                List<TenantOption> list = new List<TenantOption>();
                // With no configuration the picker gets an empty list, never null.
                if (c == null) return list;
                foreach (string db in EngineConfig.Databases(c))
                    list.Add(new TenantOption { Slug = db, Name = db, Country = "" });
                return list;
            });
        }
    }
}
