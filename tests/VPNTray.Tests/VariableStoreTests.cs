/*
 * Checks that callbacks fire only on real changes and that DiscardStale removes variables by owner
 * alone.
 */
using System;
using Xunit;

namespace VPNTray.Tests
{
    public class VariableStoreTests
    {
        [Fact]
        public void CallbacksRunOnRealChangesAndDiscardKeepsOtherOwners()
        {
            var store = new VariableStore();
            int calls = 0;
            store.RegisterCallback(new[] { "LAN_IP" }, () => calls++);

            store.Set("LAN_IP", "10.0.0.1", "ITC", Guid.NewGuid());
            // The same value again, even with a new change id, fires no callback.
            store.Set("LAN_IP", "10.0.0.1", "ITC", Guid.NewGuid());
            Assert.Equal(1, calls);

            store.Set("GEO_CITY", "Berlin", "Geo", Guid.NewGuid());
            // Guid.Empty matches no ITC change id, so LAN_IP is removed and the callback fires.
            // GEO_CITY belongs to another owner and stays.
            store.DiscardStale("ITC", Guid.Empty);
            Assert.Equal(2, calls);
            // The removed variable resolves to an empty string.
            Assert.Equal("[] Berlin", store.Resolve("[{LAN_IP}] {GEO_CITY}"));
        }
    }
}
