/*
 * Thrown by the soft-delete repository when an entity already flagged as deleted is deleted again.
 * Its public error type id is the class name.
 */
using RenneTo.DownloadManager.Common.Exceptions;

namespace RenneTo.DownloadManager.Repository.EntityFramework.Exceptions
{
    public class EntityAlreadyDeletedException : PublicBaseException
    {
        public EntityAlreadyDeletedException() : base("Entity already deleted")
        {
        }

        public override string PublicErrorTypeId => nameof(EntityAlreadyDeletedException);
    }
}
