/*
 * Drives Update.isNeedUpdate through the cloud's common settings. Each case writes
 * is_force_update_new and new_version into stores.json, reloads settings, and reads back the
 * package URL, if any.
 */
using System.Reflection;
using System.Threading;
using Xunit;

namespace StoreManager.Tests
{
    [Collection("store")]
    public class UpdateTests
    {
        private readonly StoreFixture fixture;

        public UpdateTests(StoreFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Returns the package URL isNeedUpdate chose, or null when it reports no update due.
        /// </summary>
        private string PackageDue(Update update, string forceUpdateNew, string newVersion)
        {
            fixture.ChangeStores(stores =>
            {
                stores["common"]["is_force_update_new"] = forceUpdateNew;
                stores["common"]["new_version"] = newVersion;
            });
            SysConfigRequest.Instance.RequestSysConfig();
            string packageUrl = "";
            return update.isNeedUpdate(ref packageUrl) ? packageUrl : null;
        }

        [Fact]
        public void Update_chooses_no_update_the_released_or_the_newest_package_from_the_settings()
        {
            // Update is built while the store id is 0, and the id is restored at once, so the
            // checks below run as store 1001.
            Global.setDrugStoreID(0);
            Update update = new Update("1.0.0.0");
            Global.setDrugStoreID(1001);
            try
            {
                string domain = fixture.Cloud.Domain;
                Assert.Equal(domain + "/package/StoreManager-1.0.1.0.zip", PackageDue(update, "1", "1.0.1.0"));
                Assert.Null(PackageDue(update, "1", "1.0.0.0"));
                Assert.Equal(domain + "/package/StoreManager-1.0.2.0.zip", PackageDue(update, "2", "1.0.0.0"));
                Assert.Null(PackageDue(update, "0", "1.0.1.0"));

                // a check by hand leaves the automatic checks to the settings
                PackageDue(update, "0", "1.0.0.0");
                update.CheckBeginUpdate(true);
                Assert.Null(PackageDue(update, "0", "1.0.1.0"));
            }
            finally
            {
                ((Thread)typeof(Update).GetField("proThreadForUpdate", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(update)).Abort();
                fixture.RestoreStores();
            }
        }
    }
}
