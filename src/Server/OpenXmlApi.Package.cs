/*
 * Reads and rewrites parts of an Open Packaging Conventions package on disk. Each public method
 * opens the package only for the length of its call. getPackageInfo starts from the package's own
 * relationships and builds a DocumentPart tree. For each part, DocumentPartFactory records its
 * stream length, then recurses into that part's relationships through CreateRelatedPartsCollector.
 */
using System;
using System.IO;
using System.IO.Packaging;
using Microsoft.FSharp.Core;
using Shared;

public static partial class OpenXmlApi
{
    /// <summary>
    /// Opens the package for reading; its main parts are those that the package's own
    /// relationships reach, each with the tree of its own related parts.
    /// </summary>
    public static Document getPackageInfo(string filePath)
    {
        using (Package package = Package.Open(filePath, FileMode.Open, FileAccess.Read))
        {
            // The root collector gets a null parent and "/" as its source.
            DocumentPart[] mainParts = CreateRelatedPartsCollector(null, "/").Invoke(package.GetRelationships());
            return new Document(filePath, Path.GetFileName(filePath), FSharpOption<DateTime>.Some(File.GetLastWriteTime(filePath)), mainParts);
        }
    }

    public static string getPartContent(string filePath, string partUri)
    {
        using (Package package = Package.Open(filePath, FileMode.Open, FileAccess.Read))
        using (StreamReader reader = new StreamReader(package.GetPart(new Uri(partUri, UriKind.Relative)).GetStream(FileMode.Open, FileAccess.Read)))
        {
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Replaces the part's content with the text; closing the package saves it.
    /// </summary>
    public static void setPartContent(string filePath, string partUri, string content)
    {
        using (Package package = Package.Open(filePath, FileMode.Open, FileAccess.ReadWrite))
        using (StreamWriter writer = new StreamWriter(package.GetPart(new Uri(partUri, UriKind.Relative)).GetStream(FileMode.Create, FileAccess.Write)))
        {
            // The stream was opened with FileMode.Create, so it starts empty and a shorter text
            // leaves no old bytes behind.
            writer.Write(content);
        }
    }

    internal sealed partial class DocumentPartFactory
    {
        public override DocumentPart Invoke(PackagePart part)
        {
            string uri = part.Uri.OriginalString;
            long length;
            // The stream is opened only to read its length and is disposed before the recursion
            // into child parts.
            using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
            {
                length = stream.Length;
            }
            DocumentPart[] childParts = CreateRelatedPartsCollector(parent, uri).Invoke(part.GetRelationships());
            // The short name is the text after the last slash, so "/word/document.xml" gives
            // "document.xml". A URI without a slash gives -1 + 1 = 0, which keeps the whole
            // string.
            return new DocumentPart(uri, uri.Substring(uri.LastIndexOf('/') + 1), relId, length, part.ContentType, childParts);
        }
    }
}
