/*
 * Gives the send dispatcher the AutoQ engine's state (settings, radio runtime, playing and mood
 * flags, queue URLs) and the operations that fill, splice or seed the queue. Mood reads return
 * nullable valence/arousal pairs, so a track or set with no mood data yields null rather than a
 * default point.
 */
using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>What /send's dispatcher (SendDispatcher) needs of the AutoQ engine.</summary>
    internal interface ISendEngine
    {
        AutoQSettings Settings { get; }
        RadioRuntime Radio { get; }
        bool IsPlaying { get; }
        bool IsRadioActive { get; }
        bool HasTargetMood { get; }
        bool HasStationInfluences { get; }
        (double Valence, double Arousal)? ScannedVaOrNull(string url);
        void ClearTargetMood();
        (double, double)? ComputeCentroid(IReadOnlyList<string> urls);
        int FillNow(int count);
        List<ScoredTrack> GenerateJourney(IReadOnlyList<string> path, FlowState flow, int count);
        /// <summary>
        /// Returns a List the caller may change, unlike the read-only list from UpcomingUrlsRaw.
        /// </summary>
        List<string> GetQueueAheadUrls(int max);
        string NowPlayingUrl();
        void QueueFilesLast(string[] urls);
        void QueueFilesNext(string[] urls);
        void RecordStationReaction(string stationId, string url, bool saved);
        int ReplaceFillsAroundSends(int sentCount, bool atEnd);
        AutoQEngine.SendOutcome SpliceQueueAhead(List<string> urls, bool truncateFromCursor);
        void StageSeedUrls(IReadOnlyList<string> urls);
        void StartPlayback();
        int StartRadioSeed();
        IReadOnlyList<string> UpcomingUrlsRaw(int max);
    }
}
