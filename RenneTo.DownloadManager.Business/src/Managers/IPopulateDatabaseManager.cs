/*
 * One asynchronous operation, PopulateDatabase, taking no input and returning no value.
 */
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers
{
    public interface IPopulateDatabaseManager
    {
        Task PopulateDatabase();
    }
}
