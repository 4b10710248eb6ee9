using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using MessageBox = System.Windows.Forms.MessageBox;
using Path = System.IO.Path;

namespace VoiceChangerNative
{
    /// <summary>
    /// Result of one periodic licence check; callers decide from it whether the tool keeps running.
    /// </summary>
    public enum AuthorizationHeartbeat
    {
        Ok,
        /// <summary>
        /// Server unreachable, distinct from Rejected.
        /// </summary>
        NetworkFailure,
        Rejected
    }
}
