/*
 * Paging request that carries the filters for indicator searches and tracking lookups.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.IndicatorService.Business.Models
{
    public class IndicatorQueryModel : PaginationRequest
    {
        /// <summary>
        /// FilterIndicators applies this range only when DateFrom is earlier than DateTo.
        /// </summary>
        public DateTime DateFrom { get; set; }

        public DateTime DateTo { get; set; }

        public string ObjectId { get; set; }

        public string ModuleId { get; set; }

        public Guid? ParameterId { get; set; }
    }
}
