// Stand-in for USAT ePort Connect (the ec2 SOAP 1.2 service, MTOM over HTTPS), not the real service: terminal users
// and card accounts (MORE prepaid cards with balances, credit cards with limits, both in cents) seeded from
// data/eportconnect.json. Check-ins hand out a new password when one is due; charges lower a balance or limit (refused
// over it), replenishments move money onto a MORE card, tokens stand for a card; a transaction id used twice by a
// terminal gets a new one offered, and only charged transactions can be batched.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Stubs
{
    public class EPortConnect
    {
        private static readonly XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace ec2 = "urn:ec2.usatech.com";

        public class User
        {
            public string Password { get; set; }
            public bool PasswordDue { get; set; }
        }

        public class Card
        {
            public int CardId { get; set; }
            public int ConsumerId { get; set; }
            public long Balance { get; set; }
            public bool Prepaid { get; set; }
            public string BillingPostalCode { get; set; }
            public List<string> Tokens { get; set; } = new List<string>();
        }

        private class Charge
        {
            public long Amount;
            public bool Batched;
        }

        public Dictionary<string, User> Users { get; set; }
        /// <summary>
        /// The cards by card number
        /// </summary>
        public Dictionary<string, Card> Cards { get; set; }
        /// <summary>
        /// The serial numbers that checked in, in order
        /// </summary>
        public List<string> CheckIns { get; } = new List<string>();

        private readonly Dictionary<(string serial, long tranId), Charge> charges = new Dictionary<(string, long), Charge>();
        private readonly object padlock = new object();

        public static EPortConnect Load() => JsonSerializer.Deserialize<EPortConnect>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "eportconnect.json")));

        public void Map(RouteGroupBuilder group)
        {
            group.MapPost("", Handle);
        }

        private async Task<IResult> Handle(HttpRequest request)
        {
            // MTOM: the SOAP envelope is the first part of a multipart/related body
            var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value, request.Body);
            // Only this first part is read. A value sent as a separate MTOM attachment, referenced
            // by an xop:Include element, is not resolved, so Text gives an empty string for it,
            // whereas an MTOM endpoint reads the attachment's content.
            var body = (await XDocument.LoadAsync((await reader.ReadNextSectionAsync()).Body, LoadOptions.None, default)).Descendants(soap + "Body").Single().Elements().Single();
            var operation = body.Name.LocalName.Replace("Request", "");
            var serial = Text(body, "serialNumber");
            (int code, string message, (string name, object value)[] fields) answer;
            lock (padlock)
            {
                answer = Users.TryGetValue(Text(body, "username") ?? "", out var user) && user.Password == Text(body, "password")
                    ? Answer(operation, body, serial, user)
                    : Result(0, "Authentication failure");
            }
            var result = new XElement(ec2 + "return", new XElement(ec2 + "returnCode", answer.code), new XElement(ec2 + "returnMessage", answer.message),
                new XElement(ec2 + "serialNumber", serial), answer.fields.Select(x => new XElement(ec2 + x.name, x.value)));
            var xml = new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(ec2 + operation + "Response", result))).ToString(SaveOptions.DisableFormatting);
            var boundary = "uuid:" + Guid.NewGuid();
            var mime = $"--{boundary}\r\nContent-ID: <root>\r\nContent-Transfer-Encoding: 8bit\r\nContent-Type: application/xop+xml;charset=utf-8;type=\"application/soap+xml\"\r\n\r\n{xml}\r\n--{boundary}--\r\n";
            return Results.Bytes(Encoding.UTF8.GetBytes(mime), $"multipart/related; type=\"application/xop+xml\"; start=\"<root>\"; boundary=\"{boundary}\"; start-info=\"application/soap+xml\"");
        }

        private (int, string, (string, object)[]) Answer(string operation, XElement body, string serial, User user)
        {
            var tranId = (long?)body.Element(ec2 + "tranId") ?? 0;
            var amount = (long?)body.Element(ec2 + "price") ?? (long?)body.Element(ec2 + "replenishAmount") ?? 0;
            var card = FindCard(Text(body, "trackData"), Text(body, "entryType"));
            var account = Cards.Values.FirstOrDefault(x => x.CardId == (int?)body.Element(ec2 + "cardId") && x.ConsumerId == (int?)body.Element(ec2 + "consumerId"));
            if ((operation.StartsWith("charge") || operation.StartsWith("replenish")) && charges.ContainsKey((serial, tranId)))
            {
                return Result(0, "Duplicate transaction id", ("actionCode", 1), ("newTranId", charges.Keys.Where(x => x.serial == serial).Max(x => x.tranId) + 1));
            }
            switch (operation)
            {
                case "processUpdates":
                    CheckIns.Add(serial);
                    if (!user.PasswordDue)
                        return Result(5, "No updates");
                    user.Password = Guid.NewGuid().ToString("N");
                    user.PasswordDue = false;
                    return Result(5, "Password changed", ("newPassword", user.Password));
                case "getCardInfoEncrypted":
                case "getCardInfoPlain":
                    return card == null ? Result(3, "Card not found")
                        : Result(1, "OK", ("cardId", card.CardId), ("consumerId", card.ConsumerId), ("balanceAmount", card.Balance), ("attributes", $"billingPostalCode={card.BillingPostalCode}"));
                case "chargeEncrypted":
                case "chargePlain":
                    if (card == null)
                        return Result(3, "Card not found");
                    if (amount > card.Balance)
                        return Result(3, card.Prepaid ? "Insufficient balance. Please replenish your MORE card" : "Declined", ("cardId", card.CardId));
                    Take(serial, tranId, card, amount);
                    return Result(2, "Approved", ("cardId", card.CardId), ("attributes", card.Prepaid ? $"adjustedBalanceAmount={card.Balance}" : ""));
                case "replenishEncrypted":
                case "replenishCash":
                    if (account == null)
                        return Result(3, "Card not found");
                    if (operation == "replenishEncrypted" && (card == null || amount > card.Balance))
                        return Result(3, "Declined", ("cardId", account.CardId));
                    Take(serial, tranId, card, amount);   // no card: cash
                    account.Balance += amount;
                    return Result(2, "Approved", ("cardId", account.CardId), ("replenishBalanceAmount", account.Balance));
                case "batch":
                    if (!charges.TryGetValue((serial, tranId), out var charge) || charge.Batched || (long)body.Element(ec2 + "batchAmount") > charge.Amount)
                        return Result(0, "No open transaction to batch");
                    charge.Batched = true;
                    return Result(1, "OK");
                case "tokenizeEncrypted":
                    if (card == null || card.BillingPostalCode != Text(body, "billingZip"))
                        return Result(3, "Card not found");
                    card.Tokens.Add(Guid.NewGuid().ToString("N"));
                    return Result(2, "Tokenization successful", ("tokenHex", card.Tokens.Last()), ("cardId", card.CardId));
                case "untokenize":
                    var owner = Cards.Values.FirstOrDefault(x => x.CardId == (int)body.Element(ec2 + "cardId") && x.Tokens.Remove(Text(body, "trackData")));
                    return owner == null ? Result(3, "Card not found") : Result(2, "Untokenization successful");
                default:
                    return Result(0, "Unknown operation");
            }
        }

        private void Take(string serial, long tranId, Card card, long amount)
        {
            if (card != null)
                card.Balance -= amount;
            charges[(serial, tranId)] = new Charge { Amount = amount };
        }

        /// <summary>
        /// The card a swipe's track 2 names, or a token ("cardId|token") when the entry type is K
        /// </summary>
        private Card FindCard(string trackData, string entryType)
        {
            if (string.IsNullOrEmpty(trackData))
                return null;
            if (entryType == "K")
            {
                var parts = trackData.Split('|');
                return Cards.Values.FirstOrDefault(x => x.CardId.ToString() == parts[0] && x.Tokens.Contains(parts.Last()));
            }
            return Cards.GetValueOrDefault(trackData.TrimStart(';').Split('=')[0]);
        }

        private static string Text(XElement body, string name) => (string)body.Element(ec2 + name);

        private static (int, string, (string, object)[]) Result(int code, string message, params (string, object)[] fields) => (code, message, fields);
    }
}
