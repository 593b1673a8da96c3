// Stand-in for the VE Cash Card REST API, not the real service: card accounts with balances seeded from
// data/vecash.json; a sale lowers the balance and is refused over it. Requests must carry the seeded bearer token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs
{
    public class VeCash
    {
        public class Account
        {
            public Guid Id { get; set; }
            public decimal CurrentBalance { get; set; }
        }

        public string Token { get; set; }
        /// <summary>
        /// The accounts by card token (the barcode)
        /// </summary>
        public Dictionary<string, Account> Accounts { get; set; }

        private readonly object padlock = new object();

        public static VeCash Load() => JsonSerializer.Deserialize<VeCash>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "vecash.json")));

        public void Map(RouteGroupBuilder group)
        {
            group.AddEndpointFilter((context, next) => context.HttpContext.Request.Headers.Authorization == "Bearer " + Token ? next(context) : ValueTask.FromResult<object>(Error(401, "Unauthorized")));
            group.MapGet("/Accounts/{token}/AccountHolder", (string token) =>
            {
                lock (padlock)
                    return Accounts.TryGetValue(token, out var account) ? Results.Json(new { account.Id, account.CurrentBalance }) : Error(404, "Account not found");
            });
            group.MapPost("/sales", (JsonElement body) =>
            {
                var token = body.GetProperty("accountToken").GetString();
                var total = body.GetProperty("totalAmount").GetDecimal();
                lock (padlock)
                {
                    if (!Accounts.TryGetValue(token, out var account))
                        return Error(404, "Account not found");
                    if (total > account.CurrentBalance)
                        return Error(400, "Insufficient Funds");
                    account.CurrentBalance -= total;
                    return Results.Json(new { id = body.GetProperty("id").GetGuid(), accountToken = token, currentBalance = account.CurrentBalance, totalAmount = total });
                }
            });
        }

        private static IResult Error(int status, string message) => Results.Json(new { code = status.ToString(), message }, statusCode: status);
    }
}
