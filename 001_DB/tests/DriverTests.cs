/*
 * Runs the data layer's driver on a live engine, reached through NSIDBProvider as a program would
 * reach it. Each concrete class picks a ServerType, and the constructor registers that engine as
 * the only database through Engines.Use, takes its NSIDB and creates a table with a fresh name,
 * which Dispose drops. DriverTests holds the checks every engine runs: plain SQL, error reporting,
 * saving and navigating records, transactions, and schema probes. ServerDriverTests adds image
 * columns and stored procedures. The SQLite, MariaDB and PostgreSQL classes supply the database
 * names, binary column type and procedure syntax of their engine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BD;
using DB.Exceptions;
using Xunit;

namespace DB.Tests
{
    /// <summary>
    /// The driver's jobs, as a program uses them through NSIDBProvider, on one engine.
    /// </summary>
    public abstract class DriverTests : IDisposable
    {
        /// <summary>
        /// The registered settings; their Id is the key GetNSIDB resolves, and the image test
        /// changes CompanyId on this same object before it asks for another NSIDB.
        /// </summary>
        protected readonly DbSettings m_settings;
        /// <summary>
        /// The connection most steps use; Dispose disposes it, so the table is dropped through a
        /// fresh NSIDB from the provider.
        /// </summary>
        protected readonly NSIDB m_db;
        /// <summary>
        /// "T" plus eight upper-case hex characters, so tables never collide between tests, and the
        /// image test can get a company code back by cutting off the "T".
        /// </summary>
        protected readonly string m_table;

        protected DriverTests(ServerType serverType)
        {
            m_settings = Engines.Use(serverType);
            m_db = NSIDBProvider.GetNSIDB(m_settings.Id);
            m_table = Engines.NewTableName("T");
            // Codigo is the CHAR(10) key the navigation steps order by; the other columns accept
            // NULL so a row holding only a code can test the getters' defaults. The message
            // carries Err.Description, so a failing engine shows its own error.
            Assert.True(m_db.NonQuery("CREATE TABLE " + m_table + " (Codigo CHAR(10) NOT NULL PRIMARY KEY, Nombre VARCHAR(50), Tipo CHAR(1), Cantidad INT, Importe DECIMAL(10,2))"), m_db.Err.Description);
        }

        public void Dispose()
        {
            m_db.Dispose();
            // The drop's result is not checked, so a failed cleanup does not fail the test.
            NSIDBProvider.GetNSIDB(m_settings.Id).NonQuery("DROP TABLE " + m_table);
        }

        /// <summary>
        /// The condition is pasted into the SQL as it stands, so a quote in a value must be doubled
        /// by the caller, as in 'O''Hara'; the default "1 = 1" counts every row.
        /// </summary>
        private long Count(string condition = "1 = 1")
        {
            return m_db.Scalar("SELECT COUNT(*) FROM " + m_table + " WHERE " + condition);
        }

        /// <summary>
        /// Reads Codigo from the first row of the NSIDB a navigation call returns, then closes that
        /// reader before returning the code.
        /// </summary>
        private string ReadCode(NSIDB db)
        {
            Assert.True(db.Read(), db.Err.Description);
            string code = db.GetString("Codigo");
            db.CloseReader();
            return code;
        }

        [Fact]
        public void ProviderHandsTheDriverOfEachServerType()
        {
            // The driver reports the engine it was registered for; an unregistered id throws
            // DBIDNotExistException, and a null id for GetDbSettings throws ArgumentNullException.
            Assert.Equal(m_settings.DbServerType, m_db.CurrentServer);
            Assert.Throws<DBIDNotExistException>(() => NSIDBProvider.GetNSIDB("not registered"));
            Assert.Throws<ArgumentNullException>(() => NSIDBProvider.GetDbSettings(null));
            // Registers the same settings a second time; the test only expects this not to throw.
            NSIDBProvider.AddNSIDBConfig(m_settings);

            foreach (ServerType serverType in new[] { ServerType.SqlServer, ServerType.Oracle, ServerType.MySql, ServerType.Access, ServerType.SQLite, ServerType.PostgreSQL })
            {
                DbSettings settings = new DbSettings { DbServerType = serverType, ServerAddress = "127.0.0.1", Database = m_settings.Database };
                // Only building the driver from DbSettings is checked here: each of the six types
                // yields a driver that reports that type, without any query being run.
                Assert.Equal(serverType, NSIDBProvider.GetNSIDB(settings).CurrentServer);
            }

            // Xml is not among the six types above, and asking for its driver is expected to
            // throw.
            Assert.ThrowsAny<Exception>(() => NSIDBProvider.GetNSIDB(new DbSettings { DbServerType = ServerType.Xml }));
        }

        [Fact]
        public void PlainSqlRunsAndReadsTheRows()
        {
            // The brackets in 'Ana [A]' are expected to come back unchanged, as plain text inside
            // a value.
            Assert.True(m_db.NonQuery("INSERT INTO " + m_table + " (Codigo, Nombre, Cantidad, Importe) VALUES ('A1', 'Ana [A]', 7, 12.50)"));
            // A2 gets only its code, so its Nombre, Cantidad and Importe stay NULL for the default
            // checks below.
            Assert.True(m_db.NonQuery("INSERT INTO " + m_table + " (Codigo) VALUES ('A2')"));
            Assert.Equal(2, Count());

            m_db.Query("SELECT * FROM " + m_table + " ORDER BY Codigo");
            Assert.False(m_db.HasErrors);
            Assert.True(m_db.HasRows);
            Assert.True(m_db.Read());
            Assert.Equal("A1", m_db.GetString("Codigo"));
            Assert.Equal("Ana [A]", m_db.GetString("Nombre"));
            Assert.Equal(7, m_db.GetInt("Cantidad"));
            Assert.Equal(7L, m_db.GetLong("Cantidad"));
            Assert.Equal(12.50m, m_db.GetDecimal("Importe"));
            // GetBool reads the INT column: 7 comes back true.
            Assert.True(m_db.GetBool("Cantidad"));
            Assert.True(m_db.Read());
            // On A2 the NULL columns yield the defaults passed in: "none" for Nombre, -1 for
            // Cantidad, "none" from GetData for Importe.
            Assert.Equal("none", m_db.GetString("Nombre", "none"));
            Assert.Equal(-1, m_db.GetInt("Cantidad", -1));
            Assert.Equal("none", m_db.GetData("Importe", "none"));
            // Two rows were inserted, so the third Read returns false.
            Assert.False(m_db.Read());
            m_db.CloseReader();
        }

        [Fact]
        public void FailedQuerySetsHasErrorsAndErr()
        {
            m_db.Query("SELECT * FROM " + m_table + "_MISSING");
            Assert.True(m_db.HasErrors);
            // The description names the table the failing statement referred to.
            Assert.Contains(m_table + "_MISSING", m_db.Err.Description);
            Assert.False(m_db.NonQuery("INSERT INTO " + m_table + "_MISSING (Codigo) VALUES ('A1')"));

            // The static IDB facade keeps its own error: NonQuery returns false and IDB.Err
            // describes the failure.
            Assert.False(IDB.NonQuery("DELETE FROM " + m_table + "_GONE"));
            Assert.Contains(m_table + "_GONE", IDB.Err.Description);
            // IDB.Create with a failing query still returns an instance; the failure shows on its
            // HasErrors, while the text is read from the static IDB.Err.
            IDB idb = IDB.Create("SELECT * FROM " + m_table + "_LOST");
            Assert.True(idb.HasErrors);
            Assert.Contains(m_table + "_LOST", IDB.Err.Description);
        }

        [Fact]
        public void RecordsAreSavedDeletedAndNavigated()
        {
            // Save with no condition inserts a row; the quote in "O'Hara" must be escaped by Save,
            // since Count finds it exactly once with the doubled quote.
            Assert.True(m_db.Save(m_table, new[] { "Codigo", "Nombre", "Tipo" }, new[] { "A1", "O'Hara", "X" }));
            Assert.True(m_db.Save(m_table, new[] { "Codigo", "Tipo" }, new[] { "A2", "Y" }));
            Assert.True(m_db.Save(m_table, new[] { "Codigo", "Tipo" }, new[] { "A3", "X" }));
            // With a condition, Save updates only the matching row, here A2's Nombre.
            Assert.True(m_db.Save(m_table, new[] { "Nombre" }, new[] { "Bea" }, "Codigo = 'A2'"));
            Assert.Equal(1, Count("Nombre = 'O''Hara'"));
            Assert.Equal(1, Count("Nombre = 'Bea'"));

            // Navigation wraps around the ordered codes: Previous of A1 gives the last code, A3,
            // and Next of A3 gives the first, A1.
            Assert.Equal("A1", ReadCode(m_db.Previous(m_table, "A2")));
            Assert.Equal("A3", ReadCode(m_db.Previous(m_table, "A1")));
            Assert.Equal("A3", ReadCode(m_db.Next(m_table, "A2")));
            Assert.Equal("A1", ReadCode(m_db.Next(m_table, "A3")));
            // With "X" as the last argument, both report calls skip A2, the one row whose Tipo is
            // not X.
            Assert.Equal("A1", ReadCode(m_db.PreviousReport(m_table, "Codigo", "A3", "X")));
            Assert.Equal("A3", ReadCode(m_db.NextReport(m_table, "Codigo", "A1", "X")));

            Assert.True(m_db.Delete(m_table, "Codigo = 'A1'"));
            Assert.Equal(2, Count());
            // Delete with no condition empties the table.
            Assert.True(m_db.Delete(m_table));
            Assert.Equal(0, Count());
        }

        [Fact]
        public void TransactionCommitKeepsTheRowsAndRollbackLeavesNone()
        {
            // A separate NSIDB carries the transaction, so m_db's later Count calls only see what
            // was committed.
            NSIDB transaction = NSIDBProvider.GetNSIDB(m_settings.Id);
            Assert.True(transaction.TransactionalNonQuery("INSERT INTO " + m_table + " (Codigo) VALUES ('A1')"));
            Assert.True(transaction.TransactionSave(m_table, new[] { "Codigo" }, new[] { "A2" }));
            Assert.True(transaction.TransactionSave(m_table, new[] { "Codigo" }, new[] { "A3" }));
            Assert.True(transaction.TransactionSave(m_table, new[] { "Nombre" }, new[] { "Bea" }, "Codigo = 'A2'"));
            Assert.True(transaction.TransactionDelete(m_table, "Codigo = 'A3'"));
            // TransactionScalar sees the uncommitted work: three inserts less one delete gives 2.
            Assert.Equal(2, transaction.TransactionScalar("SELECT COUNT(*) FROM " + m_table));
            Assert.True(transaction.CommitTransaction());
            Assert.Equal(2, Count());
            Assert.Equal(1, Count("Nombre = 'Bea'"));

            // After the commit the same NSIDB takes a new transaction; the rollback undoes both
            // the B1 insert and the unconditional delete, leaving A1 and A2.
            Assert.True(transaction.TransactionSave(m_table, new[] { "Codigo" }, new[] { "B1" }));
            Assert.True(transaction.TransactionDelete(m_table));
            Assert.True(transaction.RollbackTransaction());
            Assert.Equal(2, Count());
            Assert.Equal(0, Count("Codigo = 'B1'"));
        }

        [Fact]
        public void SchemaChecksSeeDatabasesTablesAndFields()
        {
            Assert.True(m_db.TestConnection());
            string database = DatabaseName();
            // DatabaseName gives a name no test uses, so it must not exist until CreateDatabase
            // makes it; DropDatabase then removes it in the engine's own way.
            Assert.False(m_db.DatabaseExists(database));
            Assert.True(m_db.CreateDatabase(database), m_db.Err.Description);
            Assert.True(m_db.DatabaseExists(database));
            DropDatabase(database);

            Assert.True(m_db.TransactionTableExists(m_table));
            Assert.False(m_db.TransactionTableExists(m_table + "_MISSING"));
            // The field probe has three results: Exist, NotExist, and Error when the table itself
            // does not exist.
            Assert.Equal(FieldExist.Exist, m_db.TransactionFieldExist(m_table, "Nombre"));
            Assert.Equal(FieldExist.NotExist, m_db.TransactionFieldExist(m_table, "Apellido"));
            Assert.Equal(FieldExist.Error, m_db.TransactionFieldExist(m_table + "_MISSING", "Nombre"));
            // The Transaction-prefixed probes ran on m_db, so the test closes them with a
            // rollback.
            m_db.RollbackTransaction();
        }

        /// <summary>
        /// A database name of the engine's form that no other test uses
        /// </summary>
        protected abstract string DatabaseName();

        /// <summary>
        /// Removes what CreateDatabase made from a DatabaseName value.
        /// </summary>
        protected abstract void DropDatabase(string name);
    }

    /// <summary>
    /// The jobs that only the server engines have: images and stored procedures.
    /// </summary>
    public abstract class ServerDriverTests : DriverTests
    {
        protected ServerDriverTests(ServerType serverType) : base(serverType)
        {
        }

        /// <summary>
        /// Column type the image test adds to the table for its Foto column.
        /// </summary>
        protected abstract string BinaryType { get; }

        /// <summary>
        /// SQL for a procedure named as given, taking a pCodigo parameter and inserting it as a
        /// Codigo into m_table.
        /// </summary>
        protected abstract string CreateProcedureSql(string name);

        protected override string DatabaseName()
        {
            // Lower case matches the form PostgreSQL keeps unquoted names in, so the existence
            // check can find the database after creating it.
            return Engines.NewTableName("backend_").ToLower();
        }

        protected override void DropDatabase(string name)
        {
            Assert.True(m_db.NonQuery("DROP DATABASE " + name));
        }

        private static Bitmap NewImage(int width)
        {
            // Each image is told apart by its width (3, 4, 5 and 6 below); one red pixel is set.
            Bitmap image = new Bitmap(width, 2);
            image.SetPixel(0, 0, Color.Red);
            return image;
        }

        /// <summary>
        /// PNG bytes of such an image, for the save methods that take a byte array.
        /// </summary>
        private static byte[] PngBytes(int width)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                NewImage(width).Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads one row's Foto back as an Image and gives its width, which names the image stored
        /// there.
        /// </summary>
        private int PhotoWidth(string code)
        {
            m_db.Query("SELECT Foto FROM " + m_table + " WHERE Codigo = '" + code + "'");
            Assert.True(m_db.Read());
            Image photo = m_db.GetFoto("Foto");
            m_db.CloseReader();
            return photo.Width;
        }

        [Fact]
        public void ImagesAreStoredAndReadBack()
        {
            Assert.True(m_db.NonQuery("ALTER TABLE " + m_table + " ADD Foto " + BinaryType));
            Assert.True(m_db.NonQuery("INSERT INTO " + m_table + " (Codigo) VALUES ('A1')"));
            // Stores the image into the existing A1 row; the condition is passed with its WHERE
            // keyword.
            Assert.True(m_db.PictureBoxToBD(NewImage(3), m_table, "Foto", "WHERE Codigo = 'A1'"), m_db.Err.Description);
            Assert.Equal(3, PhotoWidth("A1"));

            // Three field names but two values: the test expects the bytes to land in Foto, the
            // field with no value, as PhotoWidth then checks.
            Assert.True(m_db.SaveNewFaceToBD(m_table, new[] { "Codigo", "Nombre", "Foto" }, new[] { "A2", "Bea" }, PngBytes(4)), m_db.Err.Description);
            Assert.Equal(4, PhotoWidth("A2"));
            // Replaces A2's stored image; width 5 shows the new bytes replaced the old ones.
            Assert.True(m_db.ModifyFaceInDB(m_table, "Foto", "WHERE Codigo = 'A2'", PngBytes(5)), m_db.Err.Description);
            Assert.Equal(5, PhotoWidth("A2"));

            // The table is named through the company placeholder: T followed by the company.
            m_settings.CompanyId = m_table.Substring(1);
            // The NSIDB is taken after CompanyId changes, so "T[c]" in the next call names
            // m_table.
            NSIDB transaction = NSIDBProvider.GetNSIDB(m_settings.Id);
            Assert.True(transaction.TransactionalPictureBoxToBD(NewImage(6), "T[c]", "Foto", "WHERE Codigo = 'A1'"), transaction.Err.Description);
            Assert.True(transaction.CommitTransaction());
            // Read back on m_db after the commit: width 6 replaces A1's first image.
            Assert.Equal(6, PhotoWidth("A1"));
        }

        [Fact]
        public void StoredProcedureIsExecutedWithItsParameters()
        {
            // A fresh procedure name; the finally block drops it even when an assertion fails.
            string procedure = Engines.NewTableName("P_");
            Assert.True(m_db.NonQuery(CreateProcedureSql(procedure)), m_db.Err.Description);
            try
            {
                // The parameter name matches the one CreateProcedureSql declares.
                Assert.True(m_db.ExecuteProcedure(procedure, new[] { new KeyValuePair<string, object>("pCodigo", "P1") }), m_db.Err.Description);
                Assert.Equal(1, m_db.Scalar("SELECT COUNT(*) FROM " + m_table + " WHERE Codigo = 'P1'"));
                // A procedure that does not exist makes ExecuteProcedure return false.
                Assert.False(m_db.ExecuteProcedure(procedure + "_MISSING", new KeyValuePair<string, object>[0]));
            }
            finally
            {
                m_db.NonQuery("DROP PROCEDURE " + procedure);
            }
        }
    }

    /// <summary>
    /// SQLite runs only the common checks; its databases are files.
    /// </summary>
    public class SQLiteDriverTests : DriverTests
    {
        public SQLiteDriverTests() : base(ServerType.SQLite)
        {
        }

        protected override string DatabaseName()
        {
            // A new .db path in the temp folder; CreateDatabase makes the file and DropDatabase
            // deletes it.
            return Path.Combine(Path.GetTempPath(), Engines.NewTableName("backend-created-") + ".db");
        }

        protected override void DropDatabase(string name)
        {
            File.Delete(name);
        }
    }

    /// <summary>
    /// MariaDB is reached through ServerType.MySql; its procedure body is a single INSERT.
    /// </summary>
    public class MariaDbDriverTests : ServerDriverTests
    {
        public MariaDbDriverTests() : base(ServerType.MySql)
        {
        }

        protected override string BinaryType => "LONGBLOB";

        protected override string CreateProcedureSql(string name)
        {
            return "CREATE PROCEDURE " + name + " (IN pCodigo CHAR(10)) INSERT INTO " + m_table + " (Codigo) VALUES (pCodigo)";
        }
    }

    /// <summary>
    /// PostgreSQL stores images in BYTEA and writes the procedure in LANGUAGE SQL with a
    /// dollar-quoted body.
    /// </summary>
    public class PostgreSqlDriverTests : ServerDriverTests
    {
        public PostgreSqlDriverTests() : base(ServerType.PostgreSQL)
        {
        }

        protected override string BinaryType => "BYTEA";

        protected override string CreateProcedureSql(string name)
        {
            return "CREATE PROCEDURE " + name + " (pCodigo VARCHAR) LANGUAGE SQL AS $$ INSERT INTO " + m_table + " (Codigo) VALUES (pCodigo) $$";
        }
    }
}
