// Stand-in of ServiceStack's auth repository (ServiceStack is not served here): users with
// PBKDF2-hashed passwords and roles, and API keys, kept in SQLite through IDbConnectionFactory.
// A table per type (TUser, TDetails, ApiKey): key columns plus the object as JSON.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using ServiceStack.Data;
using ServiceStack.Text;

namespace ServiceStack.Auth
{
    public interface IUserAuth
    {
        int Id { get; set; }
        string UserName { get; set; }
        string Email { get; set; }
        string DisplayName { get; set; }
        string PasswordHash { get; set; }
        string Salt { get; set; }
        List<string> Roles { get; set; }
        List<string> Permissions { get; set; }
        DateTime CreatedDate { get; set; }
        DateTime ModifiedDate { get; set; }
    }

    public class UserAuth : IUserAuth
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string DisplayName { get; set; }
        public string PasswordHash { get; set; }
        public string Salt { get; set; }
        public List<string> Roles { get; set; } = new();
        public List<string> Permissions { get; set; } = new();
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
    }

    /// <summary>A user's details from an outside (OAuth) provider; the stand-in keeps none.</summary>
    public class UserAuthDetails
    {
        public int Id { get; set; }
        public int UserAuthId { get; set; }
        public string Provider { get; set; }
    }

    public class ApiKey
    {
        public string Id { get; set; }
        public string UserAuthId { get; set; }
        public string Environment { get; set; }
        public string KeyType { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? CancelledDate { get; set; }
    }

    /// <summary>
    /// ServiceStack splits these among IAuthRepository, IUserAuthRepository, IRequiresSchema and
    /// IManageRoles; here one interface holds them all.
    /// </summary>
    public interface IAuthRepository
    {
        void InitSchema();
        IUserAuth CreateUserAuth(IUserAuth newUser, string password);
        IUserAuth GetUserAuth(string userAuthId);
        IUserAuth GetUserAuthByUserName(string userNameOrEmail);
        bool TryAuthenticate(string userName, string password, out IUserAuth userAuth);
        void AssignRoles(IUserAuth userAuth, ICollection<string> roles = null, ICollection<string> permissions = null);
    }

    public interface IManageApiKeys
    {
        ApiKey GetApiKey(string apiKey);
        List<ApiKey> GetUserApiKeys(string userId);
        void StoreAll(IEnumerable<ApiKey> apiKeys);
    }

    public class OrmLiteAuthRepository<TUserAuth, TUserAuthDetails> : IAuthRepository, IManageApiKeys
        where TUserAuth : class, IUserAuth, new()
        where TUserAuthDetails : class, new()
    {
        private const int Iterations = 10000;
        private readonly IDbConnectionFactory _dbFactory;
        private readonly string _users = typeof(TUserAuth).Name;

        public OrmLiteAuthRepository(IDbConnectionFactory dbFactory) { _dbFactory = dbFactory; }

        /// <summary>Roles are kept on the user row either way.</summary>
        public bool UseDistinctRoleTables { get; set; }

        public void InitSchema()
        {
            Execute($"CREATE TABLE IF NOT EXISTS \"{_users}\" (Id INTEGER PRIMARY KEY AUTOINCREMENT, UserName TEXT COLLATE NOCASE UNIQUE, Email TEXT COLLATE NOCASE, Json TEXT NOT NULL)");
            Execute($"CREATE TABLE IF NOT EXISTS \"{typeof(TUserAuthDetails).Name}\" (Id INTEGER PRIMARY KEY AUTOINCREMENT, UserAuthId INTEGER, Json TEXT NOT NULL)");
            Execute("CREATE TABLE IF NOT EXISTS \"ApiKey\" (Id TEXT PRIMARY KEY, UserAuthId TEXT, Json TEXT NOT NULL)");
        }

        public IUserAuth CreateUserAuth(IUserAuth newUser, string password)
        {
            if (string.IsNullOrEmpty(newUser.UserName ?? newUser.Email)) throw new ArgumentException("UserName or Email is required");
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required");
            if (GetUserAuthByUserName(newUser.UserName ?? newUser.Email) != null || (newUser.Email != null && GetUserAuthByUserName(newUser.Email) != null))
                throw new ArgumentException($"User {newUser.UserName ?? newUser.Email} already exists");

            var salt = RandomNumberGenerator.GetBytes(16);
            newUser.Salt = Convert.ToBase64String(salt);
            newUser.PasswordHash = Hash(password, salt);
            newUser.CreatedDate = newUser.ModifiedDate = DateTime.UtcNow;
            using var db = _dbFactory.OpenDbConnection();
            newUser.Id = Convert.ToInt32(Scalar(db, $"INSERT INTO \"{_users}\" (UserName, Email, Json) VALUES (@p0, @p1, '') RETURNING Id",
                newUser.UserName, newUser.Email));
            Save(db, newUser);
            return newUser;
        }

        public IUserAuth GetUserAuth(string userAuthId)
        {
            using var db = _dbFactory.OpenDbConnection();
            return ToUser(Scalar(db, $"SELECT Json FROM \"{_users}\" WHERE Id = @p0", userAuthId));
        }

        public IUserAuth GetUserAuthByUserName(string userNameOrEmail)
        {
            if (string.IsNullOrEmpty(userNameOrEmail)) return null;
            using var db = _dbFactory.OpenDbConnection();
            return ToUser(Scalar(db, $"SELECT Json FROM \"{_users}\" WHERE UserName = @p0 OR Email = @p0 ORDER BY UserName = @p0 DESC LIMIT 1", userNameOrEmail));
        }

        public bool TryAuthenticate(string userName, string password, out IUserAuth userAuth)
        {
            userAuth = GetUserAuthByUserName(userName);
            if (userAuth?.Salt == null || password == null) return false;
            var expected = Convert.FromBase64String(userAuth.PasswordHash);
            var actual = Convert.FromBase64String(Hash(password, Convert.FromBase64String(userAuth.Salt)));
            if (CryptographicOperations.FixedTimeEquals(expected, actual)) return true;
            userAuth = null;
            return false;
        }

        public void AssignRoles(IUserAuth userAuth, ICollection<string> roles = null, ICollection<string> permissions = null)
        {
            var user = GetUserAuth(userAuth.Id.ToString()) ?? throw new ArgumentException("Unknown user");
            user.Roles = user.Roles.Union(roles ?? Array.Empty<string>()).ToList();
            user.Permissions = user.Permissions.Union(permissions ?? Array.Empty<string>()).ToList();
            user.ModifiedDate = DateTime.UtcNow;
            using var db = _dbFactory.OpenDbConnection();
            Save(db, user);
            userAuth.Roles = user.Roles;
            userAuth.Permissions = user.Permissions;
        }

        public ApiKey GetApiKey(string apiKey)
        {
            using var db = _dbFactory.OpenDbConnection();
            var json = Scalar(db, "SELECT Json FROM \"ApiKey\" WHERE Id = @p0", apiKey) as string;
            return json == null ? null : json.FromJson<ApiKey>();
        }

        public List<ApiKey> GetUserApiKeys(string userId)
        {
            using var db = _dbFactory.OpenDbConnection();
            using var command = Command(db, "SELECT Json FROM \"ApiKey\" WHERE UserAuthId = @p0 ORDER BY rowid", userId);
            using var reader = command.ExecuteReader();
            var keys = new List<ApiKey>();
            while (reader.Read()) keys.Add(reader.GetString(0).FromJson<ApiKey>());
            return keys;
        }

        public void StoreAll(IEnumerable<ApiKey> apiKeys)
        {
            using var db = _dbFactory.OpenDbConnection();
            foreach (var key in apiKeys)
                Scalar(db, "INSERT OR REPLACE INTO \"ApiKey\" (Id, UserAuthId, Json) VALUES (@p0, @p1, @p2)", key.Id, key.UserAuthId, key.ToJson());
        }

        private static string Hash(string password, byte[] salt) =>
            Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32));

        private static IUserAuth ToUser(object json) => json is string text ? text.FromJson<TUserAuth>() : null;

        private void Save(IDbConnection db, IUserAuth user) =>
            Scalar(db, $"UPDATE \"{_users}\" SET UserName = @p0, Email = @p1, Json = @p2 WHERE Id = @p3",
                user.UserName, user.Email, JsonSerializer.SerializeToString(user, user.GetType()), user.Id);

        private void Execute(string sql)
        {
            using var db = _dbFactory.OpenDbConnection();
            Scalar(db, sql);
        }

        private static object Scalar(IDbConnection db, string sql, params object[] values)
        {
            using var command = Command(db, sql, values);
            return command.ExecuteScalar();
        }

        private static IDbCommand Command(IDbConnection db, string sql, params object[] values) =>
            ServiceStack.OrmLite.OrmLiteExtensions.Command(db, sql, values);
    }
}
