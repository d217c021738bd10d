using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Daldelia.Plugins.Admin.SC
{
    [GeneratedCode("System.Web.Services", "2.0.50727.1434")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "SubtitlesSoap", Namespace = "http://subtitles.example/doc/")]
    public class SubtitlesClient : SoapHttpClientProtocol
    {
        private SendOrPostCallback GetSubtitleDataOperationCompleted;

        public event GetSubtitleDataCompletedEventHandler GetSubtitleDataCompleted;

        [SoapDocumentMethod("http://subtitles.example/doc/GetSubtitleData", RequestNamespace = "http://subtitles.example/doc/", ResponseNamespace = "http://subtitles.example/doc/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool GetSubtitleData(Guid session, SubtitleFilter filter, string[] parameters, int maxResults, out DataSet ds)
        {
            object[] results = Invoke("GetSubtitleData", new object[] { session, filter, parameters, maxResults });
            ds = (DataSet)results[1];
            return (bool)results[0];
        }

        public void GetSubtitleDataAsync(Guid session, SubtitleFilter filter, string[] parameters, int maxResults)
        {
            GetSubtitleDataAsync(session, filter, parameters, maxResults, null);
        }

        public void GetSubtitleDataAsync(Guid session, SubtitleFilter filter, string[] parameters, int maxResults, object userState)
        {
            if (GetSubtitleDataOperationCompleted == null)
            {
                GetSubtitleDataOperationCompleted = new SendOrPostCallback(OnGetSubtitleDataOperationCompleted);
            }
            InvokeAsync("GetSubtitleData", new object[] { session, filter, parameters, maxResults }, GetSubtitleDataOperationCompleted, userState);
        }

        private void OnGetSubtitleDataOperationCompleted(object arg)
        {
            if (GetSubtitleDataCompleted != null)
            {
                InvokeCompletedEventArgs invokeArgs = (InvokeCompletedEventArgs)arg;
                GetSubtitleDataCompleted(this, new GetSubtitleDataCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [SoapDocumentMethod("http://subtitles.example/doc/GetPendingPayments", RequestNamespace = "http://subtitles.example/doc/", ResponseNamespace = "http://subtitles.example/doc/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool GetPendingPayments(Guid session, PaymentType type, out DataSet ds, [XmlElement(IsNullable = true)] out DateTime? lastStartDate, out string error)
        {
            object[] results = Invoke("GetPendingPayments", new object[] { session, type });
            ds = (DataSet)results[1];
            lastStartDate = (DateTime?)results[2];
            error = (string)results[3];
            return (bool)results[0];
        }

        [SoapDocumentMethod("http://subtitles.example/doc/UpdatePayment", RequestNamespace = "http://subtitles.example/doc/", ResponseNamespace = "http://subtitles.example/doc/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool UpdatePayment(Guid session, Guid paymentId, PaymentStatus status, PaymentDetails details, string comment, out string error)
        {
            object[] results = Invoke("UpdatePayment", new object[] { session, paymentId, status, details, comment });
            error = (string)results[1];
            return (bool)results[0];
        }
    }

    [GeneratedCode("System.Web.Services", "2.0.50727.1434")]
    public delegate void GetSubtitleDataCompletedEventHandler(object sender, GetSubtitleDataCompletedEventArgs e);
}
