/*
 * Tests HomeDMSContext against a throwaway database per test. The constructor makes a temporary
 * folder, starts a SqlServerStandIn process on a free port, reads the endpoint it prints, runs
 * Schema.sql there through plain SqlClient, then clears DBContextFactory and points it at the new
 * connection string. Each test works on the shared context that this produces, and Dispose clears
 * the context again, kills every started process and deletes the folder. DBContextFactory holds
 * one context at a time, which is why the constructor and Dispose clear it around each test and
 * why the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HomeDMSObjectModel;
using Xunit;

namespace HomeDMS.Tests
{
    /// <summary>
    /// Runs the library through DBContextFactory on the SQL Server stand-in from stubs/; each
    /// test starts a stand-in of its own on a fresh database made from Schema.sql.
    /// </summary>
    public class HomeDMSContextTests : IDisposable
    {
        /// <summary>
        /// A new Guid per test instance keeps the database files of concurrent or leftover runs
        /// apart.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "homedms-tests-" + Guid.NewGuid());
        readonly List<Process> _standIns = new List<Process>();
        readonly string _connectionString;
        readonly HomeDMSContext _context;

        public HomeDMSContextTests()
        {
            Directory.CreateDirectory(_folder);
            _connectionString = StartDatabase();
            // Clearing first matters because, as ContextIsSharedUntilClearedAndLogsItsSql shows,
            // setting CurrentDB does not replace an existing context; without it, a context left
            // by an earlier test would still point at a killed process.
            DBContextFactory.ClearContext();
            DBContextFactory.CurrentDB = _connectionString;
            _context = (HomeDMSContext)DBContextFactory.GetCurrentContext();
        }

        public void Dispose()
        {
            DBContextFactory.ClearContext();
            // WaitForExit after Kill lets the process release its database file before the folder
            // is deleted.
            _standIns.ForEach(standIn => { standIn.Kill(); standIn.WaitForExit(); });
            Directory.Delete(_folder, true);
        }

        string StartDatabase()
        {
            // The file name counts the processes started so far, so the first database is 0.db and
            // a second one in the same test is 1.db.
            string databaseFile = Path.Combine(_folder, _standIns.Count + ".db");
            Process standIn = Process.Start(new ProcessStartInfo("mono", "SqlServerStandIn.exe 0 " + databaseFile)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            _standIns.Add(standIn);
            string endpoint = standIn.StandardOutput.ReadLine().Substring("Listening on ".Length);
            string connectionString = "Data Source=" + endpoint.Replace(':', ',') + ";Initial Catalog=HomeDMS;User ID=sa;Password=standin";
            Execute(connectionString, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")));
            return connectionString;
        }

        static void Execute(string connectionString, string sql)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        Document AddDocument(string name)
        {
            Document document = new Document { Name = name };
            _context.documents.InsertOnSubmit(document);
            _context.SubmitChanges();
            return document;
        }

        [Fact]
        public void ContextIsSharedUntilClearedAndLogsItsSql()
        {
            Assert.Same(_context, DBContextFactory.GetCurrentContext());
            _context.CreateTag("receipt");
            // The tests-sql.log file in the test output folder must already hold the INSERT for
            // the tag just created, so the context writes its SQL there.
            Assert.Contains("INSERT INTO [Tag]", File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "tests-sql.log"));

            // A second database with a different port, so the data source check at the end can
            // tell the two contexts apart.
            string other = StartDatabase();
            DBContextFactory.CurrentDB = other;
            Assert.Same(_context, DBContextFactory.GetCurrentContext());
            DBContextFactory.ClearContext();
            // After ClearContext the old context can no longer be used: reading its Connection
            // throws.
            Assert.ThrowsAny<Exception>(() => _context.Connection);
            DataContext next = DBContextFactory.GetCurrentContext();
            Assert.NotSame(_context, next);
            Assert.Equal(new SqlConnectionStringBuilder(other).DataSource, ((SqlConnection)next.Connection).DataSource);
        }

        [Fact]
        public void EmptyCurrentDBThrows()
        {
            DBContextFactory.ClearContext();
            DBContextFactory.CurrentDB = "";
            // An empty CurrentDB is expected to fail with a NullReferenceException when the
            // context is built.
            Assert.Throws<NullReferenceException>(() => DBContextFactory.GetCurrentContext());
        }

        [Fact]
        public void PrefillCreatesTheListedTags()
        {
            _context.PrefillDatabaseWithData();
            string[] names = _context.tags.Select(tag => tag.Name).ToArray();
            // On a fresh database the prefill gives exactly 32 tags, from "receipt" to "internet",
            // with ids 1 to 32 in that order.
            Assert.Equal(32, names.Length);
            Assert.Equal("receipt", names.First());
            Assert.Equal("internet", names.Last());
            Assert.Equal(Enumerable.Range(1, 32), _context.tags.Select(tag => tag.TagId));
        }

        [Fact]
        public void AddTagToDocumentStoresOneLinkOnly()
        {
            Document bill = AddDocument("Gas bill");
            Tag gas = _context.CreateTag("gas");
            _context.AddTagToDocument(bill, gas);
            _context.SubmitChanges();
            // Linking the same document and tag a second time, after the first link is stored,
            // must leave one row.
            _context.AddTagToDocument(bill, gas);
            _context.SubmitChanges();
            Assert.Equal(1, _context.documentTags.Count());
        }

        [Fact]
        public void DeleteAssociationsRemoveLinksOnSubmit()
        {
            Document bill = AddDocument("Gas bill");
            Tag gas = _context.CreateTag("gas");
            Tag bank = _context.CreateTag("bank");
            _context.AddTagToDocument(bill, gas);
            _context.AddTagToDocument(bill, bank);
            _context.SubmitChanges();

            _context.DeleteTagAssociations(gas);
            // Before SubmitChanges both links are still in the table; only the submit removes the
            // gas link.
            Assert.Equal(2, _context.documentTags.Count());
            _context.SubmitChanges();
            Assert.Empty(_context.FindDocumentByTag(gas));
            Assert.Single(_context.FindDocumentByTag(bank));

            _context.DeleteDocumentAssociations(bill);
            _context.SubmitChanges();
            Assert.Equal(0, _context.documentTags.Count());
        }

        [Fact]
        public void FindsDocumentsByNameSubstringAndByTag()
        {
            Document gasBill = AddDocument("Gas bill, March");
            Document waterBill = AddDocument("Water bill");
            AddDocument("Letter");
            Tag gas = _context.CreateTag("gas");
            _context.AddTagToDocument(gasBill, gas);
            _context.SubmitChanges();

            // Assert.Equal compares sequences in order, so the name search must return matches in
            // insertion order and leave out "Letter".
            Assert.Equal(new[] { gasBill, waterBill }, _context.FindDocumentByName("bill"));
            Assert.Equal(new[] { gasBill }, _context.FindDocumentByTag(gas));
        }

        [Fact]
        public void DeleteDocumentRemovesLinksPagesAndTheDocument()
        {
            Document bill = AddDocument("Gas bill");
            Document letter = AddDocument("Letter");
            Tag gas = _context.CreateTag("gas");
            _context.AddTagToDocument(bill, gas);
            _context.AddTagToDocument(letter, gas);
            _context.pages.InsertOnSubmit(new Page { DocumentId = bill.DocumentId });
            _context.SubmitChanges();

            Assert.True(_context.DeleteDocument(bill));
            Assert.Equal(new[] { "Letter" }, _context.documents.Select(document => document.Name));
            Assert.Equal(0, _context.pages.Count());
            Assert.Equal(new[] { letter }, _context.FindDocumentByTag(gas));
        }

        [Fact]
        public void DeleteDocumentRollsBackAndReturnsFalseWhenItsBatchFails()
        {
            Document bill = AddDocument("Gas bill");
            Tag gas = _context.CreateTag("gas");
            _context.AddTagToDocument(bill, gas);
            _context.SubmitChanges();
            // The table is dropped through a separate connection, so the DeleteDocument batch
            // fails partway through.
            Execute(_connectionString, "DROP TABLE Pages");

            Assert.False(_context.DeleteDocument(bill));
            // The gas link still being there shows that the part of the batch that ran was rolled
            // back.
            Assert.Equal(new[] { bill }, _context.FindDocumentByTag(gas));
        }
    }
}
