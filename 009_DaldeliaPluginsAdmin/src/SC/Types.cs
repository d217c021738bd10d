using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Daldelia.Plugins.Admin.SC
{
    [GeneratedCode("System.Xml", "2.0.50727.1434")]
    [Serializable]
    [XmlType(Namespace = "http://subtitles.example/doc/")]
    public enum SubtitleFilter
    {
        NewSubtitles,
        Search,
    }

    [GeneratedCode("System.Xml", "2.0.50727.1434")]
    [Serializable]
    [XmlType(Namespace = "http://subtitles.example/doc/")]
    public enum PaymentType
    {
        PayPalDonation,
    }

    [GeneratedCode("System.Xml", "2.0.50727.1434")]
    [Serializable]
    [XmlType(Namespace = "http://subtitles.example/doc/")]
    public enum PaymentStatus
    {
        Accepted,
        Rejected,
    }

    [GeneratedCode("System.Xml", "2.0.50727.1434")]
    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://subtitles.example/doc/")]
    public class PaymentDetails
    {
        public decimal GAmount { get; set; }

        public string GCurr { get; set; }

        public decimal NAmount { get; set; }

        public string NCurr { get; set; }

        public DateTime TranDate { get; set; }
    }
}
