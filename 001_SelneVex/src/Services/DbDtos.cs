/*
 * Plain settings objects for database connections: a DbSettingsFile holds one DbServerSettings per
 * engine, a string-keyed map of DbInstanceProfile credentials and a list of DbServerGroup entries.
 * Every collection and per-engine object is created along with its owner, so a newly constructed
 * file has no null members to check.
 */
using System;
using System.Collections.Generic;

namespace SelneVex.Services
{
    public class DbServerSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string PasswordEncrypted { get; set; }
        public bool UseWindowsAuth { get; set; }
        public string Database { get; set; }
        public bool IsConfigured { get; set; }
    }

    public class DbInstanceProfile
    {
        public string Username { get; set; }
        public string PasswordEncrypted { get; set; }
        public bool UseWindowsAuth { get; set; }
    }

    public class DbServerGroup
    {
        /// <summary>
        /// Each new group gets "group_" plus the first 8 of the 32 hex digits of a fresh GUID in
        /// "N" format, for example "group_3f2a9c1e"; assigning a value later replaces it.
        /// </summary>
        public string Id { get; set; } = "group_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public string Engine { get; set; } = "MySQL";
        public string Label { get; set; } = "";
        public string Host { get; set; } = "localhost";
        public int Port { get; set; }
        public bool UseWindowsAuth { get; set; }
        public string Username { get; set; }
        public string PasswordEncrypted { get; set; }
        public string Database { get; set; }
        public bool IsEnabled { get; set; } = true;
        /// <summary>
        /// Both stay null until a value is assigned.
        /// </summary>
        public DateTime? LastTestedAt { get; set; }
        public bool? LastTestOk { get; set; }
        /// <summary>
        /// Stamped in UTC when the object is constructed, not when it is saved.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public class DbSettingsFile
    {
        public DbServerSettings MySql { get; set; } = new DbServerSettings();
        public DbServerSettings MsSql { get; set; } = new DbServerSettings();
        public DbServerSettings PostgreSql { get; set; } = new DbServerSettings();
        public DbServerSettings MongoDb { get; set; } = new DbServerSettings();

        public Dictionary<string, DbInstanceProfile> InstanceProfiles { get; set; } = new Dictionary<string, DbInstanceProfile>();

        /// <summary>Named database server groups.</summary>
        public List<DbServerGroup> ServerGroups { get; set; } = new List<DbServerGroup>();
    }
}
