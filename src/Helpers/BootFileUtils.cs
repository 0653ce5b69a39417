using System;
using cydetra.Services;

namespace cydetra.Helpers
{
    public static class BootFileUtils
    {
        public static byte[]? TryGetFileBytes(string fileName, string directory, int productId, Func<int, string> prefixFor,
            ILogger logger, bool verbose, string archiveName, Func<string, int, byte[]?>? embeddedFallback = null)
            => throw new NotImplementedException();
    }
}
