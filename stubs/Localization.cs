// Stand-in for ABP's Volo.Abp.Localization, Volo.Abp.ExceptionHandling and Volo.Abp.VirtualFileSystem
// packages (not served here): plain options that keep what is configured.
using System.Reflection;

namespace Volo.Abp.Localization
{
    public static class LocalizationSettingNames
    {
        public const string DefaultLanguage = "Abp.Localization.DefaultLanguage";
    }

    public class AbpLocalizationOptions
    {
        public LocalizationResourceDictionary Resources { get; } = new();
    }

    public class LocalizationResourceDictionary : Dictionary<Type, LocalizationResource>
    {
        public LocalizationResource Add<TResource>(string? defaultCultureName = null)
        {
            // Adding the same resource type again replaces it here, while ABP throws.
            return this[typeof(TResource)] = new LocalizationResource(typeof(TResource), defaultCultureName);
        }
    }

    public class LocalizationResource
    {
        public Type ResourceType { get; }

        public string? DefaultCultureName { get; }

        public List<string> VirtualJsonPaths { get; } = new();

        public LocalizationResource(Type resourceType, string? defaultCultureName)
        {
            ResourceType = resourceType;
            DefaultCultureName = defaultCultureName;
        }

        public LocalizationResource AddVirtualJson(string virtualPath)
        {
            VirtualJsonPaths.Add(virtualPath);
            return this;
        }
    }
}

namespace Volo.Abp.Localization.ExceptionHandling
{
    public class AbpExceptionLocalizationOptions
    {
        public Dictionary<string, Type> ErrorCodeNamespaceMappings { get; } = new();

        public void MapCodeNamespace(string errorCodeNamespace, Type type)
        {
            ErrorCodeNamespaceMappings[errorCodeNamespace] = type;
        }
    }
}

namespace Volo.Abp.VirtualFileSystem
{
    public class AbpVirtualFileSystemOptions
    {
        public List<Assembly> FileSets { get; } = new();
    }

    public static class VirtualFileSetListExtensions
    {
        public static void AddEmbedded<T>(this List<Assembly> fileSets)
        {
            // Only the assembly is recorded and no embedded files are read, unlike ABP's embedded
            // file set.
            fileSets.AddIfNotContains(typeof(T).Assembly);
        }
    }
}
