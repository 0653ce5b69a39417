using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using cydetra.Services;
using cydetra.ViewModels;

namespace cydetra.Helpers
{
    public class DriveDetector
    {
        private readonly ILogger _logger;

        public DriveDetector(ILogger logger)
        {
            _logger = logger;
        }

        public bool IncludeUsbFlashDrives { get; set; }

        public Task<List<DriveInfoViewModel>> RefreshDrivesAsync() => throw new NotImplementedException();
    }
}
