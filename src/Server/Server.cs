/*
 * Serves the IOpenXmlApi over HTTP with Fable.Remoting, building the implementation from each
 * request's HttpContext and listening on the URL passed as the first command-line argument.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.FSharp.Core;
using Fable.Remoting.AspNetCore;
using Fable.Remoting.Server;
using Shared;

[CompilationMapping(SourceConstructFlags.Module)]
public static class Server
{
    static Server()
    {
        // Routes are built as /api/{typeName}/{methodName}, so a method named Save on IOpenXmlApi
        // would be served at /api/IOpenXmlApi/Save.
        webApp = Remoting.fromContext<HttpContext, IOpenXmlApi>(
            FuncConvert.FromFunc<HttpContext, IOpenXmlApi>(httpContext => OpenXmlApi.createOpenXmlApiFromContext(httpContext)),
            Remoting.withRouteBuilder<HttpContext, IOpenXmlApi>(
                FuncConvert.FromFunc<string, string, string>((typeName, methodName) => $"/api/{typeName}/{methodName}"),
                Remoting.createApi<HttpContext, IOpenXmlApi>()));
    }

    [CompilationMapping(SourceConstructFlags.Value)]
    public static RemotingOptions<HttpContext, IOpenXmlApi> webApp { get; } 

    [EntryPoint]
    public static int Main(string[] args)
    {
        // Without a URL there is nothing to bind to, so startup fails before the host is built.
        if (args.Length == 0)
        {
            throw new Exception($"Please specify server Url as first parameter. args=[|{string.Join("; ", args)}|]");
        }

        WebApplication app = WebApplication.CreateBuilder(args).Build();
        app.Urls.Add(args[0]);
        app.UseRemoting(webApp);
        // Blocks until the host shuts down, and only then is 0 returned.
        app.Run();
        return 0;
    }
}
