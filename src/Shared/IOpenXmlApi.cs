/*
 * Defines an API surface as an immutable record of async function values. One function takes a
 * string and returns a Document, one takes two strings and returns a string, and one takes three
 * strings and returns an optional string. Two more take unit and return a bool and unit. The
 * functions are curried, so callers apply one argument at a time through Invoke and then run the
 * resulting async. The record holds only functions and defines no equality or ordering, just
 * ToString.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Shared
{
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class IOpenXmlApi
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<string, FSharpAsync<Document>> PackageInfoFn;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<string, FSharpFunc<string, FSharpAsync<string>>> PartContentFn;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpAsync<FSharpOption<string>>>>> SetPartContentFn;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Unit, FSharpAsync<bool>> CheckHealthFn;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Unit, FSharpAsync<Unit>> StopApplicationFn;

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public FSharpFunc<string, FSharpAsync<Document>> getPackageInfo { [DebuggerNonUserCode] get => PackageInfoFn; }

        /// <summary>
        /// Curried: getPartContent.Invoke(a).Invoke(b) yields an async that must still be run to
        /// obtain the string.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public FSharpFunc<string, FSharpFunc<string, FSharpAsync<string>>> getPartContent { [DebuggerNonUserCode] get => PartContentFn; }

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpAsync<FSharpOption<string>>>>> setPartContent { [DebuggerNonUserCode] get => SetPartContentFn; }

        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public FSharpFunc<Unit, FSharpAsync<bool>> checkHealth { [DebuggerNonUserCode] get => CheckHealthFn; }

        [CompilationMapping(SourceConstructFlags.Field, 4)]
        public FSharpFunc<Unit, FSharpAsync<Unit>> stopApplication { [DebuggerNonUserCode] get => StopApplicationFn; }

        /// <summary>
        /// Stores each function as passed, without null checks, so a null entry fails only when
        /// that member is invoked.
        /// </summary>
        public IOpenXmlApi(FSharpFunc<string, FSharpAsync<Document>> getPackageInfo, FSharpFunc<string, FSharpFunc<string, FSharpAsync<string>>> getPartContent, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpAsync<FSharpOption<string>>>>> setPartContent, FSharpFunc<Unit, FSharpAsync<bool>> checkHealth, FSharpFunc<Unit, FSharpAsync<Unit>> stopApplication)
        {
            PackageInfoFn = getPackageInfo;
            PartContentFn = getPartContent;
            SetPartContentFn = setPartContent;
            CheckHealthFn = checkHealth;
            StopApplicationFn = stopApplication;
        }

        /// <summary>
        /// Formats with the F# "%+A" structured printer.
        /// </summary>
        public override string ToString() =>
            ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<IOpenXmlApi, string>>(
                new PrintfFormat<FSharpFunc<IOpenXmlApi, string>, Unit, string, string, IOpenXmlApi>("%+A")).Invoke(this);
    }
}
