// Stand-in for the PayPal API web service (a billing service) behind 009 Payments. It answers in-process for
// the merchant account named by the program's appSettings PayPal.Username, PayPal.Password and
// PayPal.Signature: missing or other credentials get PayPal's security error. The account starts unpaid
// (zero balance, no transactions); only Sandbox.AddTransaction, called by a test, adds transactions.
// Url is kept but never called. The *Async completions arrive on the caller's synchronization context.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Threading;

namespace Daldelia.Plugins.Admin.com.paypal.www
{
    public class PayPalAPISoapBinding : Component
    {
        public string Url { get; set; }

        public CustomSecurityHeaderType RequesterCredentials { get; set; }

        public event GetBalanceCompletedEventHandler GetBalanceCompleted;

        public event TransactionSearchCompletedEventHandler TransactionSearchCompleted;

        public void GetBalanceAsync(GetBalanceReq req)
        {
            InvokeAsync(delegate { return Sandbox.GetBalance(RequesterCredentials); },
                delegate(GetBalanceResponseType result, Exception error)
                {
                    if (GetBalanceCompleted != null)
                        GetBalanceCompleted(this, new GetBalanceCompletedEventArgs(result, error, null));
                });
        }

        public TransactionSearchResponseType TransactionSearch(TransactionSearchReq req)
        {
            return Sandbox.TransactionSearch(RequesterCredentials, req.TransactionSearchRequest);
        }

        public void TransactionSearchAsync(TransactionSearchReq req)
        {
            InvokeAsync(delegate { return TransactionSearch(req); },
                delegate(TransactionSearchResponseType result, Exception error)
                {
                    if (TransactionSearchCompleted != null)
                        TransactionSearchCompleted(this, new TransactionSearchCompletedEventArgs(result, error, null));
                });
        }

        public GetTransactionDetailsResponseType GetTransactionDetails(GetTransactionDetailsReq req)
        {
            return Sandbox.GetTransactionDetails(RequesterCredentials, req.GetTransactionDetailsRequest.TransactionID);
        }

        /// <summary>
        /// Answers on a pool thread and raises the completion through the caller's synchronization context,
        /// as the generated web service clients do.
        /// </summary>
        private static void InvokeAsync<T>(Func<T> call, Action<T, Exception> completed)
        {
            AsyncOperation operation = AsyncOperationManager.CreateOperation(null);
            ThreadPool.QueueUserWorkItem(delegate
            {
                T result = default(T);
                Exception error = null;
                try
                {
                    result = call();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                operation.PostOperationCompleted(delegate { completed(result, error); }, null);
            });
        }
    }

    /// <summary>
    /// The stand-in's merchant account: its transactions and the answers computed from them.
    /// </summary>
    public static class Sandbox
    {
        private class Transaction
        {
            internal PaymentTransactionSearchResultType Result;
            internal PaymentTransactionType Details;
        }

        private static readonly List<Transaction> m_Transactions = new List<Transaction>();

        /// <summary>
        /// Adds a transaction to the account. Without details, GetTransactionDetails refuses its id with
        /// error 10004, as PayPal does for transactions whose details it does not give.
        /// </summary>
        public static void AddTransaction(PaymentTransactionSearchResultType result, PaymentTransactionType details)
        {
            lock (m_Transactions)
                m_Transactions.Add(new Transaction { Result = result, Details = details });
        }

        internal static GetBalanceResponseType GetBalance(CustomSecurityHeaderType credentials)
        {
            GetBalanceResponseType response = new GetBalanceResponseType();
            response.Errors = CheckCredentials(credentials);
            if (response.Errors != null)
                return response;

            decimal balance = 0;
            lock (m_Transactions)
                foreach (Transaction t in m_Transactions)
                    if (t.Result.Status == PaymentTransactionStatusCodeType.Success && t.Result.NetAmount.currencyID == CurrencyCodeType.USD)
                        balance += decimal.Parse(t.Result.NetAmount.Value, CultureInfo.InvariantCulture);

            response.Balance = new BasicAmountType { currencyID = CurrencyCodeType.USD, Value = balance.ToString("0.00", CultureInfo.InvariantCulture) };
            return response;
        }

        internal static TransactionSearchResponseType TransactionSearch(CustomSecurityHeaderType credentials, TransactionSearchRequestType request)
        {
            TransactionSearchResponseType response = new TransactionSearchResponseType();
            response.Errors = CheckCredentials(credentials);
            if (response.Errors != null)
                return response;

            List<PaymentTransactionSearchResultType> found = new List<PaymentTransactionSearchResultType>();
            lock (m_Transactions)
                foreach (Transaction t in m_Transactions)
                    if (t.Result.Timestamp >= request.StartDate && t.Result.Status == request.Status)
                        found.Add(t.Result);

            // PayPal lists the newest transactions first.
            found.Sort(delegate(PaymentTransactionSearchResultType a, PaymentTransactionSearchResultType b) { return b.Timestamp.CompareTo(a.Timestamp); });
            response.PaymentTransactions = found.ToArray();
            return response;
        }

        internal static GetTransactionDetailsResponseType GetTransactionDetails(CustomSecurityHeaderType credentials, string transactionId)
        {
            GetTransactionDetailsResponseType response = new GetTransactionDetailsResponseType();
            response.Errors = CheckCredentials(credentials);
            if (response.Errors != null)
                return response;

            lock (m_Transactions)
                foreach (Transaction t in m_Transactions)
                    if (t.Result.TransactionID == transactionId && t.Details != null)
                    {
                        response.PaymentTransactionDetails = t.Details;
                        return response;
                    }

            response.Errors = Error("10004", "Transaction refused because of an invalid argument. See additional error messages for details.",
                "The transaction id is not valid");
            return response;
        }

        private static ErrorType[] CheckCredentials(CustomSecurityHeaderType header)
        {
            UserIdPasswordType c = header == null ? null : header.Credentials;
            string username = ConfigurationManager.AppSettings["PayPal.Username"];

            if (c == null || string.IsNullOrEmpty(username) || c.Username != username ||
                c.Password != ConfigurationManager.AppSettings["PayPal.Password"] ||
                c.Signature != ConfigurationManager.AppSettings["PayPal.Signature"])
            {
                return Error("10002", "Security error", "Security header is not valid");
            }

            return null;
        }

        private static ErrorType[] Error(string code, string shortMessage, string longMessage)
        {
            return new ErrorType[] { new ErrorType { ErrorCode = code, ShortMessage = shortMessage, LongMessage = longMessage } };
        }
    }
}
