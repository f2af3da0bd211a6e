using GALREVAN.IndicatorService.Business.Models;

namespace GALREVAN.IndicatorService.Entities
{
    /// <summary>
    /// One reading: a tracking snapshot of one site at CreatedOnDate. NEST takes Id as the document id.
    /// </summary>
    public class IndicatorEntity
    {
        public Guid Id { get; set; }

        /// <summary>
        /// The site's id.
        /// </summary>
        public string ObjectId { get; set; }

        /// <summary>
        /// The site's name.
        /// </summary>
        public string ObjectName { get; set; }

        public string ModuleId { get; set; }

        public DateTime CreatedOnDate { get; set; }

        public DateTime LastModifiedOnDate { get; set; }

        public Guid LastModifiedByUserId { get; set; }

        public List<MeasurementResultModel> ListMeasurementResult { get; set; }
    }
}
