/*
 * Adds a history of sent commands to the service-mode channel: each Send is recorded before it
 * goes out, and a pointer steps through the history in a circle for recall.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ValviTra.Event;
using ConnectCommon.Capture.Interface;
using RockyCommon.Service.Interface;
using ValviTra.Class;
using RockyCommon.Data;

namespace RockyCommon.Service
{
    public class ServiceModeConsoleDefault : ServiceModeDefault, IServiceModeConsole
    {
        public ServiceModeConsoleDefault(
            ICaptureContext captureContext
            , IAccessConfirmation accessConfirmation) :
            base(captureContext, accessConfirmation)
        {
            _commands = new List<string>();
        }

        readonly List<string> _commands;

        int _commandPointer;

        /// <summary>
        /// Throws when the history is empty or the pointer is outside 0 to Count minus 1; the
        /// setter accepts any value.
        /// </summary>
        public string CurrentCommand { get { return _commands[_commandPointer]; } }
        public int CommandPointer { get { return _commandPointer; } set { _commandPointer = value; } }        
        public IReadOnlyList<string> Commands { get { return _commands;  } }

        public void ClearCommands()
        {
            _commands.Clear();
            _commandPointer = 0;
        }

        public void DecCommand()
        {
            if(_commands.Count > 0)
            {
                // Adding Count before the modulo keeps the result non-negative: with 3 commands,
                // pointer 0 becomes 2.
                _commandPointer = (_commandPointer - 1 + _commands.Count) % _commands.Count;
            }
        }

        public void IncCommand()
        {
            if(_commands.Count > 0)
            {
                _commandPointer = (_commandPointer + 1) % _commands.Count;
            }
        }

        public override Task<AccessResult> Send(string command)
        {
            // The command is recorded even if the write then fails, and the pointer does not move
            // to the new entry.
            _commands.Add(command);

            return base.Send(command);
        }
    }
}
