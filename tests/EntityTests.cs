/*
 * Runs the entity library against a SQL Server database made new for each test. The constructor
 * creates a uniquely named database holding T_Item and T_Owner, then points the static
 * Config.ConnectionString at it, so every later entity call in that test reads and writes there.
 * Item, Owner, NoRecord and NoPrimary describe tables through attributes, and Item reaches its
 * Owner through an EntityRef that it wires up in its own constructor. Because the connection
 * string is shared static state, the tests depend on the "database" collection to run one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using OBVATO.RCRS.EnterpriseLibrary;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Maps to the T_Item table. Id uses the default primary type, which the first test expects
    /// Save to fill with a non-empty Guid.
    /// </summary>
    [Record("T_Item")]
    public class Item : Entity<Item>
    {
        /// <summary>
        /// Each Item owns its own reference, so an Owner loaded for one item is never seen by
        /// another.
        /// </summary>
        private readonly EntityRef<Owner> owner = new EntityRef<Owner>();

        /// <summary>
        /// The reference finds the Owner whose Code column equals this item's OwnerCode value.
        /// </summary>
        public Item()
        {
            owner.Mother = this;
            owner.MotherProperty = "OwnerCode";
            owner.FieldName = "Code";
        }

        [Primary]
        public Guid Id { get; set; }

        [Property]
        public string Name { get; set; }

        [Property]
        public int Score { get; set; }

        [Property]
        public string OwnerCode { get; set; }

        [Property]
        public DateTime? Due { get; set; }

        /// <summary>
        /// Read-only. The EntityRef test shows the Owner is loaded on first read and the same
        /// values are returned afterwards, even if the row changes.
        /// </summary>
        public Owner Owner
        {
            get { return owner.Value; }
        }
    }

    [Record("T_Owner")]
    public class Owner : Entity<Owner>
    {
        /// <summary>
        /// With Assign, the caller supplies Code, and Save returns that value rather than
        /// generating a key.
        /// </summary>
        [Primary(PrimaryType = PrimaryType.Assign)]
        public string Code { get; set; }

        [Property]
        public string Name { get; set; }
    }

    /// <summary>
    /// Has a key but no Record attribute, so Save throws RCRSCommException.
    /// </summary>
    public class NoRecord : Entity<NoRecord>
    {
        [Primary]
        public Guid Id { get; set; }
    }

    /// <summary>
    /// Has a table but no Primary property, so both Save and GetById throw.
    /// </summary>
    [Record("T_Item")]
    public class NoPrimary : Entity<NoPrimary>
    {
        [Property]
        public string Name { get; set; }
    }

    /// <summary>
    /// The library's jobs through Entity&lt;T&gt;, EntityRef&lt;T&gt; and the managers, on a database of its own for each test.
    /// </summary>
    [Collection("database")]
    public class EntityTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh database named
        /// "Rcrs" plus eight hex characters. The server string ends with "Initial Catalog=", so
        /// appending a database name completes it.
        /// </summary>
        public EntityTests(StandIn standIn)
        {
            string database = "Rcrs" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string server = string.Format("Data Source={0};User ID={1};Password={2};Initial Catalog=", standIn.Address, StandIn.Login, StandIn.Password);
            using (SqlConnection conn = new SqlConnection(server + "master"))
            {
                conn.Open();
                new SqlCommand(string.Format("Create Database [{0}]", database), conn).ExecuteNonQuery();
                // Switches to the new database so the tables are created there and not in master.
                conn.ChangeDatabase(database);
                new SqlCommand("Create Table T_Item(Id uniqueidentifier not null primary key, Name nvarchar(50), Score int not null, OwnerCode nvarchar(10), Due datetime);"
                    + "Create Table T_Owner(Code nvarchar(10) not null primary key, Name nvarchar(50))", conn).ExecuteNonQuery();
            }
            // Config.ConnectionString is static, so it also redirects every entity call made later
            // in the test.
            Config.ConnectionString = server + database;
        }

        /// <summary>
        /// Score defaults to 0, which satisfies the not-null Score column. The returned item has
        /// its Id filled in by Save.
        /// </summary>
        private static Item Save(string name, int score = 0)
        {
            Item item = new Item { Name = name, Score = score };
            item.Save();
            return item;
        }

        /// <summary>
        /// A null condition selects every row, and ordering by Name makes the result deterministic,
        /// for example "c,d,e". An empty table gives an empty string.
        /// </summary>
        private static string Names()
        {
            return string.Join(",", Item.GetByCondition(null, "Name").Select(i => i.Name));
        }

        [Fact]
        public void SaveInsertsLoadsUpdatesTheChangedColumnAndDeletes()
        {
            Item item = new Item { Name = "a", Score = 1, Due = new DateTime(2026, 12, 13, 10, 20, 30, 500) };
            Assert.True(item.IsNew);
            object id = item.Save();
            Assert.NotEqual(Guid.Empty, id);
            Assert.Equal(item.Id, id);
            Assert.False(item.IsNew);
            Assert.Equal("O1", new Owner { Code = "O1", Name = "x" }.Save());

            Item loaded = Item.GetById(id);
            Assert.False(loaded.IsNew);
            Assert.Equal("a", loaded.Name);
            Assert.Equal(item.Due, loaded.Due);
            // Assigning the property directly is not tracked as a change. Only SetValue records
            // one, so the update writes Score but leaves Name as "a".
            loaded.Name = "not tracked";
            loaded.SetValue("Score", 5);
            loaded.Save();
            Item again = Item.GetById(id);
            Assert.Equal(5, again.Score);
            Assert.Equal("a", again.Name);
            // Saving an entity with no recorded changes leaves the row unchanged.
            again.Save();
            Assert.Equal(5, Item.GetById(id).Score);

            // The steps below use the delete forms in turn: by instance, by one id, by an array of
            // ids, and by a condition string.
            Item b = Save("b"), c = Save("c"), d = Save("d");
            Save("e");
            item.Delete();
            Assert.Equal("b,c,d,e", Names());
            Item.Delete(b.Id);
            Assert.Equal("c,d,e", Names());
            Item.Delete(new object[] { c.Id, d.Id });
            Assert.Equal("e", Names());
            Save("f");
            Item.Delete("Name = 'e'");
            Assert.Equal("f", Names());
        }

        [Fact]
        public void GetByConditionFiltersSortsAndLimits()
        {
            for (int score = 1; score <= 4; score++)
                Save("n" + score, score);
            // Four rows have scores 1 to 4. "Score > 1" keeps 2, 3 and 4, descending order puts 4
            // first, and the limit of 2 leaves 4 and 3.
            List<Item> items = Item.GetByCondition("Score > 1", "Score desc", 2);
            Assert.Equal(new[] { 4, 3 }, items.Select(i => i.Score));
            // GetEntityByCondition returns the base entity type, hence the cast. It must yield the
            // same ids in the same order as the typed call.
            Assert.Equal(Item.GetByCondition("Score > 1").Select(i => i.Id),
                Item.GetEntityByCondition("Score > 1").Select(e => ((Item)e).Id));
        }

        [Fact]
        public void EntityRefLoadsFromTheMothersPropertyOnFirstUse()
        {
            // The quote in the code checks that the reference lookup handles a quote inside the
            // key.
            Owner owner = new Owner { Code = "O'1", Name = "Owner one" };
            owner.Save();
            // The item is reloaded, so its Owner reference has not been read yet.
            Item item = Item.GetById(new Item { Name = "x", OwnerCode = "O'1" }.Save());
            Assert.Equal("Owner one", item.Owner.Name);
            // The rename is saved, but the next assertion still sees the first name, because the
            // reference keeps what it loaded on first use.
            owner.SetValue("Name", "renamed");
            owner.Save();
            Assert.Equal("Owner one", item.Owner.Name);
        }

        [Fact]
        public void TransactionsInASessionRollBackAndCommit()
        {
            // The first transaction's rollback discards "rolled", and the second one's commit
            // keeps "kept".
            SessionManager.BeginSession(SessionMode.Required);
            TranscationManager.BeginTranscation(TranscationMode.Required);
            Save("rolled");
            TranscationManager.Rollback();
            TranscationManager.BeginTranscation(TranscationMode.Required);
            Save("kept");
            TranscationManager.Commit();

            // RequiresNew counts a reference: the inner commit leaves the outer rollback to decide.
            TranscationManager.BeginTranscation(TranscationMode.Required);
            TranscationManager.BeginTranscation(TranscationMode.Required);
            // The second Required begin joins the first, so only one entry is on the stack.
            Assert.Single(TranscationManager.Instance);
            TranscationManager.BeginTranscation(TranscationMode.RequiresNew);
            Save("inner");
            TranscationManager.Commit();
            TranscationManager.Rollback();
            // After one commit and one rollback, the transaction stack is empty.
            Assert.Empty(TranscationManager.Instance);
            SessionManager.EndSession();
            // Only "kept" is left, so "inner" was undone along with the outer rollback.
            Assert.Equal("kept", Names());
        }

        [Fact]
        public void NestedSessionsShareOneConnectionUntilTheLastEnds()
        {
            SessionManager.BeginSession(SessionMode.Required);
            // The top of the session stack holds the open connection.
            SqlConnection conn = SessionManager.Instance.Peek();
            SessionManager.BeginSession(SessionMode.Required);
            Assert.Single(SessionManager.Instance);
            SessionManager.BeginSession(SessionMode.RequiresNew);
            // Even RequiresNew leaves the same connection on top.
            Assert.Same(conn, SessionManager.Instance.Peek());
            SessionManager.EndSession();
            Assert.Equal(ConnectionState.Open, conn.State);
            // Saving inside the session uses that connection and does not close it.
            Save("in session");
            Assert.Equal(ConnectionState.Open, conn.State);
            SessionManager.EndSession();
            // The connection closes only at the second EndSession, not the first.
            Assert.Equal(ConnectionState.Closed, conn.State);
            Assert.Equal("in session", Names());
        }

        [Fact]
        public void AnEntityWithoutRecordOrPrimaryIsRefused()
        {
            Assert.Throws<RCRSCommException>(() => new NoRecord().Save());
            Assert.Throws<RCRSCommException>(() => new NoPrimary { Name = "x" }.Save());
            Assert.Throws<RCRSCommException>(() => NoPrimary.GetById("x"));
        }

        [Fact]
        public void ModifyCollectionAddReplacesTheValueOfAKeyAlreadyThere()
        {
            // Add is called through the ICollection interface. Unlike a Dictionary, a duplicate
            // key replaces the value instead of throwing, and the count stays at one.
            ICollection<KeyValuePair<string, object>> modifies = new ModifyCollection<string, object>();
            modifies.Add(new KeyValuePair<string, object>("Name", "a"));
            modifies.Add(new KeyValuePair<string, object>("Name", "b"));
            Assert.Equal("b", ((ModifyCollection<string, object>)modifies)["Name"]);
            Assert.Single(modifies);
        }
    }
}
