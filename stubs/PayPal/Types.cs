// Stand-in for the request and response types of the PayPal API web reference (a billing service) that
// 009 Payments uses; only the members it reads or sets.
using System;
using System.ComponentModel;

namespace Daldelia.Plugins.Admin.com.paypal.www
{
    public delegate void GetBalanceCompletedEventHandler(object sender, GetBalanceCompletedEventArgs e);

    public delegate void TransactionSearchCompletedEventHandler(object sender, TransactionSearchCompletedEventArgs e);

    public class GetBalanceCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly GetBalanceResponseType result;

        internal GetBalanceCompletedEventArgs(GetBalanceResponseType result, Exception exception, object userState)
            : base(exception, false, userState)
        {
            this.result = result;
        }

        public GetBalanceResponseType Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return result;
            }
        }
    }

    public class TransactionSearchCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly TransactionSearchResponseType result;

        internal TransactionSearchCompletedEventArgs(TransactionSearchResponseType result, Exception exception, object userState)
            : base(exception, false, userState)
        {
            this.result = result;
        }

        public TransactionSearchResponseType Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return result;
            }
        }
    }

    public class CustomSecurityHeaderType
    {
        public UserIdPasswordType Credentials { get; set; }
    }

    public class UserIdPasswordType
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Signature { get; set; }
        public string Subject { get; set; }
    }

    public abstract class AbstractRequestType
    {
        public string Version { get; set; }
    }

    public abstract class AbstractResponseType
    {
        public ErrorType[] Errors { get; set; }
    }

    public class ErrorType
    {
        public string ShortMessage { get; set; }
        public string LongMessage { get; set; }
        public string ErrorCode { get; set; }
    }

    public enum CurrencyCodeType
    {
        /// <summary>
        /// Only these eight currencies can be represented here. The PayPal API's currency code type
        /// lists many more.
        /// </summary>
        AUD, CAD, CHF, CZK, EUR, GBP, JPY, USD
    }

    public class BasicAmountType
    {
        public CurrencyCodeType currencyID { get; set; }
        public string Value { get; set; }
    }

    public class GetBalanceReq
    {
        public GetBalanceRequestType GetBalanceRequest { get; set; }
    }

    public class GetBalanceRequestType : AbstractRequestType
    {
        public string ReturnAllCurrencies { get; set; }
    }

    public class GetBalanceResponseType : AbstractResponseType
    {
        public BasicAmountType Balance { get; set; }
    }

    public enum PaymentTransactionStatusCodeType
    {
        Success, Pending, Processing, Denied, Reversed
    }

    public class TransactionSearchReq
    {
        public TransactionSearchRequestType TransactionSearchRequest { get; set; }
    }

    public class TransactionSearchRequestType : AbstractRequestType
    {
        public DateTime StartDate { get; set; }
        public PaymentTransactionStatusCodeType Status { get; set; }
    }

    public class TransactionSearchResponseType : AbstractResponseType
    {
        public PaymentTransactionSearchResultType[] PaymentTransactions { get; set; }
    }

    public class PaymentTransactionSearchResultType
    {
        public DateTime Timestamp { get; set; }
        public string TransactionID { get; set; }
        public string Payer { get; set; }
        public string PayerDisplayName { get; set; }
        public PaymentTransactionStatusCodeType Status { get; set; }
        public BasicAmountType GrossAmount { get; set; }
        public BasicAmountType NetAmount { get; set; }
    }

    public class GetTransactionDetailsReq
    {
        public GetTransactionDetailsRequestType GetTransactionDetailsRequest { get; set; }
    }

    public class GetTransactionDetailsRequestType : AbstractRequestType
    {
        public string TransactionID { get; set; }
    }

    public class GetTransactionDetailsResponseType : AbstractResponseType
    {
        public PaymentTransactionType PaymentTransactionDetails { get; set; }
    }

    public class PaymentTransactionType
    {
        public PaymentItemInfoType PaymentItemInfo { get; set; }
    }

    public class PaymentItemInfoType
    {
        public string Custom { get; set; }
    }
}
