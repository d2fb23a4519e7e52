using System;
using System.Collections.Generic;

namespace PeldeBex.Skald
{
    /// <summary>
    /// Token buckets by peer id: a peer that goes quiet returns to full
    /// capacity, one that keeps writing runs out. <c>MaxKeys</c> bounds the
    /// number of peers kept at once, so the memory used can never be grown
    /// by whoever connects.
    /// </summary>
    internal sealed class RateLimiter
    {
        public const int MaxKeys = 256;

        private readonly double _capacity;
        private readonly double _perSecond;
        private readonly Dictionary<long, Bucket> _buckets = new Dictionary<long, Bucket>();

        /// <summary>
        /// A capacity below 1 could never allow a take, and a rate of zero or less would never
        /// refill.
        /// </summary>
        public RateLimiter(double capacity, double perSecond)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException("capacity");
            if (perSecond <= 0) throw new ArgumentOutOfRangeException("perSecond");

            _capacity = capacity;
            _perSecond = perSecond;
        }

        public int Count { get { return _buckets.Count; } }

        /// <summary>
        /// For (4, 0.5): four takes at once empty the bucket. Three seconds later it holds 1.5, so
        /// one more take passes and leaves 0.5.
        /// </summary>
        public bool TryTake(long key, double now)
        {
            Bucket bucket;
            if (!_buckets.TryGetValue(key, out bucket))
            {
                // A new peer arriving at the bound prunes first, so the count never passes
                // MaxKeys.
                if (_buckets.Count >= MaxKeys)
                {
                    Prune(now);
                }
                // A new peer starts full.
                bucket = new Bucket { Tokens = _capacity, At = now };
                _buckets[key] = bucket;
            }

            double elapsed = now - bucket.At;
            // A clock that steps back neither refills the bucket nor moves At.
            if (elapsed > 0)
            {
                bucket.Tokens = Math.Min(_capacity, bucket.Tokens + elapsed * _perSecond);
                bucket.At = now;
            }

            if (bucket.Tokens < 1) return false;

            bucket.Tokens -= 1;
            return true;
        }

        /// <summary>
        /// For a peer that left; if it returns, it starts full again.
        /// </summary>
        public void Forget(long key)
        {
            _buckets.Remove(key);
        }

        // Drops the buckets that have refilled, which are the ones not
        // being hammered; costs a full walk only when MaxKeys is reached,
        // never on the per-RPC path.
        private void Prune(double now)
        {
            List<long> done = new List<long>();
            foreach (KeyValuePair<long, Bucket> kv in _buckets)
            {
                // Refilled as TryTake would do it, without storing the result. A full bucket
                // dropped here comes back full on its next take, so that peer loses nothing.
                double tokens = kv.Value.Tokens + (now - kv.Value.At) * _perSecond;
                if (tokens >= _capacity) done.Add(kv.Key);
            }
            for (int i = 0; i < done.Count; i++)
            {
                _buckets.Remove(done[i]);
            }
            // All of them busy: the bound has to hold at the cost of the
            // peers' remaining tokens.
            if (_buckets.Count >= MaxKeys) _buckets.Clear();
        }

        private sealed class Bucket
        {
            public double Tokens;
            public double At;
        }
    }
}
