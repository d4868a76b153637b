/*
 * Demonstrates the entity library against the setup program's tables. It sets
 * Config.ConnectionString from the four arguments, then saves, reloads, renames and lists users.
 * It reaches a permission's user through EntityRef and runs a rolled-back and a committed
 * transaction in one session. Finally it deletes by entity, by id, by id array and by condition.
 * The session is begun before any transaction and ended after the last commit.
 */
using System;
using OBVATO.RCRS.EnterpriseLibrary;

namespace OBVATO.RCRS.Example
{
    /// <summary>
    /// A user row of T_User, as the setup program creates it.
    /// </summary>
    [Record("T_User")]
    public class User : Entity<User>
    {
        [Primary]
        public Guid Id { get; set; }

        [Property]
        public string Name { get; set; }

        [Property]
        public bool Deleted { get; set; }
    }

    /// <summary>
    /// A permission row of T_Permission; User is loaded from UserId on first use.
    /// </summary>
    [Record("T_Permission")]
    public class Permission : Entity<Permission>
    {
        /// <summary>
        /// Each Permission gets its own EntityRef, which the constructor points at this instance's
        /// UserId and at the Id field.
        /// </summary>
        private readonly EntityRef<User> user = new EntityRef<User>();

        public Permission()
        {
            user.Mother = this;
            user.MotherProperty = "UserId";
            user.FieldName = "Id";
        }

        [Primary]
        public Guid Id { get; set; }

        [Property]
        public Guid FunctionId { get; set; }

        [Property]
        public Guid UserId { get; set; }

        [Property]
        public int HasRight { get; set; }

        public User User
        {
            get { return user.Value; }
        }
    }

    /// <summary>
    /// Usage: SERVER DATABASE UID PASSWORD, on a database that the setup program created.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            // The string array itself serves as the params array and fills {0} to {3}; fewer than
            // four arguments make string.Format throw, and extra ones are ignored.
            Config.ConnectionString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}", args);

            User ann = new User { Name = "Ann" };
            User bob = new User { Name = "Bob" };
            Console.WriteLine("Saved Ann as {0} and Bob as {1}", ann.Save(), bob.Save());
            User loaded = User.GetById(ann.Id);
            Console.WriteLine("Loaded {0}, new: {1}", loaded.Name, loaded.IsNew);
            // SetValue also records Name in Modifies, which BuildUpdateCommand turns into the Set
            // list; a plain assignment to Name would leave Modifies empty.
            loaded.SetValue("Name", "Anne");
            loaded.Save();
            Console.WriteLine("Renamed to {0}", User.GetById(ann.Id).Name);
            foreach (User listed in User.GetByCondition("Name in ('Anne', 'Bob')", "Name desc", 2))
                Console.WriteLine("Listed {0}", listed.Name);

            Permission permission = new Permission { FunctionId = Guid.NewGuid(), UserId = ann.Id, HasRight = 15 };
            permission.Save();
            Console.WriteLine("The permission's user is {0}", Permission.GetById(permission.Id).User.Name);

            // The session must come first, because BeginTranscation peeks SessionManager's stack
            // and throws on an empty one.
            SessionManager.BeginSession(SessionMode.Required);
            TranscationManager.BeginTranscation(TranscationMode.Required);
            new User { Name = "Carl" }.Save();
            TranscationManager.Rollback();
            // Rollback emptied the transaction stack, so this begins a new transaction on the same
            // session connection.
            TranscationManager.BeginTranscation(TranscationMode.Required);
            new User { Name = "Dora" }.Save();
            TranscationManager.Commit();
            SessionManager.EndSession();
            Console.WriteLine("Carl rolled back: {0} found; Dora committed: {1} found",
                User.GetByCondition("Name = 'Carl'").Count, User.GetByCondition("Name = 'Dora'").Count);

            permission.Delete();
            User.Delete(bob.Id);
            User.Delete(new object[] { ann.Id });
            User.Delete("Name = 'Dora'");
            Console.WriteLine("After the deletes {0} of the users are left, the permission found: {1}",
                User.GetByCondition("Name in ('Anne', 'Bob', 'Dora')").Count, Permission.GetById(permission.Id) != null);
        }
    }
}
