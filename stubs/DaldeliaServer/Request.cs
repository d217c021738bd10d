// Part of the DaldeliaServer stand-in: reads the parameters of one document/literal call and writes the
// elements of its answer the way .NET's XmlSerializer reads them on the client.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;

namespace DaldeliaServer
{
    internal class Request
    {
        public static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        private readonly XElement _call;

        public Request(XElement call)
        {
            _call = call;
        }

        private XElement Get(string name)
        {
            var element = _call.Element(SubtitlesService.Ns + name);
            return element == null || (bool?)element.Attribute(Xsi + "nil") == true ? null : element;
        }

        public string String(string name)
        {
            var element = Get(name);
            return element == null ? null : element.Value;
        }

        public Guid Guid(string name)
        {
            var value = String(name);
            return string.IsNullOrEmpty(value) ? System.Guid.Empty : new Guid(value);
        }

        public int? Int(string name)
        {
            return (int?)Get(name);
        }

        public bool Bool(string name)
        {
            return (bool?)Get(name) ?? false;
        }

        /// <summary>
        /// The item values of an array parameter; an absent array gives none.
        /// </summary>
        public string[] Array(string name)
        {
            var element = Get(name);
            return element == null ? new string[0] : element.Elements().Select(e => e.Value).ToArray();
        }

        /// <summary>
        /// The element of the operation's return value (named after the calling operation).
        /// </summary>
        public static XElement Result(object value, [CallerMemberName] string operation = null)
        {
            return Value(operation + "Result", value);
        }

        /// <summary>
        /// One answer element; null leaves it out, an XElement[] gives a structure or an array.
        /// </summary>
        public static XElement Value(string name, object value)
        {
            if (value == null)
                return null;
            if (value is XElement[])
                return new XElement(SubtitlesService.Ns + name, (XElement[])value);
            return new XElement(SubtitlesService.Ns + name, Text(value));
        }

        /// <summary>
        /// The items of an array, each named after the item type (string, SubtitleLanguage, ...).
        /// </summary>
        public static XElement[] Items(string itemName, IEnumerable values)
        {
            return values.Cast<object>().Select(value => Value(itemName, value)).ToArray();
        }

        private static string Text(object value)
        {
            if (value is bool)
                return XmlConvert.ToString((bool)value);
            if (value is DateTime)
                return XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
            if (value is float)
                return XmlConvert.ToString((float)value);
            if (value is double)
                return XmlConvert.ToString((double)value);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
