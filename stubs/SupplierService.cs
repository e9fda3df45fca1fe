// Stand-in for the hotel supplier's SOAP XML service, which can't be had here. It answers the four
// operations that W2M posts (HotelAvail, HotelBookingRules, HotelBooking, CancelBooking) on
// 127.0.0.1, computing every reply from the request and its own inventory (inventory.xml).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SupplierStub
{
    public class SupplierService : IDisposable
    {
        private static readonly XNamespace Ns = "http://www.juniper.es/webservice/2007/";
        private const string Prolog = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>";
        private const string Epilog = "</soap:Body></soap:Envelope>";
        /// <summary>What one EUR is worth in each currency the stand-in prices in.</summary>
        private static readonly Dictionary<string, decimal> Rates = new Dictionary<string, decimal> { { "EUR", 1m }, { "GBP", 0.86m }, { "USD", 1.08m } };
        /// <summary>Each operation's request element, its endpoint, its response element and RS element.</summary>
        private static readonly Dictionary<string, string[]> Operations = new Dictionary<string, string[]>
        {
            { "HotelAvail", new[] { "availtransactions.asmx", "HotelAvailResponse", "AvailabilityRS" } },
            { "HotelBookingRules", new[] { "checktransactions.asmx", "HotelBookingRulesResponse", "BookingRulesRS" } },
            { "HotelBooking", new[] { "booktransactions.asmx", "HotelBookingResponse", "BookingRS" } },
            { "CancelBooking", new[] { "booktransactions.asmx", "CancelBookingResponse", "BookingRS" } }
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly XElement inventory;
        /// <summary>Booking codes that booking rules gave, with the option's nett total.</summary>
        private readonly ConcurrentDictionary<string, decimal> bookingCodes = new ConcurrentDictionary<string, decimal>();
        /// <summary>Reservations by locator; true once cancelled.</summary>
        private readonly ConcurrentDictionary<string, bool> reservations = new ConcurrentDictionary<string, bool>();

        public string BaseUrl { get; }

        /// <summary>Port 0 takes a free port.</summary>
        public SupplierService(int port)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
            inventory = XElement.Load(Path.Combine(Path.GetDirectoryName(typeof(SupplierService).Assembly.Location), "inventory.xml"));
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            byte[] reply = Encoding.UTF8.GetBytes(Prolog + Answer(context.Request.Url.AbsolutePath, body) + Epilog);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        private string Answer(string path, string soap)
        {
            XElement operation = XDocument.Parse(soap).Descendants().First(e => e.Name.LocalName == "Body").Elements().FirstOrDefault();
            string[] names;
            if (operation == null || !Operations.TryGetValue(operation.Name.LocalName, out names))
                return new XElement(Ns + "Response", Fault("OPERATION", "Unknown operation")).ToString(SaveOptions.DisableFormatting);
            XElement rs;
            XElement rq = operation.Elements().First();
            XElement login = rq.Element(Ns + "Login");
            // In this stub, any non-empty Email and Password pass the login check, whereas a real
            // supplier checks them against its accounts.
            if (!path.EndsWith("/" + names[0]))
                rs = Fault("OPERATION", operation.Name.LocalName + " is served at " + names[0]);
            else if (login == null || string.IsNullOrEmpty((string)login.Attribute("Email")) || string.IsNullOrEmpty((string)login.Attribute("Password")))
                rs = Fault("LOGIN", "Login refused");
            else
            {
                try
                {
                    rs = operation.Name.LocalName == "HotelAvail" ? Avail(rq)
                        : operation.Name.LocalName == "HotelBookingRules" ? BookingRules(rq)
                        : operation.Name.LocalName == "HotelBooking" ? Booking(rq)
                        : Cancel(rq);
                }
                catch (FaultException ex)
                {
                    rs = Fault(ex.Code, ex.Message);
                }
            }
            rs.Name = Ns + names[2];
            return new XElement(Ns + names[1], rs).ToString(SaveOptions.DisableFormatting);
        }

        #region Operations
        private XElement Avail(XElement rq)
        {
            XElement segment = rq.Descendants(Ns + "SearchSegmentHotels").First();
            DateTime start, end;
            int nights = Nights(segment, out start, out end);
            HashSet<string> paxes = new HashSet<string>(rq.Element(Ns + "Paxes").Elements(Ns + "Pax").Select(p => (string)p.Attribute("IdPax")));
            List<XElement> rooms = rq.Descendants(Ns + "RelPaxDist").ToList();
            if (rooms.Count == 0 || rooms.Any(r => !r.Descendants(Ns + "RelPax").Any() || r.Descendants(Ns + "RelPax").Any(p => !paxes.Contains((string)p.Attribute("IdPax")))))
                throw new FaultException("PAXES", "Every room needs guests from Paxes");
            string currency = Currency(rq);
            List<string> codes = rq.Descendants(Ns + "HotelCode").Select(c => c.Value).Where(c => c != "").ToList();
            string zone = (string)segment.Attribute("DestinationZone");
            IEnumerable<XElement> hotels = inventory.Elements("Hotel").Where(h => codes.Count > 0 ? codes.Contains((string)h.Attribute("Code")) : (string)h.Attribute("Zone") == zone);

            XElement results = E("Results");
            foreach (XElement hotel in hotels)
            {
                XElement options = E("HotelOptions");
                int index = 0;
                foreach (XElement rate in hotel.Elements("Rate"))
                {
                    index++;
                    decimal multiple = nights * rooms.Count * Rates[currency];
                    XElement option = E("HotelOption", new XAttribute("RatePlanCode", string.Join(".", hotel.Attribute("Code").Value, index, start.ToString("yyyyMMdd"), end.ToString("yyyyMMdd"), rooms.Count)),
                        new XAttribute("Status", (string)rate.Attribute("Status") ?? "OK"), new XAttribute("NonRefundable", (string)rate.Attribute("NonRefundable") ?? "false"),
                        E("Board", (string)rate.Attribute("Board")),
                        E("Prices", E("Price", new XAttribute("Currency", currency), E("TotalFixAmounts", new XAttribute("Nett", Amount((decimal)rate.Attribute("Price") * multiple))))),
                        E("HotelRooms", E("HotelRoom", new XAttribute("Units", rooms.Count), E("Name", (string)rate.Attribute("Room")))));
                    if (rate.Attribute("Offer") != null)
                        option.Add(E("AdditionalElements", E("HotelOffers", E("HotelOffer", new XAttribute("Begin", start.ToString("yyyy-MM-dd")), new XAttribute("End", end.ToString("yyyy-MM-dd")),
                            new XAttribute("Amount", "-" + Amount((decimal)rate.Attribute("OfferAmount") * multiple)), E("Description", (string)rate.Attribute("Offer"))))));
                    options.Add(option);
                }
                results.Add(E("HotelResult", new XAttribute("Code", hotel.Attribute("Code").Value),
                    E("HotelInfo", E("Name", (string)hotel.Attribute("Name")), E("HotelCategory", (string)hotel.Attribute("Category")), E("Address", (string)hotel.Attribute("Address")),
                        E("Latitude", (string)hotel.Attribute("Latitude")), E("Longitude", (string)hotel.Attribute("Longitude")), E("Description", (string)hotel.Attribute("Description"))),
                    options));
            }
            return E("RS", results);
        }

        /// <summary>
        /// Finds the option by its RatePlanCode (hotel.option.start.end.rooms) for the requested
        /// hotel and dates, and gives a booking code, the price and the cancellation rules.
        /// </summary>
        private XElement BookingRules(XElement rq)
        {
            XElement segment = rq.Descendants(Ns + "SearchSegmentHotels").First();
            DateTime start, end;
            int nights = Nights(segment, out start, out end);
            string[] plan = ((string)rq.Descendants(Ns + "HotelOption").First().Attribute("RatePlanCode") ?? "").Split('.');
            XElement hotel = inventory.Elements("Hotel").FirstOrDefault(h => (string)h.Attribute("Code") == plan[0] && (string)rq.Descendants(Ns + "HotelCode").FirstOrDefault() == plan[0]);
            int index, rooms = 0;
            XElement rate = plan.Length == 5 && hotel != null && int.TryParse(plan[1], out index) && int.TryParse(plan[4], out rooms)
                && plan[2] == start.ToString("yyyyMMdd") && plan[3] == end.ToString("yyyyMMdd") ? hotel.Elements("Rate").ElementAtOrDefault(index - 1) : null;
            if (rate == null)
                throw new FaultException("RATEPLAN", "Unknown rate plan for this hotel and these dates");
            string currency = Currency(rq);
            decimal multiple = nights * rooms * Rates[currency];
            decimal nett = Math.Round((decimal)(rate.Attribute("RulesPrice") ?? rate.Attribute("Price")) * multiple, 2);
            string bookingCode = Guid.NewGuid().ToString("N");
            bookingCodes[bookingCode] = nett;

            XElement rules = E("PolicyRules");
            foreach (XElement cancel in rate.Elements("Cancel"))
            {
                DateTime to = start.AddDays(-(int)cancel.Attribute("To"));
                if (to < DateTime.Today)
                    continue;
                XElement rule = E("Rule", new XAttribute("DateTo", to.ToString("yyyy-MM-dd")));
                // A rule without From runs from the booking on, and is sent without DateFrom.
                if (cancel.Attribute("From") != null)
                {
                    DateTime from = start.AddDays(-(int)cancel.Attribute("From"));
                    rule.Add(new XAttribute("DateFrom", (from < DateTime.Today ? DateTime.Today : from).ToString("yyyy-MM-dd")));
                }
                if (cancel.Attribute("Fixed") != null)
                    rule.Add(new XAttribute("FixedPrice", Amount((decimal)cancel.Attribute("Fixed") * Rates[currency])));
                if (cancel.Attribute("Percent") != null)
                    rule.Add(new XAttribute("PercentPrice", (int)cancel.Attribute("Percent")));
                if (cancel.Attribute("Nights") != null)
                    rule.Add(new XAttribute("Nights", (int)cancel.Attribute("Nights")));
                rules.Add(rule);
            }
            XElement rs = E("RS");
            if (rate.Attribute("RulesPrice") != null)
                rs.Add(E("Warnings", E("Warning", new XAttribute("Code", "warnPriceChanged"), new XAttribute("Text", "The price is now " + Amount(nett) + " " + currency))));
            rs.Add(E("Results", E("HotelResult", new XAttribute("Code", plan[0]), E("HotelOptions", E("HotelOption", new XAttribute("RatePlanCode", string.Join(".", plan)),
                E("BookingCode", bookingCode),
                E("PriceInformation", E("Prices", E("Price", new XAttribute("Currency", currency), E("TotalFixAmounts", new XAttribute("Nett", Amount(nett)))))),
                E("CancellationPolicy", rules))))));
            return rs;
        }

        /// <summary>
        /// Books a booking code that booking rules gave, when its nett lies inside PriceRange and
        /// the holder is a named pax.
        /// </summary>
        private XElement Booking(XElement rq)
        {
            decimal nett;
            if (!bookingCodes.TryGetValue((string)rq.Descendants(Ns + "BookingCode").FirstOrDefault() ?? "", out nett))
                throw new FaultException("BOOKINGCODE", "Unknown booking code");
            XElement range = rq.Descendants(Ns + "PriceRange").FirstOrDefault();
            if (range == null || nett < Decimal((string)range.Attribute("Minimum")) || nett > Decimal((string)range.Attribute("Maximum")))
                throw new FaultException("PRICE", "The price " + Amount(nett) + " is outside the price range");
            string holder = (string)rq.Descendants(Ns + "Holder").Descendants(Ns + "RelPax").FirstOrDefault()?.Attribute("IdPax");
            XElement pax = rq.Element(Ns + "Paxes")?.Elements(Ns + "Pax").FirstOrDefault(p => (string)p.Attribute("IdPax") == holder);
            if (pax == null || string.IsNullOrWhiteSpace((string)pax.Element(Ns + "Name")))
                throw new FaultException("HOLDER", "The holder must be a named pax");
            string locator = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            // In this stub, reservations live only in this process's memory and are gone when it
            // stops, whereas a real supplier keeps its bookings.
            reservations[locator] = false;
            return E("RS", E("Reservations", E("Reservation", new XAttribute("Locator", locator), new XAttribute("Status", "OK"))));
        }

        private XElement Cancel(XElement rq)
        {
            string locator = (string)rq.Element(Ns + "CancelRequest")?.Attribute("ReservationLocator") ?? "";
            if (!reservations.TryUpdate(locator, true, false))
                throw new FaultException("LOCATOR", "No reservation to cancel under " + locator);
            return E("RS", E("Warnings", E("CancelInfo", E("BookingCodeState", "CAN"))));
        }
        #endregion

        #region Helpers
        private static int Nights(XElement segment, out DateTime start, out DateTime end)
        {
            start = DateTime.ParseExact((string)segment.Attribute("Start"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            end = DateTime.ParseExact((string)segment.Attribute("End"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (end <= start)
                throw new FaultException("DATES", "End must be after Start");
            return (end - start).Days;
        }

        private static string Currency(XElement rq)
        {
            string currency = (string)rq.Descendants(Ns + "UseCurrency").FirstOrDefault() ?? "EUR";
            if (!Rates.ContainsKey(currency))
                throw new FaultException("CURRENCY", "No prices in " + currency);
            return currency;
        }

        private static string Amount(decimal value)
        {
            return Math.Round(value, 2).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static decimal Decimal(string value)
        {
            return decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        private static XElement E(string name, params object[] content)
        {
            return new XElement(Ns + name, content);
        }

        private static XElement Fault(string code, string text)
        {
            return E("RS", E("Errors", E("Error", new XAttribute("Code", code), new XAttribute("Text", text))));
        }

        private class FaultException : Exception
        {
            public string Code { get; }

            public FaultException(string code, string message) : base(message)
            {
                Code = code;
            }
        }
        #endregion
    }
}
