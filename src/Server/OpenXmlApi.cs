/*
 * Builds the server's implementation of the shared IOpenXmlApi record as F# async functions over
 * Open XML packages, plus helpers that turn a part's relationships into a sorted list of child
 * parts. Each operation wraps a call to a static OpenXmlApi routine in a delayed async and sends
 * exceptions to a handler chosen per operation: the package tree rethrows, part content returns
 * the exception text, and writes return an optional message. The host lifetime is resolved from
 * the request's services so that shutdownHost can stop the application later.
 */
using System;
using System.IO.Packaging;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using System.Xml.Linq;

public static partial class OpenXmlApi
{
    public static IOpenXmlApi createOpenXmlApiFromContext(HttpContext httpContext)
    {
        // The cast assumes the service is registered; if GetService returns null, the failure only
        // shows when shutdownHost runs.
        IHostApplicationLifetime lifetime =
            (IHostApplicationLifetime)httpContext.RequestServices.GetService(typeof(IHostApplicationLifetime));

        FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;

        // The outer Delay defers the work until the async is started, so exceptions from
        // getPackageInfo happen inside TryWith and reach its handler.
        FSharpFunc<string, FSharpAsync<Document>> getPackageTree =
            FuncConvert.FromFunc((string filePath) =>
                builder.Delay(FuncConvert.FromFunc(() =>
                    builder.TryWith(
                        builder.Delay(FuncConvert.FromFunc(() =>
                            builder.Return(OpenXmlApi.getPackageInfo(filePath)))),
                        FuncConvert.FromFunc<Exception, FSharpAsync<Document>>(RethrowException)))));

        FSharpFunc<string, FSharpFunc<string, FSharpAsync<string>>> getPartContent =
            FuncConvert.FromFunc((string filePath, string partUri) =>
                builder.Delay(FuncConvert.FromFunc(() =>
                    builder.TryWith(
                        builder.Delay(FuncConvert.FromFunc(() =>
                        {
                            string content = OpenXmlApi.getPartContent(filePath, partUri);

                            // The check looks for ".xml" anywhere in the URI, so it also matches
                            // URIs that only contain that text, such as
                            // "/word/_rels/document.xml.rels". Matching content is re-serialized
                            // through XDocument, which indents it. If parsing fails, the handler
                            // returns the exception text as the part content.
                            if (partUri.Contains(".xml"))
                            {
                                return builder.Return(XDocument.Parse(content).ToString());
                            }

                            return builder.Return(content);
                        })),
                        FuncConvert.FromFunc<Exception, FSharpAsync<string>>(FormatExceptionAsync)))));

        FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpAsync<FSharpOption<string>>>>> setPartContent =
            FuncConvert.FromFunc((string filePath, string partUri, string content) =>
                builder.Delay(FuncConvert.FromFunc(() =>
                    builder.TryWith(
                        builder.Delay(FuncConvert.FromFunc(() =>
                        {
                            // On success the result is None; any failure becomes Some with the
                            // exception message, so callers read None as success.
                            OpenXmlApi.setPartContent(filePath, partUri, content);

                            return builder.Return(FSharpOption<string>.None);
                        })),
                        FuncConvert.FromFunc<Exception, FSharpAsync<FSharpOption<string>>>(ExceptionMessageAsync)))));

        FSharpFunc<Unit, FSharpAsync<bool>> isAlive =
            FuncConvert.FromFunc(() =>
                builder.Delay(FuncConvert.FromFunc(() => builder.Return(true))));

        FSharpFunc<Unit, FSharpAsync<Unit>> shutdownHost =
            FuncConvert.FromFunc(() =>
                builder.Delay(FuncConvert.FromFunc(() =>
                {
                    lifetime.StopApplication();
                    // Zero completes the async with unit right after the stop request, without
                    // waiting for the host to stop.
                    return builder.Zero();
                })));

        return new IOpenXmlApi(getPackageTree, getPartContent, setPartContent, isAlive, shutdownHost);
    }

    internal static FSharpFunc<PackagePart, DocumentPart> CreatePartFactory(string parent, string relId)
    {
        return new DocumentPartFactory(parent, relId);
    }

    internal static FSharpFunc<PackageRelationshipCollection, DocumentPart[]> CreateRelatedPartsCollector(string parentUri, string thisUri)
    {
        // Only internal relationships are followed. Each target is resolved against its source
        // part, so "media/a.png" from "/word/document.xml" becomes "/word/media/a.png". Children
        // are sorted by Name with ordinal comparison, so the order does not depend on culture.
        return FuncConvert.FromFunc((PackageRelationshipCollection relationships) =>
            relationships
                .Where(r => r.TargetMode == TargetMode.Internal)
                .SelectMany(r =>
                {
                    Uri childPartUri = PackUriHelper.ResolvePartUri(r.SourceUri, r.TargetUri);

                    // Skipping the part that equals parentUri stops a child from listing its own
                    // parent again as a child.
                    if (string.Equals(childPartUri.OriginalString, parentUri))
                    {
                        // ignore relationship pointing back to the parent part
                        return Enumerable.Empty<DocumentPart>();
                    }

                    PackagePart childPart = r.Package.GetPart(childPartUri);
                    // The child records thisUri as its parent, together with the id of the
                    // relationship that led to it.
                    return new[] { CreatePartFactory(thisUri, r.Id).Invoke(childPart) };
                })
                .OrderBy(part => part.Name, StringComparer.Ordinal)
                .ToArray());
    }

    internal static FSharpAsync<Document> RethrowException(Exception ex)
    {
        Console.WriteLine(ex);
        // The exception is rethrown after logging, so the package-tree async fails rather than
        // returning a partial result.
        throw ex;
    }

    internal static FSharpAsync<string> FormatExceptionAsync(Exception ex)
    {
        Console.WriteLine(ex);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(ex.ToString());
    }

    internal static FSharpAsync<FSharpOption<string>> ExceptionMessageAsync(Exception ex)
    {
        Console.WriteLine($"Error in setPartContent API: {ex}");
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(FSharpOption<string>.Some(ex.Message));
    }

    internal sealed partial class DocumentPartFactory : FSharpFunc<PackagePart, DocumentPart>
    {
        /// <summary>
        /// These fields hold the parent URI and relationship id captured by CreatePartFactory for
        /// each child part.
        /// </summary>
        public string parent;
        public string relId;

        internal DocumentPartFactory(string parent, string relId)
        {
            this.parent = parent;
            this.relId = relId;
        }
    }
}
