/*
 * Plain holder for a store's name, its offer period name and its date range, all as text.
 */
namespace Telrevo.SupemarketPaper.IPlugin
{
    public class MarketModel
    {
        public string Name { get; set; }

        public string PeriodName { get; set; }

        public string StartEndDate { get; set; }
    }
}
