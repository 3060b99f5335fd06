/*
 * Declares an async area guid lookup and an async move of a video unit by guid.
 */
using System;
using System.Threading.Tasks;

namespace SollaNex.Services.Areas
{
    public interface IAreaManager
    {
        Task<Guid> GetAreaAsync();

        Task MoveToAreaAsync(Guid videoUnitGuid, string enrollmentKey, string displayName);
    }
}
