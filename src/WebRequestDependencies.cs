/*
 * Holds two fixed lists of assembly-qualified type names, each written as type name, comma,
 * assembly name, that serve as web request dependency sets for two profiles.
 */
namespace UnityLinker
{
    using System.Linq;

    public sealed class WebRequestDependencies
    {
        /// <summary>
        /// Three request-creator types from System; the larger profile below starts from this list.
        /// </summary>
        public static readonly string[] UnityProfile = new[]
        {
            "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System"
        };

        /// <summary>
        /// Begins with the three UnityProfile entries and then appends configuration section,
        /// element, handler and converter types, so it is a strict superset. Static field
        /// initializers run in textual order, so UnityProfile must stay declared above this field;
        /// otherwise it would still be null here and Concat would throw. The last entry comes from
        /// System.Configuration rather than System.
        /// </summary>
        public static readonly string[] Net20Profile = UnityProfile
            .Concat(new[]
            {
                "System.UriTypeConverter, System",
                "System.Net.Configuration.DefaultProxySection, System",
                "System.Net.Configuration.BypassElementCollection, System",
                "System.Net.Configuration.ProxyElement, System",
                "System.Net.Configuration.ModuleElement, System",
                "System.Net.Configuration.NetSectionGroup, System",
                "System.Net.Configuration.SettingsSection, System",
                "System.Net.Configuration.Ipv6Element, System",
                "System.Net.Configuration.NetConfigurationHandler, System",
                "System.Net.Configuration.WebRequestModuleHandler, System",
                "System.Net.Configuration.WebRequestModulesSection, System",
                "System.Net.Configuration.WebRequestModuleElementCollection, System",
                "System.Net.Configuration.WebRequestModuleElement, System",
                "System.Net.Configuration.HttpWebRequestElement, System",
                "System.Net.Configuration.PerformanceCountersElement, System",
                "System.Net.Configuration.ServicePointManagerElement, System",
                "System.Net.Configuration.SocketElement, System",
                "System.Net.Configuration.WebProxyScriptElement, System",
                "System.Net.Configuration.ConnectionManagementSection, System",
                "System.Net.Configuration.ConnectionManagementElementCollection, System",
                "System.ComponentModel.CollectionConverter, System",
                "System.ComponentModel.StringConverter, System",
                "System.ComponentModel.BooleanConverter, System",
                "System.ComponentModel.Int32Converter, System",
                "System.ComponentModel.TimeSpanConverter, System",
                "System.ComponentModel.EnumConverter, System",
                "System.Configuration.ExeConfigurationHost, System.Configuration",
            }).ToArray();
    }
}
