/*
 * Azure snapshot entity deriving directly from the general Snapshot, with no extra members.
 */
using System.ComponentModel. DataAnnotations.Schema;

namespace DataAccessLayer.Entities.Azure
{
    public class AzureSnapshot : Snapshot
    {
    }
}
