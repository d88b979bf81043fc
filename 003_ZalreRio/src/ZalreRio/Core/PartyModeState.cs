using System;
using System.Collections.Generic;
using System.Net;

namespace ZalreRio.Core
{
    /// <summary>
    /// The running party: whether one is on, its DJ and guest PINs, the recent reactions and the
    /// nicknames guests gave. RequestSessionVersion changes with every start and stop, so a request
    /// that began under one party can tell the party changed under it.
    /// </summary>
    public sealed class PartyModeState
    {
        public const int MaxReactions = 50;
        private readonly object _gate = new object();
        private readonly LinkedList<Reaction> _reactions = new LinkedList<Reaction>();
        private readonly Dictionary<string, string> _nicknames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string _djPin, _guestPin;

        public bool IsActive { get; private set; }
        public long RequestSessionVersion { get; private set; }

        public sealed class Reaction
        {
            public string Nickname { get; set; }
            public string Emoji { get; set; }
            public string Title { get; set; }
            public string Artist { get; set; }
            public DateTime AtUtc { get; set; }
        }

        public void Start(string djPin, string guestPin)
        {
            lock (_gate)
            {
                _djPin = djPin;
                _guestPin = guestPin;
                _reactions.Clear();
                _nicknames.Clear();
                IsActive = true;
                RequestSessionVersion++;
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                IsActive = false;
                _djPin = _guestPin = null;
                RequestSessionVersion++;
            }
        }

        /// <summary>"dj", "guest" or null for a PIN presented while the party runs.</summary>
        public string ValidatePin(string pin)
        {
            lock (_gate)
            {
                if (!IsActive || string.IsNullOrEmpty(pin)) return null;
                if (!string.IsNullOrEmpty(_djPin) && pin == _djPin) return "dj";
                if (!string.IsNullOrEmpty(_guestPin) && pin == _guestPin) return "guest";
                return null;
            }
        }

        public void RecordReaction(string nickname, string emoji, string title, string artist)
        {
            lock (_gate)
            {
                if (!IsActive) return;
                _reactions.AddFirst(new Reaction { Nickname = nickname, Emoji = emoji, Title = title, Artist = artist, AtUtc = DateTime.UtcNow });
                while (_reactions.Count > MaxReactions) _reactions.RemoveLast();
            }
        }

        public void NoteNickname(IPAddress peer, string nickname)
        {
            if (peer == null || string.IsNullOrWhiteSpace(nickname)) return;
            lock (_gate)
                if (IsActive) _nicknames[ClientAccessRules.Canonical(peer)] = nickname.Trim();
        }

        /// <summary>The nickname the guest at this address last gave, or null.</summary>
        public string NicknameFor(string address)
        {
            string key = IPAddress.TryParse(address ?? "", out var parsed) ? ClientAccessRules.Canonical(parsed) : address ?? "";
            lock (_gate) return _nicknames.TryGetValue(key, out var nickname) ? nickname : null;
        }
    }
}
