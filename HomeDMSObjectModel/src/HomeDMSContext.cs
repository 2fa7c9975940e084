/*
 * Wraps the document, page, tag and document-tag tables in one LINQ to SQL context with helpers
 * for tagging, searching and deleting. CreateTag submits at once, while AddTagToDocument and the
 * two association-deleting methods only queue changes that the caller must submit. DeleteDocument
 * bypasses change tracking and runs raw SQL in its own transaction on the context's connection.
 */
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System;
using System.Data.SqlClient;
using System.Text;

namespace HomeDMSObjectModel
{
    public class HomeDMSContext : DataContext
    {
        public Table<Document> documents;
        public Table<Page> pages;
        public Table<Tag> tags;
        public Table<DocumentTagAssociation> documentTags;
        public HomeDMSContext ( string fileName )
            : base (fileName)
        {

        }
        /// <summary>
        /// SubmitChanges also writes any other changes pending on this context, and the returned
        /// tag carries the key the database assigned.
        /// </summary>
        public Tag CreateTag ( string name )
        {
            Tag tag = new Tag();
            tag.Name = name;
            tags.InsertOnSubmit ( tag );
            SubmitChanges();
            return tag;

        }
        public void AddTagToDocument ( Document doc, Tag tag )
        {

            // We need to make sure there isn't already an existing match
            int cnt = documentTags.Count ( assoc => ( assoc.TagId == tag.TagId && assoc.DocumentId == doc.DocumentId ) );
            // If not, then we create a new binding between the document and the tag
            if ( cnt == 0 )
            {
                DocumentTagAssociation docTag = new DocumentTagAssociation();
                // The property setters copy each entity's key into DocumentId and TagId when they
                // differ.
                docTag.Document = doc;
                docTag.Tag = tag;
                documentTags.InsertOnSubmit ( docTag );
            }
        }
        public void DeleteTagAssociations ( Tag tag )
        {
            IQueryable<DocumentTagAssociation> result = documentTags.Where ( assoc => assoc.TagId == tag.TagId );
            // Rows are only marked for deletion, and nothing is removed until SubmitChanges runs.
            documentTags.DeleteAllOnSubmit ( result );
        }
        public void DeleteDocumentAssociations ( Document doc )
        {
            IQueryable<DocumentTagAssociation> result = documentTags.Where ( assoc => assoc.DocumentId == doc.DocumentId );
            documentTags.DeleteAllOnSubmit ( result );
        }
        public IList<Document> FindDocumentByName ( string name )
        {
            // Contains becomes a SQL LIKE with wildcards on both sides, so "bill" matches "Gas
            // bill 2".
            IQueryable<Document> result = documents.Where ( doc => doc.Name.Contains ( name ) );
            return new List<Document> ( result );
        }
        public IList<Document> FindDocumentByTag ( Tag tag )
        {
            // Comparing the Tag entity is translated into a comparison on its key.
            IQueryable<Document> result = documentTags.Where ( dta => dta.Tag == tag ).Select ( dta => dta.Document );
            return new List<Document> ( result );
        }
        /// <summary>
        /// Rows that reference the document are deleted before the document row itself. The method
        /// returns false after a rollback when any statement throws.
        /// </summary>
        public bool DeleteDocument ( Document doc )
        {

            StringBuilder commandString = new StringBuilder();

            commandString.AppendFormat ( "delete from Document_Tag where document_id = {0};", doc.DocumentId );
            commandString.AppendFormat ( "delete from Pages where DocumentId = {0};", doc.DocumentId );
            commandString.AppendFormat ( "delete from Document where document_id = {0}", doc.DocumentId );

            // This cast assumes the context was built on a SqlConnection.
            var conn = Connection as SqlConnection;

            conn.Open();

            using ( SqlTransaction trans = conn.BeginTransaction() )
            {
                try
                {
                    SqlCommand cs = new SqlCommand ( commandString.ToString(), conn );
                    cs.Transaction = trans;
                    cs.ExecuteNonQuery();
                    trans.Commit();
                    return true;
                }
                catch ( Exception )
                {

                    trans.Rollback();
                    return false;
                }
                finally
                {
                    // The connection is closed on both success and failure.
                    conn.Close();
                }
            }


        }

        /// <summary>
        /// Adds 32 starter tags, each submitted in its own CreateTag call.
        /// </summary>
        public void PrefillDatabaseWithData()
        {
            CreateTag ( "receipt" );
            CreateTag ( "check" );
            CreateTag ( "paycheck" );
            CreateTag ( "invoice" );
            CreateTag ( "docket" );
            CreateTag ( "fine" );
            CreateTag ( "letter" );
            CreateTag ( "photo" );
            CreateTag ( "picture" );
            CreateTag ( "will" );
            CreateTag ( "note" );
            CreateTag ( "book" );
            CreateTag ( "bill" );
            CreateTag ( "lecture" );
            CreateTag ( "contract" );
            CreateTag ( "insurance" );
            CreateTag ( "card" );
            CreateTag ( "recepie" );
            CreateTag ( "mobile" );
            CreateTag ( "phone" );
            CreateTag ( "electricity" );
            CreateTag ( "municipality" );
            CreateTag ( "tax" );
            CreateTag ( "tv" );
            CreateTag ( "cable" );
            CreateTag ( "water" );
            CreateTag ( "sewer" );
            CreateTag ( "medical" );
            CreateTag ( "bank" );
            CreateTag ( "gas" );
            CreateTag ( "creditcard" );
            CreateTag ( "internet" );

        }
    }
}
