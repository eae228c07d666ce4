/*
 * Builds two outgoing web addresses: a policy page picked by a flag and a language, and a
 * prefilled new-issue form whose template also carries game details.
 */
using System;
using UnityEngine;

namespace PuppetAtelier
{
    public static class FeedbackLinks
    {
        /// <summary>
        /// A null, empty or whitespace language falls back to "en" before escaping.
        /// </summary>
        public static string Policy(bool privacy, string language) => $"https://briromex.com/{(privacy ? "privacy" : "terms")}/?lang={Uri.EscapeDataString(string.IsNullOrWhiteSpace(language) ? "en" : language)}";

        public static string Issue(bool bug, string version, string platform, string language)
        {
            string title = bug ? "[Bug] " : "[Feature] ";
            string body = bug
                ? "## What happened?\n\nDescribe the problem.\n\n## Steps to reproduce\n\n1. \n2. \n3. \n\n## What did you expect?\n\n"
                : "## Feature idea\n\nDescribe what you would like to do.\n\n## How would it help?\n\n";
            body += $"## Game details\n\n- Version: {version}\n- Platform: {platform}\n- Language: {language}\n";
            // Title and body are escaped separately, so the newlines and headings survive as query
            // values.
            return "https://github.com/fennevo/3ddollpaint/issues/new?title=" + Uri.EscapeDataString(title)
                + "&body=" + Uri.EscapeDataString(body);
        }
    }
}
