/*
 * Contract for writing indicators to the search store and reading them back. Reads include paged
 * filtering and per-site tracking views. Every write takes an optional application id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.IndicatorService.Business.Models;
using GALREVAN.IndicatorService.Entities;

namespace GALREVAN.IndicatorService.Business
{
    public interface IIndicatorService
    {
        Task<Guid> CreateAsync(IndicatorEntity indicator, Guid? applicationId = null);

        Task SetExceedThreshold(bool exceedThreshold, Guid? applicationId = null);

        Task<IList<Guid>> CreateAsync(IList<IndicatorEntity> indicators, Guid? applicationId = null);

        /// <summary>
        /// Repeats the bulk create several times in one call, each pass following a delay, and
        /// returns the ids from every pass.
        /// </summary>
        Task<IList<Guid>> CreateWithJobAsync(IList<IndicatorEntity> indicators, int interval, Guid? applicationId = null);

        Task<Pagination<IndicatorEntity>> FilterIndicators(IndicatorQueryModel queryModel);
        Task<IEnumerable<TrackingResponseModel>> GetTrackingBySite(IndicatorQueryModel queryModel);

        /// <summary>
        /// Looks up the latest tracking snapshot for one site, optionally narrowed to one
        /// parameter.
        /// </summary>
        Task<TrackingResponseModel> GetLastTrackingBySite(Guid siteId, Guid? parameterId);
    }
}
