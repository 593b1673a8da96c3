/*
 * Maps each middleware call onto one HTTP request built by Send, made of the path (most under
 * equipment/{escaped name}/), an ApiKey header and, when given, a JSON body. Send returns the
 * response body as a string, or null on any failure. Read turns that string into an object, and
 * calls that expect no reply object report success as a non-null body. Callers pass their own
 * HttpClient, except for promotions, which use one static client. A 401 reply also raises
 * Unauthorized before null is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using NLog;

namespace Service.Middleware
{
    /// <summary>
    /// The Kiosk Middleware REST API: each call under the base uri, carrying the API key; a failed call gives false or null
    /// </summary>
    public class MiddlewareClient
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by every instance for GetPromotions only and never disposed; its default headers
        /// stay untouched because Send puts the key on each request.
        /// </summary>
        private static readonly HttpClient promotionsClient = new HttpClient();

        private readonly string uri;
        private readonly string apiKey;

        public event EventHandler Unauthorized;

        public MiddlewareClient(string uri, string apiKey)
        {
            this.uri = uri;
            this.apiKey = apiKey;
        }

        #region Calls
        /// <summary>
        /// provision sits at the root of the base uri, not under equipment/.
        /// </summary>
        public ProvisionResponseDTO PostProvision(HttpClient httpClient, ProvisionRequestDTO request) => Read<ProvisionResponseDTO>(Send(httpClient, HttpMethod.Post, "provision", request));

        /// <summary>
        /// payload is the raw body; a successful empty body gives an empty string and true.
        /// </summary>
        public bool Heartbeat(HttpClient httpClient, string name, out string payload)
        {
            payload = Send(httpClient, HttpMethod.Post, Kiosk(name, "heartbeat"), null);
            return payload != null;
        }

        /// <summary>
        /// Posts to terminals/{escaped serial}/heartbeat with the anonymous object serialized as
        /// the body {"ipAddress": ...}.
        /// </summary>
        public bool Heartbeat(HttpClient httpClient, string serialNumber, string ipAddress) => Send(httpClient, HttpMethod.Post, $"terminals/{Uri.EscapeDataString(serialNumber)}/heartbeat", new { ipAddress }) != null;

        public bool MetadataUpdate(HttpClient httpClient, string name, MetadataDTO metadata) => Send(httpClient, HttpMethod.Post, Kiosk(name, "metadata"), metadata) != null;

        public List<ProductDTO> GetProducts(HttpClient httpClient, string name) => Get<List<ProductDTO>>(httpClient, name, "products");

        public List<PlanogramSlotDTO> GetPlanograms(HttpClient httpClient, string name) => Get<List<PlanogramSlotDTO>>(httpClient, name, "planograms");

        public List<DisplayogramDTO> GetDisplayograms(HttpClient httpClient, string name) => Get<List<DisplayogramDTO>>(httpClient, name, "displayograms");

        public List<ProductImageDTO> GetProductImages(HttpClient httpClient, string name) => Get<List<ProductImageDTO>>(httpClient, name, "productimages");

        /// <summary>
        /// productCode is escaped but imageType is inserted as given, so it must already be a valid
        /// path segment; the same holds for dataFileGuid in GetFile.
        /// </summary>
        public DataFileDTO GetProductImage(HttpClient httpClient, string name, string productCode, string imageType) => Get<DataFileDTO>(httpClient, name, $"productimages/{Uri.EscapeDataString(productCode)}/{imageType}");

        public DataFileDTO GetFile(HttpClient httpClient, string name, string dataFileGuid) => Get<DataFileDTO>(httpClient, name, "files/" + dataFileGuid);

        public List<AdvertisementDTO> GetAdvertisements(HttpClient httpClient, string name) => Get<List<AdvertisementDTO>>(httpClient, name, "advertisements");

        public List<PromotionDTO> GetPromotions(string name) => Get<List<PromotionDTO>>(promotionsClient, name, "promotions");

        public WeatherDTO GetWeather(HttpClient httpClient, string name) => Get<WeatherDTO>(httpClient, name, "weather");

        public bool PostSales(HttpClient httpClient, string name, List<SaleDTO> sales) => Send(httpClient, HttpMethod.Post, Kiosk(name, "sales"), sales) != null;

        public bool PostReloads(HttpClient httpClient, string name, List<ReloadDTO> reloads) => Send(httpClient, HttpMethod.Post, Kiosk(name, "reloads"), reloads) != null;

        public bool PostCashCollection(HttpClient httpClient, string name, CollectionDTO collection) => Send(httpClient, HttpMethod.Post, Kiosk(name, "collections"), collection) != null;

        public bool PostMessages(HttpClient httpClient, string name, List<MessageDTO> messages) => Send(httpClient, HttpMethod.Post, Kiosk(name, "messages"), messages) != null;

        public bool PostEvents(HttpClient httpClient, string name, List<EventDTO> events) => Send(httpClient, HttpMethod.Post, Kiosk(name, "events"), events) != null;
        #endregion

        #region HTTP
        /// <summary>
        /// Escapes the name, so a kiosk named Lobby 1 with the path products gives
        /// equipment/Lobby%201/products.
        /// </summary>
        private static string Kiosk(string name, string path) => $"equipment/{Uri.EscapeDataString(name)}/{path}";

        private T Get<T>(HttpClient httpClient, string name, string path) where T : class => Read<T>(Send(httpClient, HttpMethod.Get, Kiosk(name, path), null));

        /// <summary>
        /// A null body stays null without reaching the JSON parser.
        /// </summary>
        private static T Read<T>(string json) where T : class => json == null ? null : JsonConvert.DeserializeObject<T>(json);

        /// <summary>
        /// The answer's body, or null when the call failed; an authorisation failure raises Unauthorized
        /// </summary>
        private string Send(HttpClient httpClient, HttpMethod method, string path, object body)
        {
            try
            {
                // TrimEnd keeps a base uri that ends in a slash from producing a double slash
                // before the path.
                var request = new HttpRequestMessage(method, uri.TrimEnd('/') + "/" + path);
                request.Headers.Add("ApiKey", apiKey);
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }
                // The call is synchronous and blocks the calling thread for the whole exchange;
                // the response is disposed when this block exits.
                using (var response = httpClient.Send(request))
                {
                    // This is checked before the general failure test so that a 401 raises
                    // Unauthorized. The handler runs on this thread inside the try, so an
                    // exception it throws is logged below and also yields null.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        logger.Error($"MiddlewareClient - {method} {path} - Unauthorized");
                        Unauthorized?.Invoke(this, EventArgs.Empty);
                        return null;
                    }
                    // Any other non-success status is only logged as a warning, and the body is
                    // dropped.
                    if (!response.IsSuccessStatusCode)
                    {
                        logger.Warn($"MiddlewareClient - {method} {path} - {(int)response.StatusCode} {response.ReasonPhrase}");
                        return null;
                    }
                    using (var reader = new StreamReader(response.Content.ReadAsStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and body serialization failures all end here as null,
                // so callers cannot tell them apart from a rejected call.
                logger.Error(ex, $"MiddlewareClient - {method} {path} - An unhandled exception has occurred");
                return null;
            }
        }
        #endregion
    }
}
