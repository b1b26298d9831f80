// Stand-in of ServiceStack's request pipeline (ServiceStack is not served here): each [Route] of a
// service's request DTO becomes an ASP.NET Core endpoint; the DTO is read from the JSON body (or
// the form of a multipart upload), then route values and query; the result goes out as JSON, text,
// bytes or 204, and errors as {"ResponseStatus":{...}} with their status code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using ServiceStack.Text;

namespace ServiceStack
{
    internal static class ServiceRunner
    {
        private static readonly string[] AllVerbs = { "GET", "POST", "PUT", "DELETE", "PATCH" };

        public static void MapService(ServiceStackHost host, IEndpointRouteBuilder endpoints, Type serviceType)
        {
            var actions = serviceType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.GetParameters().Length == 1 && (m.Name == "Any" || AllVerbs.Contains(m.Name.ToUpperInvariant())));
            foreach (var byRequest in actions.GroupBy(m => m.GetParameters()[0].ParameterType))
            {
                var requestType = byRequest.Key;
                foreach (var route in requestType.GetCustomAttributes<RouteAttribute>(true))
                {
                    var verbs = route.Verbs?.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(v => v.ToUpperInvariant()).ToArray() ?? AllVerbs;
                    var pattern = Regex.Replace(route.Path, @"\{(\w+)\*\}", "{*$1}").TrimEnd('/');
                    foreach (var verb in verbs)
                    {
                        var method = byRequest.FirstOrDefault(m => m.Name.ToUpperInvariant() == verb)
                                     ?? byRequest.FirstOrDefault(m => m.Name == "Any");
                        if (method == null) continue;
                        endpoints.MapMethods(pattern == "" ? "/" : pattern, new[] { verb },
                            context => Process(host, context, serviceType, method, requestType));
                    }
                }
            }
        }

        private static async Task Process(ServiceStackHost host, HttpContext context, Type serviceType, MethodInfo method, Type requestType)
        {
            var request = new NetCoreRequest(context, host);
            try
            {
                request.Dto = await ReadRequest(context, request, requestType);
                CheckAccess(request, serviceType, method);

                var service = (Service)ActivatorUtilities.CreateInstance(context.RequestServices, serviceType);
                service.Request = request;
                object result;
                try
                {
                    result = method.Invoke(service, new[] { request.Dto });
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    throw e.InnerException;
                }
                if (result is Task task)
                {
                    await task;
                    result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result")!.GetValue(task) : null;
                }
                await WriteResult(context, result);
            }
            catch (Exception e)
            {
                await WriteError(context, e);
            }
        }

        private static async Task<object> ReadRequest(HttpContext context, NetCoreRequest request, Type requestType)
        {
            var http = context.Request;
            object dto = null;
            var values = new List<KeyValuePair<string, string>>();
            if (http.HasFormContentType)
            {
                var form = await http.ReadFormAsync();
                values.AddRange(form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value.ToString())));
                request.Files = form.Files.Select(f => (Web.IHttpFile)new FormHttpFile(f)).ToArray();
            }
            else if (http.ContentLength != 0 && http.Method != "GET")
            {
                using var reader = new StreamReader(http.Body, Encoding.UTF8);
                var body = await reader.ReadToEndAsync();
                if (!string.IsNullOrWhiteSpace(body))
                    dto = JsonSerializer.DeserializeFromString(body, requestType);
            }
            dto ??= Activator.CreateInstance(requestType);

            values.AddRange(http.RouteValues.Where(r => r.Value != null).Select(r => new KeyValuePair<string, string>(r.Key, r.Value.ToString())));
            values.AddRange(http.Query.Select(q => new KeyValuePair<string, string>(q.Key, q.Value.ToString())));
            foreach (var (name, value) in values)
                SetProperty(dto, name, value);
            return dto;
        }

        private static void SetProperty(object dto, string name, string value)
        {
            var property = dto.GetType().GetProperties().FirstOrDefault(p => p.CanWrite && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (property == null) return;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            object converted;
            if (type == typeof(string)) converted = value;
            else if (string.IsNullOrEmpty(value)) converted = null;
            else if (type.IsEnum) converted = Enum.Parse(type, value, true);
            else if (type.IsPrimitive || type == typeof(decimal) || type == typeof(Guid) || type == typeof(DateTime))
                converted = TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
            else converted = JsonSerializer.DeserializeFromString(value, property.PropertyType);
            if (converted != null || !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null)
                property.SetValue(dto, converted);
        }

        private static void CheckAccess(NetCoreRequest request, Type serviceType, MethodInfo method)
        {
            var needsAuth = serviceType.GetCustomAttributes<AuthenticateAttribute>(true).Any() || method.GetCustomAttributes<AuthenticateAttribute>(true).Any();
            var roles = serviceType.GetCustomAttributes<RequiredRoleAttribute>(true).Concat(method.GetCustomAttributes<RequiredRoleAttribute>(true))
                .SelectMany(r => r.RequiredRoles).ToList();
            if (!needsAuth && roles.Count == 0) return;

            var session = AuthFeature.GetSession(request);
            if (session == null || !session.IsAuthenticated)
                throw HttpError.Unauthorized("Not Authenticated");
            if (roles.Any(role => !session.HasRole(role)))
                throw HttpError.Forbidden("Invalid Role");
        }

        private static async Task WriteResult(HttpContext context, object result)
        {
            var response = context.Response;
            switch (result)
            {
                case null:
                    response.StatusCode = StatusCodes.Status204NoContent;
                    break;
                case string text:
                    response.ContentType = "text/plain; charset=utf-8";
                    await response.WriteAsync(text);
                    break;
                case byte[] bytes:
                    response.ContentType = "application/octet-stream";
                    await response.Body.WriteAsync(bytes);
                    break;
                case Stream stream:
                    response.ContentType = "application/octet-stream";
                    await using (stream) await stream.CopyToAsync(response.Body);
                    break;
                default:
                    response.ContentType = "application/json; charset=utf-8";
                    await response.WriteAsync(JsonSerializer.SerializeToString(result, result.GetType()));
                    break;
            }
        }

        internal static async Task WriteError(HttpContext context, Exception exception)
        {
            var (status, code) = exception switch
            {
                HttpError e => (e.StatusCode, e.ErrorCode ?? e.GetType().Name),
                UnauthorizedAccessException e => (401, e.GetType().Name),
                ArgumentException e => (400, e.GetType().Name),
                _ => (500, exception.GetType().Name),
            };
            var response = context.Response;
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            var error = new ErrorResponse { ResponseStatus = new ResponseStatus { ErrorCode = code, Message = exception.Message } };
            await response.WriteAsync(error.ToJson());
        }
    }
}
