// Stands in for the maker's framework, which can't be had here: only the members this library calls.
using Nest;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch.Configs;

namespace GALREVAN.Framework.ElasticSearch.Configs
{
    public class ElasticSearchSettings
    {
        /// <summary>
        /// The node's address, for example http://127.0.0.1:9200.
        /// </summary>
        public string Url { get; set; }

        public string IndexName { get; set; }

        public string BuildIndexName()
        {
            return IndexName;
        }
    }
}

namespace GALREVAN.Framework.ElasticSearch
{
    public class ElasticClientBuilder
    {
        protected Task<IElasticClient> BuildClient(ElasticSearchSettings settings)
        {
            return Task.FromResult<IElasticClient>(new ElasticClient(new ConnectionSettings(new Uri(settings.Url))));
        }
    }
}

namespace GALREVAN.SearchService.Business
{
    public static class ElasticClientPagingExtensions
    {
        /// <summary>
        /// Runs the search for one page of the request and returns that page with the total.
        /// </summary>
        public static async Task<Pagination<T>> GetPagedAsync<T>(this IElasticClient client, SearchRequest<T> request,
            PaginationRequest page) where T : class
        {
            request.From = (page.PageNumber - 1) * page.PageSize;
            request.Size = page.PageSize;

            var response = await client.SearchAsync<T>(request);

            if (!response.IsValid) throw new Exception(response.ToString());

            return new Pagination<T> { Items = response.Documents.ToList(), Total = response.Total };
        }
    }
}
