/*
 * Stores indicator entities in Elasticsearch through NEST, in one index per day, and searches them
 * back. Each write path validates the entities first and then fills in missing properties. Only
 * after that does it build a client and send index or bulk requests. Each entity's CreatedOnDate
 * decides its target index. Reads query a wildcard over all the daily indices, newest first. The
 * injected settings are the one shared state, supplying both the connection and the index-name
 * prefix.
 */
using Nest;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Constants;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.IndicatorService.Business.Configs;
using GALREVAN.IndicatorService.Business.Models;
using GALREVAN.IndicatorService.Entities;
using GALREVAN.SearchService.Business;

namespace GALREVAN.IndicatorService.Business
{
    public partial class IndicatorService: ElasticClientBuilder, IIndicatorService
    {
        /// <summary>
        /// Used to open the client and to supply the index-name prefix.
        /// </summary>
        private readonly IndicatorDbSettings _indicatorDbSettings;

        public IndicatorService(IndicatorDbSettings indicatorDbSettings)
        {
            _indicatorDbSettings = indicatorDbSettings;
        }

        /// <summary>
        /// The number of passes is 60 divided by interval, using integer division. An interval of
        /// 10 gives 6 passes and 25 gives 2. Any interval above 60 gives zero passes and an empty
        /// list. Zero throws DivideByZeroException. Each pass blocks the calling thread for ten
        /// seconds before bulk-indexing the same list again. After the first pass the entities
        /// already have ids, so the result repeats the same ids once per pass.
        /// </summary>
        public virtual async Task<IList<Guid>> CreateWithJobAsync(IList<IndicatorEntity> indicators, int interval, Guid? applicationId = null)
        {
            var result = new List<Guid>();

            // Tính số lần chạy Job trong 1 phút
            int jobsPerMinute = 60 / interval;

            for (int i = 0; i < jobsPerMinute; i++)
            {
                // Đợi 10 giây trước khi thực hiện Job
                Task.Delay(TimeSpan.FromSeconds(10)).Wait();

                // Thực hiện logic của Job tại đây
                Console.WriteLine("Job chạy mỗi 10 giây.");

                var response = await CreateAsync(indicators, applicationId);

                result.AddRange(response);
            }

            return result;
        }

        /// <summary>
        /// Filters are combined with NEST's &amp;= operator. A null container combined this way
        /// becomes the other operand, so the first filter becomes the whole query.
        /// </summary>
        public virtual async Task<Pagination<IndicatorEntity>> FilterIndicators(IndicatorQueryModel model)
        {
            var client = await BuildClient(_indicatorDbSettings);

            QueryContainer queryContainer = null;

            // The date filter applies only when DateFrom is strictly earlier than DateTo. Equal or
            // default values leave dates unfiltered. Both bounds are inclusive and carry no
            // time-zone part.
            if (model.DateFrom < model.DateTo)
            {
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<IndicatorEntity>(x => x.CreatedOnDate),
                    GreaterThanOrEqualTo = model.DateFrom.ToString("yyyy-MM-dd'T'HH:mm:ss"),
                    LessThanOrEqualTo = model.DateTo.ToString("yyyy-MM-dd'T'HH:mm:ss")
                };
            }

            // The value is quoted so that query_string treats it as one exact phrase. Without the
            // quotes, its characters could be read as operators.
            if (!string.IsNullOrEmpty(model.ObjectId))
            {
                queryContainer &= new QueryStringQuery
                {
                    DefaultField = Infer.Field<IndicatorEntity>(x => x.ObjectId),
                    Query = QuotePhrase(model.ObjectId)
                };
            }

            if (!string.IsNullOrEmpty(model.ModuleId))
            {
                queryContainer &= new QueryStringQuery
                {
                    DefaultField = Infer.Field<IndicatorEntity>(x => x.ModuleId),
                    Query = QuotePhrase(model.ModuleId)
                };
            }

            // The wildcard index name lets one search span every daily index.
            var searchRequest = new SearchRequest<IndicatorEntity>(BuildMasterIndexName())
            {
                Query = new BoolQuery
                {
                    Must = new QueryContainer[]
                {
                    queryContainer
                }
                },
                Sort = new List<ISort>
                {
                    new FieldSort
                    {
                        Field = Infer.Field<IndicatorEntity>(x => x.CreatedOnDate),
                        Order = SortOrder.Descending
                    }
                }
            };

            // Paging is taken from the PaginationRequest fields of the query model.
            return await client.GetPagedAsync(searchRequest, model);
        }

        /// <summary>
        /// Ids are filled in before the index call, so the returned id is the one stored. A
        /// rejected response is turned into an exception carrying its text.
        /// </summary>
        public virtual async Task<Guid> CreateAsync(IndicatorEntity indicator, Guid? applicationId = null)
        {
            ValidateIndicator(indicator);

            FillMissingIndicatorProperties(indicator);

            var indexName = BuildIndexName(indicator.CreatedOnDate);

            var client = await BuildClient(_indicatorDbSettings);

            var indexResponse = await client.IndexAsync(
                indicator,
                index => index.Index(indexName));

            if (!indexResponse.IsValid) throw new Exception(indexResponse.ToString());

            return indicator.Id;
        }

        /// <summary>
        /// All entities are validated before anything is sent, so one stale entity stops the whole
        /// batch. In NEST, IsValid is false if any item in the bulk fails. Ids come back in input
        /// order.
        /// </summary>
        public virtual async Task<IList<Guid>> CreateAsync(IList<IndicatorEntity> indicators,
        Guid? applicationId = null)
        {
            ValidateIndicator(indicators);
            FillMissingIndicatorProperties(indicators);

            var client = await BuildClient(_indicatorDbSettings);

            var bulkResponse = await client.BulkAsync(
                b => b.IndexMany(indicators, (descriptor, indicator) =>
                    descriptor.Index(BuildIndexName(indicator.CreatedOnDate))));

            if (!bulkResponse.IsValid) throw new Exception(bulkResponse.ToString());

            return indicators.Select(x => x.Id).ToList();
        }

        #region Private methods

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled. For example, a"b\c becomes "a\"b\\c".
        /// </summary>
        private static string QuotePhrase(string value)
        {
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static void FillMissingIndicatorProperties(IList<IndicatorEntity> indicators)
        {
            foreach (var indicator in indicators)
            {
                FillMissingIndicatorProperties(indicator);
            }
        }

        /// <summary>
        /// An id is generated only when it is empty, so ids supplied by the caller survive. The
        /// modified date, in local time, and the system user are overwritten on every write.
        /// </summary>
        private static void FillMissingIndicatorProperties(IndicatorEntity indicator)
        {
            if (indicator.Id.Equals(Guid.Empty))
                indicator.Id = Guid.NewGuid();

            indicator.LastModifiedOnDate = DateTime.Now;
            indicator.LastModifiedByUserId = Constants.UserConstants.InternalSystemUserId;
        }

        private static void ValidateIndicator(IList<IndicatorEntity> indicators)
        {
            foreach (var indicator in indicators)
            {
                ValidateIndicator(indicator);
            }
        }

        /// <summary>
        /// Rejects entities created more than one year before now. Future dates pass.
        /// </summary>
        private static void ValidateIndicator(IndicatorEntity indicator)
        {
            if (indicator.CreatedOnDate < DateTime.Now.AddYears(-1)) throw new ArgumentException("IndicatorTimeIsNotCorrect");
        }

        /// <summary>
        /// The prefix is lowercased because Elasticsearch index names must be lowercase. The day is
        /// appended as eight digits, year then month then day.
        /// </summary>
        private string BuildIndexName(DateTime time)
        {
            return $"{_indicatorDbSettings.BuildIndexName().ToLower()}_{time:yyyyMMdd}";
        }
        /// <summary>
        /// Matches every daily index built by BuildIndexName under the same prefix.
        /// </summary>
        private string BuildMasterIndexName()
        {
            return $"{_indicatorDbSettings.BuildIndexName().ToLower()}_*";
        }
        #endregion
    }
}
