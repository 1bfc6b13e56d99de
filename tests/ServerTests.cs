/*
 * Starts the server in-process through Server.Main on a loopback port and exercises its API over
 * HTTP, checking health, the part tree of a package, reading and writing single parts, shutdown,
 * and the equality, hashing and ordering of the shared records. RunningServer is an xUnit class
 * fixture, so one server is shared by every test in ServerTests; its constructor returns only once
 * checkHealth answers, and on dispose it asks a still-running server to stop. Each package test
 * builds its own temporary .docx with System.IO.Packaging, so tests do not see each other's
 * writes.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.FSharp.Core;
using Shared;
using Xunit;

/// <summary>The server as Server.Main starts it, on a free 127.0.0.1 port.</summary>
public sealed class RunningServer : IDisposable
{
    readonly HttpClient client = new HttpClient();
    public readonly Task<int> Run;

    public RunningServer()
    {
        // Port 0 lets the system choose a free loopback port; the listener is stopped again so
        // that the server started below can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        client.BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        listener.Stop();
        // Main runs on the thread pool, and its int return value becomes Run's result, which
        // StopApplicationEndsMain expects to be 0.
        Run = Task.Run(() => Server.Main(new[] { client.BaseAddress.ToString() }));
        // Polls checkHealth every 100 ms; the exception filter lets the failure escape the
        // constructor once 100 attempts have failed or Main has already ended, so a server that
        // cannot start fails the fixture after about ten seconds instead of hanging.
        for (int attempt = 0; ; attempt++)
        {
            try { Call("checkHealth"); break; }
            catch (Exception) when (attempt < 100 && !Run.IsCompleted) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Sends the arguments as a JSON array of strings, such as
    /// ["C:\\tmp\\x.docx","/word/document.xml"], or [] when none are given, and blocks on the
    /// result; the body comes back as raw text, JSON on success and a plain error message on a 500.
    /// </summary>
    public (HttpStatusCode Status, string Body) Call(string field, params string[] args)
    {
        HttpResponseMessage response = client.PostAsync(Route.builder("IOpenXmlApi", field), new StringContent(JsonSerializer.Serialize(args))).Result;
        return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
    }

    public void Dispose()
    {
        // A server whose Main has already returned is not called, since nothing listens on its
        // port any more.
        if (!Run.IsCompleted)
            Call("stopApplication");
    }
}

public class ServerTests : IClassFixture<RunningServer>
{
    /// <summary>
    /// Written unindented into the package; its UTF-8 byte count is the expected part length, and
    /// its XDocument rendering is the expected indented content.
    /// </summary>
    const string DocumentXml = "<w:document xmlns:w=\"urn:w\"><w:body><w:p /></w:body></w:document>";
    readonly RunningServer server;

    public ServerTests(RunningServer server) => this.server = server;

    /// <summary>
    /// A package whose main parts are /word/document.xml and /docProps/core.xml; the document
    /// reaches /word/styles.xml and an external link, and styles points back to the document.
    /// </summary>
    static string MakePackage()
    {
        // A fresh GUID name gives every test its own file.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        using (Package package = Package.Open(path, FileMode.Create))
        {
            PackagePart document = AddPart(package, "/word/document.xml", "application/vnd.test.main+xml", DocumentXml);
            PackagePart styles = AddPart(package, "/word/styles.xml", "application/xml", "<w:styles xmlns:w=\"urn:w\" />");
            PackagePart core = AddPart(package, "/docProps/core.xml", "application/xml", "<core />");
            package.CreateRelationship(document.Uri, TargetMode.Internal, "urn:office", "rId1");
            package.CreateRelationship(core.Uri, TargetMode.Internal, "urn:core", "rId2");
            document.CreateRelationship(styles.Uri, TargetMode.Internal, "urn:styles", "rId3");
            // An external target, which the part tree is expected to leave out.
            document.CreateRelationship(new Uri("http://example.com/"), TargetMode.External, "urn:link", "rId4");
            // Points back at the document, forming a cycle that the tree must not follow.
            styles.CreateRelationship(document.Uri, TargetMode.Internal, "urn:back", "rId5");
        }
        return path;
    }

    static PackagePart AddPart(Package package, string uri, string contentType, string text)
    {
        PackagePart part = package.CreatePart(new Uri(uri, UriKind.Relative), contentType);
        // Encoding.UTF8.GetBytes writes no byte order mark, so the stored length equals
        // GetByteCount of the text.
        using (Stream stream = part.GetStream())
            stream.Write(Encoding.UTF8.GetBytes(text));
        return part;
    }

    [Fact]
    public void StartWithoutAddressThrows()
    {
        // Assert.Throws requires exactly System.Exception, not a subclass; the message shows the
        // empty argument array in F# form.
        Exception error = Assert.Throws<Exception>(() => Server.Main(new string[0]));
        Assert.Equal("Please specify server Url as first parameter. args=[||]", error.Message);
    }

    [Fact]
    public void CheckHealthAnswersTrue()
    {
        Assert.Equal((HttpStatusCode.OK, "true"), server.Call("checkHealth"));
    }

    [Fact]
    public void GetPackageInfoGivesThePartTree()
    {
        string path = MakePackage();
        (HttpStatusCode status, string body) = server.Call("getPackageInfo", path);
        Assert.Equal(HttpStatusCode.OK, status);
        JsonElement document = JsonDocument.Parse(body).RootElement;
        Assert.Equal(path, document.GetProperty("Path").GetString());
        Assert.Equal(Path.GetFileName(path), document.GetProperty("FileName").GetString());
        Assert.Equal(File.GetLastWriteTime(path), document.GetProperty("LastWriteTime").GetDateTime());
        JsonElement[] mainParts = document.GetProperty("MainParts").EnumerateArray().ToArray();
        // The parts are expected as core.xml then document.xml, the reverse of the order their
        // relationships were made, so index 1 is the document.
        Assert.Equal(new[] { "core.xml", "document.xml" }, mainParts.Select(part => part.GetProperty("Name").GetString()));
        JsonElement main = mainParts[1];
        Assert.Equal("/word/document.xml", main.GetProperty("Uri").GetString());
        Assert.Equal("rId1", main.GetProperty("RelationshipId").GetString());
        // DocumentXml is ASCII only, so this byte count equals its character count.
        Assert.Equal(Encoding.UTF8.GetByteCount(DocumentXml), main.GetProperty("Length").GetInt64());
        Assert.Equal("application/vnd.test.main+xml", main.GetProperty("ContentType").GetString());
        // The external link is left out, and so is the relationship from styles back to the document.
        JsonElement styles = Assert.Single(main.GetProperty("ChildParts").EnumerateArray());
        Assert.Equal("/word/styles.xml", styles.GetProperty("Uri").GetString());
        Assert.Equal("rId3", styles.GetProperty("RelationshipId").GetString());
        Assert.Empty(styles.GetProperty("ChildParts").EnumerateArray());
    }

    [Fact]
    public void GetPackageInfoOfAMissingFileAnswersTheError()
    {
        (HttpStatusCode status, string body) = server.Call("getPackageInfo", "/nowhere/missing.docx");
        // The failure surfaces as an exception, which the remoting layer turns into a 500 whose
        // text is only required to name the path.
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains("/nowhere/missing.docx", body);
    }

    [Fact]
    public void GetPartContentIndentsXmlAndAnswersErrorsAsContent()
    {
        string path = MakePackage();
        // Over HTTP the content comes back indented as XDocument.ToString formats it, then
        // JSON-encoded as a string; a missing part answers 200 with the error text as the content,
        // beginning with the exception's type name.
        Assert.Equal((HttpStatusCode.OK, JsonSerializer.Serialize(XDocument.Parse(DocumentXml).ToString())), server.Call("getPartContent", path, "/word/document.xml"));
        (HttpStatusCode status, string body) = server.Call("getPartContent", path, "/word/missing.xml");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.StartsWith("System.InvalidOperationException", JsonSerializer.Deserialize<string>(body));
    }

    [Fact]
    public void SetPartContentReplacesOnlyThatPart()
    {
        string path = MakePackage();
        // A unit result is serialized as null.
        Assert.Equal((HttpStatusCode.OK, "null"), server.Call("setPartContent", path, "/word/styles.xml", "<styles>new</styles>"));
        // Called directly, OpenXmlApi.getPartContent is expected to give the stored text
        // unchanged, whereas over HTTP the same part comes back indented.
        Assert.Equal("<styles>new</styles>", OpenXmlApi.getPartContent(path, "/word/styles.xml"));
        Assert.Equal(DocumentXml, OpenXmlApi.getPartContent(path, "/word/document.xml"));
        (HttpStatusCode status, string body) = server.Call("setPartContent", path, "/word/missing.xml", "x");
        // As with reading, a missing part answers 200, here with a non-empty error string as the
        // content.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(string.IsNullOrEmpty(JsonSerializer.Deserialize<string>(body)));
    }

    [Fact]
    public async Task StopApplicationEndsMain()
    {
        // A second server on its own port, so stopping it leaves the shared fixture running.
        var other = new RunningServer();
        Assert.Equal((HttpStatusCode.OK, "null"), other.Call("stopApplication"));
        Assert.Equal(0, await other.Run.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public void SharedRecordsCompareHashAndTestEqualByTheWholeTree()
    {
        // Builds a three-level chain a, b, c in which only the leaf's length varies.
        DocumentPart Tree(long leafLength) =>
            new DocumentPart("/a.xml", "a.xml", "rId1", 1, "t", new[] {
                new DocumentPart("/b.xml", "b.xml", "rId2", 2, "t", new[] {
                    new DocumentPart("/c.xml", "c.xml", "rId3", leafLength, "t", new DocumentPart[0]) }) });
        // The write time is None, so only the part tree can make two documents differ.
        Document Doc(long leafLength) => new Document("/x.docx", "x.docx", FSharpOption<DateTime>.None, new[] { Tree(leafLength) });

        Assert.True(Tree(3).Equals(Tree(3)) && Doc(3).Equals(Doc(3)));
        Assert.Equal(Tree(3).GetHashCode(), Tree(3).GetHashCode());
        Assert.Equal(Doc(3).GetHashCode(), Doc(3).GetHashCode());
        Assert.Equal(0, Doc(3).CompareTo(Doc(3)));
        // A leaf two levels down that differs changes equality, hash and order.
        Assert.False(Tree(3).Equals(Tree(long.MaxValue)) || Doc(3).Equals(Doc(long.MaxValue)));
        Assert.NotEqual(Tree(3).GetHashCode(), Tree(long.MaxValue).GetHashCode());
        Assert.NotEqual(Doc(3).GetHashCode(), Doc(long.MaxValue).GetHashCode());
        Assert.True(Tree(3).CompareTo(Tree(long.MaxValue)) < 0);
        Assert.True(Doc(long.MaxValue).CompareTo(Doc(3)) > 0);
        // The overload taking an IComparer must agree with the plain CompareTo.
        Assert.True(Doc(3).CompareTo(Doc(long.MaxValue), LanguagePrimitives.GenericComparer) < 0);
        // The tooltip is the part's Uri followed by its relationship id in parentheses.
        Assert.Equal("/a.xml (rId1)", Tree(3).GetTooltip());
    }
}
