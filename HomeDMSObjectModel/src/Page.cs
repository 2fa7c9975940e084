using System.Data.Linq.Mapping;

namespace HomeDMSObjectModel
{
    /// <summary>
    /// A page of a document; DeleteDocument removes a document's pages by DocumentId.
    /// </summary>
    [Table ( Name = "Pages" )]
    public class Page
    {
        [Column ( IsPrimaryKey = true, IsDbGenerated = true )]
        public int PageId { get; set; }

        [Column]
        public int DocumentId { get; set; }
    }
}
