using System;
using System.Diagnostics;
using System.Reflection;

using NormeVex.Resources;

namespace NormeVex.WebServer.Filters
{
    /// <summary>
    /// Filter that replaces a ressource key by the real value behind the ressource key.
    /// </summary>
    public static class ResourceFilter
   {
      private static Type GlobalStringsType { get; } = typeof(GlobalStrings);

      /// <summary>
      /// Liquid filter that looks up a public static property of GlobalStrings by its name. An
      /// unknown key makes GetProperty return null, and GetValue then throws, so "#" is returned.
      /// </summary>
      public static string GlobalStrings(string ressourceKey)
      {
         try
         {
            return (string)GlobalStringsType.GetProperty(ressourceKey, BindingFlags.Static | BindingFlags.Public).GetValue(null);
         }
         catch (Exception e)
         {
            Trace.TraceError($"An unexpected exception occured while resolving the ressource key '{ressourceKey}': {e}");
            return "#";
         }
      }
   }
}
