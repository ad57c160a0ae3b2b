/*
 * Holds one search hit's coordinates, identifiers and description, all exposed as data members for
 * both JSON serializers. The handler fills it through object initializers on the parameterless
 * constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Maps.Search.DataModel
{
    [DataContract]
    public class SearchResultDetail
    {
        [DataMember]
        public int outSR { get; set; }

        [DataMember]
        public double x { get; set; }

        [DataMember]
        public double y { get; set; }

        [DataMember]
        public double longitude { get; set; }

        [DataMember]
        public double latitude { get; set; }

        [DataMember]
        public String searchkey { get; set; }

        [DataMember]
        public String searchclass { get; set; }

        [DataMember]
        public String keydescription { get; set; }

        /// <summary>
        /// Object initializers start from these values, so any property they leave unset keeps
        /// them. For example, the no-match placeholder keeps longitude 0.
        /// </summary>
        public SearchResultDetail()
        {
            outSR = 2193;
            x = 0d;
            y = 0d;
            searchkey = "";
            searchclass = "";
            keydescription = "";
            longitude = 0d;
            latitude = 0d;
        }

        /// <summary>
        /// Argument order differs from property order: description comes before class, and
        /// longitude before latitude.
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
