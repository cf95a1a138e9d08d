/*
 * Fetches a node's configuration list over HTTP GET and parses the CSV text. The parsed reader is
 * kept in Csvr and the rows are turned into ConfigItem objects in Items.
 */
using TelleVex.Properties;

namespace TelleVex.MiraRia
{
    public class GetConfigList : MiraRiaRequest
    {
        public ConfigItem[] Items;
        public CsvReader Csvr;

        public GetConfigList(NodeInfo ni) : base(ni, MiraRiaCommand.GetConfigList)
        {
        }

        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject()) return resultCode;
            return HttpGetRequest();
        }

        protected override bool AfterReceiveResult()
        {
            // A new reader is created on each result, so Csvr always reflects the latest response,
            // even when it failed to load.
            Csvr = new CsvReader();
            // If the CSV fails to load, Items keeps its earlier value and the call reports failure.
            if (Csvr.LoadString(rawResultString))
            {
                Items = ConfigItem.CreateConfigItemArrFromCsvr(Csvr);
                return true;
            }

            return false;
        }

        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_GetConfigList;
        }
    }
}
