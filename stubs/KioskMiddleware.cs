// Stand-in for the Kiosk Middleware REST API (the back office the kiosk syncs with), not the real server.
// Provisioning by activation code, heartbeats answering the commands queued for a kiosk, the lists and files
// served from data/middleware.json, and the records kiosks post kept per kiosk; an unknown API key gets 401.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs
{
    public class KioskMiddleware
    {
        private class Provision
        {
            public string ActivationCode { get; set; }
            public string ApiKey { get; set; }
            public string Name { get; set; }
        }

        private readonly JsonObject served;
        private readonly ConcurrentDictionary<string, Provision> provisions = new ConcurrentDictionary<string, Provision>();
        private readonly ConcurrentDictionary<string, ConcurrentQueue<string>> commands = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
        private readonly ConcurrentDictionary<string, List<JsonNode>> posted = new ConcurrentDictionary<string, List<JsonNode>>();

        /// <summary>
        /// API key to kiosk name
        /// </summary>
        public ConcurrentDictionary<string, string> Kiosks { get; } = new ConcurrentDictionary<string, string>();

        public KioskMiddleware()
        {
            var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "middleware.json")));
            foreach (var kiosk in seed["kiosks"].AsObject())
            {
                Kiosks[kiosk.Key] = (string)kiosk.Value;
            }
            served = seed["served"].AsObject();
        }

        #region A run's hold on the state
        /// <summary>
        /// Changes the served lists (products, planograms, displayograms, productimages, files, advertisements, promotions, weather)
        /// </summary>
        public void Change(Action<JsonObject> change)
        {
            lock (served) change(served);
        }

        /// <summary>
        /// The back office activates the kiosk that was given this code
        /// </summary>
        public void Activate(string activationCode, string name)
        {
            var provision = provisions.Values.Single(x => x.ActivationCode == activationCode);
            provision.Name = name;
            provision.ApiKey = Guid.NewGuid().ToString("N");
            Kiosks[provision.ApiKey] = name;
        }

        public void QueueCommand(string name, string command) => commands.GetOrAdd(name, x => new ConcurrentQueue<string>()).Enqueue(command);

        /// <summary>
        /// What the kiosk posted of this kind: sales, reloads, collections, messages, events, metadata, heartbeats (by terminal serial)
        /// </summary>
        public List<JsonNode> Posted(string name, string kind)
        {
            var list = posted.GetOrAdd($"{name}/{kind}", x => new List<JsonNode>());
            lock (list) return list.ToList();
        }
        #endregion

        public void Map(RouteGroupBuilder group)
        {
            group.MapPost("/provision", (JsonObject request) =>
            {
                var provision = provisions.GetOrAdd((string)request["tag"] ?? "", x => new Provision { ActivationCode = Random.Shared.Next(100000, 1000000).ToString() });
                return Results.Json(new { activationCode = provision.ActivationCode, apiKey = provision.ApiKey, name = provision.Name });
            });

            var kiosk = group.MapGroup("/equipment/{name}");
            var terminal = group.MapGroup("/terminals/{serial}");
            foreach (var authorised in new[] { kiosk, terminal })
            {
                authorised.AddEndpointFilter(async (context, next) => Kiosks.ContainsKey(context.HttpContext.Request.Headers["ApiKey"].ToString()) ? await next(context) : Results.Unauthorized());
            }

            kiosk.MapPost("/heartbeat", (string name) =>
                Results.Text(commands.TryGetValue(name, out var queue) && queue.TryDequeue(out var command) ? new JsonObject { ["Command"] = command }.ToJsonString() : ""));
            terminal.MapPost("/heartbeat", (string serial, JsonObject body) => Post(serial, "heartbeats", body));

            kiosk.MapGet("/{list}", (string list) => Serve(list));
            kiosk.MapGet("/productimages/{code}/{type}", (string code, string type) => Serve("productimages", x => (string)x["ProductCode"] == code && (string)x["ImageType"] == type));
            kiosk.MapGet("/files/{guid}", (string guid) => Serve("files", x => string.Equals((string)x["DataFileGuid"], guid, StringComparison.OrdinalIgnoreCase)));

            kiosk.MapPost("/{kind}", (string name, string kind, JsonNode body) => Post(name, kind, body));
            kiosk.MapGet("/posted/{kind}", (string name, string kind) => Results.Text(new JsonArray(Posted(name, kind).Select(x => x.DeepClone()).ToArray()).ToJsonString(), "application/json"));
        }

        /// <summary>
        /// A served list, or the one element of it that matches
        /// </summary>
        private IResult Serve(string list, Func<JsonNode, bool> match = null)
        {
            lock (served)
            {
                var node = match == null ? served[list] : served[list].AsArray().FirstOrDefault(match);
                return node == null ? Results.NotFound() : Results.Text(node.ToJsonString(), "application/json");
            }
        }

        /// <summary>
        /// Keeps a posted record or batch; a batch of more than ten, or a sale, reload or collection without its TransactionId, is refused
        /// </summary>
        private IResult Post(string name, string kind, JsonNode body)
        {
            var records = body is JsonArray array ? array.ToList() : new List<JsonNode> { body };
            if (records.Count > 10 || kind is "sales" or "reloads" or "collections" && records.Any(x => string.IsNullOrEmpty((string)x?["TransactionId"])))
            {
                return Results.BadRequest();
            }
            var list = posted.GetOrAdd($"{name}/{kind}", x => new List<JsonNode>());
            lock (list) list.AddRange(records);
            return Results.Ok();
        }
    }
}
