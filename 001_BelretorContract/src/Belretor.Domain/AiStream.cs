using System.Text.Json;

namespace Belretor.Domain;

/// <summary>Serialiser settings for what the AI chat streams store and send back.</summary>
public static class AiStream
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
