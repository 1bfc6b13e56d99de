/*
 * Represents one node of a package's part tree: uri, name, relationship id, length, content type
 * and child parts, where each child is itself a DocumentPart. Ordering compares Uri here and
 * passes the remaining fields to DocumentPartHelpers, and GetHashCode hands the whole record
 * there. Equals compares all six fields locally. Every equality, ordering and hash call walks the
 * child arrays, so its cost grows with the size of the subtree.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Comparers;
using Microsoft.FSharp.Core;

namespace Shared
{
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class DocumentPart : IEquatable<DocumentPart>, IStructuralEquatable, IComparable<DocumentPart>, IComparable, IStructuralComparable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string UriText;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string NameText;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string RelationshipIdText;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal long LengthValue;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string ContentTypeText;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal DocumentPart[] ChildPartsArray;

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public string Uri { [DebuggerNonUserCode] get => UriText; }

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public string Name { [DebuggerNonUserCode] get => NameText; }

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public string RelationshipId { [DebuggerNonUserCode] get => RelationshipIdText; }

        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public long Length { [DebuggerNonUserCode] get => LengthValue; }

        [CompilationMapping(SourceConstructFlags.Field, 4)]
        public string ContentType { [DebuggerNonUserCode] get => ContentTypeText; }

        [CompilationMapping(SourceConstructFlags.Field, 5)]
        public DocumentPart[] ChildParts { [DebuggerNonUserCode] get => ChildPartsArray; }

        /// <summary>
        /// Assigns the arguments without validation and keeps the childParts array by reference.
        /// Later changes to that array therefore alter this part's equality, ordering and hash.
        /// </summary>
        public DocumentPart(string uri, string name, string relationshipId, long length, string contentType, DocumentPart[] childParts)
        {
            UriText = uri;
            NameText = name;
            RelationshipIdText = relationshipId;
            LengthValue = length;
            ContentTypeText = contentType;
            ChildPartsArray = childParts;
        }

        public override string ToString() =>
            ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<DocumentPart, string>>(
                new PrintfFormat<FSharpFunc<DocumentPart, string>, Unit, string, string, DocumentPart>("%+A")).Invoke(this);

        /// <summary>
        /// Uri is the primary sort key, compared ordinally; ties go to CompareFields for Name,
        /// RelationshipId, Length, ContentType and the children. A null argument returns 1.
        /// </summary>
        public int CompareTo(DocumentPart obj)
        {
            if (obj == null)
                return 1;
            int result = string.CompareOrdinal(UriText, obj.UriText);
            if (result != 0)
                return result;
            return DocumentPartHelpers.CompareFields(this, obj, null);
        }

        public int CompareTo(object obj) => CompareTo((DocumentPart)obj);

        /// <summary>
        /// Keeps the same order, but DocumentPartHelpers.CompareFieldsWithComparer applies the
        /// caller's comparer to the child arrays.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            var other = (DocumentPart)obj;
            if (other == null)
                return 1;
            int result = string.CompareOrdinal(UriText, other.UriText);
            if (result != 0)
                return result;
            return DocumentPartHelpers.CompareFieldsWithComparer(comp, this, other, null);
        }

        /// <summary>
        /// Hashes all six fields, Uri included, so parts that Equals treats as equal get the same
        /// hash.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp) => DocumentPartHelpers.HashFields(comp, this, null);

        public sealed override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);

        /// <summary>
        /// Checks the scalar fields first, with strings compared ordinally, so the recursive child
        /// comparison runs only when everything else matches.
        /// </summary>
        public bool Equals(DocumentPart obj, IEqualityComparer comp) =>
            obj != null
            && string.Equals(UriText, obj.UriText)
            && string.Equals(NameText, obj.NameText)
            && string.Equals(RelationshipIdText, obj.RelationshipIdText)
            && LengthValue == obj.LengthValue
            && string.Equals(ContentTypeText, obj.ContentTypeText)
            && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, ChildPartsArray, obj.ChildPartsArray);

        public bool Equals(object obj, IEqualityComparer comp) => obj is DocumentPart other && Equals(other, comp);

        /// <summary>
        /// Joins Uri and RelationshipId for display; for example "/a.xml" and "rId1" give "/a.xml
        /// (rId1)". A null field appears as empty text.
        /// </summary>
        public string GetTooltip() => UriText + " (" + RelationshipIdText + ")";

        /// <summary>
        /// Makes the same checks as the comparer overload, but compares the children with the F# ER
        /// equality helper.
        /// </summary>
        public bool Equals(DocumentPart obj) =>
            obj != null
            && string.Equals(UriText, obj.UriText)
            && string.Equals(NameText, obj.NameText)
            && string.Equals(RelationshipIdText, obj.RelationshipIdText)
            && LengthValue == obj.LengthValue
            && string.Equals(ContentTypeText, obj.ContentTypeText)
            && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(ChildPartsArray, obj.ChildPartsArray);

        /// <summary>
        /// Returns false for null or for a non-DocumentPart rather than throwing.
        /// </summary>
        public sealed override bool Equals(object obj) => obj is DocumentPart other && Equals(other);
    }
}
