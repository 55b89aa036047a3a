/*
 * Error with the fixed message "File not found" and the class name as its public error type id. It
 * shares its simple name with System.IO.FileNotFoundException.
 */
using RenneTo.DownloadManager.Common.Exceptions;

namespace RenneTo.DownloadManager.Repository.EntityFramework.Exceptions
{
    public class FileNotFoundException : PublicBaseException
    {
        public FileNotFoundException() : base("File not found")
        {
        }

        public override string PublicErrorTypeId => nameof(FileNotFoundException);
    }
}
