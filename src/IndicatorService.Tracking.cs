using GALREVAN.IndicatorService.Business.Models;

namespace GALREVAN.IndicatorService.Business
{
    public partial class IndicatorService
    {
        // The service is registered scoped and the call names no site or reading, so the flag
        // holds for the whole process.
        private static bool _exceedThreshold;

        public virtual Task SetExceedThreshold(bool exceedThreshold, Guid? applicationId = null)
        {
            _exceedThreshold = exceedThreshold;

            return Task.CompletedTask;
        }

        // One snapshot per reading of FilterIndicators' page, with the results the query and the flag keep.
        public virtual async Task<IEnumerable<TrackingResponseModel>> GetTrackingBySite(IndicatorQueryModel queryModel)
        {
            var page = await FilterIndicators(queryModel);

            var parameterId = queryModel.ParameterId?.ToString();

            return page.Items.Select(indicator => new TrackingResponseModel
            {
                Id = indicator.Id,
                TrackedTime = indicator.CreatedOnDate,
                SiteId = indicator.ObjectId,
                SiteName = indicator.ObjectName,
                ListMeasurementResult = indicator.ListMeasurementResult?
                    .Where(x => parameterId == null || string.Equals(x.ParameterId, parameterId, StringComparison.OrdinalIgnoreCase))
                    .Where(x => !_exceedThreshold || x.ThresholdStatus != 0)
                    .ToList()
            }).ToList();
        }

        public virtual async Task<TrackingResponseModel> GetLastTrackingBySite(Guid siteId, Guid? parameterId)
        {
            var tracking = await GetTrackingBySite(new IndicatorQueryModel
            {
                ObjectId = siteId.ToString(),
                ParameterId = parameterId,
                PageNumber = 1,
                PageSize = 1
            });

            return tracking.FirstOrDefault();
        }
    }
}
