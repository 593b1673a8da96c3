// Stand-in for Heartland Portico (the PosGateway SOAP 1.2 service), not the real gateway: test cards with credit
// limits seeded from data/portico.json; sales and authorisations are approved while the amount fits the card's
// remaining limit, each answer gets a new gateway transaction id, and sales and batched authorisations fill an
// open batch that BatchClose closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs
{
    public class HeartlandPortico
    {
        private static readonly XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace hps = "http://Hps.Exchange.PosGateway";

        public class Card
        {
            public decimal Limit { get; set; }
            public string CardType { get; set; }
        }

        private class Txn
        {
            public string Type, Card, ClientTxnId;
            public decimal Amount;
            public bool Approved, Batched, Reversed;
        }

        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// The test cards by card number, with their remaining limit
        /// </summary>
        public Dictionary<string, Card> Cards { get; set; }

        private readonly Dictionary<long, Txn> txns = new Dictionary<long, Txn>();
        private List<Txn> batch;
        private int batchId;
        private long lastTxnId = 5000000;
        private readonly object padlock = new object();

        public static HeartlandPortico Load() => JsonSerializer.Deserialize<HeartlandPortico>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "portico.json")));

        public void Map(RouteGroupBuilder group)
        {
            group.MapPost("", Handle);
        }

        private async Task<IResult> Handle(HttpRequest request)
        {
            var ver10 = (await XDocument.LoadAsync(request.Body, LoadOptions.None, default)).Descendants(hps + "Ver1.0").Single();
            var header = ver10.Element(hps + "Header");
            var item = ver10.Element(hps + "Transaction").Elements().First();
            long id;
            int code = 0;
            string message = "Success";
            XElement answer = null;
            lock (padlock)
            {
                id = ++lastTxnId;
                // Only UserName and Password are compared here. The real Portico header also
                // carries site, license and device ids or a secret API key, which this stub
                // ignores.
                if ((string)header.Element(hps + "UserName") != UserName || (string)header.Element(hps + "Password") != Password)
                {
                    (code, message) = (-2, "Authentication error");
                }
                else
                {
                    switch (item.Name.LocalName)
                    {
                        case "CreditSale":
                        case "CreditAuth":
                            answer = Authorize(id, item, (string)header.Element(hps + "ClientTxnId"));
                            break;
                        case "CreditAccountVerify":
                            answer = Status(item.Name.LocalName, Cards.ContainsKey(CardNumber(item)) ? "85" : "14", Cards.GetValueOrDefault(CardNumber(item)), null);
                            break;
                        case "CreditAddToBatch":
                            txns.TryGetValue((long)item.Element(hps + "GatewayTxnId"), out var auth);
                            if (auth == null || auth.Type != "CreditAuth" || !auth.Approved || auth.Batched || auth.Reversed)
                                (code, message) = (3, "Invalid original transaction");
                            else
                                AddToBatch(auth);
                            break;
                        case "CreditReversal":
                            var block1 = item.Element(hps + "Block1");
                            var original = txns.Values.LastOrDefault(x => x.ClientTxnId == (string)block1.Element(hps + "ClientTxnId") && x.Amount == (decimal)block1.Element(hps + "Amt") && x.Approved && !x.Reversed);
                            if (original == null)
                            {
                                (code, message) = (3, "Invalid original transaction");
                                break;
                            }
                            original.Reversed = true;
                            Cards[original.Card].Limit += original.Amount;
                            batch?.Remove(original);
                            answer = Status("CreditReversal", "00", Cards[original.Card], null);
                            break;
                        case "BatchClose":
                            if (batch == null)
                            {
                                (code, message) = (5, "No current batch");
                                break;
                            }
                            answer = new XElement(hps + "BatchClose", new XElement(hps + "BatchId", batchId), new XElement(hps + "BatchSeqNbr", batchId), new XElement(hps + "TotalAmt", batch.Sum(x => x.Amount)));
                            batch = null;
                            break;
                        case "TestCredentials":
                            break;
                        default:
                            (code, message) = (1, "Gateway system error");
                            break;
                    }
                }
            }
            var response = new XElement(hps + "PosResponse", new XElement(hps + "Ver1.0",
                new XElement(hps + "Header", new XElement(hps + "GatewayRspCode", code), new XElement(hps + "GatewayRspMsg", message), new XElement(hps + "GatewayTxnId", id), new XElement(hps + "BatchId", batch != null ? batchId : 0)),
                answer == null ? null : new XElement(hps + "Transaction", answer)));
            return Results.Text(new XElement(soap + "Envelope", new XElement(soap + "Body", response)).ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8");
        }

        private XElement Authorize(long id, XElement item, string clientTxnId)
        {
            var txn = new Txn { Type = item.Name.LocalName, Card = CardNumber(item), ClientTxnId = clientTxnId, Amount = (decimal)item.Element(hps + "Block1").Element(hps + "Amt") };
            var card = Cards.GetValueOrDefault(txn.Card);
            txn.Approved = card != null && txn.Amount <= card.Limit;
            txns[id] = txn;
            if (!txn.Approved)
                return Status(txn.Type, card == null ? "14" : "51", card, null);
            card.Limit -= txn.Amount;
            if (txn.Type == "CreditSale")
                AddToBatch(txn);
            // The auth code is derived from the stub's own transaction id; the real gateway
            // returns the issuer's authorization code.
            return Status(txn.Type, "00", card, (id % 1000000).ToString("D6"));
        }

        private void AddToBatch(Txn txn)
        {
            if (batch == null)
            {
                batch = new List<Txn>();
                batchId++;
            }
            txn.Batched = true;
            batch.Add(txn);
        }

        private static string CardNumber(XElement item) => ((string)item.Descendants(hps + "TrackData").Single()).TrimStart(';').Split('=')[0];

        private static XElement Status(string name, string rspCode, Card card, string authCode) => new XElement(hps + name,
            new XElement(hps + "RspCode", rspCode), new XElement(hps + "RspText", rspCode == "00" || rspCode == "85" ? "APPROVAL" : "DECLINE"),
            authCode == null ? null : new XElement(hps + "AuthCode", authCode), new XElement(hps + "CardType", card?.CardType));
    }
}
