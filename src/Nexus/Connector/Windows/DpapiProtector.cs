using System.Security.Cryptography;
using System.Text;
using Nexus.Connector.Storage;

namespace Nexus.Connector.Windows;

/// <summary>
/// Chiffrement lié à l'utilisateur Windows (DPAPI) des secrets enregistrés par le connecteur
/// (jeton d'installation, secrets des adaptateurs).
/// </summary>
internal sealed class DpapiProtector : ISecretProtector
{
    /// <summary>
    /// The same entropy must be passed to Protect and Unprotect; changing it makes previously saved
    /// secrets unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Nexus.Connector.v1");

    public string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

    public string Unprotect(string protectedValue) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy, DataProtectionScope.CurrentUser));
}
