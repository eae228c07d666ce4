using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>A reviewed identifier per store, checked against that store's form.</summary>
    [Serializable]
    public sealed class StoreReviewConfig
    {
        public string appleAppId = "";
        public string microsoftProductId = "";
    }

    /// <summary>
    /// Opens a store review. The store is fixed at build time. A store with no
    /// identifier has no link at all rather than one guessed at runtime.
    /// </summary>
    public sealed class StoreReview
    {
        public ReviewStore Store { get; }
        public string Url { get; }
        /// <summary>
        /// True only when UrlFor produced a link for the store and its identifier.
        /// </summary>
        public bool Available => Url != null;

        readonly Action<string> open;

        /// <summary>
        /// Apple ids must be 6 to 20 digits and nothing else.
        /// </summary>
        static readonly Regex AppleId = new Regex(@"\A[0-9]{6,20}\z");
        static readonly Regex MicrosoftId = new Regex(@"^[A-Za-z0-9]{10,20}$");
        /// <summary>
        /// At least two dot-separated segments, each starting with a letter, such as
        /// "com.example.app".
        /// </summary>
        static readonly Regex PackageId = new Regex(
            @"^[A-Za-z][A-Za-z0-9_]*(\.[A-Za-z][A-Za-z0-9_]*)+$");

        /// <param name="open">
        /// Test seam; Application.OpenURL when none is passed.
        /// </param>
        public StoreReview(ReviewStore store, string url, Action<string> open = null)
        {
            Store = store;
            Url = url;
            this.open = open ?? Application.OpenURL;
        }

        /// <summary>
        /// Reads the identifiers from the StoreReview resource and builds the
        /// link for the compiled store.
        /// </summary>
        public static StoreReview Create()
        {
            var asset = Resources.Load<TextAsset>("StoreReview");
            // A missing resource or a null parse both give an empty config, which yields no link.
            var config = asset != null
                ? JsonUtility.FromJson<StoreReviewConfig>(asset.text) ?? new StoreReviewConfig()
                : new StoreReviewConfig();
            var store = CompiledStore;
            return new StoreReview(store, UrlFor(store, config,
                Application.identifier,
                Application.platform == RuntimePlatform.OSXPlayer));
        }

        public void Open()
        {
            // Does nothing when there is no link.
            if (Available) open(Url);
        }

        /// <summary>
        /// The store this build was put together for.
        /// </summary>
        public static ReviewStore CompiledStore => ReviewStore.None;

        /// <summary>
        /// The review link for a store, or null when it has no valid identifier.
        /// GooglePlay, HuaweiAppGallery and SamsungGalaxyStore use the application id.
        /// </summary>
        public static string UrlFor(ReviewStore store, StoreReviewConfig config,
            string packageId, bool mac = false)
        {
            // A null config is treated as one with empty identifiers.
            config ??= new StoreReviewConfig();
            packageId = packageId?.Trim();
            switch (store)
            {
                case ReviewStore.Apple:
                {
                    var id = config.appleAppId?.Trim();
                    // A null identifier is tested as "", which never matches.
                    if (!AppleId.IsMatch(id ?? "")) return null;
                    // itms-apps is what opens the store app on iPhone/iPad;
                    // macappstore is the Mac build of the same deep link.
                    return (mac ? "macappstore" : "itms-apps") +
                        "://itunes.apple.com/app/id" + id + "?action=write-review";
                }
                case ReviewStore.Microsoft:
                {
                    var id = config.microsoftProductId?.Trim();
                    if (!MicrosoftId.IsMatch(id ?? "")) return null;
                    return "ms-windows-store://review/?ProductId=" + id;
                }
                case ReviewStore.GooglePlay:
                    if (!PackageId.IsMatch(packageId ?? "")) return null;
                    return "market://details?id=" + packageId;
                case ReviewStore.HuaweiAppGallery:
                    if (!PackageId.IsMatch(packageId ?? "")) return null;
                    return "appmarket://details?id=" + packageId;
                case ReviewStore.SamsungGalaxyStore:
                    if (!PackageId.IsMatch(packageId ?? "")) return null;
                    return "samsungapps://ProductDetail/" + packageId;
                default:
                    return null;
            }
        }
    }
}
