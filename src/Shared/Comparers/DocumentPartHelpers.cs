/*
 * Supplies the field-by-field ordering and hashing that DocumentPart delegates to. DocumentPart
 * compares Uri itself, then calls CompareFields or CompareFieldsWithComparer for the other fields.
 * GetHashCode hands the whole record to HashFields. Each comparison returns at the first field
 * that differs, so the field order here decides the sort order.
 */
using System.Collections;
using Microsoft.FSharp.Core;
using Shared;

namespace Comparers
{
    internal static class DocumentPartHelpers
    {
        /// <summary>
        /// Compares Name, RelationshipId, Length and ContentType in that order, with strings
        /// compared by ordinal code unit. It then compares the child arrays with the default F#
        /// generic comparer, which recurses into each child DocumentPart's own comparison.
        /// </summary>
        internal static int CompareFields(DocumentPart part, DocumentPart other, Unit unitVar)
        {
            int result = string.CompareOrdinal(part.NameText, other.NameText);
            if (result != 0)
                return result;
            result = string.CompareOrdinal(part.RelationshipIdText, other.RelationshipIdText);
            if (result != 0)
                return result;
            long left = part.LengthValue;
            long right = other.LengthValue;
            // Yields exactly -1, 0 or 1 without subtracting, so very different lengths cannot
            // overflow an int. For example, 5 against 9 gives 0 - 1 = -1.
            result = (left > right ? 1 : 0) - (left < right ? 1 : 0);
            if (result != 0)
                return result;
            result = string.CompareOrdinal(part.ContentTypeText, other.ContentTypeText);
            if (result != 0)
                return result;
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, part.ChildPartsArray, other.ChildPartsArray);
        }

        /// <summary>
        /// Uses the same field order as CompareFields, but compares the child arrays with the
        /// caller's comparer instead of the default one.
        /// </summary>
        internal static int CompareFieldsWithComparer(IComparer comp, DocumentPart part, DocumentPart other, Unit unitVar)
        {
            int result = string.CompareOrdinal(part.NameText, other.NameText);
            if (result != 0)
                return result;
            result = string.CompareOrdinal(part.RelationshipIdText, other.RelationshipIdText);
            if (result != 0)
                return result;
            long left = part.LengthValue;
            long right = other.LengthValue;
            result = (left > right ? 1 : 0) - (left < right ? 1 : 0);
            if (result != 0)
                return result;
            result = string.CompareOrdinal(part.ContentTypeText, other.ContentTypeText);
            if (result != 0)
                return result;
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, part.ChildPartsArray, other.ChildPartsArray);
        }

        internal static int HashFields(IEqualityComparer comp, DocumentPart part, Unit unitVar)
        {
            int hash = 0;
            // Folds the fields in reverse declaration order, ChildParts first and Uri last. Each
            // step adds the field's hash to a shifted mix of the running value plus a fixed
            // constant, and null strings contribute 0.
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, part.ChildPartsArray) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((part.ContentTypeText?.GetHashCode() ?? 0) + ((hash << 6) + (hash >> 2)));
            long length = part.LengthValue;
            // Folds the 64-bit length into 32 bits by XORing its two halves; a length of 2^32 + 2
            // gives 2 ^ 1 = 3.
            hash = -1640531527 + (((int)length ^ (int)(length >> 32)) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((part.RelationshipIdText?.GetHashCode() ?? 0) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((part.NameText?.GetHashCode() ?? 0) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((part.UriText?.GetHashCode() ?? 0) + ((hash << 6) + (hash >> 2)));
            return hash;
        }
    }
}
