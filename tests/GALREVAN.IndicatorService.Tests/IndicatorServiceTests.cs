using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nest;
using Xunit;
using GALREVAN.IndicatorService.Business.Models;
using GALREVAN.IndicatorService.Entities;

namespace GALREVAN.IndicatorService.Business.Tests
{
    // One class, so that no test runs while another sets the process-wide exceed-threshold flag.
    public class IndicatorServiceTests : IAsyncLifetime
    {
        /// <summary>
        /// These are static, so every test shares the same parameter ids.
        /// </summary>
        private static readonly Guid Temperature = Guid.NewGuid();
        private static readonly Guid Turbidity = Guid.NewGuid();

        private WebApplication _elasticSearch;

        public async Task InitializeAsync()
        {
            // Port 0 lets the system pick a free port. Service and IdsIn read the bound address
            // from Urls, so they work only after StartAsync.
            _elasticSearch = ElasticSearchStandIn.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await _elasticSearch.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await _elasticSearch.DisposeAsync();
        }

        [Fact]
        public async Task CreateAsync_StoresOneReadingInTheIndexOfItsDay()
        {
            // Readings stored by this service land in indices named one_ followed by the day, as
            // the IdsIn calls below expect.
            var service = Service("one");
            var given = Reading("site-1", Day(1, 10));
            given.Id = Guid.NewGuid();
            var fresh = Reading("site-1", Day(2, 10));

            // A reading that already has an Id keeps it, and that Id is returned. The fresh
            // reading has Guid.Empty and gets a new one.
            Assert.Equal(given.Id, await service.CreateAsync(given));
            var made = await service.CreateAsync(fresh);

            Assert.NotEqual(Guid.Empty, made);
            Assert.Equal(new[] { given.Id }, await IdsIn($"one_{Day(1, 10):yyyyMMdd}"));
            Assert.Equal(new[] { made }, await IdsIn($"one_{Day(2, 10):yyyyMMdd}"));
            // The test expects a reading dated one year and one day ago to be refused with
            // ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.CreateAsync(Reading("site-1", DateTime.Now.AddYears(-1).AddDays(-1))));
        }

        [Fact]
        public async Task CreateAsync_StoresABatchEachInTheIndexOfItsDay()
        {
            var service = Service("batch");
            var readings = new List<IndicatorEntity> { Reading("site-1", Day(1, 10)), Reading("site-1", Day(2, 10)) };

            var ids = await service.CreateAsync(readings);

            // Reading leaves Id empty, so this equality shows the service wrote each new id back
            // onto its entity and returned them in list order.
            Assert.Equal(readings.Select(x => x.Id), ids);
            Assert.Equal(new[] { ids[0] }, await IdsIn($"batch_{Day(1, 10):yyyyMMdd}"));
            Assert.Equal(new[] { ids[1] }, await IdsIn($"batch_{Day(2, 10):yyyyMMdd}"));

            var old = new List<IndicatorEntity> { Reading("site-2", Day(1, 10)), Reading("site-2", DateTime.Now.AddYears(-1).AddDays(-1)) };
            // One reading that is too old makes the whole batch throw. Whether the day-1 site-2
            // reading was stored is not checked.
            await Assert.ThrowsAsync<ArgumentException>(() => service.CreateAsync(old));
        }

        [Fact]
        public async Task CreateWithJobAsync_RunsTheBatchSixtyByIntervalTimes()
        {
            var service = Service("job");

            // By the test's name the batch runs 60 / interval times. With 60 that is once, so
            // there is one id.
            var ids = await service.CreateWithJobAsync(new List<IndicatorEntity> { Reading("site-1", Day(1, 10)) }, 60);

            Assert.Single(ids);
            Assert.Equal(ids, await IdsIn("job_*"));
            // With 61, integer division gives 60 / 61 = 0 runs. Nothing is returned, and the
            // indices still hold only the first id.
            Assert.Empty(await service.CreateWithJobAsync(new List<IndicatorEntity> { Reading("site-2", Day(1, 10)) }, 61));
            Assert.Equal(ids, await IdsIn("job_*"));
        }

        [Fact]
        public async Task FilterIndicators_CombinesFiltersAcrossDaysNewestFirstAndPages()
        {
            var service = Service("filter");
            var older = Reading("site-1", Day(3, 10));
            var newer = Reading("site-1", Day(2, 10));
            var otherModule = Reading("site-1", Day(2, 11), "module-b");
            // The four readings span three days. Only older, newer and otherModule belong to
            // site-1, and otherModule sits at 11:00 on day 2, one hour after newer.
            await service.CreateAsync(new List<IndicatorEntity> { older, newer, otherModule, Reading("site-2", Day(1, 10)) });

            var both = await service.FilterIndicators(new IndicatorQueryModel { ObjectId = "site-1", ModuleId = "module-a" });
            // The module-b and site-2 readings are left out, and day 2 comes before day 3, newest
            // first.
            Assert.Equal(new[] { newer.Id, older.Id }, both.Items.Select(x => x.Id));

            // Page 2 with size 1 skips one match, so only older is left. Total still counts both
            // matches.
            var second = await service.FilterIndicators(new IndicatorQueryModel { ObjectId = "site-1", ModuleId = "module-a", PageNumber = 2, PageSize = 1 });
            Assert.Equal(new[] { older.Id }, second.Items.Select(x => x.Id));
            Assert.Equal(2, second.Total);

            // There is no module filter here, so the day-2 window keeps newer at 10:00 and
            // otherModule at 11:00, with the later one first.
            var dayTwo = await service.FilterIndicators(new IndicatorQueryModel { ObjectId = "site-1", DateFrom = Day(2, 0), DateTo = Day(2, 23) });
            Assert.Equal(new[] { otherModule.Id, newer.Id }, dayTwo.Items.Select(x => x.Id));

            // A window whose start is after its end still gives all three site-1 readings, not an
            // empty result.
            var reversed = await service.FilterIndicators(new IndicatorQueryModel { ObjectId = "site-1", DateFrom = Day(2, 23), DateTo = Day(2, 0) });
            Assert.Equal(3, reversed.Total);
        }

        [Fact]
        public async Task GetTrackingBySite_GivesASnapshotPerReadingWithTheParameterAsked()
        {
            var service = Service("tracking");
            var reading = Reading("site-1", Day(1, 10));
            await service.CreateAsync(reading);

            var all = Assert.Single(await service.GetTrackingBySite(new IndicatorQueryModel { ObjectId = "site-1" }));
            Assert.Equal((reading.Id, "site-1", "Site site-1", reading.CreatedOnDate), (all.Id, all.SiteId, all.SiteName, all.TrackedTime));
            // With no ParameterId, both results of the reading are kept.
            Assert.Equal(2, all.ListMeasurementResult.Count);

            // Turbidity is asked for in lower case but was stored in upper case, so this passes
            // only if ids match ignoring case.
            var one = Assert.Single(await service.GetTrackingBySite(new IndicatorQueryModel { ObjectId = "site-1", ParameterId = Turbidity }));
            Assert.Equal("NTU", Assert.Single(one.ListMeasurementResult).ParameterSymbol);
        }

        [Fact]
        public async Task GetLastTrackingBySite_GivesTheNewestSnapshotOfThatSite()
        {
            var service = Service("last");
            var site = Guid.NewGuid();
            var newest = Reading(site.ToString(), Day(1, 10));
            // The other site's reading at 00:00 today is the newest of all, so it checks that the
            // site filter applies before the newest one is picked.
            await service.CreateAsync(new List<IndicatorEntity> { Reading(site.ToString(), Day(2, 10)), newest, Reading(Guid.NewGuid().ToString(), Day(0, 0)) });

            Assert.Equal(newest.Id, (await service.GetLastTrackingBySite(site, null)).Id);
            // A site with no readings gives null.
            Assert.Null(await service.GetLastTrackingBySite(Guid.NewGuid(), null));
        }

        [Fact]
        public async Task SetExceedThreshold_KeepsOnlyResultsOverTheirThresholdWhileSet()
        {
            var service = Service("exceed");
            await service.CreateAsync(Reading("site-1", Day(1, 10)));
            var query = new IndicatorQueryModel { ObjectId = "site-1" };

            await service.SetExceedThreshold(true);
            var exceeded = Assert.Single(await service.GetTrackingBySite(query)).ListMeasurementResult;
            // The flag is cleared before the asserts, so a failing assert cannot leave it on for
            // the tests that follow.
            await service.SetExceedThreshold(false);
            var all = Assert.Single(await service.GetTrackingBySite(query)).ListMeasurementResult;

            // Only the turbidity result has a nonzero ThresholdStatus.
            Assert.Equal("NTU", Assert.Single(exceeded).ParameterSymbol);
            Assert.Equal(2, all.Count);
        }

        private IIndicatorService Service(string indexName)
        {
            // These two keys are all the configuration that RegisterIndicatorServices needs here.
            // The index name becomes the prefix of every index this service writes.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["IndicatorDbSettings:Url"] = _elasticSearch.Urls.First(),
                ["IndicatorDbSettings:IndexName"] = indexName
            }).Build();

            return new ServiceCollection().RegisterIndicatorServices(configuration)
                .BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IIndicatorService>();
        }

        private async Task<IList<Guid>> IdsIn(string index)
        {
            // This goes around the service to see what the store holds. The index argument may be
            // a pattern, as in job_*.
            var client = new ElasticClient(new ConnectionSettings(new Uri(_elasticSearch.Urls.First())));

            return (await client.SearchAsync<IndicatorEntity>(new SearchRequest<IndicatorEntity>(index))).Documents.Select(x => x.Id).ToList();
        }

        // With no offset, so it reads back the same on any machine.
        private static DateTime Day(int daysAgo, int hour)
        {
            return new DateTime(DateTime.Today.AddDays(-daysAgo).AddHours(hour).Ticks);
        }

        // The turbidity is over its threshold, and its ParameterId is upper case.
        private static IndicatorEntity Reading(string siteId, DateTime createdOnDate, string moduleId = "module-a")
        {
            // Temperature is stored with status 0 and turbidity with status 1, so the exceed flag
            // keeps only turbidity.
            return new IndicatorEntity
            {
                ObjectId = siteId,
                ObjectName = $"Site {siteId}",
                ModuleId = moduleId,
                CreatedOnDate = createdOnDate,
                ListMeasurementResult = new List<MeasurementResultModel>
                {
                    new MeasurementResultModel { ParameterId = Temperature.ToString(), ParameterSymbol = "T", ThresholdStatus = 0 },
                    new MeasurementResultModel { ParameterId = Turbidity.ToString().ToUpper(), ParameterSymbol = "NTU", ThresholdStatus = 1 }
                }
            };
        }
    }
}
