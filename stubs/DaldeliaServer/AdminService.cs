// Part of the DaldeliaServer stand-in: the admin operations of 009's SC proxy (the Subtitles and Payments
// pages), computed from the same Store: subtitles by status, publisher, IMDb id, season and episode, and the
// payment elements (id, type, status Pending|Accepted|Rejected, created, username, data; a settled one also
// keeps its amounts, transaction date and comment). Every operation refuses the empty session.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Daldelia.Common.Types;

namespace DaldeliaServer
{
    internal partial class SubtitlesService
    {
        /// <summary>
        /// NewSubtitles: the unreviewed (PartiallyAuthorised) subtitles. Search: those meeting every criterion
        /// given as "Name=value" (Username, IMDb, SubtitleStatus as "0;32;", Season, Episode; an empty season or
        /// episode is no criterion). Newest first, at most maxResults, as one table keyed by ID_Subtitle.
        /// </summary>
        public XElement[] GetSubtitleData(Request request)
        {
            if (request.Guid("session") == Guid.Empty)
                return Failed("Invalid session");

            IEnumerable<XElement> found = _store.Subtitles;
            if (request.String("filter") == "NewSubtitles")
                found = found.Where(s => Store.Status(s) == SubtitleStatus.PartiallyAuthorised);
            else
                foreach (var parameter in request.Array("parameters"))
                {
                    var name = parameter.Split('=')[0];
                    var value = parameter.Substring(name.Length + 1).Trim();
                    switch (name)
                    {
                        case "Username":
                            found = found.Where(s => Store.Same((string)s.Attribute("username"), value));
                            break;
                        case "IMDb":
                            found = found.Where(s => Store.Same((string)s.Attribute("imdb"), value));
                            break;
                        case "SubtitleStatus":
                            var statuses = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(v => (SubtitleStatus)byte.Parse(v, CultureInfo.InvariantCulture)).ToList();
                            found = found.Where(s => statuses.Contains(Store.Status(s)));
                            break;
                        case "Season":
                        case "Episode":
                            if (value.Length > 0)
                                found = found.Where(s => (int?)s.Attribute(name.ToLowerInvariant()) == int.Parse(value, CultureInfo.InvariantCulture));
                            break;
                        default:
                            return Failed("Unknown criterion: " + name);
                    }
                }

            var table = new DataTable("Subtitles");
            table.Columns.Add("ID_Subtitle", typeof(Guid));
            foreach (var column in new[] { "Title", "IMDb", "Season", "Episode", "Language", "Status", "Username", "Created" })
                table.Columns.Add(column, column == "Season" || column == "Episode" ? typeof(int) : column == "Created" ? typeof(DateTime) : typeof(string));
            foreach (var s in found.OrderByDescending(s => (DateTime)s.Attribute("created")).Take(request.Int("maxResults") ?? 0))
                table.Rows.Add((Guid)s.Attribute("id"), (string)_store.Title((string)s.Attribute("imdb")).Attribute("name"), (string)s.Attribute("imdb"),
                    (object)(int?)s.Attribute("season") ?? DBNull.Value, (object)(int?)s.Attribute("episode") ?? DBNull.Value,
                    (string)s.Attribute("language"), Store.Status(s).ToString(), (string)s.Attribute("username"), (DateTime)s.Attribute("created"));

            return new[] { Request.Result(true), DataSet("ds", table) };
        }

        /// <summary>
        /// The pending payments of the type (ID_Payment, Created, Username, Data) and the date of the earliest,
        /// from which the payment service's transactions are to be searched.
        /// </summary>
        public XElement[] GetPendingPayments(Request request)
        {
            if (request.Guid("session") == Guid.Empty)
                return Failed("Invalid session");

            var pending = Payments.Where(p => (string)p.Attribute("type") == request.String("type") && (string)p.Attribute("status") == "Pending")
                .OrderBy(p => (DateTime)p.Attribute("created")).ToList();
            var table = new DataTable("Payments");
            table.Columns.Add("ID_Payment", typeof(Guid));
            table.Columns.Add("Created", typeof(DateTime));
            table.Columns.Add("Username", typeof(string));
            table.Columns.Add("Data", typeof(string));
            foreach (var p in pending)
                table.Rows.Add((Guid)p.Attribute("id"), (DateTime)p.Attribute("created"), (string)p.Attribute("username"), (object)(string)p.Attribute("data") ?? DBNull.Value);

            return new[]
            {
                Request.Result(true),
                DataSet("ds", table),
                Request.Value("lastStartDate", pending.Select(p => (DateTime?)p.Attribute("created")).FirstOrDefault())
            };
        }

        /// <summary>
        /// Settles a pending payment as Accepted (with the amounts and date of its transaction) or Rejected.
        /// </summary>
        public XElement[] UpdatePayment(Request request)
        {
            if (request.Guid("session") == Guid.Empty)
                return Failed("Invalid session");

            var id = request.Guid("paymentId");
            var payment = Payments.FirstOrDefault(p => (Guid)p.Attribute("id") == id);
            if (payment == null)
                return Failed("Payment not found");
            if ((string)payment.Attribute("status") != "Pending")
                return Failed("Payment is already settled");

            var status = request.String("status");
            var details = request.Part("details");
            if (status == "Accepted")
            {
                if (details == null)
                    return Failed("Missing payment details");
                foreach (var name in new[] { "GAmount", "GCurr", "NAmount", "NCurr", "TranDate" })
                    payment.SetAttributeValue(name, details.String(name));
            }
            payment.SetAttributeValue("status", status);
            payment.SetAttributeValue("comment", request.String("comment"));
            _store.Save();
            return new[] { Request.Result(true) };
        }

        private IEnumerable<XElement> Payments
        {
            get { return _store.Root.Elements("payment"); }
        }

        /// <summary>
        /// A DataSet answer as the client's XmlSerializer reads it: its schema, then its diffgram.
        /// </summary>
        private static XElement DataSet(string name, DataTable table)
        {
            var data = new DataSet();
            data.Tables.Add(table);
            var schema = new StringWriter();
            var diffgram = new StringWriter();
            data.WriteXmlSchema(schema);
            data.WriteXml(diffgram, XmlWriteMode.DiffGram);
            return new XElement(Ns + name, XElement.Parse(schema.ToString()), XElement.Parse(diffgram.ToString()));
        }
    }
}
