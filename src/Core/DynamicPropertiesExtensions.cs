namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Lookups that also accept a null <see cref="DynamicProperties"/>.
    /// </summary>
    public static class DynamicPropertiesExtensions
    {
        /// <summary>
        /// Returns <paramref name="defaultValue"/> when <paramref name="properties"/> is null, the key is missing or
        /// its value is null; when <paramref name="convert"/> is true a value of another type is converted.
        /// </summary>
        public static T GetValueOrDefault<T>(this DynamicProperties properties, string key, T defaultValue, bool convert) =>
            properties == null ? defaultValue : properties.GetValue(key, defaultValue, convert);
    }
}
