// Stand-in of ServiceStack's auth session (ServiceStack is not served here): the signed-in user
// held in the cache behind the "ss-id" cookie, or made per request for an API key or basic auth.
using System;
using System.Collections.Generic;
using ServiceStack.Auth;

namespace ServiceStack.Auth
{
    public interface IAuthSession
    {
        string Id { get; set; }
        string UserAuthId { get; set; }
        string UserAuthName { get; set; }
        string UserName { get; set; }
        string DisplayName { get; set; }
        string Email { get; set; }
        string AuthProvider { get; set; }
        bool IsAuthenticated { get; set; }
        List<string> Roles { get; set; }
        List<string> Permissions { get; set; }
        DateTime CreatedAt { get; set; }
        bool HasRole(string role);
    }
}

namespace ServiceStack
{
    public class AuthUserSession : IAuthSession
    {
        public string Id { get; set; }
        public string UserAuthId { get; set; }
        public string UserAuthName { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string AuthProvider { get; set; }
        public bool IsAuthenticated { get; set; }
        public List<string> Roles { get; set; } = new();
        public List<string> Permissions { get; set; } = new();
        public DateTime CreatedAt { get; set; }

        public virtual bool HasRole(string role) => Roles?.Contains(role) == true;
    }
}
