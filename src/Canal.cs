using System.IO.Compression;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Canal de actualización del sistema.
    /// </summary>
    internal static class Canal
    {
        /// <summary>
        /// The address the update channel reads its version information from.
        /// </summary>
        public const string Url = "https://updates.example/version.json";
    }
}
