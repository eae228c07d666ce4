using System;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// Opens the Stripe Payment Link from the standalone Windows build
    /// without a store channel. The external browser is the only tip
    /// checkout in that build.
    /// </summary>
    public sealed class StripeTipCheckout
    {
        public const string Url = "https://buy.stripe.com/PAYMENT_LINK_ID";

        readonly Action<string> open;

        /// <param name="open">
        /// Test seam; Application.OpenURL in normal operation.
        /// </param>
        public StripeTipCheckout(Action<string> open)
        {
            // Unlike StoreReview, an opener is required here.
            this.open = open ?? throw new ArgumentNullException(nameof(open));
        }

        /// <summary>
        /// True only for the Windows player outside the editor with no store channel.
        /// </summary>
        public static bool AvailableFor(RuntimePlatform platform, bool editor,
            ReviewStore channel) =>
            !editor &&
                platform == RuntimePlatform.WindowsPlayer &&
                channel == ReviewStore.None;

        public bool TryOpen()
        {
            // Any exception from opening is reported as false instead of being propagated.
            try
            {
                open(Url);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
