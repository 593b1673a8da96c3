// Stand-in for the OneCard REST API (campus card stored value), not the real service: an operator and accounts with
// balances seeded from data/onecard.json. A login gives a session for the minutes asked; a preinit in a session gives a
// transaction id, used once by a vendmoney (lowers the balance, refused over it) or an inquiry. Requests carry the DevKey.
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
    public class OneCard
    {
        public class Account
        {
            public string StandardAccountID { get; set; }
            public decimal Balance { get; set; }
        }

        public string DevKey { get; set; }
        public string OperatorID { get; set; }
        public string PIN { get; set; }
        /// <summary>
        /// The accounts by card number
        /// </summary>
        public Dictionary<string, Account> Accounts { get; set; }
        public int Logins { get; private set; }

        private readonly Dictionary<string, DateTime> sessions = new Dictionary<string, DateTime>();
        private readonly HashSet<string> transactionIds = new HashSet<string>();
        private int lastTransactionId = 500000;
        private readonly object padlock = new object();
        private static readonly JsonSerializerOptions AsNamed = new JsonSerializerOptions();   // OneCard's names, not camelCase

        public static OneCard Load() => JsonSerializer.Deserialize<OneCard>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "onecard.json")));

        public void Map(RouteGroupBuilder group)
        {
            group.AddEndpointFilter((context, next) => context.HttpContext.Request.Headers["DevKey"] == DevKey ? next(context) : ValueTask.FromResult<object>(Results.StatusCode(401)));
            group.MapPost("/operator/login", (JsonElement body) => Locked(() =>
            {
                if (USConnect.Text(body, "OperatorID") != OperatorID || USConnect.Text(body, "PIN") != PIN)
                    return Results.StatusCode(401);
                Logins++;
                var sessionId = Guid.NewGuid().ToString("N");
                sessions[sessionId] = DateTime.Now.AddMinutes(body.GetProperty("ExpiredInMinutes").GetInt32());
                return Results.Json(new { Result = sessionId }, AsNamed);
            }));
            group.MapPost("/transactions/preinit", (JsonElement body) => Locked(() =>
            {
                if (!InSession(body))
                    return Results.StatusCode(401);
                var id = (++lastTransactionId).ToString();
                transactionIds.Add(id);
                return Results.Json(new { OneCardTransID = id }, AsNamed);
            }));
            group.MapPost("/transactions/onecard/vendmoney/process", (JsonElement body) => Process(body, body.GetProperty("Amount").GetDecimal()));
            group.MapPost("/transactions/onecard/inquiry/process", (JsonElement body) => Process(body, 0M));
        }

        private IResult Process(JsonElement body, decimal amount) => Locked(() =>
        {
            var id = USConnect.Text(body, "OneCardTransID");
            if (!InSession(body) || !transactionIds.Remove(id ?? ""))
                return Results.StatusCode(401);
            Accounts.TryGetValue((USConnect.Text(body, "AccountID") ?? "").Trim(';').Split('=')[0], out var account);
            var pass = account != null && amount <= account.Balance;
            if (pass)
                account.Balance -= amount;
            var balance = account?.Balance ?? 0M;
            return Results.Json(new { OneCardTransID = id, account?.StandardAccountID, Result = new { TransactionPass = pass, BalancePlusCredit = balance, BalanceNoCredit = balance } }, AsNamed);
        });

        private bool InSession(JsonElement body) => sessions.TryGetValue(USConnect.Text(body, "SessionID") ?? "", out var until) && until > DateTime.Now;

        private IResult Locked(Func<IResult> answer)
        {
            lock (padlock)
                return answer();
        }
    }
}
