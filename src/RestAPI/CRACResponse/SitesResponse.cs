using System.Collections.Generic;

namespace RALNEVEX.RestAPI.CRACResponse
{
    public class SitesResponse
    {
        public List<SiteResponse> Sites { get; set; }

        public class SiteResponse
        {
            public int ID { get; set; }
            /// <summary>
            /// SiteID, not ID, is what the selection page stores as current site.
            /// </summary>
            public int SiteID { get; set; }
            public string Name { get; set; }
        }
    }
}
