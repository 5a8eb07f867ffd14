/*
 * Enumerates three certificate states, from good through revoked to unknown.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using libSmartCard.UI;

namespace libInterface
{
    public enum CertificateStatus
    {
        Good,
        Revoked,
        Unknown
    }
}
