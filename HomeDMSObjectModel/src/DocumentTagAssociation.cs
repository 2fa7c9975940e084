using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace HomeDMSObjectModel
{
    // This is the class that maps to the mapping table. In this case, it is a one-to-many mapping.
    // (One tag maps to many DocumentTagAssociations.)
    [Table ( Name = "Document_Tag" )]
    public class DocumentTagAssociation
    {
        private EntityRef<Document> _document;

        private EntityRef<Tag> _tag;

        /// <summary>
        /// document_id and tag_id form a composite key, so each pair can exist once.
        /// </summary>
        [Column ( Name = "document_id", IsPrimaryKey = true )]
        internal int DocumentId { get; set; }

        // Each side of the 1:M relationship has one of these attributes. 
        // Since DocumentTagAssociation is serving as the 'many' side, we need to specify 
        // the other side's type and the corresponding key field.
        [Association ( 
            Name = "FK_DocumentTagAssocciation", 
            Storage = "_document", 
            ThisKey = "DocumentId", 
            IsForeignKey = true )]
        public Document Document
        {
            get
            {
                // Get a reference to the corresponding Document
                return _document.Entity;
            }
            set
            {
                // Check to see whether the value coming in is the same as the one we already have
                Document currentValue = _document.Entity;
                // The first assignment stores the entity without touching DocumentId; a later
                // change copies the key from the new document first.
                if ( currentValue != value && _document.HasLoadedOrAssignedValue )
                {
                    // The value is different, we have an update
                    // Set the new value and let it tell us what the key is
                    if ( value != null )
                    {
                        // Set on DocumentId!
                        DocumentId = value.DocumentId;
                        _document.Entity = value;
                    }
                }
                else
                {
                    _document.Entity = value;
                }
            }
        }

        /// <summary>
        /// Second half of the composite key.
        /// </summary>
        [Column ( Name = "tag_id", IsPrimaryKey = true )]
        internal int TagId { get; set; }

        // See the above comments on the Document attribute
        [Association ( 
            Name = "FK_TagDocumentAssocciation", 
            Storage = "_tag", 
            ThisKey = "TagId", 
            IsForeignKey = true )]
        public Tag Tag
        {
            get
            {
                // Get a reference to the corresponding Tag
                return _tag.Entity;
            }
            set
            {
                // Check to see whether the value coming in is the same as the one we already have.
                Tag currentValue = _tag.Entity;
                // Same rules as Document: a change copies TagId from the new tag, and setting null
                // over an existing tag keeps it.
                if ( currentValue != value && _tag.HasLoadedOrAssignedValue )
                {
                    // The value is different; we have an update for you
                    // Set the value and let it tell us what the key is.
                    if ( value != null )
                    {
                        // Set the TagId not the Tag!
                        TagId = value.TagId;
                        _tag.Entity = value;
                    }
                }
                else
                {
                    _tag.Entity = value;
                }
            }
        }
    }
}
