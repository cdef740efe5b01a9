using System.Threading.Tasks;
using Quavilor.Tests.Support;
using Xunit;

namespace Quavilor.Tests.Program
{
    public class ServiceStateTests
    {
        [Fact]
        public async Task SetServiceState_ThenGetServiceState_ByNameThroughTheChannel()
        {
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                storeApp.Call("SetServiceState", "FileTransferHost", "FileTransferCanceled");

                // A void method answers at once and runs on its own; its effect shows shortly after.
                string state = null;
                // Polls up to 50 times at 20 ms each, so the state has about one second to appear
                // before the assertion fails.
                for (int i = 0; i < 50 && state != "FileTransferCanceled"; i++)
                {
                    await Task.Delay(20);
                    state = storeApp.Call<string>("GetServiceState", "FileTransferHost");
                }
                Assert.Equal("FileTransferCanceled", state);
            }
        }
    }
}
