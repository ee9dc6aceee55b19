using System;
using System.Net.Http;
using System.Windows.Forms;

namespace PririNix
{
    // Result of an update check. On `Available`, `Info` is non-null.
    internal sealed class UpdateInfo
    {
        public string Version;
        /// <summary>
        /// Opened from the tray balloon only if it parses as an absolute http or https URI.
        /// </summary>
        public string Url;
        public string Notes;
    }

    internal sealed class UpdateCheckResult
    {
        public UpdateStatus Status;
        public UpdateInfo Info;
        public UpdateCheckResult(UpdateStatus status, UpdateInfo info = null)
        {
            Status = status;
            Info = info;
        }
    }
}
