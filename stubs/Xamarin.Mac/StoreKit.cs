// Stand-in for the App Store's payment queue: every payment fails as unpaid, except for a product
// that a test's own call to Approve has paid for once.
using System.Collections.Concurrent;

namespace StoreKit
{
    public enum SKPaymentTransactionState { Purchased = 1, Failed = 2 }

    public class SKPaymentTransaction
    {
        public SKPaymentTransactionState TransactionState { get; set; }

        public string TransactionIdentifier { get; set; }
    }

    public class SKPaymentQueue
    {
        private readonly ConcurrentDictionary<string, string> approved = new ConcurrentDictionary<string, string>();

        public static SKPaymentQueue DefaultQueue { get; } = new SKPaymentQueue();

        public void Approve(string productId, string transactionIdentifier) => approved[productId] = transactionIdentifier;

        public SKPaymentTransaction AddPayment(string productId)
        {
            return approved.TryRemove(productId, out var identifier)
                ? new SKPaymentTransaction { TransactionState = SKPaymentTransactionState.Purchased, TransactionIdentifier = identifier }
                : new SKPaymentTransaction { TransactionState = SKPaymentTransactionState.Failed };
        }
    }
}
