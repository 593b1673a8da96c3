// Stand-in for USConnect (Heartland's stored value REST API), not the real service: accounts with balances and
// promotion codes seeded from data/usconnect.json; purchases lower a balance (refused over it), loads and promotion
// codes raise it, and a reversal gives a purchase back. Requests must carry the seeded token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs
{
    public class USConnect
    {
        public class Account
        {
            public string account_Id { get; set; }
            public decimal available_balance { get; set; }
            public decimal points_balance { get; set; }
            public bool active { get; set; }
        }

        private class Purchase
        {
            public Account Account;
            public decimal Amount;
            public bool Reversed;
        }

        public string Token { get; set; }
        /// <summary>
        /// The accounts by card number or barcode
        /// </summary>
        public Dictionary<string, Account> Accounts { get; set; }
        /// <summary>
        /// The credit each promotion code gives, once per account
        /// </summary>
        public Dictionary<string, decimal> Promotions { get; set; }

        private readonly Dictionary<string, Purchase> purchases = new Dictionary<string, Purchase>();
        private readonly HashSet<string> redeemed = new HashSet<string>();
        private int lastTransactionId = 70000;
        private readonly object padlock = new object();

        public static USConnect Load() => JsonSerializer.Deserialize<USConnect>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "usconnect.json")));

        public void Map(RouteGroupBuilder group)
        {
            group.AddEndpointFilter((context, next) => context.HttpContext.Request.Headers.Authorization == Token ? next(context) : ValueTask.FromResult<object>(Error(401, "Unauthorized")));
            group.MapGet("/migrate/account/{card}", (string card) => Locked(() => Accounts.TryGetValue(card, out var a)
                ? Results.Json(new { a.account_Id, a.available_balance, a.active, a.points_balance, current_balance = a.available_balance })
                : Error(404, "Account not found")));
            group.MapPost("/migrate/purchase", (JsonElement body) => Locked(() =>
            {
                var account = Find(Text(body, "card_number") ?? Text(body, "account_info"));
                var total = body.GetProperty("items").EnumerateArray().Sum(x => (x.GetProperty("price").GetDecimal() + x.GetProperty("tax").GetDecimal()) * x.GetProperty("quantity").GetInt32());
                if (account == null || total > account.available_balance)
                    return account == null ? Error(404, "Account not found") : Error(400, "Insufficient Funds");
                account.available_balance -= total;
                purchases[Text(body, "external_reference_id")] = new Purchase { Account = account, Amount = total };
                return Balance(account);
            }));
            group.MapPost("/migrate/load", (JsonElement body) => Locked(() =>
            {
                var account = Find(Text(body, "card_number"));
                if (account == null)
                    return Error(404, "Account not found");
                account.available_balance += body.GetProperty("amount").GetDecimal();
                return Balance(account);
            }));
            group.MapPost("/migrate/redeem/promotion", (JsonElement body) => Locked(() =>
            {
                var number = Text(body, "card") ?? Text(body, "oan");
                var account = Find(number);
                var code = Text(body, "promo_code");
                if (account == null || !Promotions.TryGetValue(code, out var credit) || !redeemed.Add(code + "|" + number))
                    return Error(400, "Promotion code not valid for this account");
                account.available_balance += credit;
                return Results.Json(new { redeemed_code = code, redeemed_credit = credit, new_balance = account.available_balance, transaction_id = (++lastTransactionId).ToString() });
            }));
            group.MapPost("/migrate/reversal", (JsonElement body) => Locked(() =>
            {
                if (!purchases.TryGetValue(Text(body, "original_external_reference_id") ?? "", out var purchase) || purchase.Reversed)
                    return Error(404, "Original transaction not found");
                purchase.Reversed = true;
                purchase.Account.available_balance += purchase.Amount;
                return Results.Json(new { transaction_id = (++lastTransactionId).ToString(), net_transaction_amount = purchase.Amount, new_available_balance = purchase.Account.available_balance });
            }));
        }

        private IResult Locked(Func<IResult> answer)
        {
            lock (padlock)
                return answer();
        }

        private Account Find(string number) => number != null && Accounts.TryGetValue(number, out var account) && account.active ? account : null;

        private IResult Balance(Account account) => Results.Json(new { transaction_id = (++lastTransactionId).ToString(), account_id = account.account_Id, new_available_balance = account.available_balance, new_points_balance = account.points_balance });

        internal static string Text(JsonElement body, string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        internal static IResult Error(int status, string message) => Results.Json(new { code = status.ToString(), message }, statusCode: status);
    }
}
