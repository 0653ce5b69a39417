using System;
using System.Threading;
using System.Threading.Tasks;
using cydetra.Services;

namespace cydetra.Helpers
{
    public class DiskImageWriterService
    {
        private readonly ILogger _logger;

        public DiskImageWriterService(ILogger logger)
        {
            _logger = logger;
        }

        public Task<bool> FlashImageAsync(string drivePath, string imagePath, string driveName, bool verify, bool unmountFirst, CancellationToken ct)
            => throw new NotImplementedException();
    }
}
