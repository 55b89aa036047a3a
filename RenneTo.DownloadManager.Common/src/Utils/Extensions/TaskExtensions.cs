using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Utils.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Logs a failure of the task under the given name; with rethrow the exception goes on to
        /// the caller, otherwise it ends here.
        /// </summary>
        public static async Task LogIfError(this Task task, ILogger logger, bool rethrow, string name)
        {
            try
            {
                await task;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, name + " failed");
                if (rethrow)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// As above; a failure that is not rethrown gives the default result.
        /// </summary>
        public static async Task<T> LogIfError<T>(this Task<T> task, ILogger logger, bool rethrow, string name)
        {
            try
            {
                return await task;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, name + " failed");
                if (rethrow)
                {
                    throw;
                }

                return default;
            }
        }
    }
}
