/*
 * The context finds implementations of this interface by reflection and uses them to register each
 * mapping with the model.
 */
using Microsoft.EntityFrameworkCore;

namespace RenneTo.DownloadManager.Repository.Configurations.Base
{
    public interface IEntityConfiguration
    {
        void AddConfiguration(ModelBuilder builder);
    }
}
