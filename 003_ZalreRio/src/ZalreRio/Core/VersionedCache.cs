using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// A value that is rebuilt exactly when a version number moves and not before.
    /// </summary>
    /// <remarks>
    /// An entry stays valid for as long as the version is the one it was built against.
    ///
    /// The build runs under the cache's lock. That is deliberate: asking twice in a row does not
    /// rebuild, and two callers racing to build would do the work twice for nothing.
    /// </remarks>
    public sealed class VersionedCache<T>
    {
        /// <summary>
        /// The version source, read once per access of Value, under the lock.
        /// </summary>
        private readonly Func<long> _version;
        private readonly Func<T> _build;
        private T _value;
        private long _builtAt;
        /// <summary>
        /// Needed beside _builtAt, because a never-built cache would otherwise match a version of 0
        /// and return a default value.
        /// </summary>
        private bool _built;
        private int _builds;
        private readonly object _gate = new object();

        public VersionedCache(Func<long> version, Func<T> build)
        {
            if (version == null) throw new ArgumentNullException("version");
            if (build == null) throw new ArgumentNullException("build");
            _version = version; _build = build;
        }

        /// <summary>
        /// Current for the version it was stamped with; built — and stamped — if that version
        /// has moved or nothing has been built yet. A build that throws leaves the previous
        /// value in place.
        /// </summary>
        public T Value
        {
            get
            {
                lock (_gate)
                {
                    // The version is read before the build and stamped afterwards. If the version
                    // moves while the build runs, the stamp is the older one, so the next read
                    // builds again.
                    long version = _version();
                    if (_built && _builtAt == version) return _value;
                    // If this throws, nothing below runs. The stamp and the flag stay as they
                    // were, so the next read tries the build again.
                    _value = _build();
                    _builtAt = version;
                    _built = true;
                    _builds++;
                    return _value;
                }
            }
        }

        /// <summary>How many times the build has actually run.</summary>
        public int Builds { get { lock (_gate) return _builds; } }

        /// <summary>Whether anything has been built yet.</summary>
        public bool HasValue { get { lock (_gate) return _built; } }
    }
}
