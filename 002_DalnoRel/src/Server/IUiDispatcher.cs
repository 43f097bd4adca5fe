using System;

namespace DalnoRel.Server
{
    /// <summary>
    /// Posts delegates to the UI thread.
    /// </summary>
    public interface IUiDispatcher
    {
        /// <summary>
        /// Publicly settable, so any holder of the dispatcher can change the shutdown flag.
        /// </summary>
        bool ShuttingDown { get; set; }
        void Post(Action action);
    }
}
