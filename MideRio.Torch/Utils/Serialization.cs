/*
 * Reads and writes YAML through two YamlDotNet instances built once with camel-case naming, so a
 * property Host maps to the key host. The plugin uses it to create and load its config file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MideRio.Torch.Utils;

public class Serialization
{
    private static readonly ISerializer _yamlSerializer =
        new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

    private static readonly IDeserializer _yamlDeserializer =
        new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

    /// <summary>
    /// Returns the deserialized object, or null if the text holds no document.
    /// </summary>
    public static T? DeserializeYaml<T>(string data) where T : class
    {
        return _yamlDeserializer.Deserialize<T>(data);
    }

    public static string SerializeYaml(object instance)
    {
        return _yamlSerializer.Serialize(instance);
    }
}
