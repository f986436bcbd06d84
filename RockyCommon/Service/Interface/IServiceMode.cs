using log4net;
using ValviTra;
using ValviTra.Class;
using ValviTra.Event;
using ConnectCommon.Capture;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RockyCommon.Service.Interface
{
    /// <summary>
    /// Provides a service mode for interacting with a Rocky device.
    /// </summary>
    public interface IServiceMode : ICleanupAsync, IResetAsync
    {

        /*
            * Properties
            */

        /// <summary>
        /// Gets a value that determines if the service mode is open.
        /// </summary>
        bool IsOpen { get; }

        /*
            * Asynchronous Events
            */

        /// <summary>
        /// Occurs when a message is received.
        /// </summary>
        event EventHandler<EventArgsWrapper<string>> OnMessageReceived;

        /*
            * Asynchronous Methods
            */

        /// <summary>
        /// Attempts to open the service mode using the required characteristics.
        /// </summary>
        /// <param name="serviceModeNotificationChar">The service mode output (notification) characteristic.</param>
        /// <param name="serviceModeReadChar">The service mode input (read) characteristic.</param>
        /// <param name="serviceModeWriteChar">The service mode output (write) characteristic.</param>
        Task<AccessResult> Open(HandleContext serviceModeNotificationChar, HandleContext serviceModeReadChar, HandleContext serviceModeWriteChar);

        /// <summary>
        /// Sends a service command.
        /// </summary>
        /// <param name="command">The command to send.</param>
        /// <returns>Returns the asynchronous operation task.</returns>
        Task<AccessResult> Send(string command);

    }

    /// <summary>
    /// Provides a console interface for interacting with the service mode of a Rocky device.
    /// </summary>
    public interface IServiceModeConsole : IServiceMode, ICleanupAsync, IResetAsync
    {
        /// <summary>
        /// Gets the currently selected, or pointed to, command.
        /// </summary>
        string CurrentCommand { get; }

        /// <summary>
        /// Increments the command pointer's value.
        /// </summary>
        void IncCommand();

        /// <summary>
        /// Decrements the command pointer's value.
        /// </summary>
        void DecCommand();

        /// <summary>
        /// Clears the application's local command log.
        /// </summary>
        void ClearCommands();

        /// <summary>
        /// Gets or sets the index pointer for the list of commands.
        /// </summary>
        int CommandPointer { get; set; }

        /// <summary>
        /// Gets all of the available/sent commands.
        /// </summary>
        IReadOnlyList<string> Commands { get; }

    }

}
