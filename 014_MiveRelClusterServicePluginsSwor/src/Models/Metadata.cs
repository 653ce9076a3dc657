/*
 * Builds a response envelope from an HttpResponseMessage. A successful response with content gives
 * Status "Success" and the deserialized content as Results. A queryable body gives one entry per
 * element; any other body gives a one-element array. Anything else gives Status "Error".
 */
using System.Net.Http;
using System.Linq;
using System.Net.Http.Headers;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models
{
    /// <summary>
    /// Wraps the results of a response together with result metadata.
    /// </summary>
    [DataContract()]
    public class Metadata<T> where T : class
    {
        [System.Runtime.Serialization.DataMember()]
        public int TotalResults { get; set; }
        [System.Runtime.Serialization.DataMember()]
        public int ReturnedResults { get; set; }
        [System.Runtime.Serialization.DataMember()]
        public T[] Results { get; set; }
        [System.Runtime.Serialization.DataMember()]
        public DateTime Timestamp { get; set; }
        [System.Runtime.Serialization.DataMember()]
        public string Status { get; set; }
        /// <summary>
        /// Initializes a new instance of the Metadata class.
        /// </summary>
        /// <param name="httpResponse">Http response</param>
        /// <param name="isIQueryable">Boolean which indicates whether the httpResponse content is an IQueryable type.</param>
        public Metadata(HttpResponseMessage httpResponse, bool isIQueryable)
        {
            // Stamped with local time, whether or not the response succeeded.
            Timestamp = DateTime.Now;
            if (httpResponse.Content != null && httpResponse.IsSuccessStatusCode)
            {
                // These defaults of 1 fit the single-object branch; the queryable branch
                // overwrites them with the real count.
                TotalResults = 1;
                ReturnedResults = 1;
                Status = "Success";
                if (isIQueryable)
                {
                    IEnumerable<T> idrives;
                    httpResponse.TryGetContentValue<IEnumerable<T>>(out idrives);
                    Results = idrives.ToArray();
                    // For example, three returned elements set both ReturnedResults and
                    // TotalResults to 3.
                    ReturnedResults = idrives.Count();
                    TotalResults = ReturnedResults;
                }
                else
                {
                    T drive;
                    httpResponse.TryGetContentValue<T>(out drive);
                    Results = new T[] { drive };
                }
            }
            else
            {
                // In this branch TotalResults keeps its default of 0 and Results stays null.
                Status = "Error";
                ReturnedResults = 0;
            }
        }
    }
}
