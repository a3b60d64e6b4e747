/*
 * Maps pairing HTTP status codes and error code strings to stop-or-retry decisions and user-facing
 * messages.
 */
namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// Distinguishes user/account pairing failures from transient transport failures.
/// </summary>
internal static class PairingFailurePolicy {
    /// <summary>
    /// 400, 403, 404, 409 and 410 end the attempt. Any other status is not terminal.
    /// </summary>
    internal static bool Terminal(int status) {
        return status == 400 || status == 403 || status == 404 || status == 409 || status == 410;
    }

    internal static bool RequiresAction(int status, string code) {
        // A 409 with PAIRING_CODE_USED is terminal but needs no action, and so are 404 and 410.
        return status == 400 || status == 403 || (status == 409 && code != "PAIRING_CODE_USED");
    }

    internal static string Message(int status, string code) {
        // The quota code is checked before any status code.
        if (code == "QUOTA_PAIRED_DEVICES")
            return "Device limit reached. Remove an old device at modhub.example/devices. This code will retry automatically.";
        if (status == 404 || status == 410 || code == "PAIRING_CODE_USED")
            return "Pairing code expired or was already used. Request a fresh code and approve it on the website.";
        return "Pairing could not complete. Check the account/website error, then press START PAIRING to retry.";
    }
}
