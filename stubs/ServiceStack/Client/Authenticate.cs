// Stand-in of ServiceStack's Authenticate / AuthenticateResponse DTOs (ServiceStack is not served here):
// POST /auth/{provider} signs in ("credentials") or ends the session ("logout").
using System.Collections.Generic;

namespace ServiceStack
{
    [Route("/auth")]
    [Route("/auth/{provider}")]
    public class Authenticate : IReturn<AuthenticateResponse>, IPost
    {
        public string provider { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool? RememberMe { get; set; }
        public Dictionary<string, string> Meta { get; set; }
    }

    public class AuthenticateResponse
    {
        public string UserId { get; set; }
        public string SessionId { get; set; }
        public string UserName { get; set; }
        public ResponseStatus ResponseStatus { get; set; }
    }
}
