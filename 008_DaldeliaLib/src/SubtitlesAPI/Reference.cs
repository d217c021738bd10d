using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Daldelia.Lib.SubtitlesAPI
{
    /// <summary>
    /// Client proxy of the Daldelia SOAP service (document/literal, SOAP 1.1); the endpoint comes
    /// from the settings through DaldeliaSoap.
    /// </summary>
    [GeneratedCode("System.Web.Services", "2.0.50727.1434")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "DaldeliaSoap", Namespace = "http://subtitles.example/doc/")]
    public partial class Daldelia : global::Daldelia.Lib.DaldeliaSoap
    {
        public Daldelia()
        {
            this.Url = global::Daldelia.Lib.Properties.Settings.Default.Daldelia_Lib_SubtitlesAPI_SubtitlesAPI2;
        }

        [SoapDocumentMethod("http://subtitles.example/doc/LogIn6", RequestNamespace = "http://subtitles.example/doc/", ResponseNamespace = "http://subtitles.example/doc/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public Guid LogIn6(string username, string password, ClientInfo clientInfo, string[] args, out Guid userId, out string[] announcements, out SubtitleLanguage[] languages, out string[] usernames, out string error)
        {
            object[] results = this.Invoke("LogIn6", new object[] { username, password, clientInfo, args });
            userId = ((Guid)(results[1]));
            announcements = ((string[])(results[2]));
            languages = ((SubtitleLanguage[])(results[3]));
            usernames = ((string[])(results[4]));
            error = ((string)(results[5]));
            return ((Guid)(results[0]));
        }

        [SoapDocumentMethod("http://subtitles.example/doc/LogInAnonymous4", RequestNamespace = "http://subtitles.example/doc/", ResponseNamespace = "http://subtitles.example/doc/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public Guid LogInAnonymous4(ClientInfo clientInfo, string[] args, out string[] announcements, out string error)
        {
            object[] results = this.Invoke("LogInAnonymous4", new object[] { clientInfo, args });
            announcements = ((string[])(results[1]));
            error = ((string)(results[2]));
            return ((Guid)(results[0]));
        }

        [SoapDocumentMethod("http://subtitles.example/doc/LogOut", RequestNamespace = "http://subtitles.example/doc/", ResponseNamespace = "http://subtitles.example/doc/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool LogOut(Guid session, out string error)
        {
            object[] results = this.Invoke("LogOut", new object[] { session });
            error = ((string)(results[1]));
            return ((bool)(results[0]));
        }

        [SoapDocumentMethod("http://subtitles.example/doc/Register", RequestNamespace = "http://subtitles.example/doc/", ResponseNamespace = "http://subtitles.example/doc/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool Register(string username, string password, string email, out string error)
        {
            object[] results = this.Invoke("Register", new object[] { username, password, email });
            error = ((string)(results[1]));
            return ((bool)(results[0]));
        }

        [SoapDocumentMethod("http://subtitles.example/doc/FindIMDB", RequestNamespace = "http://subtitles.example/doc/", ResponseNamespace = "http://subtitles.example/doc/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool FindIMDB(string title, [XmlElement(IsNullable = true)] int? year, out IMDB[] imdbs, out string error)
        {
            object[] results = this.Invoke("FindIMDB", new object[] { title, year });
            imdbs = ((IMDB[])(results[1]));
            error = ((string)(results[2]));
            return ((bool)(results[0]));
        }

        [SoapDocumentMethod("http://subtitles.example/doc/GetDetailsByHash", RequestNamespace = "http://subtitles.example/doc/", ResponseNamespace = "http://subtitles.example/doc/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool GetDetailsByHash(Guid session, string videoHash, out IMDB imdb, out string error)
        {
            object[] results = this.Invoke("GetDetailsByHash", new object[] { session, videoHash });
            imdb = ((IMDB)(results[1]));
            error = ((string)(results[2]));
            return ((bool)(results[0]));
        }

        [SoapDocumentMethod("http://subtitles.example/doc/SearchSubtitles3", RequestNamespace = "http://subtitles.example/doc/", ResponseNamespace = "http://subtitles.example/doc/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool SearchSubtitles3(Guid session, string videoHash, string title, [XmlElement(IsNullable = true)] int? year, [XmlElement(IsNullable = true)] byte? season, [XmlElement(IsNullable = true)] int? episode, SubtitleLanguage[] languages, Genre[] genres, string videoFileName, string[] args, out Subtitle[] subtitles, out Release[] releases, out bool isLimited, out string error)
        {
            object[] results = this.Invoke("SearchSubtitles3", new object[] { session, videoHash, title, year, season, episode, languages, genres, videoFileName, args });
            subtitles = ((Subtitle[])(results[1]));
            releases = ((Release[])(results[2]));
            isLimited = ((bool)(results[3]));
            error = ((string)(results[4]));
            return ((bool)(results[0]));
        }

        [SoapDocumentMethod("http://subtitles.example/doc/GetDownloadTicket", RequestNamespace = "http://subtitles.example/doc/", ResponseNamespace = "http://subtitles.example/doc/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool GetDownloadTicket(Guid session, string plugin, string id, out string ticket, out short secondsDelay, out string error)
        {
            object[] results = this.Invoke("GetDownloadTicket", new object[] { session, plugin, id });
            ticket = ((string)(results[1]));
            secondsDelay = ((short)(results[2]));
            error = ((string)(results[3]));
            return ((bool)(results[0]));
        }

        [SoapDocumentMethod("http://subtitles.example/doc/DownloadByID4", RequestNamespace = "http://subtitles.example/doc/", ResponseNamespace = "http://subtitles.example/doc/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool DownloadByID4(Guid session, Guid subtitleId, int codePage, bool removeFormatting, string ticket, out string data, out double fps, out string error)
        {
            object[] results = this.Invoke("DownloadByID4", new object[] { session, subtitleId, codePage, removeFormatting, ticket });
            data = ((string)(results[1]));
            fps = ((double)(results[2]));
            error = ((string)(results[3]));
            return ((bool)(results[0]));
        }
    }

    [GeneratedCode("System.Xml", "2.0.50727.1434")]
    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://subtitles.example/doc/")]
    public partial class ClientInfo
    {
        public string ClientId { get; set; }

        public string ApiKey { get; set; }
    }

    [GeneratedCode("System.Xml", "2.0.50727.1434")]
    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://subtitles.example/doc/")]
    public partial class IMDB
    {
        public string Id { get; set; }

        public string Title { get; set; }

        [XmlElement(IsNullable = true)]
        public int? Year { get; set; }

        [XmlElement(IsNullable = true)]
        public int? Season { get; set; }

        [XmlElement(IsNullable = true)]
        public int? Episode { get; set; }
    }

    [GeneratedCode("System.Xml", "2.0.50727.1434")]
    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://subtitles.example/doc/")]
    public partial class Subtitle
    {
        public Guid SubtitleID { get; set; }

        public string Title { get; set; }

        [XmlElement(IsNullable = true)]
        public int? Year { get; set; }

        [XmlElement(IsNullable = true)]
        public byte? Season { get; set; }

        [XmlElement(IsNullable = true)]
        public int? Episode { get; set; }

        public SubtitleLanguage Language { get; set; }

        public SubtitleType SubtitleType { get; set; }

        public byte NumberOfDiscs { get; set; }

        public int Downloads { get; set; }

        public float Rate { get; set; }

        public int Reports { get; set; }

        public DateTime Created { get; set; }

        public bool IsLinked { get; set; }
    }

    [GeneratedCode("System.Xml", "2.0.50727.1434")]
    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://subtitles.example/doc/")]
    public partial class Release
    {
    }

    [GeneratedCode("System.Xml", "2.0.50727.1434")]
    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://subtitles.example/doc/")]
    public partial class SubtitleActions
    {
    }

    [GeneratedCode("System.Xml", "2.0.50727.1434")]
    [Serializable]
    [XmlType(Namespace = "http://subtitles.example/doc/")]
    public enum SubtitleType
    {
        Unknown,
        Sub,
        Srt,
        SubViewer2,
        SAMI
    }

    [GeneratedCode("System.Xml", "2.0.50727.1434")]
    [Serializable]
    [XmlType(Namespace = "http://subtitles.example/doc/")]
    public enum Genre
    {
        Movie,
        Cartoon,
        Serial,
        Documentary,
        Other,
        Unknown
    }

    [GeneratedCode("System.Xml", "2.0.50727.1434")]
    [Serializable]
    [XmlType(Namespace = "http://subtitles.example/doc/")]
    public enum SubtitleLanguage
    {
        Unknown,
        Slovenian,
        Croatian,
        SerbianLatin,
        English,
        Spanish,
        French,
        Greek,
        German,
        Russian,
        Chinese,
        Portuguese,
        Dutch,
        Italian,
        Romanian,
        Czech,
        Arabic,
        Polish,
        Turkish,
        Swedish,
        Finnish,
        Hungarian,
        Danish,
        Hebrew,
        Estonian,
        Slovak,
        PortugueseBrazil,
        SpanishArgentina,
        Indonesian,
        Persian,
        Bulgarian,
        Japanese,
        Albanian,
        Belarusian,
        BosnianLatin,
        Hindi,
        Irish,
        Icelandic,
        Catalan,
        Korean,
        Latvian,
        Lithuanian,
        Macedonian,
        Norwegian,
        Thai,
        Ukrainian,
        Vietnamese
    }
}
