/*
 * Declares async lookups of a video unit and of a camera by enrollment key.
 */
using System.Threading.Tasks;
using Genetec.Sdk.Entities;

namespace SollaNex.Services.Lookup
{
    public interface IVideoUnitLookup
    {
        Task<VideoUnit> FindVideoUnitAsync(string enrollmentKey);

        Task<Camera> FindCameraAsync(string enrollmentKey);
    }
}
