using System.Diagnostics;

namespace ZalreRio.Core
{
    // What MusicBee's notifications change goes to the server's ActionJournal (/actions, /undo/last):
    // queue edits as AutoQEngine.QueueUndo attributes them, volume and mute, skips, bans.
    public sealed partial class HubController
    {
        private readonly Stopwatch _playClock = new Stopwatch();
        private string _playingUrl;
        private int _playingDuration, _playedBaseMs;
        private float _volume;
        private bool _muted;

        private void Record(ActionEntry entry) => _server?.Journal.Record(entry);

        private string Title(string url) => MusicBee.Library_GetFileTag(url, MetaDataType.TrackTitle);

        /// <summary>Remembers the player as it is now: the volume, the playing track and the queue ahead.</summary>
        private void NotePlayer()
        {
            NoteVolume(MusicBee.Player_GetVolume(), MusicBee.Player_GetMute());
            NotePlayback();
        }

        /// <summary>At MusicBee's NowPlayingListChanged: the queue ahead is observed, and what it returns recorded.</summary>
        public void RecordQueueChange()
        {
            if (!QueueUndoSnapshot.TryRead(MusicBee, out var now, out _)) return;
            foreach (var entry in AutoQEngine.QueueUndo.Observe(now.Urls, now.NowPlayingUrl)) Record(entry);
        }

        /// <summary>At VolumeLevelChanged / VolumeMuteChanged: the change is recorded with the value it replaced.</summary>
        public void RecordVolumeChange()
        {
            float volume = MusicBee.Player_GetVolume();
            bool muted = MusicBee.Player_GetMute();
            if (volume != _volume) Record(ActionEntry.Volume(_volume, volume, ActionOrigin.Manual, ActionSource.Unknown));
            if (muted != _muted) Record(ActionEntry.Mute(_muted, ActionOrigin.Manual, ActionSource.Unknown));
            NoteVolume(volume, muted);
        }

        /// <summary>An undo set these; the change it notifies is not recorded again.</summary>
        private void NoteVolume(float volume, bool muted)
        {
            _volume = volume;
            _muted = muted;
        }

        /// <summary>At PlayStateChanged: the playing track's position, counted on while it plays; the queue ahead
        /// is taken afresh, as playback moves it without a NowPlayingListChanged.</summary>
        public void NotePlayback()
        {
            _playingUrl = MusicBee.NowPlaying_GetFileUrl();
            _playingDuration = MusicBee.NowPlaying_GetDuration();
            _playedBaseMs = MusicBee.Player_GetPosition();
            if (MusicBee.Player_GetPlayState() == PlayState.Playing) _playClock.Restart(); else _playClock.Reset();
            AutoQEngine.QueueUndo.ResetBaseline();
            RecordQueueChange();
        }

        /// <summary>At TrackChanged: the track left before its end is recorded as a skip.</summary>
        public void RecordSkip()
        {
            int position = _playedBaseMs + (int)_playClock.ElapsedMilliseconds;
            if (!string.IsNullOrEmpty(_playingUrl) && UndoRecordingRules.IsSkip(position, _playingDuration, false))
                Record(ActionEntry.Skip(_playingUrl, Title(_playingUrl), position, ActionOrigin.Manual, ActionSource.Unknown));
            NotePlayback();
        }

        private void RecordBan(string url) => Record(ActionEntry.Ban(url, Title(url), ActionOrigin.Manual, ActionSource.Unknown));
    }
}
