/*
 * Keeps one shared set of JSON serializer options and uses it to make deep copies of objects.
 */
using System.Text.Json;
namespace HybridVTube.Core;
public static class Json
{
    public static readonly JsonSerializerOptions Options=new(JsonSerializerDefaults.Web)
    {
        WriteIndented=true,
        Converters={new System.Text.Json.Serialization.JsonStringEnumConverter()},
        MaxDepth=32,
        NumberHandling=System.Text.Json.Serialization.JsonNumberHandling.Strict
    };
    /// <summary>
    /// Copies by serializing and then deserializing with the same options, so only state that
    /// survives a JSON round trip is kept.
    /// </summary>
    public static T? Clone<T>(T value)=>JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value,Options),Options);
}
