/*
 * Builds success and error replies to incoming commands, reads and writes typed metadata entries,
 * and creates commands or notifications addressed to a connected client. A reply echoes the
 * request's command name and, for client commands, its client. The outcome travels as a boolean
 * under the success key, plus an error text on failure. Success and Error read those entries back
 * through the JSON-aware metadata lookup, so a reply built from received metadata reads the same
 * as one built locally.
 */
using System;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;

namespace RenneTo.DownloadManager.Communication.Extensions
{
    public static class RemoteCommandExtensions
    {
        const string SuccessKey = "Success";
        const string ErrorKey = "Error";

        public static RemoteNotification NotificationSuccess(this IRemoteCommand command)
        {
            var response = new RemoteNotification(command.Command);
            response.MetadataAddSuccessKey();
            return response;
        }

        public static RemoteClientNotification NotificationSuccess(this IRemoteClientCommand command)
        {
            var response = new RemoteClientNotification(command.Client, command.Command);
            response.MetadataAddSuccessKey();
            return response;
        }

        public static RemoteNotification NotificationError(this IRemoteCommand command, string error)
        {
            var response = new RemoteNotification(command.Command);
            response.MetadataAddErrorKey(error);
            return response;
        }

        public static RemoteClientNotification NotificationError(this IRemoteClientCommand command, string error)
        {
            var response = new RemoteClientNotification(command.Client, command.Command);
            response.MetadataAddErrorKey(error);
            return response;
        }

        private static void MetadataAddSuccessKey(this ICommand command)
        {
            command.Metadata.Add(SuccessKey, true);
        }

        /// <summary>
        /// Both entries go in with Dictionary.Add, so calling this on a command that already
        /// carries a success or error key throws ArgumentException; a freshly created reply has
        /// neither key.
        /// </summary>
        private static void MetadataAddErrorKey(this ICommand command, string error)
        {
            command.Metadata.Add(SuccessKey, false);
            command.Metadata.Add(ErrorKey, error);
        }

        /// <summary>
        /// Get the metadata using the Key property from created <typeparamref name="TMetadata"/>.
        /// </summary>
        public static bool TryFromMetadata<TMetadata>(this ICommand command, out TMetadata value)
            where TMetadata : IMetadataKey, new()
        {
            // A throwaway instance of TMetadata only supplies the key. The stored value is then
            // converted to TMetadata, for example from a JObject when it came from received
            // metadata.
            var key = new TMetadata().MetadataKey;
            var result = command.Metadata.TryFromMetadata( key, out value);

            return result;
        }

        /// <summary>
        ///  Get the metadata using the Key property.
        /// </summary>
        public static bool TryFromMetadata<TResult>(this ICommand command, string key, out TResult value)
        {
            var result = command.Metadata.TryFromMetadata<TResult>( key, out value);

            return result;
        }

        public static TCommand AddMetadata<TCommand, TMetadata>(this TCommand command, TMetadata value)
            where TCommand : ICommand
            where TMetadata: IMetadataKey
        {
            var key = value.MetadataKey;
            // The whole value object is stored under its own key, and adding a second value with
            // the same key throws. Returning the command allows chained calls.
            command.Metadata.Add(key, value);

            return command;
        }

        public static TCommand AddMetadata<TCommand>(this TCommand command, string key, object value)
            where TCommand : ICommand
        {
            command.Metadata.Add(key, value);

            return command;
        }

        public static IRemoteClientCommand CreateCommand(this IConnectedClient client, Enum commandType)
        {
            // The enum member's name, not its number, becomes the command text, so a member named
            // X is stored as "X".
            var cmd = CreateCommand(client, commandType.ToString());
            return cmd;
        }

        public static IRemoteClientCommand CreateCommand(this IConnectedClient client, string commandType)
        {
            var cmd = new RemoteClientCommand(client, commandType);
            return cmd;
        }

        public static IRemoteClientNotification CreateNotification(this IConnectedClient client, Enum commandType)
        {
            var notify = CreateNotification(client, commandType.ToString());
            return notify;
        }

        public static IRemoteClientNotification CreateNotification(this IConnectedClient client, string commandType)
        {
            var notify = new RemoteClientNotification(client, commandType);
            return notify;
        }

        public static bool Success(this ICommand command)
        {
            // A missing, non-boolean or unconvertible success entry reads as false, so a reply
            // with no outcome counts as a failure.
            var success = command.TryFromMetadata<bool>(SuccessKey, out var value) ? value : false;
            return success;
        }

        public static string Error(this ICommand command)
        {
            // Returns null when no error text is stored, as in a success reply.
            var error = command.TryFromMetadata<string>(ErrorKey, out var value) ? value : null;
            return error;
        }

        public static string ToLogString(this ICommand command)
        {
            var metadataContent = command.Metadata.ToLogString();

            return metadataContent;
        }
    }
}
