/*
 * Maps rows of the Document table for LINQ to SQL, with a key generated by the database.
 */
using System.Data.Linq.Mapping;

namespace HomeDMSObjectModel
{
    [Table ( Name = "Document" )]
    public class Document
    {
        [Column ( Name = "document_id", IsPrimaryKey = true, IsDbGenerated = true )]
        public int DocumentId { get; set; }

        [Column]
        public string Name { get; set; }
    }
}
