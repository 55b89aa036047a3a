namespace RenneTo.DownloadManager.Domain.Entities.Base
{
    /// <summary>
    /// Typed identifier on top of the untyped IEntity marker.
    /// </summary>
    public interface IEntity<T> : IEntity
    {
        T Id { get; set; }
    }
}
