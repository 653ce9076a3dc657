/*
 * Describes a snapshot: integer id, URL, items URL, location, creation time, status, name and item
 * count.
 */
using System;

namespace Common.Models
{
    public class SnapshotModel
    {
        public int Id { get; set; }
        public string Url { get; set; }
        public string ItemsUrl { get; set; }
        public string Location { get; set; }
        public DateTime Created { get; set; }
        public string Status { get; set; }
        public string Name { get; set; }
        public int ItemsCount { get; set; }
    }
}
