/*
 * Abstract base for exceptions that carry an error type id supplied by each subclass.
 */
using System;

namespace RenneTo.DownloadManager.Common.Exceptions
{
    public abstract class PublicBaseException : Exception
    {
        public abstract string? PublicErrorTypeId { get; }
        protected PublicBaseException(string message) : base(message) { }
        /// <summary>
        /// Null args become an empty array before formatting.
        /// </summary>
        protected PublicBaseException(string formatter, params object?[]? args) : this(string.Format(formatter, args ?? new object?[] { })) { }
    }
}
