// Reads the JSON seed file a stand-in starts from.
using System.Text.Json.Nodes;

namespace DorviLia.StandIns.Shared;

public static class SeedFile
{
    public static JsonObject Read(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException("--seed <file.json> is required");
        }

        return JsonNode.Parse(File.ReadAllText(path), documentOptions: new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsObject();
    }
}
