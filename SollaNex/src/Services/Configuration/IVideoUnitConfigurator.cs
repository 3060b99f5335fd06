/*
 * Declares async setup of a new video unit and async renaming of a unit, each given the unit and a
 * UnitUser.
 */
using System.Threading.Tasks;
using SollaNex.Services.Models;
using Genetec.Sdk.Entities;

namespace SollaNex.Services.Configuration
{
    public interface IVideoUnitConfigurator
    {
        Task ConfigureNewUnitAsync(VideoUnit videoUnit, UnitUser unitUser);

        Task RenameUnitAsync(VideoUnit videoUnit, UnitUser unitUser);
    }
}
