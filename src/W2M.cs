/*
 * Adapts the engine's hotel search, room pricing, rate check, booking and cancellation calls to a
 * supplier's SOAP XML web service. Search, Price, CheckRates, Book and CancelBookingRQRS each set
 * traceid, build an envelope by string concatenation, post it through GetSupplierRS or httpPost,
 * and parse the stripped reply with un-namespaced XPath into engine types. Requests, with the
 * password masked, and responses are saved through Audit under keys built from traceid, and later
 * steps read them back. Search_Filter reuses saved search responses, CheckRatesRS rewrites the
 * saved Rooms/ParseRS result, and GetBookingRQ needs the saved CheckRates_RS, so CheckRates must
 * run before Book for the same trace id. Prices are requested in EUR, GBP or USD and are scaled by
 * ConversionRate when any other currency is requested.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using HotelBookingEngine;
using System.Data;
using System.Xml;
using System.Xml.Linq;
using Core;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Configuration;
using System.Security;

namespace HotelSources
{
    public class W2M : IHotel
    {
        /// <summary>
        /// Sent as the Email attribute of every Login element built in this class.
        /// </summary>
        public static string _userName = "YOUR_USERNAME";
        /// <summary>
        /// Sent as the Password attribute of every Login element; MaskCredentials matches this
        /// exact value to blank it out of audited copies.
        /// </summary>
        public static string _password = "YOUR_PASSWORD";
        /// <summary>
        /// Base address; GetSupplierRS and httpPost append an endpoint name such as
        /// availtransactions.asmx, checktransactions.asmx or booktransactions.asmx.
        /// </summary>
        public static string HotelActionURL = "https://xml.w2m.travel/webservice/jp/operations/";
        /// <summary>
        /// Set by Search and Price before GetSearchRQ, GetSearchRS and GetRoomRS read it, so those
        /// helpers can only run after one of the two entry points has stored the request.
        /// </summary>
        private HotelSearchRQ _searchRequest;
        /// <summary>
        /// Trace id of the current call; every Audit key and log entry is tagged with it, and
        /// Search_Filter uses it to find the responses saved by an earlier live search.
        /// </summary>
        private string traceid = string.Empty;
        /// <summary>
        /// Multiplier from supplier prices to the requested currency. It stays 1 while the
        /// requested currency is EUR, GBP or USD, because those are sent as UseCurrency; otherwise
        /// it is set from the GBP conversion factor and keeps that value on the instance for later
        /// calls.
        /// </summary>
        private decimal ConversionRate = 1;
        private DataSet TempHotelList = new DataSet();

        public W2M()
        {
        }
        #region Search Methods

        public void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response)
        {
            try
            {
                if (getCredentials(pSearchRequest.AgentSupplierMapping))
                {
                    // Stored on the instance because GetSearchRQ and GetSearchRS read the request
                    // from _searchRequest rather than from a parameter.
                    this._searchRequest = pSearchRequest;
                    this.traceid = _searchRequest.TraceId;
                    // Passed by ref to GetSearchRS, which adds the number of hotels the supplier
                    // returned and the number kept; both go into the success audit entry.
                    int SupplierCount = 0, liveCount = 0;
                    // A live query runs when no meal type is requested and no search response is
                    // saved for this trace id yet, or whenever a specific hotel is requested.
                    // Otherwise the meal type works as a filter over earlier results:
                    // Search_Filter re-parses the saved responses and GetSearchRS drops options
                    // whose board does not match, with no second supplier call.
                    if ((String.IsNullOrEmpty(_searchRequest.Request.MealType) && !Audit.IsExist("W2M/Search/RS_" + traceid, "")) || _searchRequest.Request.HotelRef != null)
                    {
                        try
                        {
                            // A comma in the city's supplier code means several destination zones;
                            // each zone gets its own request with DestinationZone set. A single
                            // code instead searches by the hotel codes held in static data for the
                            // city.
                            if(pSearchRequest.Request.HotelCity.W2MCode.Contains(","))
                            {
                                string ResponseXml = string.Empty;
                                string RequestXml = string.Empty;
                                // Zone hotels are parsed into this separate response and merged
                                // into response only when at least one hotel was found; it shares
                                // the caller's Filter object, so meal and rating filter lists
                                // accumulate in one place.
                                var MulticityResponse = new HotelBookingEngine.HotelSearchRS();
                                MulticityResponse.HotelStays = new List<HotelBookingEngine.HotelStay>();  
                                MulticityResponse.Filter = response.Filter;
                                List<string> zoneList = new List<string>();
                                // Zones are queried in parallel. The lock serialises appends to
                                // the shared strings and list, so completion order decides the
                                // order of chunks in the saved audit XML.
                                Parallel.ForEach(pSearchRequest.Request.HotelCity.W2MCode.Split(','), CityCode =>
                                {
                                    string Request = GetSearchRQ(CityCode);
                                    string zoneRS = string.Empty;
                                    if (GetSupplierRS(Request, "availtransactions.asmx", ref zoneRS))
                                    {
                                        lock (zoneList)
                                        {
                                            // RequestXml and ResponseXml collect only zones whose
                                            // call succeeded, concatenated in completion order.
                                            RequestXml += Request;
                                            ResponseXml += zoneRS;
                                            zoneList.Add(zoneRS);
                                        }
                                    }
                                    else
                                    {
                                        // Failed zones are saved and audited individually, with
                                        // the zone code in the key so that parallel failures do
                                        // not overwrite each other; they are left out of zoneList.
                                        Audit.SaveXml("W2M/Search/RQ_" + CityCode + traceid, MaskCredentials(Request), "");
                                        Audit.SaveXml("W2M/Search/RS_" + CityCode + traceid, zoneRS, "");
                                        Audit.Add(traceid, EventType.Search.ToString(), "supplier interation failed", string.Empty, "W2M", false, MaskCredentials(Request), zoneRS, 0, 0);
                                    }
                                });
                                // Parsing starts only after every zone has finished, because
                                // Parallel.ForEach blocks until all iterations complete.
                                GetSearchRS(zoneList, ref MulticityResponse, ref SupplierCount, ref liveCount);
                                // With no hotels parsed, nothing is saved under the plain RS key,
                                // so a later meal-type search for this trace id queries the
                                // supplier again instead of filtering.
                                if(MulticityResponse != null && MulticityResponse.HotelStays != null && MulticityResponse.HotelStays.Count > 0 )
                                {
                                    // The concatenated zone requests are wrapped in one root
                                    // element so the saved request is a single XML document.
                                    Audit.SaveXml("W2M/Search/RQ_" + traceid, MaskCredentials("<HotelRequests>" + RequestXml + "</HotelRequests>"), "");
                                    // Wrapped in <HotelRS>, the root that Search_Filter splits the saved chunks by.
                                    Audit.SaveXml("W2M/Search/RS_" + traceid, "<HotelRS>" + ResponseXml + "</HotelRS>", "");
                                    // Concat keeps any hotels already in response.HotelStays and
                                    // appends the zone results after them.
                                    response.HotelStays = response.HotelStays.Concat(MulticityResponse.HotelStays.ToList()).ToList();
                                    Audit.Add(traceid, EventType.Search.ToString(), "successfull supplier interation", string.Empty, "W2M", true, MaskCredentials("<HotelRequests>" + RequestXml + "</HotelRequests>"), "<HotelRS>" + ResponseXml + "</HotelRS>", SupplierCount, liveCount);
                                }
                            }
                            else
                            {
                            // The city's hotel codes are sent in batches of 30 per request.
                            // Example: 65 codes give Math.Ceiling(65 / 30d) = 3 requests carrying
                            // 30, 30 and 5 codes.
                            List<string> HCs = HotelStaticData.GetHotelId("W2M", _searchRequest.Request.HotelCity.GTCityId).ToList<string>();
                            _searchRequest.Request.HotelCity.W2MHC = string.Join(",", HCs);
                            List<Task> taskList = new List<Task>();
                            List<string> hotelList = new List<string>();
                            int skip = 0;
                            StringBuilder searchrq = new StringBuilder();
                            searchrq.Append("<HotelRQ>");
                            for (int i = 0; i < Math.Ceiling(HCs.Count / 30d); i++)
                            {
                                    List<string> HotelCodes = HCs.Skip(skip).Take(30).ToList();
                                // W2MHC is overwritten for each batch before GetSearchRQ reads it.
                                // Request is a fresh local in every iteration, so each task posts
                                // the envelope built for its own batch even though the field keeps
                                // changing.
                                _searchRequest.Request.HotelCity.W2MHC = string.Join(",", HotelCodes);
                                string Request = GetSearchRQ();
                                searchrq.Append(Request);
                                // httpPost catches its own exceptions and returns an empty string,
                                // which CollectHotels later discards.
                                taskList.Add(Task.Factory.StartNew(() => httpPost(Request, "availtransactions.asmx")));
                                skip += 30;
                            }
                            searchrq.Append("</HotelRQ>");
                            // Every task added comes from StartNew over a string-returning lambda,
                            // so the cast to Task<string> holds.
                            Task<string>[] tasks = taskList.Cast<Task<string>>().ToArray();
                            // Waits at most 15 seconds in total; batches still running after that
                            // are passed over by CollectHotels, which keeps only tasks that ran to
                            // completion.
                            Task.WaitAll(tasks, TimeSpan.FromSeconds(15));
                            CollectHotels(tasks, hotelList);
                                GetSearchRS(hotelList, ref response, ref SupplierCount, ref liveCount);
                            // Unlike the multi-zone branch, request and response are saved even
                            // when no hotel was parsed, so a later meal filter re-parses whatever
                            // responses arrived.
                            Audit.SaveXml("W2M/Search/RQ_" + traceid, MaskCredentials(searchrq.ToString()), "");
                            // The chunks are joined inside one HotelRS root; Search_Filter later
                            // splits them back out as that root's child elements.
                            Audit.SaveXml("W2M/Search/RS_" + traceid, "<HotelRS>" + string.Join(" ", hotelList.ToList()) + "</HotelRS>", "");
                        }
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.Search.ToString(), "error while generating search request:-" + ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);
                        }
                    }
                    else
                    {
                        // Reached when a meal type is given and a response for this trace id is
                        // already saved, and no specific hotel is requested.
                        Search_Filter(ref response);
                    }
                }
                else
                {
                    Audit.Add(traceid, EventType.Search.ToString(), "Credentials Not Found", string.Empty, "W2M", false, "", "", 0, 0);
                }
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);
            }
        }
        /// <summary>
        /// Copies the body of each batch that finished successfully into hotelList, skipping empty
        /// bodies from httpPost failures and bodies containing an ErrorRS element. Tasks still
        /// running, faulted or cancelled fail the RanToCompletion check, so reading Result does not
        /// block here.
        /// </summary>
        private void CollectHotels(Task<string>[] tasks, List<string> hotelList)
        {

            foreach (var task in tasks)
            {
                if (task.IsCompleted == true && task.Status == TaskStatus.RanToCompletion)
                {
                    string taskResult = task.Result;
                    if (string.IsNullOrWhiteSpace(taskResult) || taskResult.Contains("<ErrorRS"))
                        continue;
                    else
                    {
                        try
                        {
                            if (!String.IsNullOrEmpty(taskResult))
                                hotelList.Add(taskResult);

                        }
                        catch (Exception)
                        {

                        }
                    }

                }
            }
        }
        /// <summary>
        /// Rebuilds search results from the response saved under the trace id instead of calling
        /// the supplier. Each child element of the HotelRS root is one original availability
        /// response, serialised without formatting, and GetSearchRS applies the current request's
        /// meal type while parsing them.
        /// </summary>
        public void Search_Filter(ref HotelSearchRS response)
        {
            try
            {
                string RS = string.Empty;
                try
                {
                    int SupplierCount = 0, liveCount = 0;
                    RS = Audit.FetchHotelXml("W2M/Search/RS_" + traceid, "");
                    // Descendants finds the HotelRS wrapper written by Search; a missing or
                    // malformed saved document throws and is logged as a meal-filter failure.
                    List<string> hotelList = XDocument.Parse(RS).Descendants("HotelRS").Elements().Select(e => e.ToString(SaveOptions.DisableFormatting)).ToList();
                    GetSearchRS(hotelList, ref response, ref SupplierCount, ref liveCount);
                }
                catch (Exception ex)
                {
                    Audit.Add(traceid, EventType.Search.ToString(), "exception while applying mealtype filter: Exception- " + ex.Message, ex.ToString(), "W2M", false, Common.Serialize<HotelSearchRQ>(_searchRequest), "", 0, 0);
                }
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);
            }
        }
        #endregion

        #region Price Revalidation
        /// <summary>
        /// Re-queries availability for one hotel and returns the room list built by GetRoomRS.
        /// HotelId is '|'-separated: its second segment is the supplier hotel code sent in the
        /// request, and GetRoomRS also reads the first segment as the static-data hotel id and an
        /// optional third segment as a meal filter. The result is saved under Rooms/ParseRS so that
        /// CheckRatesRS can update it later.
        /// </summary>
        public string Price(HotelSearchRQ pSearchRequest, string HotelId)
        {
            string strResponse = string.Empty;
            if (getCredentials(pSearchRequest.AgentSupplierMapping))
            {
                string pSearchRQ = string.Empty;
                string pSearchRS = string.Empty;
                this._searchRequest = pSearchRequest;
                this.traceid = _searchRequest.TraceId;
                try
                {

                    // Setting W2MHC makes GetSearchRQ send a HotelCodes list holding only this
                    // hotel. Example: '123|ABC|BB' sends HotelCode ABC.
                    _searchRequest.Request.HotelCity.W2MHC = HotelId.Split('|')[1];
                    pSearchRQ = GetSearchRQ();
                    Audit.SaveXml("W2M/Rooms/RQ_" + traceid, MaskCredentials(pSearchRQ), "");


                }
                catch (Exception ex)
                {
                    Audit.Add(traceid, EventType.Rooms.ToString(), "error while generating search request: Exception - " + ex.Message, ex.ToString(), "W2M", false, MaskCredentials(pSearchRQ), "", 0, 0);
                }
                if (pSearchRS != string.Empty || GetSupplierRS(pSearchRQ, "availtransactions.asmx", ref pSearchRS))
                {
                    try
                    {
                        if (!String.IsNullOrEmpty(pSearchRQ))
                        {
                            Audit.SaveXml("W2M/Rooms/RS_" + traceid, pSearchRS, "");
                        }
                        // The result is serialised HotelRoomRS, a serialised error, the raw
                        // response when it has no Results element, or an empty string when no
                        // hotel code matched.
                        strResponse = GetRoomRS(pSearchRS, HotelId);
                        // CheckRatesRS reads this key back and rewrites it, so the key format here
                        // and there must stay the same.
                        Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.W2M.ToString(), strResponse, "");


                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, EventType.Rooms.ToString(), "exception while parsing response: Exception - " + ex.Message, ex.ToString(), "W2M", false, MaskCredentials(pSearchRQ), "", 0, 0);
                    }
                }
                else
                    Audit.Add(traceid, EventType.Rooms.ToString(), "exception while supplier interation", string.Empty, "W2M", false, MaskCredentials(pSearchRQ), pSearchRS, 0, 0);
            }
            else
            {
                Audit.Add(traceid, EventType.Rooms.ToString(), "Credentials Not Found", string.Empty, "W2M", false, "", "", 0, 0);
            }
            return strResponse;
        }

        #endregion

        #region Private static methods


        /// <summary>
        /// Builds an availability envelope from _searchRequest. A non-empty CityCode adds a
        /// DestinationZone attribute, and a non-empty comma-separated W2MHC adds one HotelCode
        /// element per non-empty code. Guests, their room distribution, residence country and reply
        /// currency all come from the same stored request.
        /// </summary>
        private string GetSearchRQ(string CityCode = "")
        {
            Request request = _searchRequest.Request;
            StringBuilder searchRQ = new StringBuilder();
            searchRQ.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns = \"http://www.juniper.es/webservice/2007/\" >");
            searchRQ.Append("<soapenv:Header/>");
            searchRQ.Append("<soapenv:Body>");
            searchRQ.Append("<HotelAvail>");
            searchRQ.Append("<HotelAvailRQ Version ='1.1' Language='en'>");
            searchRQ.Append("<Login Password = '" + _password + "' Email = '" + _userName + "' />");
            searchRQ.Append("<Paxes>");
            // Pax ids start at 1 and run across all rooms in room-then-guest-count order. Pax code
            // 10 entries get no Age element; pax code 8 entries get the j-th value of the
            // comma-separated Age list, so Age must hold at least Count values.
            int count = 1;
            foreach (RoomStayCandidatesType Rooms in request.Rooms)
            {
                foreach (GuestCountType guests in Rooms.GuestCounts)
                {
                    if (guests.PaxCode == "10")
                    {
                        for (int i = 0; i < Convert.ToInt32(guests.Count); i++)
                        {
                            searchRQ.Append("<Pax IdPax=\"" + count.ToString() + "\">");
                            searchRQ.Append("</Pax>");
                            count++;
                        }
                    }
                    if (guests.PaxCode == "8")
                    {
                        for (int j = 0; j < Convert.ToInt32(guests.Count); j++)
                        {
                            searchRQ.Append("<Pax IdPax=\"" + count.ToString() + "\">");
                            searchRQ.Append("<Age>" + EscapeXml(guests.Age.Split(',')[j]) + "</Age>");
                            searchRQ.Append("</Pax>");
                            count++;
                        }
                    }
                }
            }
            searchRQ.Append("</Paxes>");
            searchRQ.Append("<HotelRequest>");
            searchRQ.Append("<SearchSegmentsHotels>");
            searchRQ.Append("<SearchSegmentHotels Start=\"" + request.StayDateRange.Start.ToString("yyyy-MM-dd") + "\"");
            searchRQ.Append(" End ='" + request.StayDateRange.End.ToString("yyyy-MM-dd") + "'");
            if (!string.IsNullOrEmpty(CityCode))
                searchRQ.Append(" DestinationZone='" + EscapeXml(CityCode) + "'");
            searchRQ.Append("/>");
            if (!string.IsNullOrEmpty(_searchRequest.Request.HotelCity.W2MHC))
            {
                searchRQ.Append("<HotelCodes>");
                if (!string.IsNullOrEmpty(_searchRequest.Request.HotelCity.W2MHC) ? _searchRequest.Request.HotelCity.W2MHC.Split(',').Length > 0 : false)
                {
                    for (int i = 0; i < _searchRequest.Request.HotelCity.W2MHC.Split(',').Length; i++)
                        if (!string.IsNullOrEmpty(_searchRequest.Request.HotelCity.W2MHC.Split(',')[i]))
                            searchRQ.Append("<HotelCode>" + _searchRequest.Request.HotelCity.W2MHC.Split(',')[i] + "</HotelCode>");
                }
                else if (string.IsNullOrEmpty(_searchRequest.Request.HotelCity.W2MHC))
                    searchRQ.Append("<HotelCode></HotelCode>");
                else searchRQ.Append("<HotelCode>" + request.HotelRef.HotelId.Split('|')[1] + "</HotelCode>");

                searchRQ.Append("</HotelCodes>");
            }
            // Country of residence is the client nationality with 'UK' replaced by 'GB'.
            searchRQ.Append("<CountryOfResidence>" + EscapeXml(_searchRequest.GeneralInfo.ClientNationality.Replace("UK", "GB")) + "</CountryOfResidence>");
            searchRQ.Append("</SearchSegmentsHotels>");
            searchRQ.Append("<RelPaxesDist>");
            // Renumbering from 1 in the same room and guest-count order makes each room's RelPax
            // ids match the Pax ids above, as long as every guest count uses code 10 or 8.
            // Example: two rooms of two guests give Paxes 1 to 4, then RelPaxDist ids 1,2 and 3,4.
            count = 0;
            foreach (RoomStayCandidatesType Rooms in request.Rooms)
            {
                searchRQ.Append("<RelPaxDist>");
                searchRQ.Append("<RelPaxes>");
                foreach (GuestCountType guests in Rooms.GuestCounts)
                {
                    for (int i = 0; i < Convert.ToInt32(guests.Count); i++)
                    {
                        count++;
                        searchRQ.Append("<RelPax IdPax=\"" + count.ToString() + "\"/>");
                    }
                }
                searchRQ.Append("</RelPaxes>");
                searchRQ.Append("</RelPaxDist>");
            }
            searchRQ.Append("</RelPaxesDist>");
            searchRQ.Append("</HotelRequest>");
            searchRQ.Append("<AdvancedOptions>");
            searchRQ.Append("<ShowHotelInfo>true</ShowHotelInfo>");
            // Only EUR, GBP and USD are passed through; any other currency asks for GBP, which is
            // why the parsers scale prices by the GBP conversion factor in that case.
            searchRQ.Append("<UseCurrency>" + (_searchRequest.GeneralInfo.RequestedCurrency == "EUR" || _searchRequest.GeneralInfo.RequestedCurrency == "GBP" || _searchRequest.GeneralInfo.RequestedCurrency == "USD" ? _searchRequest.GeneralInfo.RequestedCurrency : "GBP") + "</UseCurrency>");
            searchRQ.Append("</AdvancedOptions>");
            searchRQ.Append("</HotelAvailRQ>");
            searchRQ.Append("</HotelAvail>");
            searchRQ.Append("</soapenv:Body>");
            searchRQ.Append("</soapenv:Envelope>");

            return searchRQ.ToString();
        }

        /// <summary>
        /// Parses each availability response into HotelStay entries appended to
        /// response.HotelStays, while extending response.Filter's rating and meal lists.
        /// SupplierCount grows by the number of HotelResult elements seen and ParseCount by the
        /// number of hotels kept. An exception ends the loop over the remaining responses and is
        /// audited; hotels already added stay in response.
        /// </summary>
        private void GetSearchRS(List<string> LstSearchRS, ref HotelSearchRS response, ref int SupplierCount, ref int ParseCount)
        {
            try
            {
                foreach (string pSearchRS in LstSearchRS)
                {
                    XmlDocument xmlDoc = new XmlDocument { XmlResolver = null };
                    // City static data is loaded once per request object and reused for every
                    // later response and call on it.
                    if (this._searchRequest.dsHotelData == null)
                    {
                        HotelStaticData hsd = new HotelStaticData
                        {
                            GTCityId = _searchRequest.Request.HotelCity.GTCityId
                            
                        };
                        this._searchRequest.dsHotelData = hsd.GetHotelDetailCityWise();
                    }

                    // Maps each code in the comma-separated cacheTag column to its static-data
                    // row; when two rows list the same code, the first row read wins. Example: a
                    // column value 'A1, B2' maps both A1 and B2 to that row.
                    var hotelMap = new Dictionary<string, DataRow>();
                    var hotelTable = this._searchRequest.dsHotelData.Tables[0];
                    string cacheTag = "W2M";

                    foreach (DataRow row in hotelTable.Rows)
                    {
                        string w2mValue = row[cacheTag]?.ToString();
                        if (string.IsNullOrWhiteSpace(w2mValue)) continue;

                        var codes = w2mValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                             .Select(k => k.Trim()).ToList();

                        foreach (var code in codes)
                        {

                            if (!hotelMap.ContainsKey(code))
                                hotelMap[code] = row;
                        }
                    }
                    Dictionary<string, DataRow> TempHotelMap = null;
                    if (TempHotelList?.Tables.Count > 0)
                    {
                        TempHotelMap = TempHotelList.Tables[0]
                            .AsEnumerable()
                            .GroupBy(r => r.Field<string>("HotelCode"))
                            .ToDictionary(
                                g => g.Key,
                                g => g.First()
                            );
                    }
                    HashSet<string> uniqueMeals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (!string.IsNullOrEmpty(response.Filter.Meals))
                    {
                        foreach (var item in response.Filter.Meals.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            uniqueMeals.Add(item.Trim());
                    }
                    HashSet<string> queryMealType = null;
                    if (!string.IsNullOrEmpty(_searchRequest.Request.MealType))
                    {
                        queryMealType = new HashSet<string>(_searchRequest.Request.MealType.ToUpper().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                                                            StringComparer.OrdinalIgnoreCase);
                    }

                    xmlDoc.LoadXml(pSearchRS);
                    // The leading // finds Results wherever it sits once the envelope is stripped;
                    // a response without it adds no hotels and no counts.
                    XmlNode node = xmlDoc.SelectSingleNode("//HotelAvailResponse/AvailabilityRS/Results");
                    if (node != null)
                    {
                        // The rate comes from the first GBP conversion entry, matching the GBP
                        // fallback in GetSearchRQ.
                        if (_searchRequest.GeneralInfo.RequestedCurrency != "EUR" && _searchRequest.GeneralInfo.RequestedCurrency != "GBP" && _searchRequest.GeneralInfo.RequestedCurrency != "USD")
                            this.ConversionRate = _searchRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;//supplier currency convsersion rate
                        SupplierCount = SupplierCount + xmlDoc.GetElementsByTagName("HotelResult").Count;

                        foreach (XmlNode HotelResult in xmlDoc.GetElementsByTagName("HotelResult"))
                        {
                            #region hotel details
                            decimal min_Rate = 0;
                            string min_RateBoard = string.Empty;
                            // The supplier hotel code seeds the stay, and GetCommonHotelInfo_V1
                            // fills static details for it from hotelMap.
                            HotelStay hoteldetails = new HotelStay { SourceId = 15,BasicPropertyInfo=new BasicPropertyInfoType {HotelCode=HotelResult.Attributes["Code"].InnerText } } ;
                            HotelProperty.GetCommonHotelInfo_V1(hotelMap, ref response, ref hoteldetails, cacheTag);

                            // Hotels whose code has an empty first '|' segment after the
                            // static-data step are skipped and not counted in ParseCount.
                            if (string.IsNullOrEmpty(hoteldetails.BasicPropertyInfo.HotelCode.Split('|')[0])) 
                                continue;
                            // The requested meal type is appended as a further '|' segment, which
                            // carries it into the hotel id; GetRoomRS reads a third segment of its
                            // hotelId as a meal filter.
                            hoteldetails.BasicPropertyInfo.HotelCode += !String.IsNullOrEmpty(_searchRequest.Request.MealType) ? "|" + _searchRequest.Request.MealType : "";
                            node = HotelResult.SelectSingleNode("HotelInfo/Name");
                            // Supplier values fill name, rating, address, coordinates, picture and
                            // description only where static data left them empty, so static data
                            // takes precedence.
                            if (node != null && string.IsNullOrEmpty(hoteldetails.BasicPropertyInfo.HotelName))
                                hoteldetails.BasicPropertyInfo.HotelName = node.InnerText;

                            node = HotelResult.SelectSingleNode("HotelInfo/HotelCategory");
                            if (node != null && string.IsNullOrEmpty(hoteldetails.BasicPropertyInfo.StarRating))
                            {
                                hoteldetails.BasicPropertyInfo.StarRating = StarRatingId(node.InnerText);
                                // HotelRating is a comma list, and the Contains check is a
                                // substring test on that whole string.
                                if (response.Filter.HotelRating == null || !response.Filter.HotelRating.Contains(hoteldetails.BasicPropertyInfo.StarRating))
                                    response.Filter.HotelRating += (!string.IsNullOrEmpty(response.Filter.HotelRating) ? "," : "") + hoteldetails.BasicPropertyInfo.StarRating;
                            }

                            node = HotelResult.SelectSingleNode("HotelInfo/Address");
                            if (node != null && (hoteldetails.BasicPropertyInfo.Address == null || hoteldetails.BasicPropertyInfo.Address.AddressLines == null))
                            {
                                hoteldetails.BasicPropertyInfo.Address = new AddressType();
                                hoteldetails.BasicPropertyInfo.Address.AddressLines = new string[1];
                                hoteldetails.BasicPropertyInfo.Address.AddressLines[0] = node.InnerText;
                            }

                            node = HotelResult.SelectSingleNode("HotelInfo/Latitude");
                            if (string.IsNullOrEmpty(hoteldetails.BasicPropertyInfo.Latitude) && node != null)
                                hoteldetails.BasicPropertyInfo.Latitude = node.InnerText;

                            node = HotelResult.SelectSingleNode("HotelInfo/Longitude");
                            if (string.IsNullOrEmpty(hoteldetails.BasicPropertyInfo.Longitude) && node != null)
                                hoteldetails.BasicPropertyInfo.Longitude = node.InnerText;

                            node = HotelResult.SelectSingleNode("HotelInfo/Images/Image");
                            if (string.IsNullOrEmpty(hoteldetails.BasicPropertyInfo.HotelPictures) && node != null)
                                hoteldetails.BasicPropertyInfo.HotelPictures = node.InnerText;

                            node = HotelResult.SelectSingleNode("HotelInfo/Description");
                            if (string.IsNullOrEmpty(hoteldetails.BasicPropertyInfo.HotelDescription) && node != null)
                                hoteldetails.BasicPropertyInfo.HotelDescription = node.InnerText;
                            #endregion
                            #region find minrooom
                            min_Rate = 0;
                            min_RateBoard = string.Empty;
                            string strMealBasis = string.Empty;

                            XmlNodeList nodes = HotelResult.SelectNodes("HotelOptions/HotelOption");

                            foreach (XmlNode roomData in nodes)
                            {
                                #region Meal filter
                                // Only options with Status OK are priced or add meals.
                                if (roomData.Attributes["Status"].Value != "OK")
                                    continue;
                                strMealBasis = HotelBookingEngine.MapHotelBoardBasis.GetMappedBoardBasis(roomData.SelectSingleNode("Board").InnerText);
                                // With a meal type requested, options whose mapped board is not
                                // one of the upper-cased comma-separated meal types are skipped,
                                // so the minimum is taken over matching boards only.
                                if (!string.IsNullOrEmpty(_searchRequest.Request.MealType) && !_searchRequest.Request.MealType.ToUpper().Split(',').Contains(strMealBasis))
                                    continue;

                                // Only master board bases are added to the shared filter, while
                                // the hotel's own Meals list records every mapped board it offers.
                                if (response.Filter.Meals == null || !HotelBookingEngine.MapHotelBoardBasis.checkBoardBasisExist(response.Filter.Meals, strMealBasis))
                                {
                                    if (HotelBookingEngine.MapHotelBoardBasis.IsMasterBoardBasis(strMealBasis))
                                        response.Filter.Meals += (!string.IsNullOrEmpty(response.Filter.Meals) ? "," : "") + strMealBasis;
                                }
                                if (hoteldetails.BasicPropertyInfo.Meals == null || !hoteldetails.BasicPropertyInfo.Meals.Contains(strMealBasis))
                                    hoteldetails.BasicPropertyInfo.Meals += (!string.IsNullOrEmpty(hoteldetails.BasicPropertyInfo.Meals) ? "," : "") + strMealBasis;

                                #region Room conditions
                                node = roomData.SelectSingleNode("Prices/Price/TotalFixAmounts");
                                if (node != null && !string.IsNullOrEmpty(node.Attributes["Nett"].InnerText))
                                {
                                    // Keeps the lowest Nett total across options. Offers are
                                    // appended each time a new minimum is found, so they can come
                                    // from several options. Example: Nett values 120, 100, 110
                                    // give min_Rate 100, with offers from the 120 and 100 options.
                                    if (min_Rate == 0 || min_Rate > Convert.ToDecimal(node.Attributes["Nett"].Value))
                                    {
                                        min_RateBoard = HotelBookingEngine.MapHotelBoardBasis.GetMappedBoardBasis(roomData.SelectSingleNode("Board").InnerText);
                                        min_Rate = Convert.ToDecimal(node.Attributes["Nett"].Value);
                                        node = roomData.SelectSingleNode("AdditionalElements");
                                        if (node != null)
                                        {
                                            foreach (XmlNode offers in node.SelectNodes("HotelOffers/HotelOffer"))
                                            {
                                                // Each offer reads as its description, begin date,
                                                // 'To' plus end date, then the requested currency
                                                // code and the amount without its minus sign scaled
                                                // by ConversionRate; offers are separated by <br/>.
                                                hoteldetails.BasicPropertyInfo.Offer += (String.IsNullOrEmpty(hoteldetails.BasicPropertyInfo.Offer) ? "" : "<br/>") + (offers.SelectSingleNode("Description") != null ? offers.SelectSingleNode("Description").InnerText.Replace("\r\n", "<br/>").Trim() + " " : "") + (offers.Attributes["Begin"] != null ? Convert.ToDateTime(offers.Attributes["Begin"].InnerText).ToString("dd-MMM-yyyy").Trim() + " " : "") + (offers.Attributes["End"] != null ? "To " + Convert.ToDateTime(offers.Attributes["End"].InnerText).ToString("dd-MMM-yyyy").Trim() + " " : "") + (offers.Attributes["Amount"] != null ? offers.Attributes["Amount"] != null ? _searchRequest.GeneralInfo.RequestedCurrency + Math.Round(Convert.ToDecimal(offers.Attributes["Amount"].InnerText.Replace("-", "")) * ConversionRate, 2).ToString() : "" : "");
                                            }
                                        }
                                    }
                                }
                                #endregion
                                #endregion

                                #endregion
                            }
                            // Hotels with no priced OK option keep min_Rate 0 and are dropped.
                            // Example: Nett 100 with a rate of 1.15 gives TotalAmount 115.00.
                            if (min_Rate > 0)
                            {
                                //Total price change for whole duration 
                                hoteldetails.TotalAmount = Math.Round(min_Rate * ConversionRate, 2);
                                // BedType records, as a comma list, the board of the cheapest
                                // option.
                                if (hoteldetails.BasicPropertyInfo.BedType == null || !hoteldetails.BasicPropertyInfo.BedType.Contains(min_RateBoard))
                                    hoteldetails.BasicPropertyInfo.BedType += (!string.IsNullOrEmpty(hoteldetails.BasicPropertyInfo.BedType) ? "," : "") + min_RateBoard;
                                ParseCount = ParseCount + 1;
                                response.HotelStays.Add(hoteldetails);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);
            }




        }
        /// <summary>
        /// Builds the room list for one hotel from an availability response. hotelId segments: [0]
        /// static-data hotel id, [1] supplier code matched against HotelResult Code, optional [2]
        /// meal filter. Each OK option becomes one RoomsType whose RoomTypeCode carries what
        /// CheckRatesRQ, CheckRatesRS and GetBookingRQ read later.
        /// </summary>
        private string GetRoomRS(string pPriceRS, string hotelId)
        {
            string strResponse = string.Empty;

            try
            {
                #region
                string[] ids = hotelId.Split('|');
                string meal = string.Empty;
                // A third segment, such as the meal type GetSearchRS appends to hotel codes,
                // becomes the meal filter; an empty one means no filter.
                if (hotelId.Split('|').Count() > 2)
                {
                    meal = !String.IsNullOrEmpty(hotelId.Split('|')[2]) ? hotelId.Split('|')[2] : "";
                }
                RoomStayCandidatesType[] Rooms = _searchRequest.Request.Rooms;
                HotelRoomRS hotelroomsdetails = new HotelRoomRS();
                List<RoomsType> roomtypes = null;
                BasicAmenity roomamenities = new BasicAmenity();
                string OtherFacilities = string.Empty;

                XmlDocument validateDoc = new XmlDocument { XmlResolver = null };
                validateDoc.LoadXml(pPriceRS);

                hotelroomsdetails.EchoToken = _searchRequest.EchoToken;
                hotelroomsdetails.TransactionIdentifier = this.traceid;
                hotelroomsdetails.TimeStamp = System.DateTime.Now;
                hotelroomsdetails.SourceId = 15;
                RoomsType hotelroomdetails = new RoomsType();
                List<string> hotelRooms = new List<string>();

                // Without a leading //, this path matches only when HotelAvailResponse is the
                // document's root element, as it is once GetSupplierRS has stripped the envelope.
                XmlNode node = validateDoc.SelectSingleNode("HotelAvailResponse/AvailabilityRS/Results");
                if (node != null)
                {
                    // Same currency rule as in GetSearchRS: non-EUR/GBP/USD requests were priced
                    // in GBP and are scaled by its factor.
                    if (_searchRequest.GeneralInfo.RequestedCurrency != "EUR" && _searchRequest.GeneralInfo.RequestedCurrency != "GBP" && _searchRequest.GeneralInfo.RequestedCurrency != "USD")
                        this.ConversionRate = _searchRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;//supplier currency convsersion rate
                    foreach (XmlNode HotelResult in validateDoc.SelectNodes("//HotelResult"))
                    {
                        // Only the HotelResult whose Code equals the second hotelId segment is
                        // processed; other hotels in the response are ignored.
                        if (HotelResult.Attributes["Code"].InnerText == ids[1])
                        {

                            hotelroomsdetails.HotelCode = HotelResult.Attributes["Code"].Value;
                            HotelStaticData hsd = new HotelStaticData();
                            hsd.GTHotelId = ids[0];

                            // Replaces the city-level static data on _searchRequest with this
                            // single hotel's data.
                            _searchRequest.dsHotelData = hsd.GetHotelDetailByGTHotelId();

                            if (_searchRequest.dsHotelData != null)
                                HotelProperty.GetHotelData(ref hotelroomsdetails, _searchRequest.dsHotelData, ref roomamenities, ref OtherFacilities);

                            node = HotelResult.SelectSingleNode("HotelInfo/Name");
                            if (node != null && string.IsNullOrEmpty(hotelroomsdetails.HotelName))
                                hotelroomsdetails.HotelName = node.InnerText;

                            node = HotelResult.SelectSingleNode("HotelInfo/HotelCategory");
                            if (node != null && string.IsNullOrEmpty(hotelroomsdetails.StarRating))
                                hotelroomsdetails.StarRating = StarRatingId(node.InnerText);

                            hotelroomsdetails.GTCityId = _searchRequest.Request.HotelCity.GTCityId;

                            hotelroomsdetails.CountryCode = _searchRequest.Request.HotelCity.CountryCode;

                            HotelProperty.GetCityInfo(ref hotelroomsdetails, _searchRequest.Request.HotelCity);

                            hotelroomdetails = new RoomsType();
                            roomtypes = new List<RoomsType>();
                            hotelRooms = new List<string>();
                            foreach (XmlNode roomData in HotelResult.SelectNodes("HotelOptions/HotelOption"))
                            {
                                if (roomData.Attributes["Status"].Value != "OK")
                                    continue;
                                List<string> roomBoards = new List<string>();

                                hotelroomdetails = new RoomsType();
                                hotelRooms = new List<string>();
                                hotelroomdetails.Status = "CheckRates";
                                hotelroomdetails.CheckCNX = true;
                                hotelroomdetails.CheckRatesMandatory = false;
                                XmlNodeList RoomNodes = roomData.SelectNodes("HotelRooms/HotelRoom");
                                foreach (XmlNode Room in RoomNodes)
                                {
                                    // Each HotelRoom name is listed Units times, so the room
                                    // summary reflects how many rooms of that kind the option
                                    // holds. Example: Units 2 on a room named Double adds Double
                                    // twice.
                                    int count = Convert.ToInt32(Room.SelectSingleNode("@Units").InnerText);

                                    for (int i = 0; i < count; i++)
                                    {
                                        hotelRooms.Add(Room.SelectSingleNode("Name").InnerText);
                                    }
                                }
                                hotelroomdetails.RoomType = HotelRoomsInfo.GetHotelRoomInfo(hotelRooms);



                                node = roomData.SelectSingleNode("AdditionalElements");
                                if (node != null)
                                {
                                    foreach (XmlNode offers in node.SelectNodes("HotelOffers/HotelOffer"))
                                    {
                                        // Same offer text as in GetSearchRS, but here every OK
                                        // option gets its own offers.
                                        hotelroomdetails.Offer += (String.IsNullOrEmpty(hotelroomdetails.Offer) ? "" : "<br/>") + (offers.SelectSingleNode("Description") != null ? offers.SelectSingleNode("Description").InnerText.Replace("\r\n", "<br/>").Trim() + " " : "") + (offers.Attributes["Begin"] != null ? Convert.ToDateTime(offers.Attributes["Begin"].InnerText).ToString("dd-MMM-yyyy").Trim() + " " : "") + (offers.Attributes["End"] != null ? "To " + Convert.ToDateTime(offers.Attributes["End"].InnerText).ToString("dd-MMM-yyyy").Trim() + " " : "") + (offers.Attributes["Amount"] != null ? offers.Attributes["Amount"] != null ? _searchRequest.GeneralInfo.RequestedCurrency + Math.Round(Convert.ToDecimal(offers.Attributes["Amount"].InnerText.Replace("-", "")) * ConversionRate, 2).ToString() : "" : "");
                                    }
                                }

                                //Board Basis Start
                                for (int j = 0; j < _searchRequest.Request.Rooms.Length; j++)
                                {
                                    // One board entry is added per requested room, all identical
                                    // because they come from the same option. The Board text is
                                    // normalised: 'and' becomes '&', anything from '(' on is
                                    // dropped, a mapped 'Breakfast' becomes 'Bed & Breakfast' and
                                    // 'AND' becomes '&'.
                                    roomBoards.Add((HotelBookingEngine.MapHotelBoardBasis.GetMappedBoardBasis(roomData.SelectSingleNode("Board").InnerText.Replace("and", "&").Split('(')[0].Trim()) == "Breakfast" ? "Bed & Breakfast" : HotelBookingEngine.MapHotelBoardBasis.GetMappedBoardBasis(roomData.SelectSingleNode("Board").InnerText.Replace("and", "&").Split('(')[0].Trim())).Replace("AND", "&"));
                                }
                                // FilterMealType is set only when every entry still contains the
                                // raw Board text, which holds when normalisation and mapping leave
                                // the board name unchanged.
                                if (roomBoards.All(x => x.Contains(roomData.SelectSingleNode("Board").InnerText)))
                                    hotelroomdetails.FilterMealType = HotelBookingEngine.MapHotelBoardBasis.GetMappedBoardBasis(roomData.SelectSingleNode("Board").InnerText.ToUpper());
                                hotelroomdetails.BoardBasis = HotelRoomsInfo.GetHotelRoomInfo(roomBoards);
                                // The option's Nett total, scaled by ConversionRate and rounded to
                                // 2 places.
                                hotelroomdetails.TotalPrice = Math.Round(Convert.ToDecimal(roomData.SelectSingleNode("Prices/Price/TotalFixAmounts/@Nett").Value) * ConversionRate, 2);
                                hotelroomdetails.RoomAmenities = roomamenities;
                                hotelroomdetails.OtherFacilities = OtherFacilities;
                                // NonRefundable is set only for the exact text 'true'; an absent
                                // or different value leaves the default.
                                if (roomData.Attributes["NonRefundable"] != null && roomData.Attributes["NonRefundable"].Value == "true")
                                    hotelroomdetails.NonRefundable = true;
                                // RoomTypeCode is RatePlanCode|hotel code segment|source
                                // id|encoded info. CheckRatesRQ takes segment [0] as the rate plan
                                // and the third-from-last as the hotel code, which with four
                                // segments is index 1; CheckRatesRS decodes the last segment to
                                // compare the nett price and insert the deadline.
                                hotelroomdetails.RoomTypeCode = roomData.Attributes["RatePlanCode"].Value + "|" + hotelroomsdetails.HotelCode.Split('|')[1] + "|" + hotelroomsdetails.SourceId.ToString() + "|" + GetInfo(roomData.SelectSingleNode("Prices/Price/TotalFixAmounts/@Nett").Value, roomData.SelectSingleNode("Prices/Price/@Currency").Value);

                                // With a meal filter, an option is kept only when the count of
                                // boards whose mapped basis is in the upper-cased meal list equals
                                // the number of requested rooms; since all entries share one
                                // board, the option is kept or dropped as a whole.
                                if (!string.IsNullOrEmpty(meal))
                                {
                                    List<string> RoomBoardBasis = roomBoards.Where(o => meal.ToUpper().Split(',').Contains(HotelBookingEngine.MapHotelBoardBasis.GetMappedBoardBasis(o.ToUpper()))).ToList();
                                    if (Rooms.Count() == RoomBoardBasis.Count())
                                        roomtypes.Add(hotelroomdetails);

                                }
                                else
                                {
                                    roomtypes.Add(hotelroomdetails);
                                }
                            }
                            if (roomtypes != null && roomtypes.Count > 0)
                            {
                                hotelroomsdetails.RoomTypes = roomtypes.ToArray();
                                strResponse = Common.Serialize(hotelroomsdetails);
                            }
                            else
                            {
                                // When no option survives, a 'Rooms Not Available' error is
                                // serialised and the full search request is audited with it.
                                strResponse = Audit.SerializeError("Sorry! Rooms Not Available", traceid);
                                Audit.Add(traceid, EventType.Rooms.ToString(), "Sorry! Rooms Not Available", Common.Serialize<HotelSearchRQ>(_searchRequest), "W2M", false, "", "", 0, 0);

                            }
                        }
                    }
                }
                else
                {
                    // The raw supplier text is returned unchanged, so the caller receives the
                    // supplier's error body.
                    strResponse = pPriceRS;
                }
                #endregion
            }
            catch (Exception ex)
            {
                strResponse = Audit.SerializeError(ex.Message, traceid);
                Audit.Add(traceid, EventType.Rooms.ToString(), ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);


            }

            return strResponse;
        }
        /// <summary>
        /// Maps category text such as '4 Stars' or '4+' to its digit string; only 1 also accepts
        /// the singular '1 Star', and unlisted text gives an empty string.
        /// </summary>
        public string StarRatingId(string Rating)
        {
            string ratingId = "";
            switch (Rating)
            {
                case "1 Star":
                case "1 Stars":
                case "1+":
                    ratingId = "1";
                    break;
                case "2 Stars":
                case "2+":
                    ratingId = "2";
                    break;
                case "3 Stars":
                case "3+":
                    ratingId = "3";
                    break;
                case "4 Stars":
                case "4+":
                    ratingId = "4";
                    break;
                case "5 Stars":
                case "5+":
                    ratingId = "5";
                    break;
                case "6 Stars":
                case "6+":
                    ratingId = "6";
                    break;
                case "7 Stars":
                case "7+":
                    ratingId = "7";
                    break;
            }
            return ratingId;
        }
        #region ParseCancellationPolicy
        /// <summary>
        /// Turns the booking-rules response into penalty windows moved earlier by the agent's
        /// PrePaymentDeadline days. For each Rule of each HotelOption it builds a supplier-side
        /// penalty that is fixed, percentage or nights based, copies its amount into a fixed-value
        /// policy for the returned list, and records the first rule's start as supplierdeadline if
        /// none was set. An exception returns the policies built so far.
        /// </summary>
        private List<CancelPenaltyType> ParseCancellationPolicy(string policyNode, ref CheckRatesRS response, ref Nullable<DateTime> supplierdeadline, Agent agent, CheckRatesRQ CheckRatesRequest)
        {
            XmlDocument xmlDoc = new XmlDocument { XmlResolver = null };
            List<CancelPenaltyType> CancelPoliciesFinalList = new List<CancelPenaltyType>();
            List<CancelPenaltyType> cancelPolicyList = new List<CancelPenaltyType>();
            CancelPenaltyType cancelPolicy = new CancelPenaltyType();
            AmountPercentType cancelAmount = new AmountPercentType();
            try
            {
                xmlDoc.LoadXml(policyNode);
                cancelPolicy = new CancelPenaltyType();
                cancelAmount = new AmountPercentType();
                foreach (XmlNode HotelOption in xmlDoc.SelectNodes("HotelBookingRulesResponse/BookingRulesRS/Results/HotelResult/HotelOptions/HotelOption"))
                {
                    if (HotelOption.SelectNodes("CancellationPolicy/PolicyRules/Rule") != null)
                    {

                        foreach (XmlNode policy in HotelOption.SelectNodes("CancellationPolicy/PolicyRules/Rule"))
                        {
                            cancelPolicy = new CancelPenaltyType();
                            cancelAmount = new AmountPercentType();
                            string DateFrom = string.Empty, DateTo = string.Empty;
                            // Dates a rule leaves out default to the current time.
                            DateTime DateFromDT = DateTime.Now, DateToDT = DateTime.Now;
                            if (policy.Attributes["DateFrom"] != null)
                            {
                                DateFrom = policy.Attributes["DateFrom"].Value;
                                DateFromDT = DateTime.ParseExact(DateFrom, "yyyy-MM-dd", null);
                            }
                            // The hour is appended to DateFrom before re-parsing, so the
                            // 'yyyy-MM-dd HH:mm' parse succeeds only when DateFrom was also
                            // present.
                            if (policy.Attributes["DateFromHour"] != null)
                            {
                                DateFrom = DateFrom + " " + policy.Attributes["DateFromHour"].Value;
                                DateFromDT = DateTime.ParseExact(DateFrom, "yyyy-MM-dd HH:mm", null);
                            }
                            if (policy.Attributes["DateTo"] != null)
                            {
                                DateTo = policy.Attributes["DateTo"].Value;
                                DateToDT = DateTime.ParseExact(DateTo, "yyyy-MM-dd", null);
                            }
                            if (policy.Attributes["DateToHour"] !=null)
                            {
                                DateTo = DateTo + " " + policy.Attributes["DateToHour"].Value;
                                DateToDT = DateTime.ParseExact(DateTo, "yyyy-MM-dd HH:mm", null);
                            }
                            CancelPenaltyType cancelPolicyTemp = new CancelPenaltyType { AmountPercent = new AmountPercentType(),
                                                                                         Start = DateFromDT,
                                                                                         End = DateToDT };
                            // The first of FixedPrice, PercentPrice and Nights that holds a
                            // positive value decides the basis; a rule with none becomes a zero
                            // amount and is removed at the end.
                            if (policy.Attributes["FixedPrice"] != null && !string.IsNullOrEmpty(policy.Attributes["FixedPrice"].Value) && Convert.ToDecimal(policy.Attributes["FixedPrice"].Value) > 0)
                            {

                                cancelPolicyTemp.AmountPercent.BasisType = AmountPercentTypeBasisType.FixedValue;
                                cancelPolicyTemp.AmountPercent.Amount = Math.Round(Convert.ToDecimal(policy.Attributes["FixedPrice"].Value) * ConversionRate, 2);
                                cancelAmount.Amount = Math.Round(Convert.ToDecimal(policy.Attributes["FixedPrice"].Value) * ConversionRate, 2);

                            }
                            else if (policy.Attributes["PercentPrice"] != null && !string.IsNullOrEmpty(policy.Attributes["PercentPrice"].Value) && Convert.ToInt32(policy.Attributes["PercentPrice"].Value) > 0)
                            {
                                cancelPolicyTemp.AmountPercent.BasisType = AmountPercentTypeBasisType.NightsByPercent;
                                cancelPolicyTemp.AmountPercent.Percent = Convert.ToDecimal(policy.Attributes["PercentPrice"].Value);
                                // A percentage of the option's converted nett total. Example: nett
                                // 200, rate 1 and PercentPrice 25 give 200 × 25 / 100 = 50.
                                cancelAmount.Amount = (Math.Round(Math.Round(Convert.ToDecimal(HotelOption.SelectSingleNode("PriceInformation/Prices/Price/TotalFixAmounts/@Nett").InnerText) * ConversionRate, 2) * Math.Round(Convert.ToDecimal(policy.Attributes["PercentPrice"].Value))) / Math.Round(Convert.ToDecimal(100), 2));
                            }
                            else if (policy.Attributes["Nights"] != null && !string.IsNullOrEmpty(policy.Attributes["Nights"].Value) && Convert.ToInt32(policy.Attributes["Nights"].Value) > 0)
                            {
                                cancelPolicyTemp.AmountPercent.BasisType = AmountPercentTypeBasisType.NightsFromCost;
                                cancelPolicyTemp.AmountPercent.NmbrOfNights = Convert.ToInt16(policy.Attributes["Nights"].Value.Trim());
                                cancelAmount.Amount = Convert.ToInt16(policy.Attributes["Nights"].Value.Trim());
                                // The amount is the whole converted nett total rounded to a whole
                                // number; the Nights count itself is kept only in NmbrOfNights on
                                // the supplier-side penalty.
                                cancelAmount.Amount = Math.Round(Math.Round(Convert.ToDecimal(HotelOption.SelectSingleNode("PriceInformation/Prices/Price/TotalFixAmounts/@Nett").InnerText) * ConversionRate, 2));
                            }
                            else
                            {

                                cancelPolicyTemp.AmountPercent.BasisType = AmountPercentTypeBasisType.FixedValue;
                                cancelPolicyTemp.AmountPercent.Amount = Convert.ToDecimal(0);
                                cancelAmount.Amount = Convert.ToDecimal(0) * ConversionRate;
                            }

                            // Only the first rule processed sets the deadline, since later rules
                            // find HasValue already true.
                            if (!supplierdeadline.HasValue)
                                supplierdeadline = cancelPolicyTemp.Start;

                            cancelAmount.BasisType = AmountPercentTypeBasisType.FixedValue;
                            cancelPolicy.AmountPercent = cancelAmount;
                            // Start is DateFrom moved back PrePaymentDeadline days, floored at
                            // today. Example: DateFrom 10 days ahead with a deadline of 2 gives a
                            // start 8 days ahead; DateFrom tomorrow gives today.
                            cancelPolicy.Start = ( DateFromDT.AddDays(-agent.PrePaymentDeadline) > System.DateTime.Now.Date
                                                        ? DateFromDT.AddDays(-agent.PrePaymentDeadline)
                                                        : System.DateTime.Now.Date);
                            // End is DateTo moved back by the same days and floored at today;
                            // without DateTo it is the stay start minus those days, with no floor.
                            cancelPolicy.End = (string.IsNullOrEmpty(DateTo) ?
                                                        CheckRatesRequest.StayDateRange.Start.AddDays(-agent.PrePaymentDeadline) :
                                                        (Convert.ToDateTime(DateTo).Date.AddDays(-agent.PrePaymentDeadline) < System.DateTime.Now.Date
                                                        ? System.DateTime.Now.Date
                                                        : Convert.ToDateTime(DateTo).Date.AddDays(-agent.PrePaymentDeadline)));
                            CancelPoliciesFinalList.Add(cancelPolicy);
                            HotelBookingEngine.CancelPolicy.getCancelPolicyDeadLine(ref cancelPolicyTemp, agent, Convert.ToDateTime(cancelPolicyTemp.Start), Convert.ToDateTime(cancelPolicyTemp.End), traceid, "W2M", ref cancelPolicyList);
                        }
                    }
                    else
                    {
                        CancelPenaltyType cancelPolicyTemp = new CancelPenaltyType();
                        if (!supplierdeadline.HasValue)
                            supplierdeadline = cancelPolicyTemp.Start;
                        cancelPolicyTemp.AmountPercent.BasisType = AmountPercentTypeBasisType.FixedValue;
                        cancelPolicyTemp.AmountPercent.Amount = Convert.ToDecimal(0);
                        cancelAmount.Amount = Convert.ToDecimal(0) * ConversionRate;
                        cancelAmount.BasisType = AmountPercentTypeBasisType.FixedValue;
                        cancelPolicy.AmountPercent = cancelAmount;
                        cancelPolicy.Start = System.DateTime.Now.Date;
                        cancelPolicy.End = CheckRatesRequest.StayDateRange.Start;
                        CancelPoliciesFinalList.Add(cancelPolicy);
                    }
                }


            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.CancellationPolicy.ToString(), ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);
            }
            // Zero-amount windows are removed, so only windows that carry a charge are returned.
            CancelPoliciesFinalList = CancelPoliciesFinalList.Where(o => o.AmountPercent.Amount != 0).ToList();
            return CancelPoliciesFinalList;
        }
        #endregion
        #region CHECK RATES
        /// <summary>
        /// Confirms price and rules for the chosen rate: builds the request, posts it to the check
        /// endpoint, saves the response under CheckRates_RS for GetBookingRQ and returns a
        /// serialised CheckRatesRS. A failed supplier call returns a serialised response with
        /// Status Fail.
        /// </summary>
        public string CheckRates(CheckRatesRQ CheckRatesRequest)
        {
            string strResponse = string.Empty;
            string strRQRSResponse = string.Empty;
            this.traceid = CheckRatesRequest.TraceId;
            CheckRatesRequest.TraceId = traceid;
            try
            {
                if (getCredentials(CheckRatesRequest.AgentSupplierMapping))
                {

                    string strRequest = string.Empty;
                    try
                    {
                        strRequest = CheckRatesRQ(CheckRatesRequest);
                        Audit.SaveXml("W2M/Booking/CheckRates_RQ_" + traceid, MaskCredentials(strRequest), "");

                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, EventType.CheckRate.ToString(), "error while generating book request: Exception - " + ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);

                    }
                    if (GetSupplierRS(strRequest, "checktransactions.asmx", ref strRQRSResponse))
                    {
                        try
                        {
                            Audit.SaveXml("W2M/Booking/CheckRates_RS_" + traceid, strRQRSResponse, "");
                            strResponse = CheckRatesRS(strRQRSResponse, CheckRatesRequest);
                            Audit.Add(traceid, EventType.CheckRate.ToString(), "successfully done supplier prebooking", string.Empty, "W2M", true, MaskCredentials(strRequest), strRQRSResponse, 0, 0);

                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.CheckRate.ToString(), "exception while parsing prebooking response: Exception - " + ex.Message, ex.ToString(), "W2M", false, MaskCredentials(strRequest), "", 0, 0);

                        }
                    }

                    else
                    {

                        CheckRatesRS response = new CheckRatesRS();
                        response.TraceId = traceid;
                        response.Status = "Fail";
                        strResponse = Common.Serialize(response);
                        Audit.Add(traceid, EventType.CheckRate.ToString(), "exception while supplier booking interation", string.Empty, "W2M", false, MaskCredentials(strRequest), strRQRSResponse, 0, 0);

                    }
                }
                else Core.Audit.Add(traceid, Core.EventType.PreBook.ToString(), "Credentials Not Found", string.Empty, "TotalStay", false, "", "", 0, 0);
            }
            catch (Exception ex)
            {
                // On an unexpected error it still tries to parse whatever response text was
                // received.
                strResponse = CheckRatesRS(strRQRSResponse, CheckRatesRequest);
                Audit.Add(traceid, EventType.CheckRate.ToString(), ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);


            }
            return strResponse;
        }
        #endregion
        #region Build Check Rates Request
        /// <summary>
        /// Builds the booking-rules envelope. RoomTypeCode segment [0] is the rate plan, and the
        /// hotel code is the third-from-last '|' segment of the part before any '^'. Example:
        /// 'RP1|H22|15|xyz' gives RatePlanCode RP1 and HotelCode H22.
        /// </summary>
        private string CheckRatesRQ(CheckRatesRQ CheckRequest)
        {
            StringBuilder strRequest = new StringBuilder();


            strRequest.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns = \"http://www.juniper.es/webservice/2007/\" ><soapenv:Header/> <soapenv:Body>");
            strRequest.Append("<HotelBookingRules>");
            strRequest.Append("<HotelBookingRulesRQ Version=\"1.1\" Language=\"en\">");
            strRequest.Append("<Login Password = '" + _password + "' Email = '" + _userName + "' />");
            strRequest.Append("<HotelBookingRulesRequest>");
            strRequest.Append("<HotelOption RatePlanCode=\"" + EscapeXml(CheckRequest.Accommodation.RoomTypeCode.Split('|')[0]) + "\"/>");
            strRequest.Append("<SearchSegmentsHotels>");
            strRequest.Append("<SearchSegmentHotels Start='" + CheckRequest.StayDateRange.Start.ToString("yyyy-MM-dd") + "' End='" + CheckRequest.StayDateRange.End.ToString("yyyy-MM-dd") + "'/>");
            strRequest.Append("<HotelCodes>");
            strRequest.Append("<HotelCode>" + EscapeXml(CheckRequest.Accommodation.RoomTypeCode.Split('^')[0].Split('|')[CheckRequest.Accommodation.RoomTypeCode.Split('^')[0].Split('|').Length - 3]) + "</HotelCode>");
            strRequest.Append("</HotelCodes>");
            strRequest.Append("</SearchSegmentsHotels>");
            strRequest.Append("</HotelBookingRulesRequest>");
            strRequest.Append("<AdvancedOptions>");
            strRequest.Append("<UseCurrency>" + (CheckRequest.GeneralInfo.RequestedCurrency == "EUR" || CheckRequest.GeneralInfo.RequestedCurrency == "GBP" || CheckRequest.GeneralInfo.RequestedCurrency == "USD" ? CheckRequest.GeneralInfo.RequestedCurrency : "GBP") + "</UseCurrency>");
            strRequest.Append("</AdvancedOptions>");
            strRequest.Append("</HotelBookingRulesRQ>");
            strRequest.Append("</HotelBookingRules>");
            strRequest.Append("</soapenv:Body>");
            strRequest.Append("</soapenv:Envelope>");
            return strRequest.ToString();
        }
        #endregion
        #region BUILD CHECK RATES RESPONSE
        /// <summary>
        /// Parses the booking-rules response into CheckRatesRS. Status starts as Fail and becomes
        /// Success only when the BookingRulesRS block parses through; a missing block returns the
        /// Fail response, and an outer exception returns only the message text.
        /// </summary>
        private string CheckRatesRS(string PreBookingRS, CheckRatesRQ CheckRatesRequest)
        {
            string strResponse = string.Empty;

            XmlDocument validateDoc;
            try
            {
                if (CheckRatesRequest.GeneralInfo.RequestedCurrency != "EUR" && CheckRatesRequest.GeneralInfo.RequestedCurrency != "GBP" && CheckRatesRequest.GeneralInfo.RequestedCurrency != "USD")
                    ConversionRate = CheckRatesRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;//supplier currency convsersion rate

                CheckRatesRS response = new CheckRatesRS();

                validateDoc = new XmlDocument { XmlResolver = null };
                validateDoc.LoadXml(PreBookingRS);
                response.TraceId = traceid;
                response.Status = "Fail";
                XmlNode node = validateDoc.SelectSingleNode("HotelBookingRulesResponse/BookingRulesRS");
                if (node != null)
                {
                    try
                    {

                        //Hotel Total Amount change
                        response.TotalAmount = Convert.ToString(Math.Round(Convert.ToDecimal(node.SelectSingleNode("Results/HotelResult/HotelOptions/HotelOption/PriceInformation/Prices/Price/TotalFixAmounts/@Nett").Value) * ConversionRate, 2));
                        // The unscaled nett amount, compared below with the nett amount encoded
                        // into the room type code when rooms were priced.
                        string NetAmount = node.SelectSingleNode("Results/HotelResult/HotelOptions/HotelOption/PriceInformation/Prices/Price/TotalFixAmounts/@Nett").InnerText;
                        Nullable<DateTime> supplierdeadline = new Nullable<DateTime>();
                        CancelPenaltiesType cancelPenalties = new CancelPenaltiesType();
                        // Reparses the whole response and can set supplierdeadline from the first
                        // rule's start.
                        List<CancelPenaltyType> cancelpolicies = ParseCancellationPolicy(PreBookingRS, ref response, ref supplierdeadline, CheckRatesRequest.Agent,CheckRatesRequest);
                        if (cancelpolicies != null && cancelpolicies.Count > 0)
                        {
                            cancelPenalties.CancelPenalties = cancelpolicies.ToArray();
                            // Every returned penalty is then given the full converted total as a
                            // fixed amount, replacing its per-rule amount. Example: TotalAmount
                            // 250.00 makes each window 250.00 with Percent 0.
                            cancelPenalties.CancelPenalties.Where(x => x.AmountPercent != null).ToList().ForEach(x =>
                            {
                                x.AmountPercent.Amount = Convert.ToDecimal(response.TotalAmount);
                                x.AmountPercent.Percent = 0;
                                x.AmountPercent.BasisType = AmountPercentTypeBasisType.FixedValue;
                            });
                            response.CancelPolicies = cancelPenalties;
                            // Only with a deadline is the saved room list updated, which requires
                            // Price to have saved it for the same trace id.
                            if (supplierdeadline.HasValue)
                            {
                                try
                                {
                                        
                                    string roomsXml = Audit.FetchHotelXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.W2M.ToString(), "");
                                    HotelRoomRS hotelroomdetails = Common.Deserialize<HotelRoomRS>(roomsXml);
                                    for (int i = 0; i <= hotelroomdetails.RoomTypes.Count() - 1; i++)
                                    {
                                        if (CheckRatesRequest.Accommodation.RoomTypeCode == hotelroomdetails.RoomTypes[i].RoomTypeCode)
                                        {
                                            hotelroomdetails.RoomTypes[i].CancelPolicies = cancelPenalties;
                                            // The last '|' segment of the room type code decodes
                                            // to nett|currency|placeholder; when its nett differs
                                            // from the current one, the saved room price becomes
                                            // the new converted total.
                                            if (NetAmount != HotelBookingEngine.EncryptDecryptData.Decode(CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[CheckRatesRequest.Accommodation.RoomTypeCode.Split('|').Length - 1]).Split('|')[0])
                                            {
                                                hotelroomdetails.RoomTypes[i].TotalPrice = Convert.ToDecimal(response.TotalAmount);
                                            }
                                            break;
                                        }
                                    }
                                    // For the matching room only, the literal 'supplierdeadline'
                                    // inside the encoded last segment is replaced by the deadline
                                    // and encoded again; other rooms keep their codes.
                                    hotelroomdetails.RoomTypes = hotelroomdetails.RoomTypes.Select(c => { c.RoomTypeCode = CheckRatesRequest.Accommodation.RoomTypeCode == c.RoomTypeCode ? c.RoomTypeCode.Replace(c.RoomTypeCode.Split('^')[0].Split('|')[c.RoomTypeCode.Split('^')[0].Split('|').Length - 1], HotelBookingEngine.EncryptDecryptData.Encode(HotelBookingEngine.EncryptDecryptData.Decode(c.RoomTypeCode.Split('^')[0].Split('|')[c.RoomTypeCode.Split('^')[0].Split('|').Length - 1]).Replace("supplierdeadline", supplierdeadline.ToString()))) : c.RoomTypeCode; return c; }).ToArray();
                                    // Saved back under the same key with the serializer's UTF-16
                                    // XML declaration removed.
                                    Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.W2M.ToString(), Common.Serialize<HotelRoomRS>(hotelroomdetails).Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", ""), "");
                                }
                                catch (Exception ex)
                                {
                                    Audit.Add(traceid, EventType.CheckRate.ToString(), ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);
                                }
                            }
                        }
                        try
                        {
                            XmlNode warnings = node.SelectSingleNode("Warnings/Warning");
                            if (warnings != null && warnings.Attributes["Code"] != null)
                            {
                                // Only these three warning codes are passed on into ImportantInfo,
                                // and only the first Warning element is examined.
                                if (warnings.Attributes["Code"].InnerText == "warnPriceChanged" || warnings.Attributes["Code"].InnerText == "warnStatusChanged" || warnings.Attributes["Code"].InnerText == "warnCheckNotPossible")
                                {
                                    response.ImportantInfo += (!string.IsNullOrEmpty(response.ImportantInfo) ? "</br>" : "") + warnings.Attributes["Code"].InnerText;
                                }

                            }

                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.CheckRate.ToString(), ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);
                        }
                        try
                        {
                            // Customer remarks are appended after any warning codes.
                            if (!string.IsNullOrEmpty(CheckRatesRequest.Remarks))
                                response.ImportantInfo += "<b>Customer Remarks:</b>" + CheckRatesRequest.Remarks + "<br/><br/>";
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.CheckRate.ToString(), ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);
                        }

                        response.Status = "Success";
                    }
                    catch (Exception ex)
                    {
                        // Status carries the exception message, so callers see a value other than
                        // Success or Fail.
                        response.Status = ex.Message;
                        Audit.Add(traceid, EventType.CheckRate.ToString(), ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);

                    }

                }
                strResponse = Common.Serialize<CheckRatesRS>(response);
            }
            catch (Exception ex)
            {
                strResponse = ex.Message;
                Audit.Add(traceid, EventType.CheckRate.ToString(), ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);
            }
            return strResponse;
        }
        #endregion
        #endregion
     
        #region Book
        #region book

        /// <summary>
        /// Books the rate confirmed by CheckRates; GetBookingRQ reads the saved CheckRates_RS for
        /// this trace id, so CheckRates must have succeeded first. The supplier is called only when
        /// the IsBookingLive setting is '1'; otherwise a failure is logged and an empty string is
        /// returned. Booking logs are copied to the file booking when IsSaveBookingLogs is '1'.
        /// </summary>
        public string Book(HotelBookingEngine.HotelBookRQ BookRequest)
        {

            string strResponse = string.Empty;

            string strBookRS = string.Empty;
            this.traceid = BookRequest.TraceId;
            bool status = false;
            #region request
            if (getCredentials(BookRequest.AgentSupplierMapping))
            {

                string strBookRQ = string.Empty;
                try
                {
                    strBookRQ = GetBookingRQ(BookRequest);
                    Audit.SaveXml("W2M/Booking/RQ_" + traceid, MaskCredentials(strBookRQ), "");

                }
                catch (Exception ex)
                {
                    Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "error while generating book request: Exception - " + ex.Message, ex.ToString(), "W2M", false);


                }
                #endregion

                #region BookingRS
                // The conditions short-circuit left to right, so an empty request or a non-live
                // setting skips the supplier call and leaves strBookRS empty.
                if (!string.IsNullOrEmpty(strBookRQ) && Convert.ToString(ConfigurationManager.AppSettings["IsBookingLive"]) == "1"  && GetSupplierRS(strBookRQ, "booktransactions.asmx", ref strBookRS))
                {
                    try
                    {
                        strResponse = GetBookingRS(strBookRS, BookRequest, ref status);
                        Audit.Add(traceid, EventType.Book.ToString(), "successfull supplier interation", string.Empty, "W2M", true, MaskCredentials(strBookRQ), strBookRS, 0, 0);
                        // The booking detail records status as the text 'True' or 'False' set by
                        // GetBookingRS.
                        Audit.InsertBookingDetail(BookRequest.FileBookingId, BookRequest.TraceId, "W2M", BookRequest.Agent.UserName, status.ToString(), MaskCredentials(strBookRQ), strBookRS,Common.Serialize( BookRequest), strResponse, "W2M");
                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, EventType.Book.ToString(), "exception while parsing response: Exception- " + ex.Message, ex.ToString(), "W2M", false, MaskCredentials(strBookRQ), "", 0, 0);
                        Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "exception while parsing booking response: Exception - " + ex.Message, ex.ToString() + " | Request:-" + MaskCredentials(strBookRQ), "W2M", false);


                    }
                }
                else
                {
                    Audit.Add(traceid, EventType.Book.ToString(), "exception while supplier booking interation", string.Empty, "W2M", false, MaskCredentials(strBookRQ), strBookRS, 0, 0);
                    Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "exception while supplier booking interation", "Request:-" + MaskCredentials(strBookRQ) + " Response:-" + strBookRS, "W2M", false);


                }
              
                // Saved even when the supplier was not called, in which case the body is empty.
                Audit.SaveXml("W2M/Booking/RS_" + traceid, strBookRS, "");
                if (Convert.ToString(ConfigurationManager.AppSettings["IsSaveBookingLogs"]) == "1")
                Audit.CopyLogsByTraceId(traceid, BookRequest.FileBookingId, "W2M");
            }
            else
            {
                Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "Credentials Not Found", "", "W2M", false);


            }
            #endregion
            return strResponse;
        }
        /// <summary>
        /// Parse W2M Booking response
        /// </summary>
        #region BookingRS
        private string GetBookingRS(string BookingRS, HotelBookingEngine.HotelBookRQ BookingRQ, ref bool status)
        {
            string strResponse = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                if (!string.IsNullOrEmpty(BookingRS))
                    doc.LoadXml(BookingRS);
                HotelBookingEngine.HotelBookRS response = new HotelBookingEngine.HotelBookRS();
                // A Reservation with a Locator attribute is the only success signal; the locator
                // becomes SupplierRef. An empty response leaves the document without a root,
                // SelectSingleNode returns null and the result stays Fail.
                XmlNode node = doc.SelectSingleNode("HotelBookingResponse/BookingRS/Reservations/Reservation");
                response.FileBookingId = BookingRQ.FileBookingId;
                response.Status = "Fail";
                if (node != null && node.Attributes["Locator"] != null)
                {
                    try
                    {
                        response.SupplierRef = node.Attributes["Locator"].Value;
                        status = true;
                        response.Status = "Success";
                    }
                    catch (Exception ex)
                    {
                        Audit.HotelBookingLog(traceid, EventType.Book.ToString(), ex.Message, ex.ToString(), "W2M", false);


                    }
                }
                strResponse = Common.Serialize(response);
            }
            catch (Exception ex)
            {
                Audit.HotelBookingLog(traceid, EventType.Book.ToString(), ex.Message, ex.ToString(), "W2M", false);


            }
            return strResponse;
        }
        #endregion
        #region BookingRQ
        /// <summary>
        /// Builds the booking envelope from the guest lists and the saved booking-rules response,
        /// which supplies BookingCode and the nett price. The saved text has the envelope prefix,
        /// namespace and closing tags removed so the un-namespaced XPath matches; LoadXml throws if
        /// nothing was saved.
        /// </summary>
        private string GetBookingRQ(HotelBookingEngine.HotelBookRQ BookRequest)
        { 
            string pCheckRateRS = Audit.FetchHotelXml("W2M/Booking/CheckRates_RS_" + BookRequest.TraceId, "");
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(pCheckRateRS.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>", "")
                .Replace(" xmlns=\"http://www.juniper.es/webservice/2007/\"", "")
                .Replace("</soap:Body></soap:Envelope>", ""));
            StringBuilder strRequest = new StringBuilder();
            strRequest.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns = \"http://www.juniper.es/webservice/2007/\" ><soapenv:Header/> <soapenv:Body>");
            strRequest.Append("<HotelBooking>");
            strRequest.Append("<HotelBookingRQ Version=\"1.1\" Language=\"en\">");
            strRequest.Append("<Login Password = '" + _password + "' Email = '" + _userName + "' />");
            strRequest.Append("<Paxes>");
            // Pax ids run across all rooms: each room's adults, then its children.
            int count = 0;
            foreach (RoomInfo rooms in BookRequest.Rooms)
            {
                int h = 0;
                foreach (Paxinfo Adult in rooms.Adults)
                {
                    count++;
                    strRequest.Append("<Pax IdPax=\"" + count.ToString() + "\">");
                    strRequest.Append("<Name>" + EscapeXml(Adult.FirstName) + "</Name>");
                    strRequest.Append("<Surname>" + EscapeXml(Adult.LastName) + "</Surname>");
                    // Only the first adult of each room carries Country and Nationality.
                    if (h == 0)
                    {
                        strRequest.Append("<Country>"+ EscapeXml(BookRequest.GeneralInfo.ClientCountry) +"</Country>");
                        strRequest.Append("<Nationality>"+ EscapeXml(BookRequest.GeneralInfo.ClientNationality.Replace("UK", "GB")) + "</Nationality>");
                    }
                    h++;
                    strRequest.Append("</Pax>");
                    
                }
                // Children are written only when the list exists and TotalChild is positive; each
                // child pax carries Age before the name.
                if (rooms.Childs!=null && rooms.TotalChild > 0)
                {
                    foreach (Paxinfo Child in rooms.Childs)
                    {
                        count++;
                        strRequest.Append("<Pax IdPax=\"" + count.ToString() + "\">");
                        strRequest.Append("<Age>" + EscapeXml(Child.Age) + "</Age>");
                        strRequest.Append("<Name>" + EscapeXml(Child.FirstName) + "</Name>");
                        strRequest.Append("<Surname>" + EscapeXml(Child.LastName) + "</Surname>");
                        strRequest.Append("</Pax>");

                    }
                }
            }
            strRequest.Append("</Paxes>");
            strRequest.Append("<Holder>");
            // Pax 1, the first adult of the first room, is the booking holder.
            strRequest.Append("<RelPax IdPax=\"1\"/>");
            strRequest.Append("</Holder>");
            strRequest.Append("<ExternalBookingReference>" + EscapeXml(BookRequest.FileBookingId) + "</ExternalBookingReference>");
            strRequest.Append("<Elements>");
            strRequest.Append("<HotelElement>");
            // BookingCode comes from the first HotelOption of the saved rules response; a missing
            // node throws here.
            strRequest.Append("<BookingCode>" + EscapeXml(doc.SelectSingleNode("HotelBookingRulesResponse/BookingRulesRS/Results/HotelResult/HotelOptions/HotelOption/BookingCode").InnerText) + "</BookingCode>");
            strRequest.Append("<RelPaxesDist>");
            // Renumbering from 1 by TotalAdult + TotalChild per room matches the Pax ids above
            // when those totals equal the list lengths. Example: rooms of 2+0 and 1+1 give RelPax
            // 1,2 and 3,4.
            count = 0;
            foreach (RoomInfo rooms in BookRequest.Rooms)
            {
                strRequest.Append("<RelPaxDist>");
                strRequest.Append("<RelPaxes>");
                for (int j = 1; j <= (rooms.TotalAdult + rooms.TotalChild); j++)
                {
                    count++;
                    strRequest.Append("<RelPax IdPax=\"" + count.ToString() + "\"/>");
                }
                strRequest.Append("</RelPaxes>");
                strRequest.Append("</RelPaxDist>");
            }
            strRequest.Append("</RelPaxesDist>");
            strRequest.Append("<HotelBookingInfo Start=\"" + BookRequest.StayDateRange.Start.ToString("yyyy-MM-dd") + "\" End=\"" + BookRequest.StayDateRange.End.ToString("yyyy-MM-dd") + "\">");
            // The hotel code comes from the third-from-last segment of RoomTypeCode, as in
            // CheckRatesRQ.
            strRequest.Append("<HotelCode>" + EscapeXml(BookRequest.Accommodation.RoomTypeCode.Split('^')[0].Split('|')[BookRequest.Accommodation.RoomTypeCode.Split('^')[0].Split('|').Length - 3]) + "</HotelCode>");
            strRequest.Append("<Price>");
            // Minimum and Maximum are both the nett price from the rules response, which pins the
            // accepted price to that amount.
            strRequest.Append(" <PriceRange Minimum='" + EscapeXml(doc.SelectSingleNode("HotelBookingRulesResponse/BookingRulesRS/Results/HotelResult/HotelOptions/HotelOption/PriceInformation/Prices/Price/TotalFixAmounts/@Nett").Value) + "' Maximum='" + EscapeXml(doc.SelectSingleNode("HotelBookingRulesResponse/BookingRulesRS/Results/HotelResult/HotelOptions/HotelOption/PriceInformation/Prices/Price/TotalFixAmounts/@Nett").Value) + "' Currency='" + EscapeXml(BookRequest.GeneralInfo.RequestedCurrency) + "'/>");
            strRequest.Append("</Price>");
            strRequest.Append("</HotelBookingInfo>");
            strRequest.Append("</HotelElement>");
            strRequest.Append("</Elements>");
            strRequest.Append("<AdvancedOptions>");
            strRequest.Append("<UseCurrency>" + (BookRequest.GeneralInfo.RequestedCurrency == "EUR" || BookRequest.GeneralInfo.RequestedCurrency == "GBP" || BookRequest.GeneralInfo.RequestedCurrency == "USD" ? BookRequest.GeneralInfo.RequestedCurrency : "GBP") + "</UseCurrency>");
            strRequest.Append("</AdvancedOptions>");
            strRequest.Append("</HotelBookingRQ>");
            strRequest.Append("</HotelBooking>");
            strRequest.Append("</soapenv:Body>");
            strRequest.Append("</soapenv:Envelope>");
            return strRequest.ToString();
        }
        #endregion
        #endregion
        #endregion

        #region Cancel Booking
        /// <summary>
        /// Cancels the reservation whose locator is CancelRequest.SupplierRef and returns a
        /// serialised HotelCancelRQRS. A failed supplier call returns an empty string, and an
        /// exception returns its message.
        /// </summary>
        public string CancelBookingRQRS(HotelCancelRQRS CancelRequest)
        {
            string cancelRS = string.Empty;

            this.traceid = CancelRequest.TraceId;
            string strResponse = string.Empty;
            try
            {
                if (getCredentials(CancelRequest.AgentSupplierMapping))
                {
                    StringBuilder cancelRQ = new StringBuilder();
                    cancelRQ.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns = \"http://www.juniper.es/webservice/2007/\" ><soapenv:Header/> <soapenv:Body>");
                    cancelRQ.Append("<CancelBooking>");
                    cancelRQ.Append("<CancelRQ Version='1.2' Language='en'>");
                    cancelRQ.Append("<Login Password = '" + _password + "' Email = '" + _userName + "' />");
                    cancelRQ.Append("<CancelRequest ReservationLocator='" + EscapeXml(CancelRequest.SupplierRef) + "'/>");
                    cancelRQ.Append("</CancelRQ>");
                    cancelRQ.Append("</CancelBooking>");
                    cancelRQ.Append("</soapenv:Body>");
                    cancelRQ.Append("</soapenv:Envelope>");
                    Audit.SaveXml("W2M/Cancel/RQ_" + traceid, MaskCredentials(cancelRQ.ToString()), "");

                    if (GetSupplierRS(cancelRQ.ToString(), "booktransactions.asmx", ref cancelRS))
                    {
                        try
                        {
                            Audit.SaveXml("W2M/Cancel/RS_" + traceid, cancelRS, "");


                            // Logs are copied before the response is parsed, so they are copied
                            // even when parsing fails.
                            if(Convert.ToString(ConfigurationManager.AppSettings["IsSaveBookingLogs"]) == "1")
                            Audit.CopyLogsByTraceId(traceid, CancelRequest.FileBookingId, "W2M");
                            XmlDocument doc = new XmlDocument { XmlResolver = null };
                            doc.LoadXml(cancelRS);
                            XmlNode nodeChild = doc.SelectSingleNode("CancelBookingResponse/BookingRS/Warnings");
                            HotelCancelRQRS cancel = new HotelCancelRQRS();

                            cancel.TraceId = CancelRequest.TraceId;

                            // Without a Warnings element only TraceId is set on the result.
                            if (nodeChild != null)
                            {

                                cancel.CancelId = CancelRequest.SupplierRef;
                                // CancelStatus is Confirmed when BookingCodeState reads CAC or CAN
                                // in any case, and Fail otherwise.
                                cancel.CancelStatus = (nodeChild.SelectSingleNode("CancelInfo/BookingCodeState").InnerText.ToUpper() == "CAC" || nodeChild.SelectSingleNode("CancelInfo/BookingCodeState").InnerText.ToUpper() == "CAN") ? "Confirmed" : "Fail";
                            }
                            strResponse = Common.Serialize(cancel);
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.CancellationPolicy.ToString(), ex.Message, ex.ToString(), "W2M", false, "", "", 0, 0);

                        }
                    }

                }
                else Core.Audit.Add(traceid, Core.EventType.CancellationPolicy.ToString(), "Credentials Not Found", "", "W2M", false, "", "", 0, 0);
            }
            catch (Exception ex)
            {
                strResponse = ex.Message;
            }

            return strResponse;
        }
        #endregion
        #region http Methods
        /// <summary>
        /// Posts pRequest to the base URL plus pURL and returns true with the stripped body in
        /// pResponse. Only a gzip Content-Encoding header triggers decompression. The SOAP prefix,
        /// default namespace and closing tags are removed by exact text replacement so callers can
        /// use un-namespaced XPath; a body whose prefix text differs keeps its envelope.
        /// </summary>
        private bool GetSupplierRS(string pRequest, string pURL, ref string pResponse)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(HotelActionURL + pURL));
                request.ContentType = "text/xml;charset=utf-8";
                request.Method = "POST";
                request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate");
                byte[] byteRQ = System.Text.Encoding.UTF8.GetBytes(pRequest);
                // The using block disposes the request stream before GetResponse is called.
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(byteRQ, 0, byteRQ.Length);
                    stream.Close();
                }
                using (HttpWebResponse hWebRes = (HttpWebResponse)request.GetResponse())
                {
                    StreamReader sr;
                    if (hWebRes.Headers.Get("Content-Encoding") != null && hWebRes.Headers.Get("Content-Encoding").ToLower() == "gzip")
                        sr = new StreamReader(new System.IO.Compression.GZipStream(hWebRes.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress));
                    else
                        sr = new StreamReader(hWebRes.GetResponseStream());
                    pResponse = sr.ReadToEnd().Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>", "").Replace("xmlns=\"http://www.juniper.es/webservice/2007/\"", "").Replace("</soap:Body></soap:Envelope>","");
                    // Supplier errors arrive as a normal HTTP response. They are detected by
                    // content, and false is returned while the body is still passed back through
                    // pResponse for auditing.
                    if (pResponse.Contains("<Errors><Error") || pResponse.Contains("Application system exception."))
                        return false;
                }
            }
            catch (Exception ex)
            {
                // Transport errors and non-success HTTP status codes, for which GetResponse
                // throws, become a serialised error in pResponse.
                pResponse = Audit.SerializeError(ex.Message, traceid);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same post and stripping as GetSupplierRS, but returns the body directly with no check
        /// for error markers and returns an empty string on any exception; CollectHotels does the
        /// filtering for the batched search tasks.
        /// </summary>
        private string httpPost(string pRequest, string pURL)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(HotelActionURL + pURL));
                request.ContentType = "text/xml;charset=utf-8";
                request.Method = "POST";
                request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate");
                byte[] byteRQ = System.Text.Encoding.UTF8.GetBytes(pRequest);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(byteRQ, 0, byteRQ.Length);
                    stream.Close();
                }
                using (HttpWebResponse hWebRes = (HttpWebResponse)request.GetResponse())
                {
                    StreamReader sr;
                    if (hWebRes.Headers.Get("Content-Encoding") != null && hWebRes.Headers.Get("Content-Encoding").ToLower() == "gzip")
                        sr = new StreamReader(new System.IO.Compression.GZipStream(hWebRes.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress));
                    else
                        sr = new StreamReader(hWebRes.GetResponseStream());

                    return sr.ReadToEnd().Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>", "").Replace("xmlns=\"http://www.juniper.es/webservice/2007/\"", "").Replace("</soap:Body></soap:Envelope>", "");


                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        #endregion


        #region CurrencyCode

        /// <summary>
        /// Maps numeric currency ids to display names; unlisted ids give an empty string.
        /// </summary>
        private string GetCurrencyCode(string pCurrencyId)
        {
            string currencycode = string.Empty;
            switch (pCurrencyId)
            {
                case "1":
                    currencycode = "Sterling";
                    break;
                case "2":
                    currencycode = "USD";
                    break;
                case "3":
                    currencycode = "Euro";
                    break;
                case "19":
                    currencycode = "Thai Bhat";
                    break;
                case "5":
                    currencycode = "Australian Dollars";
                    break;
            }
            return currencycode;
        }
        /// <summary>
        /// Inverse of GetCurrencyCode that also accepts GBP and EUR; unlisted input gives an empty
        /// string.
        /// </summary>
        private string GetCurrencyId(string pCurrencyCode)
        {
            string currencyId = string.Empty;
            switch (pCurrencyCode)
            {
                case "Sterling":
                case "GBP":
                    currencyId = "1";
                    break;
                case "USD":
                    currencyId = "2";
                    break;
                case "Euro":
                case "EUR":
                    currencyId = "3";
                    break;
                case "Thai Bhat":
                    currencyId = "19";
                    break;
                case "Australian Dollars":
                    currencyId = "5";
                    break;
            }
            return currencyId;
        }

        #endregion
        #region DisplayName

        /// <summary>
        /// Maps three-letter description type codes to display words; unknown codes give an empty
        /// string.
        /// </summary>
        private string GetDescriptionType(string Type)
        {
            string display = string.Empty;
            switch (Type)
            {
                case "SHT":
                    display = "Short";
                    break;
                case "LNG":
                    display = "Long";
                    break;
                case "ROO":
                    display = "Room";
                    break;
                case "SPT":
                    display = "Sport";
                    break;
                case "ZNE":
                    display = "Zone";
                    break;
                case "OTH":
                    display = "Other";
                    break;
            }
            return display;
        }
        #endregion
        private bool getCredentials(List<AgentSupplierMapping> AgentSupplierMapping)
        {
            return true;
        }
        /// <summary>
        /// Encodes the nett total, the currency and the literal placeholder 'supplierdeadline',
        /// joined by '|'; CheckRatesRS decodes it to compare the nett total and replaces the
        /// placeholder with the real deadline.
        /// </summary>
        private string GetInfo(string total, string currency)
        {
            return HotelBookingEngine.EncryptDecryptData.Encode(total + '|' + currency + '|' + "supplierdeadline");
        }
        /// <summary>
        /// Masks only the exact pattern written by the request builders here, with spaces around
        /// '=' and single quotes; text with other spacing passes through unchanged.
        /// </summary>
        private string MaskCredentials(string xml)
        {
            return string.IsNullOrEmpty(xml) ? xml : xml.Replace("Password = '" + _password + "'", "Password = '****'");
        }
        /// <summary>
        /// Null becomes an empty string through Convert.ToString; otherwise SecurityElement.Escape
        /// turns &lt;, &gt;, &amp;, double quote and apostrophe into entities, so values stay valid
        /// in element text and in the single- or double-quoted attributes built here. Example:
        /// A&amp;B becomes A&amp;amp;B.
        /// </summary>
        private static string EscapeXml(object value)
        {
            string text = Convert.ToString(value);
            return string.IsNullOrEmpty(text) ? text : SecurityElement.Escape(text);
        }
    }
}
