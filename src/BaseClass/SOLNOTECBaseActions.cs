/*
 * The base of a cloud driver: the events it raises and its online state. A driver raises onBegin
 * and onEnd around a link, onAdd for each new sensor and onUpdate for each change.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>Events and state shared by drivers.</summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        #region Variables/Properties
        /// <summary>Diagnostic tracing.</summary>
        public Action<string> onConsole;
        /// <summary>An operation threw an exception.</summary>
        public Action<string, Exception> onException;
        /// <summary>An operation failed; the text says why.</summary>
        public Action<string> onError;
        /// <summary>A link began.</summary>
        public Action onBegin;
        /// <summary>A link ended.</summary>
        public Action onEnd;
        /// <summary>The server refused the credentials.</summary>
        public Action onInvalidLogin;
        /// <summary>A sensor was found.</summary>
        public Action<SOLNOTECSensorDevice> onAdd;
        /// <summary>A sensor changed.</summary>
        public Action<SOLNOTECSensorDevice> onUpdate;
        bool _isOnline; public bool isOnline { get => _isOnline; set => _isOnline = value; }
        int _pollingSeconds; public virtual int pollingSeconds { get => _pollingSeconds; set => _pollingSeconds = value; }
        #endregion
        #region Public Methods
        /// <summary>Releases what the driver holds.</summary>
        public virtual void Dispose() { }
        #endregion
    }
}
