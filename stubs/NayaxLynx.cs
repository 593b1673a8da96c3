// Stand-in for Nayax Lynx (Nayax's back-office REST API), not the real service: a user and cards with credit seeded
// from data/nayaxlynx.json. token/auth gives the user a bearer token until the expiry asked; with it a card's credit is
// read, or added to (a positive amount). An unknown card is not found.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs
{
    public class NayaxLynx
    {
        public string Usr { get; set; }
        public string Pwd { get; set; }
        public string TokenId { get; set; }
        /// <summary>
        /// The credit on each card, by card number
        /// </summary>
        public Dictionary<string, decimal> Cards { get; set; }

        private readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
        private readonly object padlock = new object();

        public static NayaxLynx Load() => JsonSerializer.Deserialize<NayaxLynx>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "nayaxlynx.json")));

        public void Map(RouteGroupBuilder group)
        {
            group.MapPost("/token/auth", (JsonElement body) => Locked(() =>
            {
                if (USConnect.Text(body, "Usr") != Usr || USConnect.Text(body, "Pwd") != Pwd || USConnect.Text(body, "TokenId") != TokenId
                    || !DateTime.TryParse(USConnect.Text(body, "ExpirationUTC"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var expiration))
                    return USConnect.Error(401, "Invalid credentials");
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = expiration;
                return Results.Json(new { Token = token, ExpirationUTC = expiration.ToString("u"), TokenId });
            }));
            var cards = group.MapGroup("/cards/{card}");
            cards.AddEndpointFilter((context, next) => Locked(() => tokens.TryGetValue(context.HttpContext.Request.Headers.Authorization.ToString().Split(' ').Last(), out var until) && until > DateTime.UtcNow)
                ? next(context) : ValueTask.FromResult<object>(USConnect.Error(401, "Unauthorized")));
            cards.MapGet("/credit", (string card) => Locked(() => Cards.TryGetValue(card, out var credit) ? Results.Json(new { value = credit }) : USConnect.Error(404, "Card not found")));
            cards.MapPost("/credit/add", (string card, string CardCredit) => Locked(() =>
            {
                if (!Cards.ContainsKey(card))
                    return USConnect.Error(404, "Card not found");
                if (!decimal.TryParse(CardCredit, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
                    return USConnect.Error(400, "Invalid CardCredit");
                Cards[card] += amount;
                return Results.Json(new { value = Cards[card] });
            }));
        }

        private T Locked<T>(Func<T> answer)
        {
            lock (padlock)
                return answer();
        }
    }
}
