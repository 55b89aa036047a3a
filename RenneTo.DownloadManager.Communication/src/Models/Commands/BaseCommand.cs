/*
 * Holds a payload and a metadata dictionary, and keeps the command name inside that dictionary
 * under a fixed key so the name travels with the metadata. Derived constructors set the name
 * through SetCommand. Reading the name falls back to marker texts when the key is absent or holds
 * null.
 */
using System.Collections.Generic;

namespace RenneTo.DownloadManager.Communication.Models.Commands
{
    public abstract class BaseCommand : ICommand
    {
        private const string CommandKey = "Command";
        private const string CommandUnknown = "[[Unknown]]";
        private const string CommandEmpty = "[[Empty]]";

        public string Command
        {
            get
            {
                // A missing key gives the unknown marker, and a key holding null gives the empty
                // marker.
                var command = Metadata?.ContainsKey(CommandKey) ?? false
                    ? Metadata[CommandKey]?.ToString() ?? CommandEmpty :
                    CommandUnknown;

                return command;
            }

        }

        public byte[] Data { get; private set; }

        public Dictionary<object, object> Metadata { get; private set; }

        protected BaseCommand(byte[] data, Dictionary<object, object> metadata)
        {
            Data = data;
            Metadata = metadata;
            if (Metadata == null)
            {
                Metadata = new Dictionary<object, object>();
            }
        }

        protected void SetCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                command = CommandEmpty;
            }

            if (!Metadata.ContainsKey(CommandKey))
            {
                Metadata.Add(CommandKey, command);
            }
            else
            {
                Metadata[CommandKey] = command;
            }
        }
    }
}
