/*
 * Runs against the configured database. One test checks that a host that registers again is
 * renewed rather than added and is found by its categories only in its own environment. The other
 * checks that TransactionRollBack undoes the open transaction and nothing else. The lookups under
 * "TEST" assume that appSettings "EnvType" is "TEST", since RegisterHostService files rows under
 * that setting.
 */
using System;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.DataAccess;
using Xunit;

namespace PrilaNor.BISuit.Tests
{
    // The service registry and the data provider's transactions.
    public class DataTests
    {
        [Fact]
        public void RegisteredHostIsRenewedAndFoundByItsCategory()
        {
            clsServiceBasicDataOpr objBiz = new clsServiceBasicDataOpr();
            string strTaskCategory = Helpers.NewID(), strURL = "unchanged";
            // Before any registration the lookup gives empty and leaves strURL as it was.
            Assert.Equal(string.Empty, objBiz.Get_Slave_Service("DataFlow", strTaskCategory, "TEST", ref strURL));
            Assert.Equal("unchanged", strURL);

            objBiz.RegisterHostService("DataFlow", strTaskCategory, "http://a", "http://a/1", "m");
            objBiz.RegisterHostService("DataFlow", strTaskCategory, "http://b", "http://b/1", "m");
            // After a, b, then a again, host a holds the newest register_time with its second URL,
            // so the next lookup returns it.
            objBiz.RegisterHostService("DataFlow", strTaskCategory, "http://a", "http://a/2", "m");
            Assert.Equal("http://a", objBiz.Get_Slave_Service("DataFlow", strTaskCategory, "TEST", ref strURL));
            Assert.Equal("http://a/2", strURL);
            // The same categories under another environment find nothing.
            Assert.Equal(string.Empty, objBiz.Get_Slave_Service("DataFlow", strTaskCategory, "DEV", ref strURL));

            // A null category goes to the database as NULL, and the insert is expected to throw.
            Assert.ThrowsAny<Exception>(() => objBiz.RegisterHostService(null, strTaskCategory, "http://a", "http://a/1", "m"));
        }

        [Fact]
        public void RollBackUndoesTheOpenTransactionOnly()
        {
            clsDataProvider objProvider = new clsDataProvider();
            // RollBack with no open transaction must return without error.
            objProvider.TransactionRollBack();
            string strID1 = Helpers.NewID(), strID2 = Helpers.NewID();
            objProvider.TransactionBegin();
            objProvider.ExecuteNonQuery("INSERT INTO schedule VALUES ($1, NULL)", strID1);
            // This rollback must discard strID1 only; the commit that follows keeps strID2, and
            // the checks read both through Helpers rather than through this provider.
            objProvider.TransactionRollBack();
            objProvider.TransactionBegin();
            objProvider.ExecuteNonQuery("INSERT INTO schedule VALUES ($1, NULL)", strID2);
            objProvider.TransactionCommit();
            Assert.Null(Helpers.Row("SELECT 1 FROM schedule WHERE schedule_id = $1", strID1));
            Assert.NotNull(Helpers.Row("SELECT 1 FROM schedule WHERE schedule_id = $1", strID2));
        }
    }
}
