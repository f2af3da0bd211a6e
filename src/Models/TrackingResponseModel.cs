/*
 * Response shapes for site tracking. Each snapshot names a site and a tracked time and holds a
 * list of measurement results. Each result names its device and parameter and carries the measured
 * value with its range and threshold limits. Nullable decimals allow any of these numbers to be
 * absent.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.IndicatorService.Business.Models
{
    public class TrackingResponseModel
    {
        public Guid Id { get; set; }

        public DateTime TrackedTime { get; set; }

        public string SiteName { get; set; }

        public string SiteId { get; set; }

        public List<MeasurementResultModel> ListMeasurementResult { get; set; }
    }

    public class MeasurementResultModel
    {
        public string DeviceSerial { get; set; }

        public string DeviceName { get; set; }

        public decimal MeasurementFrequency { get; set; }

        public string ParameterId { get; set; }

        public string ParameterName { get; set; }

        public string ParameterSymbol { get; set; }

        /// <summary>
        /// Each of Min, ThresholdMin, ThresholdMax, Max and MeasurementValue may be null
        /// independently.
        /// </summary>
        public decimal? Min { get; set; }

        public decimal? ThresholdMin { get; set; }

        public decimal? ThresholdMax { get; set; }

        public decimal? Max { get; set; }
        
        public decimal? MeasurementValue { get; set; }

        public int ThresholdStatus { get; set; }
    }


}
