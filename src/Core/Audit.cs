/*
 * Keeps the engine's records as plain files under a Logs folder beside the program. The XML store
 * saves a text under a key, reads it back and tests for it, and all three go through XmlPath, so a
 * key written with a folder is found only with that same folder. Add and HotelBookingLog build an
 * entry through Record and Append it to the trace's own log file under one lock.
 * InsertBookingDetail writes one file per booking id. CopyLogsByTraceId then gathers a supplier's
 * stored XML for that trace beside it, in a folder of the same name.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace Core
{
    /// <summary>
    /// The audit and XML store, on plain files under one log folder beside the running program.
    /// Keys such as "W2M/Search/RS_traceid" are relative paths. The last string argument of the
    /// XML calls names another root folder; empty means the log folder.
    /// </summary>
    public static class Audit
    {
        /// <summary>
        /// AppContext.BaseDirectory is the program's own folder, so this location does not depend
        /// on the working directory.
        /// </summary>
        private static readonly string LogFolder = Path.Combine(AppContext.BaseDirectory, "Logs");
        /// <summary>
        /// One lock guards every append in this process; it does not order writes that come from
        /// other processes.
        /// </summary>
        private static readonly object LogLock = new object();

        #region XML store
        /// <summary>
        /// The key's subfolders are created as needed. An existing file is overwritten, and a null
        /// xml leaves an empty file.
        /// </summary>
        public static void SaveXml(string key, string xml, string folder)
        {
            string path = XmlPath(key, folder);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, xml ?? string.Empty);
        }

        /// <summary>
        /// A missing file gives an empty string, the same as a saved empty text, so only IsExist
        /// tells the two apart.
        /// </summary>
        public static string FetchHotelXml(string key, string folder)
        {
            string path = XmlPath(key, folder);
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public static bool IsExist(string key, string folder)
        {
            return File.Exists(XmlPath(key, folder));
        }

        /// <summary>
        /// For example, key "W2M/Search/RS_abc" with folder "" gives Logs/W2M/Search/RS_abc.xml
        /// under the program folder.
        /// </summary>
        private static string XmlPath(string key, string folder)
        {
            return Path.Combine(string.IsNullOrEmpty(folder) ? LogFolder : folder, key + ".xml");
        }
        #endregion

        #region Logs
        /// <summary>
        /// Request and response go in as text nodes, so XML bodies are stored escaped inside the
        /// entry rather than as child elements.
        /// </summary>
        public static void Add(string traceId, string eventType, string message, string detail, string supplier, bool success, string request, string response, int supplierCount, int parsedCount)
        {
            Append(traceId, Record("Audit", traceId, eventType, message, detail, supplier, success,
                new XAttribute("SupplierCount", supplierCount), new XAttribute("ParsedCount", parsedCount),
                new XElement("Request", request), new XElement("Response", response)));
        }

        public static void HotelBookingLog(string traceId, string eventType, string message, string detail, string supplier, bool success)
        {
            Append(traceId, Record("BookingLog", traceId, eventType, message, detail, supplier, success));
        }

        /// <summary>
        /// A null message or detail leaves an empty element, and a null trace id, event or supplier
        /// becomes an empty attribute. The extra items follow Detail in the order given.
        /// </summary>
        private static XElement Record(string name, string traceId, string eventType, string message, string detail, string supplier, bool success, params object[] more)
        {
            return new XElement(name, new XAttribute("Time", DateTime.Now.ToString("o")), new XAttribute("TraceId", traceId ?? string.Empty),
                new XAttribute("Event", eventType ?? string.Empty), new XAttribute("Supplier", supplier ?? string.Empty), new XAttribute("Success", success),
                new XElement("Message", message), new XElement("Detail", detail), more);
        }

        /// <summary>
        /// Appends one record a line to Logs/Audit/traceid.log.
        /// </summary>
        private static void Append(string traceId, XElement record)
        {
            // A null trace id makes the file name ".log".
            string path = Path.Combine(LogFolder, "Audit", traceId + ".log");
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, record.ToString(SaveOptions.DisableFormatting) + Environment.NewLine);
            }
        }
        #endregion

        #region Bookings
        /// <summary>
        /// Writing again under the same fileBookingId replaces the file. Only userName is replaced
        /// by empty when null; a null traceId, supplier, supplierName or status makes XAttribute
        /// throw ArgumentNullException.
        /// </summary>
        public static void InsertBookingDetail(string fileBookingId, string traceId, string supplier, string userName, string status, string supplierRQ, string supplierRS, string bookRQ, string bookRS, string supplierName)
        {
            string path = Path.Combine(LogFolder, "Bookings", fileBookingId + ".xml");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new XElement("Booking", new XAttribute("FileBookingId", fileBookingId), new XAttribute("TraceId", traceId),
                new XAttribute("Supplier", supplier), new XAttribute("SupplierName", supplierName), new XAttribute("UserName", userName ?? string.Empty),
                new XAttribute("Status", status), new XAttribute("Time", DateTime.Now.ToString("o")),
                new XElement("SupplierRQ", supplierRQ), new XElement("SupplierRS", supplierRS),
                new XElement("BookRQ", bookRQ), new XElement("BookRS", bookRS)).Save(path);
        }

        /// <summary>
        /// Copies every stored XML of the supplier whose name holds the trace id into
        /// Logs/Bookings/fileBookingId, keeping the paths below the supplier's folder.
        /// </summary>
        public static void CopyLogsByTraceId(string traceId, string fileBookingId, string supplier)
        {
            // The supplier names a folder directly under Logs, the first segment of keys such as
            // "W2M/Search/RS_traceid"; when there is no such folder, nothing is copied.
            string source = Path.Combine(LogFolder, supplier);
            if (!Directory.Exists(source))
                return;
            // The trace id may stand anywhere in the file name, and all subfolders are searched.
            // An empty trace id gives "**.xml" and copies every XML of the supplier.
            foreach (string file in Directory.GetFiles(source, "*" + traceId + "*.xml", SearchOption.AllDirectories))
            {
                // For booking FB1, Logs/W2M/Search/RS_abc.xml lands at
                // Logs/Bookings/FB1/Search/RS_abc.xml, a folder beside the FB1.xml that
                // InsertBookingDetail writes.
                string target = Path.Combine(LogFolder, "Bookings", fileBookingId, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Overwriting lets the copy run again for the same booking.
                File.Copy(file, target, true);
            }
        }
        #endregion

        /// <summary>
        /// Gives the message as one unindented ErrorRS element; deserialising that text as any
        /// other reply type throws.
        /// </summary>
        public static string SerializeError(string message, string traceId)
        {
            return new XElement("ErrorRS", new XElement("TraceId", traceId), new XElement("Message", message)).ToString(SaveOptions.DisableFormatting);
        }
    }
}
