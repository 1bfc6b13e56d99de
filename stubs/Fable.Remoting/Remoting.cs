// Stand-in for the libraries Fable.Remoting.Server and Fable.Remoting.AspNetCore, which no
// registry here serves. It holds only the members that Server calls, and speaks the wire format
// of ../shared/JOBS.md: a POST of the JSON array of arguments, answered with the result as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;
using Fable.Remoting.Server;

namespace Fable.Remoting.Server
{
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class RemotingOptions<TContext, TImpl>
    {
        internal FSharpFunc<string, FSharpFunc<string, string>> RouteBuilderFn;
        internal FSharpFunc<TContext, TImpl> ImplementationFn;

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public FSharpFunc<string, FSharpFunc<string, string>> RouteBuilder => RouteBuilderFn;

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public FSharpFunc<TContext, TImpl> Implementation => ImplementationFn;

        public RemotingOptions(FSharpFunc<string, FSharpFunc<string, string>> routeBuilder, FSharpFunc<TContext, TImpl> implementation)
        {
            RouteBuilderFn = routeBuilder;
            ImplementationFn = implementation;
        }
    }

    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Remoting
    {
        /// <summary>
        /// The route builder starts as null in this stub, unlike Fable.Remoting, whose createApi
        /// supplies a default route of "/" + type name + "/" + field name; UseRemoting here needs
        /// withRouteBuilder to have been applied first, or building the route table fails.
        /// </summary>
        public static RemotingOptions<TContext, TImpl> createApi<TContext, TImpl>() =>
            new RemotingOptions<TContext, TImpl>(null, null);

        public static RemotingOptions<TContext, TImpl> withRouteBuilder<TContext, TImpl>(FSharpFunc<string, FSharpFunc<string, string>> builder, RemotingOptions<TContext, TImpl> options) =>
            new RemotingOptions<TContext, TImpl>(builder, options.Implementation);

        public static RemotingOptions<TContext, TImpl> fromContext<TContext, TImpl>(FSharpFunc<TContext, TImpl> implementation, RemotingOptions<TContext, TImpl> options) =>
            new RemotingOptions<TContext, TImpl>(options.RouteBuilder, implementation);
    }
}

namespace Fable.Remoting.AspNetCore
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class AppBuilderExtensions
    {
        static readonly JsonSerializerOptions Json = JsonFSharpOptions.Default().ToJsonSerializerOptions();

        /// <summary>
        /// Serves each field of the API record at the route builder's path for the record type's
        /// name and the field's name; any other path goes on to the next middleware.
        /// </summary>
        public static IApplicationBuilder UseRemoting<TImpl>(this IApplicationBuilder app, RemotingOptions<HttpContext, TImpl> options)
        {
            Dictionary<string, PropertyInfo> fields = FSharpType.GetRecordFields(typeof(TImpl), null)
                .ToDictionary(field => options.RouteBuilder.Invoke(typeof(TImpl).Name).Invoke(field.Name));
            return app.Use(async (HttpContext context, Func<Task> next) =>
            {
                if (!fields.TryGetValue(context.Request.Path.Value ?? "", out PropertyInfo field))
                {
                    await next();
                    return;
                }
                object result;
                Type resultType;
                try
                {
                    string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                    JsonElement[] args = string.IsNullOrWhiteSpace(body) ? new JsonElement[0] : JsonSerializer.Deserialize<JsonElement[]>(body, Json);
                    object value = field.GetValue(options.Implementation.Invoke(context));
                    Type type = field.PropertyType;
                    int index = 0;
                    // Applies the curried function one argument at a time; a unit argument takes none.
                    while (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(FSharpFunc<,>))
                    {
                        Type argType = type.GetGenericArguments()[0];
                        object arg = argType == typeof(Unit) ? null : args[index++].Deserialize(argType, Json);
                        value = type.GetMethod("Invoke").Invoke(value, new[] { arg });
                        type = type.GetGenericArguments()[1];
                    }
                    resultType = type.GetGenericArguments()[0];
                    Task task = (Task)typeof(FSharpAsync).GetMethod("StartAsTask").MakeGenericMethod(resultType)
                        .Invoke(null, new[] { value, null, null });
                    await task;
                    result = task.GetType().GetProperty("Result").GetValue(task);
                }
                catch (Exception ex)
                {
                    Exception error = ex is TargetInvocationException { InnerException: not null } ? ex.InnerException : ex;
                    context.Response.StatusCode = 500;
                    await context.Response.WriteAsync(error.Message);
                    return;
                }
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(result, resultType, Json));
            });
        }
    }
}
