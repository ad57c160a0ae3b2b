/*
 * Pairs a display label with its detail record, both serialized as data members, defaulting to
 * empty values.
 */
using System;
using System.Runtime.Serialization;

namespace Maps.Search.DataModel
{
    [DataContract]
    public class SearchResult
    {
        [DataMember]
        public String label { get; set; }

        [DataMember]
        public SearchResultDetail value { get; set; }

        public SearchResult()
        {
            label = "";
            value = new SearchResultDetail();
        }
    }
}
