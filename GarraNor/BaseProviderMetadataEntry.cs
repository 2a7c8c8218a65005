/*
 * Holds the sync state of one provider metadata entry: Lmt, a length, a client path, and flags for
 * deleted, on server, renamed and moved. Every property has a public getter and a protected
 * setter, so only derived classes can change this state; outside code can only read it.
 */
namespace GarraNor
{
    /// <summary>
    /// Being abstract, it cannot be created directly; a derived class must supply the values.
    /// </summary>
    public abstract class BaseProviderMetadataEntry
    {
        private long _lmt; 
        private long _length;
        private bool _isDeleted;
        private bool _onServer;
        private bool _isRenamed;
        private bool _isMoved;
        private string _clientPath;

        public long Lmt
        {
            get
            {
                return _lmt;
            }
            protected set
            {
                _lmt = value;
            }
        }
        public long Length
        {
            get
            {
                return _length;
            }
            protected set
            {
                _length = value;
            }
        }
        /// <summary>
        /// The four flags are independent fields, so nothing here stops several of them being true
        /// at once.
        /// </summary>
        public bool IsDeleted
        {
            get
            {
                return _isDeleted;
            }
            protected set
            {
                _isDeleted = value;
            }
        }
        public bool OnServer
        {
            get
            {
                return _onServer;
            }
            protected set
            {
                _onServer = value;
            }
        }
        public bool IsRenamed
        {
            get
            {
                return _isRenamed;
            }
            protected set
            {
                _isRenamed = value;
            }
        }
        public bool IsMoved
        {
            get
            {
                return _isMoved;
            }
            protected set
            {
                _isMoved = value;
            }
        }
        /// <summary>
        /// Stays null until a derived class assigns it.
        /// </summary>
        public string ClientPath
        {
            get
            {
                return _clientPath;
            }
            protected set
            {
                _clientPath = value;
            }
        }
    }
}
