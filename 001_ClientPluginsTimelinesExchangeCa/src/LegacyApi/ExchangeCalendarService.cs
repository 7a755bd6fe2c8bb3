/*
 * Sends one EWS FindItem request per call for the mailbox's default calendar and turns the SOAP
 * reply into CalendarItemType objects. The envelope is built as an XDocument and posted
 * synchronously with WebClient. The reply must hold exactly one FindItemResponseMessage whose
 * ResponseClass is Success before its CalendarItem elements are mapped. Nothing is kept between
 * calls.
 */
using System.Net;
using System.Text;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>
    /// Reads the default calendar of an Exchange mailbox through EWS (FindItem with a calendar view),
    /// with basic authentication, at EXCHANGE_EWS_URL.
    /// </summary>
    public static class ExchangeCalendarService
    {
        /// <summary>
        /// These full names must match the server's, because the reply is searched with Descendants
        /// and Element by namespace plus local name.
        /// </summary>
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

        /// <summary>
        /// Read on every call, so changing EXCHANGE_EWS_URL redirects later requests; when it is
        /// unset, the Office 365 endpoint is used.
        /// </summary>
        private static string EwsUrl =>
            Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx";

        public static List<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            // A CalendarView returns the occurrences of recurring meetings that fall inside the
            // range, not their masters. Both bounds are converted to UTC and written with a
            // literal Z, so a local 09:00 on a UTC+2 machine is sent as 07:00:00Z.
            var request = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XAttribute(XNamespace.Xmlns + "t", Types),
                new XAttribute(XNamespace.Xmlns + "m", Messages),
                new XElement(Soap + "Header", new XElement(Types + "RequestServerVersion", new XAttribute("Version", "Exchange2013"))),
                new XElement(Soap + "Body",
                    new XElement(Messages + "FindItem", new XAttribute("Traversal", "Shallow"),
                        new XElement(Messages + "ItemShape", new XElement(Types + "BaseShape", "AllProperties")),
                        new XElement(Messages + "CalendarView",
                            new XAttribute("StartDate", from.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")),
                            new XAttribute("EndDate", to.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"))),
                        new XElement(Messages + "ParentFolderIds", new XElement(Types + "DistinguishedFolderId", new XAttribute("Id", "calendar")))))));

            // UploadString posts the body and throws WebException for a non-success status such as
            // 401, before any XML is parsed.
            using var client = new WebClient();
            client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            client.Encoding = Encoding.UTF8;
            var response = XDocument.Parse(client.UploadString(EwsUrl, request.ToString()));

            // Single throws when the reply has no FindItemResponseMessage or has more than one.
            var message = response.Descendants(Messages + "FindItemResponseMessage").Single();
            if ((string)message.Attribute("ResponseClass") != "Success")
                throw new InvalidOperationException("EWS FindItem failed: " + (string)message.Element(Messages + "MessageText"));

            // Start and End must be present, because the explicit DateTime casts throw on a
            // missing element. A missing IsAllDayEvent counts as false, and missing Categories
            // stay null.
            return message.Descendants(Types + "CalendarItem").Select(item => new CalendarItemType
            {
                ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
                Subject = (string)item.Element(Types + "Subject"),
                Start = (DateTime)item.Element(Types + "Start"),
                End = (DateTime)item.Element(Types + "End"),
                IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false,
                Location = (string)item.Element(Types + "Location"),
                Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(s => s.Value).ToArray(),
            }).ToList();
        }
    }
}
