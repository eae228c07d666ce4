/*
 * Rate-limits an app review prompt using persisted JSON state. Sessions are counted at most once
 * per day, up to three. A prompt is eligible once there are three sessions, seven days since first
 * seen and a new version. It also needs 90 days since every earlier request, fewer than three
 * requests in the past year, and no attempt yet by this instance. Every state change is written
 * back through the save callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>iOS native dialog adapter.</summary>
    public static class AppleReviewNative
    {
        public static bool Available => false;
        public static void Request() { }
    }

    /// <summary>Conservatively schedules Apple's native review prompt.</summary>
    public sealed class AppleReviewPolicy
    {
        private const long Day = 86400;
        private readonly State state;
        private readonly Action<string> save;
        private bool sessionCounted, attempted;

        [Serializable]
        public sealed class State
        {
            public long firstSeen;
            public long lastSession;
            public int sessions;
            public string version = "";
            public List<long> requests = new();
        }

        public AppleReviewPolicy(string json, long now, Action<string> save)
        {
            this.save = save;
            // Empty JSON starts fresh state with firstSeen set to now. Loaded state that is null
            // or out of range makes the constructor throw.
            state = string.IsNullOrEmpty(json) ? new State { firstSeen = now } : JsonUtility.FromJson<State>(json);
            if (state == null || state.firstSeen <= 0 || state.sessions < 0 || state.requests == null ||
                state.requests.Count > 3 || state.requests.Exists(t => t <= 0))
                throw new ArgumentException("Invalid Apple review state; automatic reviews disabled.");
        }

        /// <summary>Counts at most one session per day; rewinds do not advance.</summary>
        public void CompletedSession(long now)
        {
            // Counts at most once per instance. Times before firstSeen are ignored. With
            // lastSession 1000 and now 80000, the gap of 79000 is under a day, so nothing changes.
            if (sessionCounted || now < state.firstSeen || now - state.lastSession < Day) return;
            sessionCounted = true;
            state.lastSession = now;
            // The count is capped at 3 because eligibility only checks for at least three.
            state.sessions = Math.Min(state.sessions + 1, 3);
            Persist();
        }

        public bool Eligible(long now, string version)
        {
            // now >= lastSession rejects clock rewinds. attempted blocks a second prompt from the
            // same instance.
            return !attempted && state.sessions >= 3 && now >= state.lastSession &&
                now - state.firstSeen >= Day * 7 && !string.IsNullOrEmpty(version) && version != state.version &&
                state.requests.TrueForAll(t => now - t >= Day * 90) &&
                state.requests.FindAll(t => now - t < Day * 365).Count < 3;
        }

        /// <summary>Atomically calls the native hook only after a strictly eligible transition.</summary>
        public bool Request(long now, string version, Action nativeRequest)
        {
            if (!Eligible(now, version)) return false;
            // Recording first means the attempt is persisted even if the native hook throws.
            Record(now, version);
            nativeRequest();
            return true;
        }

        public void Record(long now, string version)
        {
            attempted = true;
            state.version = version;
            state.requests.RemoveAll(t => now - t >= Day * 365);
            // Entries are appended in order, so index 0 is the oldest. Dropping it keeps the list
            // at three or fewer, matching the constructor check.
            if (state.requests.Count == 3) state.requests.RemoveAt(0);
            state.requests.Add(now);
            Persist();
        }

        private void Persist() => save(JsonUtility.ToJson(state));
    }
}
