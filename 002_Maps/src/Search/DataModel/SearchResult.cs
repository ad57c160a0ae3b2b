/*
 * Defines the two serializable shapes of a search result. SearchResult pairs a display label with
 * a SearchResultDetail, which holds the key, class, description, projected x/y with its outSR
 * code, and longitude/latitude. The DataContract serializer and JavaScriptSerializer emit these
 * members under the property names as written, so label and value are the JSON keys clients see.
 */
using System.Runtime.Serialization;

namespace Maps.Search.DataModel
{
    [DataContract]
    public class SearchResult
    {
        [DataMember]
        public string label { set; get; }
        [DataMember]
        public SearchResultDetail value { set; get; }

        /// <summary>
        /// Starts with an empty label and a default detail, so value is never null for objects
        /// built this way.
        /// </summary>
        public SearchResult()
        {
            label = "";
            value = new SearchResultDetail();
        }
    }

    [DataContract]
    public class SearchResultDetail
    {
        [DataMember]
        public int outSR { set; get; }
        [DataMember]
        public double x { set; get; }
        [DataMember]
        public double y { set; get; }
        [DataMember]
        public double longitude { set; get; }
        [DataMember]
        public double latitude { set; get; }
        [DataMember]
        public string searchkey { set; get; }
        [DataMember]
        public string searchclass { set; get; }
        [DataMember]
        public string keydescription { set; get; }        
        

        /// <summary>
        /// Leaves every string empty and every coordinate 0, with outSR set to 2193.
        /// </summary>
        public SearchResultDetail()
        {
            outSR = 2193;
            x = 0;
            y =0;
            searchkey = "";
            searchclass = "";
            keydescription = "";
            longitude = 0;
            latitude = 0;
        }
        /// <summary>
        /// Sets every property from its arguments; the argument order puts the description before
        /// the class.
        /// </summary>
        public SearchResultDetail(string skey, string sdescription, string sclass, double xcoord, double ycoord, int outsr, double longitude, double latitude)
        {
            this.outSR = outsr;
            this.x = xcoord;
            this.y = ycoord;
            this.searchkey = skey;
            this.searchclass = sclass;
            this.keydescription = sdescription;

            this.latitude = latitude;
            this.longitude = longitude;
        }
    }
}
