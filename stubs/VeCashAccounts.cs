// Stand-in for the VE Cash Card REST API, not the real service: account holders with PINs and their card accounts
// with tokens and balances (seeded from data/vecash.json), for the VeCashCard and Demo clients. This class holds the
// accounts; another VE Cash stand-in class can share them. A caller needs a bearer token from WebTokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs
{
    public class VeCashAccounts
    {
        public class Account
        {
            public string Id { get; set; } = Guid.NewGuid().ToString();
            public string Token { get; set; }
            public decimal CurrentBalance { get; set; }
        }

        /// <summary>
        /// An account holder; Password is the PIN. Also the body of a registration (with the card's Token) or an update.
        /// </summary>
        public class Holder
        {
            public string Id { get; set; } = Guid.NewGuid().ToString();
            public string Token { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Email { get; set; }
            public string PhoneNumber { get; set; }
            public string Password { get; set; }
            public bool UseEmail { get; set; }
            public bool UsePhone { get; set; }
            public List<Account> Accounts { get; set; } = new List<Account>();
        }

        public class Sale
        {
            public Guid id { get; set; }
            public string accountToken { get; set; }
            public string saleType { get; set; }
            public decimal totalAmount { get; set; }
        }

        private readonly object padlock = new object();

        public HashSet<string> WebTokens { get; set; } = new HashSet<string>();
        public List<Holder> Holders { get; set; } = new List<Holder>();

        public static VeCashAccounts Load()
        {
            return JsonSerializer.Deserialize<VeCashAccounts>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "vecash.json")));
        }

        public void Map(RouteGroupBuilder group)
        {
            group.AddEndpointFilter(async (context, next) =>
            {
                var authorization = context.HttpContext.Request.Headers.Authorization.ToString();
                lock (padlock)
                {
                    if (!authorization.StartsWith("Bearer ") || !WebTokens.Contains(authorization.Substring(7)))
                    {
                        return Results.Unauthorized();
                    }
                }
                return await next(context);
            });
            group.MapPost("/sales", (Sale sale) => Locked(() => PostSale(sale)));
            group.MapGet("/Accounts/{token}/AccountHolder", (string token) => Locked(() => Answer(FindByToken(token))));
            group.MapPost("/AccountHolders", (Holder registration) => Locked(() => Register(registration)));
            group.MapGet("/AccountHolders/search", (string searchString, string PIN) => Locked(() => Answer(Find(searchString), PIN ?? string.Empty)));
            group.MapGet("/AccountHolders/createReset", (string searchString) => Locked(() => Find(searchString) == null ? Results.NotFound() : Results.Ok()));
            group.MapGet("/AccountHolders/{id}", (string id, string PIN) => Locked(() => Answer(Holders.FirstOrDefault(x => x.Id == id), PIN ?? string.Empty)));
            group.MapPut("/AccountHolders/{id}", (string id, Holder update) => Locked(() => Update(Holders.FirstOrDefault(x => x.Id == id), update)));
            group.MapPost("/AccountHolders/{id}/accounts", (string id, string token) => Locked(() => AddCard(Holders.FirstOrDefault(x => x.Id == id), token)));
        }

        private IResult Locked(Func<IResult> answer)
        {
            lock (padlock)
            {
                return answer();
            }
        }

        private Holder FindByToken(string token) => Holders.FirstOrDefault(x => x.Accounts.Any(a => a.Token == token));

        private Holder Find(string searchString) => string.IsNullOrEmpty(searchString) ? null : Holders.FirstOrDefault(x => string.Equals(x.Email, searchString, StringComparison.OrdinalIgnoreCase) || x.PhoneNumber == searchString);

        /// <summary>
        /// The holder as the API shows it, its newest card first; 404 when none, 403 when a PIN is asked and does not match
        /// </summary>
        private IResult Answer(Holder holder, string pin = null)
        {
            if (holder == null)
            {
                return Results.NotFound();
            }
            if (pin != null && pin != holder.Password)
            {
                return Results.StatusCode(403);
            }
            return Results.Json(new
            {
                holder.Id, holder.FirstName, holder.LastName, holder.Email, holder.PhoneNumber, holder.UseEmail, holder.UsePhone,
                CurrentBalance = holder.Accounts.Sum(x => x.CurrentBalance),
                Accounts = holder.Accounts.AsEnumerable().Reverse().Select(x => new { x.Id, x.Token, x.CurrentBalance, AccountHolderId = holder.Id })
            });
        }

        private static IResult Refused(string detail) => Results.Json(new { detail }, statusCode: 403);

        private IResult PostSale(Sale sale)
        {
            var holder = FindByToken(sale.accountToken);
            if (holder == null)
            {
                return USConnect.Error(404, "Invalid account token");
            }
            if (sale.totalAmount < 0 || (sale.saleType != "SALE" && sale.saleType != "LOAD"))
            {
                return USConnect.Error(400, "Invalid sale");
            }
            var account = holder.Accounts.First(x => x.Token == sale.accountToken);
            if (sale.saleType == "SALE" && sale.totalAmount > account.CurrentBalance)
            {
                return USConnect.Error(422, "Insufficient funds");
            }
            account.CurrentBalance += sale.saleType == "SALE" ? -sale.totalAmount : sale.totalAmount;
            var accountHolder = new { holder.Email, holder.PhoneNumber, holder.UseEmail, holder.UsePhone };
            return Results.Json(new { sale.id, sale.accountToken, account.CurrentBalance, sale.totalAmount, accountHolder });
        }

        private IResult Register(Holder registration)
        {
            if (string.IsNullOrEmpty(registration.Token) || string.IsNullOrEmpty(registration.Password))
            {
                return Results.BadRequest();
            }
            var existing = FindByToken(registration.Token) ?? Find(registration.Email) ?? Find(registration.PhoneNumber);
            if (existing != null)
            {
                return Refused("An account holder already exists: " + (string.IsNullOrEmpty(existing.Email) ? existing.PhoneNumber : existing.Email));
            }
            registration.Id = Guid.NewGuid().ToString();
            registration.Accounts = new List<Account> { new Account { Token = registration.Token } };
            Holders.Add(registration);
            return Answer(registration);
        }

        private IResult Update(Holder holder, Holder update)
        {
            if (holder == null)
            {
                return Results.NotFound();
            }
            holder.FirstName = update.FirstName;
            holder.LastName = update.LastName;
            holder.Email = update.Email;
            holder.PhoneNumber = update.PhoneNumber;
            holder.UseEmail = update.UseEmail;
            holder.UsePhone = update.UsePhone;
            holder.Password = string.IsNullOrEmpty(update.Password) ? holder.Password : update.Password;
            return Results.NoContent();
        }

        private IResult AddCard(Holder holder, string token)
        {
            if (holder == null)
            {
                return Results.NotFound();
            }
            if (string.IsNullOrEmpty(token))
            {
                return Results.BadRequest();
            }
            if (FindByToken(token) != null)
            {
                return Refused("The card is already registered: " + token);
            }
            holder.Accounts.Add(new Account { Token = token });
            return Answer(holder);
        }
    }
}
