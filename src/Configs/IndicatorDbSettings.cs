/*
 * Settings type bound for the indicator store; it adds nothing to ElasticSearchSettings.
 */
using GALREVAN.Framework.ElasticSearch.Configs;

namespace GALREVAN.IndicatorService.Business.Configs
{
    public class IndicatorDbSettings : ElasticSearchSettings
    {
        public IndicatorDbSettings(): base()
        {

        }
    }
}
