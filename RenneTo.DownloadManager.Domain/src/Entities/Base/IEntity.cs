namespace RenneTo.DownloadManager.Domain.Entities.Base
{
    /// <summary>
    /// Typed identifier on top of the untyped IEntity marker.
    /// </summary>
    public interface IEntity<T> : IEntity
    {
        T Id { get; set; }
    }

    /// <summary>
    /// Untyped marker for every entity, so repositories and configurations can constrain on it.
    /// </summary>
    public interface IEntity
    {
    }
}
