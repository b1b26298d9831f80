// Stand-in of ServiceStack's service contracts (ServiceStack itself is not served here):
// the attributes and marker interfaces that request DTOs carry.
using System;

namespace ServiceStack
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string path) : this(path, null) { }

        public RouteAttribute(string path, string verbs)
        {
            Path = path;
            Verbs = verbs;
        }

        public string Path { get; set; }
        public string Verbs { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class, AllowMultiple = true)]
    public class ApiMemberAttribute : Attribute
    {
        public string Description { get; set; }
        public bool IsRequired { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = true)]
    public class ValidateAttribute : Attribute
    {
        public ValidateAttribute(string validator) { Validator = validator; }
        public string Validator { get; set; }
    }

    public interface IReturn { }
    public interface IReturn<T> : IReturn { }
    public interface IReturnVoid : IReturn { }
    public interface IVerb { }
    public interface IGet : IVerb { }
    public interface IPost : IVerb { }
    public interface IPut : IVerb { }
    /// <summary>
    /// ServiceStack also has IPatch, so no marker here yields PATCH.
    /// </summary>
    public interface IDelete : IVerb { }
}

namespace ServiceStack
{
    // The error shape on the wire: {"ResponseStatus":{"ErrorCode":..,"Message":..}} with the HTTP status code.
    public class ResponseStatus
    {
        public string ErrorCode { get; set; }
        public string Message { get; set; }
    }

    public class ErrorResponse
    {
        public ResponseStatus ResponseStatus { get; set; }
    }
}
