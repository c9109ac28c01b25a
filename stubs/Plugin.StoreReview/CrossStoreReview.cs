// Stand-in for Plugin.StoreReview (not served by the package registry): only the members this app uses.
// The app store is not reached: a review request is only recorded.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.StoreReview
{
    public interface IStoreReview
    {
        Task RequestReview(bool testMode);
    }

    public static class CrossStoreReview
    {
        public static IStoreReview Current { get; } = new StoreReviewImplementation();

        /// <summary>The testMode argument of every review request, in order.</summary>
        public static List<bool> Requests { get; } = new List<bool>();

        class StoreReviewImplementation : IStoreReview
        {
            public Task RequestReview(bool testMode)
            {
                lock (Requests) Requests.Add(testMode);
                return Task.CompletedTask;
            }
        }
    }
}
