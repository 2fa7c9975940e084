/*
 * Maps the Tag table for LINQ to SQL. Its columns take their property names, and the database
 * assigns TagId.
 */
using System.Data.Linq.Mapping;

namespace HomeDMSObjectModel
{
    [Table ( Name = "Tag" )]
    public class Tag
    {
        [Column ( IsPrimaryKey = true, IsDbGenerated = true )]
        public int TagId { get; set; }

        [Column]
        public string Name { get; set; }
    }
}
