// Stand-in for AWS Systems Manager Parameter Store (GetParameter only) as StoreService reads it:
// POST / with X-Amz-Target AmazonSSM.GetParameter and body {"Name":..}. Point the AWS SDK at it with
// the environment variable AWS_ENDPOINT_URL_SSM=http://127.0.0.1:<StandIn:Port>. Values are those of
// the data file's "ssm" object; an object value is sent as JSON text, and in its "frpClients" an
// entry with a "file" gets the SHA-256 of that file (the one the frpc download serves) and, without
// a "host", this stand-in's own address.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HealthMonitor.StandIn;

public static class SsmParameterStandIn
{
    // The SDK reads the names as AWS writes them, so no camel-case policy here.
    private const string ContentType = "application/x-amz-json-1.1";

    public static void MapSsmParameterStore(this WebApplication app)
    {
        var portal = app.Services.GetRequiredService<PortalState>();
        app.MapPost("/", async (HttpRequest request) =>
        {
            // The SDK sends application/x-amz-json-1.1, which the JSON binding refuses.
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            if (request.Headers["X-Amz-Target"] != "AmazonSSM.GetParameter")
            {
                return Results.Json(new { __type = "InvalidAction", message = "only GetParameter" }, options: JsonSerializerOptions.Default, contentType: ContentType, statusCode: 400);
            }
            var name = body.GetProperty("Name").GetString()!;
            if (portal.Data["ssm"]?[name] is not JsonNode value)
            {
                return Results.Json(new { __type = "ParameterNotFound", message = name }, options: JsonSerializerOptions.Default, contentType: ContentType, statusCode: 400);
            }
            if (value is JsonObject)
            {
                value = value.DeepClone();
                foreach (var client in value["frpClients"]?.AsArray() ?? [])
                {
                    if (client!["file"] is JsonNode file)
                    {
                        client["sha256"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(portal.Resolve((string)file!))));
                        client["host"] ??= $"{request.Scheme}://{request.Host}";
                        client.AsObject().Remove("file");
                    }
                }
            }
            var text = value is JsonValue ? (string)value! : value.ToJsonString();
            return Results.Json(new { Parameter = new { Name = name, Type = "String", Value = text, Version = 1 } }, JsonSerializerOptions.Default, ContentType);
        });
    }
}
