/*
 * Tests ContextWriter against the SQL Server stub, which each test instance starts on the port
 * named in the configured connection string and stops on dispose. Some tests run the whole
 * example, whose result string holds the context bytes and the connection state. Others call
 * WriteContext and ClearContext directly, one of them in a separate AppDomain whose configuration
 * file is empty.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using MinoTia.Security.Authorization.ContextWriter;
using Xunit;

namespace Tests
{
    public class ContextWriterTests : IDisposable
    {
        readonly string connectionString = ConfigurationManager.ConnectionStrings["Database"].ConnectionString;
        readonly Stubs.SqlServer server = new Stubs.SqlServer();

        public ContextWriterTests()
        {
            // The data source must have the form host,port; the part after the comma is the port
            // the stub listens on.
            server.Start(int.Parse(new SqlConnectionStringBuilder(connectionString).DataSource.Split(',')[1]));
        }

        public void Dispose()
        {
            server.Stop();
        }

        // Mono's ServiceHost.Close leaves a completed TransactionScope on its thread, which breaks
        // SqlConnection.Open there later, so the example's host runs on a thread of its own.
        static string RunExample(params string[] args)
        {
            // Result wraps any exception from Run in an AggregateException, which the failure test
            // unwraps.
            return Task.Factory.StartNew(() => Example.Program.Run(args), TaskCreationOptions.LongRunning).Result;
        }

        [Fact]
        public void WriteContextInsideAnOperationWritesTheCallersClaims()
        {
            string result = RunExample("acme", "1", "10,,300", "7");

            // Traced: SuperUser 1 gives 0001, and acme gives its four ASCII bytes padded with 22
            // spaces to 26 bytes. The keys give 000A, 012C and 0007 for 10, 300 and 7, and the
            // empty entry between the commas adds nothing. In the second run, a 27-character
            // domain is cut to 26 bytes and an empty SuperUser gives 0000.
            Assert.Equal("0x0001" + "61636D65" + string.Concat(Enumerable.Repeat("20", 22)) + "000A012C0007 Closed", result);
            Assert.Equal("0x0000" + string.Concat(Enumerable.Repeat("61", 26)) + "000A Closed", RunExample(new string('a', 27), "", "10"));
        }

        [Theory]
        [InlineData("10,x")]
        [InlineData("70000")]
        public void WriteContextRejectsAKeyThatIsNotFrom0To65535AndTheOperationFails(string pks)
        {
            AggregateException failure = Assert.Throws<AggregateException>(() => RunExample("acme", "", pks));

            // WCF reports the exception thrown in the operation to the client as a FaultException.
            Assert.IsAssignableFrom<FaultException>(failure.InnerException);
        }

        [Fact]
        public void WriteContextOutsideAnOperationOpensTheConnectionAndWritesNoClaims()
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                ContextWriter.WriteContext(connection);

                Assert.Equal(ConnectionState.Open, connection.State);
                byte[] context = (byte[])new SqlCommand("SELECT CONTEXT_INFO()", connection).ExecuteScalar();
                // Without caller claims, the expected context is 0000 followed by 26 spaces, with
                // no key bytes.
                Assert.Equal("0x0000" + string.Concat(Enumerable.Repeat("20", 26)), "0x" + BitConverter.ToString(context).Replace("-", ""));
            }
        }

        [Fact]
        public void WriteContextWithoutTheSettingLeavesTheConnectionClosed()
        {
            string configuration = Path.GetTempFileName();
            File.WriteAllText(configuration, "<configuration />");
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ConfigurationFile = configuration;
            // The new domain reads the empty file, so it has none of the test configuration's
            // settings; values cross into and out of it through SetData and GetData.
            AppDomain domain = AppDomain.CreateDomain("without UseSecurityContext", null, setup);
            try
            {
                domain.SetData("ConnectionString", connectionString);
                domain.DoCallBack(WriteContextInThisDomain);

                Assert.Equal(ConnectionState.Closed, domain.GetData("State"));
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(configuration);
            }
        }

        static void WriteContextInThisDomain()
        {
            SqlConnection connection = new SqlConnection((string)AppDomain.CurrentDomain.GetData("ConnectionString"));
            ContextWriter.WriteContext(connection);
            AppDomain.CurrentDomain.SetData("State", connection.State);
        }

        [Fact]
        public void ClearContextClosesAnOpenConnectionAndLeavesAClosedOneClosed()
        {
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();

            ContextWriter.ClearContext(connection);
            Assert.Equal(ConnectionState.Closed, connection.State);
            // A second call on a connection that is already closed must leave it closed rather
            // than fail.
            ContextWriter.ClearContext(connection);
            Assert.Equal(ConnectionState.Closed, connection.State);
        }
    }
}
