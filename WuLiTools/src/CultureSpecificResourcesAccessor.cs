using System.Globalization;
using System.Reflection;
using System.Resources;

namespace WuLiTools
{
    public static class CultureSpecificResourcesAccessor
    {
        /// <summary>
        /// Asks the ResourceManager of a strongly typed resource class for one culture's string.
        /// </summary>
        public static string GetString(CultureInfo culture, System.Type resourceType, string name)
        {
            var resourceManager = (ResourceManager)resourceType
                .GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .GetValue(null);

            return resourceManager.GetString(name, culture);
        }
    }
}
