/*
 * Represents one package as an immutable record of its path, file name, optional last write time
 * and top-level parts, with structural equality, hashing and ordering over all four fields.
 * Ordering and equality on the parts array recurse into each DocumentPart's own members, so two
 * documents match only when their whole part trees match. Strings are compared ordinally in both
 * ordering and equality. GetHashCode covers the same fields that Equals checks, so equal documents
 * hash alike.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Microsoft.FSharp.Core;

namespace Shared
{
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class Document : IEquatable<Document>, IStructuralEquatable, IComparable<Document>, IComparable, IStructuralComparable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string PathText;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string FileNameText;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpOption<DateTime> LastWriteTimeValue;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal DocumentPart[] MainPartsArray;

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public string Path { [DebuggerNonUserCode] get => PathText; }

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public string FileName { [DebuggerNonUserCode] get => FileNameText; }

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public FSharpOption<DateTime> LastWriteTime { [DebuggerNonUserCode] get => LastWriteTimeValue; }

        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public DocumentPart[] MainParts { [DebuggerNonUserCode] get => MainPartsArray; }

        /// <summary>
        /// Stores the arguments as given, with no null checks and no copy of the array. A caller
        /// that later changes mainParts therefore changes this document's equality, ordering and
        /// hash.
        /// </summary>
        public Document(string path, string fileName, FSharpOption<DateTime> lastWriteTime, DocumentPart[] mainParts)
        {
            PathText = path;
            FileNameText = fileName;
            LastWriteTimeValue = lastWriteTime;
            MainPartsArray = mainParts;
        }

        /// <summary>
        /// Formats with the F# "%+A" structured printer, which renders the record together with its
        /// nested parts.
        /// </summary>
        public override string ToString() =>
            ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<Document, string>>(
                new PrintfFormat<FSharpFunc<Document, string>, Unit, string, string, Document>("%+A")).Invoke(this);

        /// <summary>
        /// Orders by Path, then FileName, then LastWriteTime, then MainParts, stopping at the first
        /// difference. A null argument returns 1, so this instance sorts after it.
        /// </summary>
        public int CompareTo(Document obj)
        {
            if (obj == null)
                return 1;
            int result = string.CompareOrdinal(PathText, obj.PathText);
            if (result != 0)
                return result;
            result = string.CompareOrdinal(FileNameText, obj.FileNameText);
            if (result != 0)
                return result;
            // The optional time goes through the F# generic comparer, so an absent time and a
            // present one can still be ordered against each other.
            result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, LastWriteTimeValue, obj.LastWriteTimeValue);
            if (result != 0)
                return result;
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, MainPartsArray, obj.MainPartsArray);
        }

        /// <summary>
        /// The cast throws InvalidCastException for a non-Document; a null argument casts to null
        /// and returns 1.
        /// </summary>
        public int CompareTo(object obj) => CompareTo((Document)obj);

        /// <summary>
        /// Uses the same ordering as CompareTo(Document), but LastWriteTime and MainParts use the
        /// supplied comparer, while Path and FileName stay ordinal.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            var other = (Document)obj;
            if (other == null)
                return 1;
            int result = string.CompareOrdinal(PathText, other.PathText);
            if (result != 0)
                return result;
            result = string.CompareOrdinal(FileNameText, other.FileNameText);
            if (result != 0)
                return result;
            result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, LastWriteTimeValue, other.LastWriteTimeValue);
            if (result != 0)
                return result;
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, MainPartsArray, other.MainPartsArray);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            int hash = 0;
            // Mixes the fields in reverse order, MainParts first and Path last, using the same
            // step as DocumentPartHelpers.HashFields; null strings add 0.
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, MainPartsArray) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, LastWriteTimeValue) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((FileNameText?.GetHashCode() ?? 0) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((PathText?.GetHashCode() ?? 0) + ((hash << 6) + (hash >> 2)));
            return hash;
        }

        public sealed override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);

        public bool Equals(Document obj, IEqualityComparer comp) =>
            obj != null
            && string.Equals(PathText, obj.PathText)
            && string.Equals(FileNameText, obj.FileNameText)
            && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, LastWriteTimeValue, obj.LastWriteTimeValue)
            && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, MainPartsArray, obj.MainPartsArray);

        public bool Equals(object obj, IEqualityComparer comp) => obj is Document other && Equals(other, comp);

        /// <summary>
        /// Uses the F# ER equality helpers for the option and array fields, whereas the comparer
        /// overload above uses the supplied comparer.
        /// </summary>
        public bool Equals(Document obj) =>
            obj != null
            && string.Equals(PathText, obj.PathText)
            && string.Equals(FileNameText, obj.FileNameText)
            && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(LastWriteTimeValue, obj.LastWriteTimeValue)
            && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(MainPartsArray, obj.MainPartsArray);

        /// <summary>
        /// Returns false for null or for any object that is not a Document, rather than throwing.
        /// </summary>
        public sealed override bool Equals(object obj) => obj is Document other && Equals(other);
    }
}
