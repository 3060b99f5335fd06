/*
 * Declares async addition of a video unit from a system id, wearer id and wearer name.
 */
using System.Threading.Tasks;

namespace SollaNex.Services
{
    public interface IVideoUnitManager
    {
        Task AddVideoUnitAsync(string systemId, string wearerId, string wearerName);
    }
}
