using System;
using System.Threading.Tasks;

namespace cydetra
{
    public class LimelightDiscoveryService
    {
        public event EventHandler<LimelightDevice>? LimelightResponded;
        public event EventHandler<LimelightDevice>? LimelightUpdated;

        public Task DiscoverLimelightsAsync() => throw new NotImplementedException();

        public void StopDiscovery()
        {
        }
    }
}
