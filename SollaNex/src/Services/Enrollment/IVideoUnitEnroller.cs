/*
 * Declares async enrollment from a system id, wearer id and wearer name.
 */
using System.Threading.Tasks;

namespace SollaNex.Services.Enrollment
{
    public interface IVideoUnitEnroller
    {
        Task EnrollAsync(string systemId, string wearerId, string wearerName);
    }
}
