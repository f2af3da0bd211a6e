// The caller's part: stores three snapshots of one site and reads them back through the library.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.IndicatorService.Business;
using GALREVAN.IndicatorService.Business.Models;
using GALREVAN.IndicatorService.Entities;

// The file is found through the program's output folder, so the run does not depend on the working
// directory, and RegisterIndicatorServices takes the node address and index name from this
// configuration.
var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();

// Disposing the scope at the end of the program also disposes the scoped services it created.
using var scope = new ServiceCollection().RegisterIndicatorServices(configuration).BuildServiceProvider().CreateScope();
var service = scope.ServiceProvider.GetRequiredService<IIndicatorService>();

var siteId = Guid.NewGuid();
var temperatureId = Guid.NewGuid();

// Each snapshot carries a single temperature result whose ThresholdStatus is 1 above 25, so the
// 27.8 reading gets 1 and the 21.5 and 23.1 readings get 0.
IndicatorEntity Snapshot(int minutesAgo, decimal temperature) => new IndicatorEntity
{
    ObjectId = siteId.ToString(),
    ObjectName = "River station 1",
    ModuleId = "water",
    CreatedOnDate = DateTime.Now.AddMinutes(-minutesAgo),
    ListMeasurementResult = new List<MeasurementResultModel>
    {
        new MeasurementResultModel
        {
            // All three snapshots share this parameter id, which is what GetLastTrackingBySite
            // filters on later.
            ParameterId = temperatureId.ToString(),
            ParameterSymbol = "T",
            MeasurementValue = temperature,
            ThresholdStatus = temperature > 25 ? 1 : 0
        }
    }
};

await service.CreateAsync(Snapshot(10, 21.5m));
await service.CreateAsync(new List<IndicatorEntity> { Snapshot(5, 23.1m), Snapshot(0, 27.8m) });

// Only the site is filtered, so the three snapshots should print as 27.8, then 23.1, then 21.5.
var page = await service.FilterIndicators(new IndicatorQueryModel { ObjectId = siteId.ToString() });
Console.WriteLine($"{page.Total} readings of site {siteId}, newest first:");
foreach (var reading in page.Items)
{
    // Each snapshot was built with exactly one result, so index 0 is that result.
    var result = reading.ListMeasurementResult[0];
    Console.WriteLine($"  {reading.CreatedOnDate:yyyy-MM-dd HH:mm:ss}  {result.ParameterSymbol} = {result.MeasurementValue}");
}

// This reads a page of one item, so it gives the 0-minute snapshot with 27.8 and status 1. Nothing
// here sets the exceed flag, so the temperature result is kept.
var last = await service.GetLastTrackingBySite(siteId, temperatureId);
var lastResult = last.ListMeasurementResult[0];
Console.WriteLine($"Last tracking of {last.SiteName}: {last.TrackedTime:yyyy-MM-dd HH:mm:ss}  {lastResult.ParameterSymbol} = {lastResult.MeasurementValue}, status {lastResult.ThresholdStatus}");
