/*
 * Shape of a message: command name, raw payload bytes and a metadata dictionary.
 */
using System.Collections.Generic;

namespace RenneTo.DownloadManager.Communication.Models.Commands
{
    public interface ICommand
    {
        string Command { get; }
        byte[] Data { get; }
        Dictionary<object, object> Metadata { get; }
    }
}
