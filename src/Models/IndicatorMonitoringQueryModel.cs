/*
 * Paging request for monitoring queries, with no fields beyond PaginationRequest.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.IndicatorService.Business.Models
{
    public class IndicatorMonitoringQueryModel : PaginationRequest
    {
        public IndicatorMonitoringQueryModel()
        {
        }
    }
}
