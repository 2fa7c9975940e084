/*
 * Sets up a HomeDMS database and runs the library's main calls against it in order. The "HomeDMS"
 * connection string from the application configuration is used twice: first on a plain
 * SqlConnection that runs Schema.sql from the program folder, then as DBContextFactory.CurrentDB
 * for the shared context. On that context it prefills data, inserts two documents, tags them,
 * searches by name and by tag, unlinks a tag and deletes a document, printing what it finds.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using HomeDMSObjectModel;

namespace ObjectModelExample
{
    /// <summary>
    /// Shows the library's use: schema, tags, documents, links, search and delete.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["HomeDMS"].ConnectionString;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // The whole schema script goes to the server as one batch, and it runs before any
                // context is created, so the context starts on existing tables.
                new SqlCommand(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "Schema.sql"), connection).ExecuteNonQuery();
            }

            // CurrentDB has to be set before GetCurrentContext, because the context is built from
            // it.
            DBContextFactory.CurrentDB = connectionString;
            HomeDMSContext context = (HomeDMSContext)DBContextFactory.GetCurrentContext();
            context.PrefillDatabaseWithData();

            Document bill = new Document { Name = "Electricity bill, March" };
            Document letter = new Document { Name = "Letter from the bank" };
            context.documents.InsertOnSubmit(bill);
            context.documents.InsertOnSubmit(letter);
            // The DocumentId values printed next are read only after SubmitChanges, which is the
            // call that writes the inserted rows.
            context.SubmitChanges();
            Console.WriteLine("Added documents {0} and {1}", bill.DocumentId, letter.DocumentId);

            Tag electricity = context.CreateTag("electricity bill");
            Tag bank = context.CreateTag("bank letter");
            context.AddTagToDocument(bill, electricity);
            context.AddTagToDocument(letter, bank);
            // The bill gets both tags, so the search by the bank tag below lists both documents.
            context.AddTagToDocument(bill, bank);
            context.SubmitChanges();

            foreach (Document doc in context.FindDocumentByName("bill"))
            {
                Console.WriteLine("Name contains 'bill': {0}", doc.Name);
            }
            foreach (Document doc in context.FindDocumentByTag(bank))
            {
                Console.WriteLine("Tagged '{0}': {1}", bank.Name, doc.Name);
            }

            // The removed links are queried only after SubmitChanges, which is when the removal is
            // written, as the tests also check.
            context.DeleteTagAssociations(electricity);
            context.SubmitChanges();
            Console.WriteLine("Tagged '{0}' after removing its links: {1}", electricity.Name, context.FindDocumentByTag(electricity).Count);

            // DeleteDocument returns a bool, which is printed here; the name search that follows
            // shows whether the letter is gone.
            Console.WriteLine("DeleteDocument({0}): {1}", letter.Name, context.DeleteDocument(letter));
            Console.WriteLine("Documents named 'Letter' left: {0}", context.FindDocumentByName("Letter").Count);
        }
    }
}
