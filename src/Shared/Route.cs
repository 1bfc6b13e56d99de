/*
 * Builds API paths as "/api/typeName/methodName"; builder("A","b") returns "/api/A/b".
 */
using Microsoft.FSharp.Core;

namespace Shared
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Route
    {
        [CompilationArgumentCounts(new[] { 1, 1 })]
        public static string builder(string typeName, string methodName) => "/api/" + typeName + "/" + methodName;
    }
}
