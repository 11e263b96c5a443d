using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;

using AsyncPipes;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Logging;
using CV.GLL.Common;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Where the program and its installed folders are, and the signals its threads wait on.
    /// </summary>
    public static class ProcessHelper
    {
        private static readonly EventWaitHandle _HelperWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        private static readonly EventWaitHandle _actionWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Set when a reply from the MAPI helper arrives; the waiting sender resets it.
        /// </summary>
        public static EventWaitHandle HelperWaitHandle
        {
            get { return _HelperWaitHandle; }
        }

        /// <summary>
        /// Set when the user has completed an action the program waits for.
        /// </summary>
        public static EventWaitHandle actionWaitHandle
        {
            get { return _actionWaitHandle; }
        }

        /// <summary>
        /// Sends action and data from one end of the pipe (Pipe.Targets) to the other as an
        /// ActionMessage and returns the message's id, which the reply carries back.
        /// </summary>
        public static Guid SendPipeMessage(NamedPipeStreamBase pipe, string from, string to, string action, string data, object result = null)
        {
            var message = new ActionMessage { Action = action, Data = data, MessageId = Guid.NewGuid() };
            pipe.SendMessage(MessageSerializers.SerializeMessage(message));
            ClientAppLogging.Log(string.Format("Pipe message {0} '{1}' sent from {2} to {3}", message.MessageId, action, from, to), TraceEventType.Verbose);
            return message.MessageId;
        }

        /// <summary>
        /// Full path of the running program's assembly.
        /// </summary>
        public static string ApplicationLocation
        {
            get { return (Assembly.GetEntryAssembly() ?? typeof(ProcessHelper).Assembly).Location; }
        }

        /// <summary>
        /// Program Files of 32-bit programs (the only one on a 32-bit system).
        /// </summary>
        public static string ProgramFolder
        {
            get
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                return string.IsNullOrEmpty(folder) ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : folder;
            }
        }

        public static string SKOAFolder32
        {
            get { return Path.Combine(ProgramFolder, ApplicationConstants.SKOAFolderPath); }
        }

        /// <summary>
        /// The 64-bit Program Files folder, also when asked from a 32-bit process.
        /// </summary>
        public static string SKOAFolder64
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("ProgramW6432");
                if (string.IsNullOrEmpty(folder))
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                return Path.Combine(folder, ApplicationConstants.SKOAFolderPath);
            }
        }
    }
}
